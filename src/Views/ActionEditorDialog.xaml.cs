/*
 * Edits one post-backup action in a modal window. The constructor loads the given action, or a new
 * one, into the controls. The type selector switches between the INI panel and the program panel,
 * and edits to the value or arguments refresh live previews. OK writes every control back into the
 * same object, so an action passed in is changed in place; Cancel leaves it untouched.
 */
using System.Windows;
using System.Windows.Controls;
using BetterAutoBackup.Models;

namespace BetterAutoBackup.Views;

public partial class ActionEditorDialog : Window
{
    public PostBackupAction Action { get; private set; }

    public ActionEditorDialog(PostBackupAction? existing = null)
    {
        // With no existing action a fresh one is created; otherwise the caller's instance is the
        // one edited.
        Action = existing ?? new PostBackupAction();
        InitializeComponent();
        LoadFromAction();
        WireUpHints();
    }

    private void LoadFromAction()
    {
        txtName.Text = Action.Name;
        // Combo indexes map directly onto enum values, and BtnOk_Click casts them back the same
        // way, so the combo items must stay in enum order.
        cboType.SelectedIndex = (int)Action.ActionType;
        cboTrigger.SelectedIndex = (int)Action.Trigger;
        txtFilePath.Text = Action.FilePath;
        txtSection.Text = Action.Section;
        txtKey.Text = Action.Key;
        txtValue.Text = Action.Value;
        txtProgram.Text = Action.Program;
        txtArguments.Text = Action.Arguments;
        UpdatePanelVisibility();
        UpdatePreview();
        UpdateProgramPreview();
    }

    // Placeholder hints hide while a textbox holds focus and come back when it
    // is left empty.
    private void WireUpHints()
    {
        SetupHint(txtFilePath, hintFilePath);
        SetupHint(txtSection, hintSection);
        SetupHint(txtKey, hintKey);
        SetupHint(txtValue, hintValue);
        SetupHint(txtProgram, hintProgram);
        SetupHint(txtArguments, hintArguments);
    }

    /// <summary>
    /// Called after LoadFromAction, so the first assignment reflects text that is already loaded
    /// rather than assuming the box is empty.
    /// </summary>
    private static void SetupHint(TextBox textBox, TextBlock hint)
    {
        hint.Visibility = string.IsNullOrEmpty(textBox.Text) ? Visibility.Visible : Visibility.Collapsed;

        textBox.GotFocus += (_, _) => hint.Visibility = Visibility.Collapsed;
        textBox.LostFocus += (_, _) =>
        {
            if (string.IsNullOrEmpty(textBox.Text))
                hint.Visibility = Visibility.Visible;
        };
        // Typing in a focused box leaves the hint hidden, and only text set from code while the
        // box is unfocused recalculates it.
        textBox.TextChanged += (_, _) =>
        {
            if (!textBox.IsFocused)
                hint.Visibility = string.IsNullOrEmpty(textBox.Text) ? Visibility.Visible : Visibility.Collapsed;
        };
    }

    // -----------------------------------------------------------------------
    // Event handlers
    // -----------------------------------------------------------------------

    private void CboType_Changed(object sender, SelectionChangedEventArgs e)
    {
        UpdatePanelVisibility();
    }

    private void UpdatePanelVisibility()
    {
        // Selection and text events can fire during InitializeComponent before later elements
        // exist, so each update method returns early until they do.
        if (pnlIni is null || pnlProgram is null) return;

        if (cboType.SelectedIndex == (int)PostBackupActionType.WriteIni)
        {
            pnlIni.Visibility = Visibility.Visible;
            pnlProgram.Visibility = Visibility.Collapsed;
            return;
        }
        pnlIni.Visibility = Visibility.Collapsed;
        pnlProgram.Visibility = Visibility.Visible;
    }

    private void TxtValue_Changed(object sender, TextChangedEventArgs e)
    {
        UpdatePreview();
    }

    private void TxtArguments_Changed(object sender, TextChangedEventArgs e)
    {
        UpdateProgramPreview();
    }

    private void UpdatePreview()
    {
        if (txtPreview is null) return;

        var val = txtValue.Text.Trim();
        if (string.IsNullOrEmpty(val))
        {
            txtPreview.Text = "(enter a value above)";
            return;
        }

        // The preview resolves variables against a fixed example source folder, not the configured
        // one.
        txtPreview.Text = PostBackupAction.ResolveVariables(val, "C:\\Example\\Pharmacy", true);
    }

    private void UpdateProgramPreview()
    {
        if (txtProgramPreview is null) return;

        var program = txtProgram.Text.Trim();
        if (string.IsNullOrEmpty(program))
        {
            txtProgramPreview.Text = "(enter a program above)";
            return;
        }

        var args = PostBackupAction.ResolveVariables(txtArguments.Text.Trim(), "C:\\Example\\Pharmacy", true);
        // Arguments that resolve to nothing leave just the program, e.g. "notepad.exe" rather than
        // "notepad.exe " with a trailing space.
        txtProgramPreview.Text = string.IsNullOrEmpty(args) ? program : $"{program} {args}";
    }

    private void BtnOk_Click(object sender, RoutedEventArgs e)
    {
        Action.Name = txtName.Text.Trim();
        Action.ActionType = (PostBackupActionType)cboType.SelectedIndex;
        Action.Trigger = (ActionTrigger)cboTrigger.SelectedIndex;
        Action.FilePath = txtFilePath.Text.Trim();
        Action.Section = txtSection.Text.Trim();
        Action.Key = txtKey.Text.Trim();
        Action.Value = txtValue.Text.Trim();
        Action.Program = txtProgram.Text.Trim();
        Action.Arguments = txtArguments.Text.Trim();
        // Saving from this dialog always re-enables the action.
        Action.Enabled = true;

        if (string.IsNullOrEmpty(Action.Name))
        {
            // An empty name is derived from the other fields: Section "Main" and Key "Path" give
            // "Main/Path", and program "C:\Tools\x.exe" gives "x.exe".
            Action.Name = Action.ActionType == PostBackupActionType.WriteIni
                ? $"{Action.Section}/{Action.Key}"
                : Path.GetFileName(Action.Program);
        }

        DialogResult = true;
        Close();
    }

    private void BtnCancel_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }
}
