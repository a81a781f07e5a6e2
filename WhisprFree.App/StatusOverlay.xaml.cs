using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shapes;
using WhisprFree.Core.Pipeline;

namespace WhisprFree.App;

/// <summary>
/// Floating, always-on-top status bubble with a waveform indicator.
/// Idle state keeps the bubble visible — a click opens Settings.
/// </summary>
public partial class StatusOverlay : Window
{
    private static readonly Brush Red = MakeBrush(255, 82, 82);
    private static readonly Brush Amber = MakeBrush(255, 179, 0);
    private static readonly Brush Blue = MakeBrush(66, 165, 245);
    private static readonly Brush Green = MakeBrush(76, 175, 80);
    private static readonly Brush Idle = MakeBrush(158, 158, 158);

    // Static bar patterns for the non-animated states.
    private static readonly double[] ActiveHeights = [8, 16, 11, 18, 7];
    private static readonly double[] IdleHeights = [5, 7, 6, 8, 5];

    // Per-bar animation tuning (duration ms, begin offset ms) for a natural wave.
    private static readonly double[] AnimDuration = [380, 520, 300, 600, 440];
    /// <summary>
    /// These arrays run parallel to _bars and must keep at least five entries each.
    /// </summary>
    private static readonly double[] AnimBegin = [0, 140, 70, 200, 100];

    private const int GWL_EXSTYLE = -20;
    private const int WS_EX_TRANSPARENT = 0x00000020;
    private const int WS_EX_NOACTIVATE = 0x08000000;
    private const int WS_EX_TOOLWINDOW = 0x00000080;

    private readonly Rectangle[] _bars;
    private nint _hwnd;
    private bool _isIdle;

    public event Action? OpenSettingsRequested;
    public event Action? ExitRequested;
    public event Action? HideRequested;
    public event Action? RestartRequested;
    public event Action? CopyRequested;
    public event Action? DroppedDismissed;

    public StatusOverlay()
    {
        InitializeComponent();
        _bars = [Bar0, Bar1, Bar2, Bar3, Bar4];
        ContextMenu = BuildMenu();

        // Clicking the bubble opens Settings (only in idle mode).
        MouseLeftButtonUp += (_, _) =>
        {
            // Active states are click-through, so this check only matters while the bubble is
            // idle.
            if (_isIdle) OpenSettingsRequested?.Invoke();
        };

        // Hover over the idle bubble makes it fully readable.
        MouseEnter += (_, _) => { if (_isIdle) Opacity = 1; };
        // 0.55 matches the dimmed opacity that ShowIdle sets.
        MouseLeave += (_, _) => { if (_isIdle) Opacity = 0.55; };
    }

    protected override void OnSourceInitialized(EventArgs e)
    {
        base.OnSourceInitialized(e);
        _hwnd = new WindowInteropHelper(this).Handle;
        // Idle = clickable (opens Settings on click); active states = click-through.
        SetClickThrough(!_isIdle);
    }

    public void ShowStatus(DictationStatus status)
    {
        var (text, color, animate) = status switch
        {
            DictationStatus.Recording => ("Listening…", Red, true),
            DictationStatus.Transcribing => ("Transcribing…", Amber, false),
            DictationStatus.Refining => ("Refining…", Blue, false),
            DictationStatus.Injecting => ("Inserting…", Green, false),
            _ => ("", Idle, false)
        };

        // This is cleared before click-through is enabled so that the hover and click handlers
        // ignore the bubble while a status is showing.
        _isIdle = false;
        ShowBubble();
        Label.Text = text;
        SetBarColor(color);
        Opacity = 1.0;
        EnsureShown();
        SetClickThrough(true);   // don't let the overlay steal the paste target's focus

        if (animate) StartWaveform();
        else StopWaveform(ActiveHeights);
    }

    public void ShowIdle()
    {
        _isIdle = true;
        ShowBubble();
        Label.Text = "WhisprFree";
        SetBarColor(Idle);
        StopWaveform(IdleHeights);
        Opacity = 0.55;
        EnsureShown();
        SetClickThrough(false);  // clickable — opens Settings
    }

    public void HideOverlay()
    {
        // Resetting idle keeps a hidden window from reacting to stray mouse events. ShowBubble
        // restores the status layout for the next time the window is shown.
        _isIdle = false;
        ShowBubble();
        StopWaveform(IdleHeights);
        Hide();
    }

    /// <summary>Shows a transcription that was dropped from the clipboard-history race,
    /// with Copy / dismiss buttons. Stays up until the user acts or the next status change.</summary>
    public void ShowDropped(string text)
    {
        _isIdle = false;
        DroppedText.Text = text;
        // Only the layout changes here. The bar animation state is left untouched.
        StatusBubble.Visibility = Visibility.Collapsed;
        DroppedPanel.Visibility = Visibility.Visible;
        CopyButton.Content = "Copy";
        CopyButton.IsEnabled = true;
        Opacity = 1.0;
        EnsureShown();
        // Click-through is turned off because the buttons need mouse input, which means this panel
        // can take focus.
        SetClickThrough(false);  // interactive so Copy / dismiss work
    }

    private void ShowBubble()
    {
        DroppedPanel.Visibility = Visibility.Collapsed;
        StatusBubble.Visibility = Visibility.Visible;
    }

    private void CopyButton_Click(object sender, RoutedEventArgs e)
    {
        CopyRequested?.Invoke();
        // Copy is raised before dismissal, so the handler can still read the dropped text before
        // the panel goes away.
        DroppedDismissed?.Invoke();
    }

    private void DismissButton_Click(object sender, RoutedEventArgs e) => DroppedDismissed?.Invoke();

    private void EnsureShown()
    {
        if (!IsVisible) Show();
        // Reposition runs after Show because ActualWidth and ActualHeight come from SizeToContent
        // and change with the label and panel.
        Reposition(); // re-center — the bubble width changes per status
    }

    private void Reposition()
    {
        var screen = SystemParameters.WorkArea;
        // Centers the bubble horizontally in the work area. For example, a work area from 0 to
        // 1920 and a 200-wide bubble give Left = 860.
        Left = screen.Left + (screen.Width - ActualWidth) / 2;
        // This keeps the bubble 64 units above the bottom of the work area, which excludes the
        // taskbar.
        Top = screen.Bottom - ActualHeight - 64;
    }

    private void SetBarColor(Brush color)
    {
        foreach (var bar in _bars) bar.Fill = color;
    }

    /// <summary>
    /// Each bar gets its own duration and begin-time offset, so the waveform looks organic
    /// rather than five identical ticks.
    /// </summary>
    private void StartWaveform()
    {
        for (int i = 0; i < _bars.Length; i++)
        {
            // It animates from 5 to 20 because 20 is the fixed height of the Bars panel, so a bar
            // never grows past it.
            var anim = new DoubleAnimation(5, 20, TimeSpan.FromMilliseconds(AnimDuration[i]))
            {
                AutoReverse = true,
                RepeatBehavior = RepeatBehavior.Forever,
                BeginTime = TimeSpan.FromMilliseconds(AnimBegin[i]),
                EasingFunction = new SineEase()
            };
            _bars[i].BeginAnimation(HeightProperty, anim);
        }
    }

    private void StopWaveform(double[] heights)
    {
        for (int i = 0; i < _bars.Length; i++)
        {
            // Clearing the animation with null is required. Otherwise the animated value keeps
            // overriding the local Height set on the next line.
            _bars[i].BeginAnimation(HeightProperty, null);
            // Each heights array must have at least as many entries as _bars, or this throws.
            _bars[i].Height = heights[i];
        }
    }

    private ContextMenu BuildMenu()
    {
        var menu = new ContextMenu();

        var settings = new MenuItem { Header = "Settings…" };
        settings.Click += (_, _) => OpenSettingsRequested?.Invoke();

        var hide = new MenuItem { Header = "Hide this indicator" };
        hide.Click += (_, _) => HideRequested?.Invoke();

        var restart = new MenuItem { Header = "Restart WhisprFree" };
        restart.Click += (_, _) => RestartRequested?.Invoke();

        var exit = new MenuItem { Header = "Exit WhisprFree" };
        exit.Click += (_, _) => ExitRequested?.Invoke();

        menu.Items.Add(settings);
        menu.Items.Add(hide);
        menu.Items.Add(restart);
        menu.Items.Add(new Separator());
        menu.Items.Add(exit);

        return menu;
    }

    /// <summary>
    /// A window can't be clickable and not steal the paste target's focus at the same time,
    /// so the overlay toggles between the two based on what the user is doing with it.
    /// </summary>
    private void SetClickThrough(bool clickThrough)
    {
        IsHitTestVisible = !clickThrough;
        // Before OnSourceInitialized there is no handle, so only IsHitTestVisible changes here.
        // OnSourceInitialized calls this again once the handle exists and applies the styles.
        if (_hwnd == nint.Zero) return;

        // WS_EX_TOOLWINDOW is always kept, whichever way the toggle goes, so the bubble stays out
        // of the taskbar and Alt+Tab. TRANSPARENT lets clicks fall through to the window below,
        // and NOACTIVATE stops a click from taking focus.
        int ex = GetWindowLong(_hwnd, GWL_EXSTYLE) | WS_EX_TOOLWINDOW;
        if (clickThrough)
            ex |= WS_EX_TRANSPARENT | WS_EX_NOACTIVATE;
        else
            ex &= ~(WS_EX_TRANSPARENT | WS_EX_NOACTIVATE);
        SetWindowLong(_hwnd, GWL_EXSTYLE, ex);
    }

    private static SolidColorBrush MakeBrush(byte r, byte g, byte b)
    {
        var brush = new SolidColorBrush(Color.FromRgb(r, g, b));
        // Freezing makes these static brushes read-only, so every instance can share them.
        brush.Freeze();
        return brush;
    }

    [System.Runtime.InteropServices.DllImport("user32.dll")]
    private static extern int GetWindowLong(nint hWnd, int nIndex);

    [System.Runtime.InteropServices.DllImport("user32.dll")]
    private static extern int SetWindowLong(nint hWnd, int nIndex, int dwNewLong);
}
