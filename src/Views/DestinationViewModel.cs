/*
 * Holds one backup destination's editable settings for a bound view and raises change
 * notifications so the UI refreshes. Setting FullBackup or CanSelectPartial also notifies the
 * derived ModeIndex or ModeTooltip, so controls bound to those update together.
 */
using System.ComponentModel;

namespace BetterAutoBackup.Views;

public class DestinationViewModel : INotifyPropertyChanged
{
    public int Index { get; set; }
    /// <summary>
    /// Shows a one-based label, so Index 0 displays "1."; changing Index raises no notification.
    /// </summary>
    public string Label => $"{Index + 1}.";

    private string _path = string.Empty;
    public string Path
    {
        get => _path;
        set { if (_path == value) return; _path = value; Raise(nameof(Path)); }
    }

    private bool _fullBackup = true;
    public bool FullBackup
    {
        get => _fullBackup;
        set { if (_fullBackup == value) return; _fullBackup = value; Raise(nameof(FullBackup)); Raise(nameof(ModeIndex)); }
    }

    public int ModeIndex
    {
        get => _fullBackup ? 0 : 1;
        // Index 0 means full backup, and any other value, including 2 or -1, selects partial.
        set => FullBackup = value == 0;
    }

    private bool _canSelectPartial = true;
    public bool CanSelectPartial
    {
        get => _canSelectPartial;
        set { if (_canSelectPartial == value) return; _canSelectPartial = value; Raise(nameof(CanSelectPartial)); Raise(nameof(ModeTooltip)); }
    }

    /// <summary>
    /// Wording depends on whether partial mode is currently selectable.
    /// </summary>
    public string ModeTooltip => _canSelectPartial
        ? "Everything copies the whole source minus exclusions. Selected only copies what the rules on the What to copy tab match."
        : "Only \"Everything\" is available until you set up selection rules on the What to copy tab.";

    public event PropertyChangedEventHandler? PropertyChanged;
    private void Raise(string name) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
}
