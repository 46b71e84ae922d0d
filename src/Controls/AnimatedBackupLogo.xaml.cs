using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace BetterAutoBackup.Controls;

/// <summary>
/// Animated backup logo - clean folder with arrow and files that get sucked in
/// </summary>
public partial class AnimatedBackupLogo : UserControl
{
    /// <summary>
    /// Only one storyboard runs at a time; every new animation replaces this reference, so stopping
    /// it is how the previous animation gets cleared.
    /// </summary>
    private Storyboard? _activeStoryboard;
    private bool _isBackupAnimating;

    public AnimatedBackupLogo()
    {
        InitializeComponent();
        // Loaded comes again after each unload; the storyboard already running goes on.
        Loaded += (_, _) => { if (_activeStoryboard is null) StartIdleAnimation(); };
    }

    /// <summary>
    /// Start the backup animation - files get sucked in
    /// </summary>
    public void StartBackupAnimation()
    {
        // Repeated start calls are ignored so a running cycle doesn't restart and jump back to its
        // first frame.
        if (_isBackupAnimating) return;

        _isBackupAnimating = true;
        // The idle storyboard must be stopped first, or its arrow pulse would fight the backup
        // arrow animation over the same Opacity property.
        StopCurrentAnimation();

        var storyboard = new Storyboard { RepeatBehavior = RepeatBehavior.Forever };

        // Animate three files being pulled into the folder
        var files = new[] { file1, file2, file3 };
        // Starts spaced 0.6 s apart inside a 1.8 s cycle keep one file in flight at any moment,
        // since each file's motion lasts 0.5 s.
        var delays = new[] { 0.0, 0.6, 1.2 };

        for (int i = 0; i < 3; i++)
        {
            var file = files[i];
            // This cast relies on the XAML giving every file a TranslateTransform; any other
            // transform type would throw here.
            var translate = (TranslateTransform)file.RenderTransform;
            var delay = TimeSpan.FromSeconds(delays[i]);
            var cycleTime = TimeSpan.FromSeconds(1.8);

            // Opacity: appear at top, stay visible, then get sucked in
            var opacityAnim = new DoubleAnimationUsingKeyFrames();
            opacityAnim.KeyFrames.Add(new DiscreteDoubleKeyFrame(0, KeyTime.FromTimeSpan(TimeSpan.Zero)));
            // Holding 0 until the delay keeps a later file hidden while earlier files animate, so
            // the frames before its turn don't show it.
            opacityAnim.KeyFrames.Add(new DiscreteDoubleKeyFrame(0, KeyTime.FromTimeSpan(delay)));
            opacityAnim.KeyFrames.Add(new LinearDoubleKeyFrame(0.85, KeyTime.FromTimeSpan(delay + TimeSpan.FromSeconds(0.08))));
            opacityAnim.KeyFrames.Add(new LinearDoubleKeyFrame(0.85, KeyTime.FromTimeSpan(delay + TimeSpan.FromSeconds(0.42))));
            opacityAnim.KeyFrames.Add(new LinearDoubleKeyFrame(0, KeyTime.FromTimeSpan(delay + TimeSpan.FromSeconds(0.5))));
            // The closing frame at the full cycle time makes every file's track 1.8 s long, so all
            // three repeat in step despite their different delays.
            opacityAnim.KeyFrames.Add(new DiscreteDoubleKeyFrame(0, KeyTime.FromTimeSpan(cycleTime)));
            Storyboard.SetTarget(opacityAnim, file);
            Storyboard.SetTargetProperty(opacityAnim, new PropertyPath(OpacityProperty));
            storyboard.Children.Add(opacityAnim);

            // X: center aligned - 26px from center to folder center
            var xAnim = new DoubleAnimationUsingKeyFrames();
            xAnim.KeyFrames.Add(new DiscreteDoubleKeyFrame(0, KeyTime.FromTimeSpan(TimeSpan.Zero)));
            xAnim.KeyFrames.Add(new DiscreteDoubleKeyFrame(0, KeyTime.FromTimeSpan(delay)));
            // The files sit at the left edge, so moving 26 px to the right brings an 8 px file
            // from the corner toward the folder's middle.
            xAnim.KeyFrames.Add(new SplineDoubleKeyFrame(26, KeyTime.FromTimeSpan(delay + TimeSpan.FromSeconds(0.5)), new KeySpline(0.25, 0.1, 0.25, 1.0)));
            xAnim.KeyFrames.Add(new DiscreteDoubleKeyFrame(0, KeyTime.FromTimeSpan(cycleTime)));
            Storyboard.SetTarget(xAnim, file);
            Storyboard.SetTargetProperty(xAnim, new PropertyPath("(UIElement.RenderTransform).(TranslateTransform.X)"));
            storyboard.Children.Add(xAnim);

            // Y: from top to bottom
            var yAnim = new DoubleAnimationUsingKeyFrames();
            yAnim.KeyFrames.Add(new DiscreteDoubleKeyFrame(0, KeyTime.FromTimeSpan(TimeSpan.Zero)));
            yAnim.KeyFrames.Add(new DiscreteDoubleKeyFrame(0, KeyTime.FromTimeSpan(delay)));
            // The file rises 10 px first and then drops to +3, giving a short hop before it lands
            // in the folder.
            yAnim.KeyFrames.Add(new SplineDoubleKeyFrame(-10, KeyTime.FromTimeSpan(delay + TimeSpan.FromSeconds(0.25)), new KeySpline(0.4, 0, 0.6, 1)));
            yAnim.KeyFrames.Add(new SplineDoubleKeyFrame(3, KeyTime.FromTimeSpan(delay + TimeSpan.FromSeconds(0.5)), new KeySpline(0.4, 0, 0.6, 1)));
            yAnim.KeyFrames.Add(new DiscreteDoubleKeyFrame(0, KeyTime.FromTimeSpan(cycleTime)));
            Storyboard.SetTarget(yAnim, file);
            Storyboard.SetTargetProperty(yAnim, new PropertyPath("(UIElement.RenderTransform).(TranslateTransform.Y)"));
            storyboard.Children.Add(yAnim);
        }

        // Animate arrow: one reversed 0.9 s pulse fills the 1.8 s cycle, and repeats with the
        // storyboard. Repeating it forever on its own would make the cycle endless, so the files
        // would play once and stop.
        var arrowOpacity = new DoubleAnimation(0.3, 0.9, TimeSpan.FromSeconds(0.9))
        {
            AutoReverse = true
        };
        Storyboard.SetTarget(arrowOpacity, arrow);
        Storyboard.SetTargetProperty(arrowOpacity, new PropertyPath(OpacityProperty));
        storyboard.Children.Add(arrowOpacity);

        _activeStoryboard = storyboard;
        storyboard.Begin();
    }

    /// <summary>
    /// Stop the backup animation and return to idle
    /// </summary>
    public void StopBackupAnimation()
    {
        // The flag is cleared before the idle animation starts, so a later StartBackupAnimation
        // call isn't ignored.
        _isBackupAnimating = false;
        StopCurrentAnimation();
        StartIdleAnimation();
    }

    private void StartIdleAnimation()
    {
        // Forever on the storyboard repeats the auto-reversed 2 s pulses, for a 4 s breathing
        // loop.
        var storyboard = new Storyboard { RepeatBehavior = RepeatBehavior.Forever };

        // Subtle pulse on the folder
        var folderPulse = new DoubleAnimation(0.7, 1.0, TimeSpan.FromSeconds(2))
        {
            AutoReverse = true,
            EasingFunction = new SineEase()
        };
        Storyboard.SetTarget(folderPulse, folder);
        Storyboard.SetTargetProperty(folderPulse, new PropertyPath(OpacityProperty));
        storyboard.Children.Add(folderPulse);

        // Subtle arrow pulse
        var arrowPulse = new DoubleAnimation(0.3, 0.6, TimeSpan.FromSeconds(2))
        {
            AutoReverse = true,
            EasingFunction = new SineEase()
        };
        Storyboard.SetTarget(arrowPulse, arrow);
        Storyboard.SetTargetProperty(arrowPulse, new PropertyPath(OpacityProperty));
        storyboard.Children.Add(arrowPulse);

        _activeStoryboard = storyboard;
        storyboard.Begin();
    }

    private void StopCurrentAnimation()
    {
        if (_activeStoryboard is not null)
        {
            _activeStoryboard.Stop();
            _activeStoryboard = null;
        }
    }
}
