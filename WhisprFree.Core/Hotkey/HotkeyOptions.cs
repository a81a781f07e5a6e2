namespace WhisprFree.Core.Hotkey;

/// <summary>
/// Timing thresholds for <see cref="HotkeyStateMachine"/>. The defaults are the app's own values,
/// so a machine built without options behaves like the running app.
/// </summary>
public sealed class HotkeyOptions
{
    /// <summary>How long the chord must stay down before the press counts as a push-to-talk hold.</summary>
    public TimeSpan HoldThreshold { get; set; } = TimeSpan.FromMilliseconds(450);

    /// <summary>Longest gap between the first and second tap's releases that still starts toggle mode.</summary>
    public TimeSpan DoubleTapWindow { get; set; } = TimeSpan.FromMilliseconds(600);
}
