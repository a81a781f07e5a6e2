namespace WhisprFree.Core.Hotkey;

/// <summary>
/// Turns raw keyboard transitions into a single "is the Ctrl+Win chord currently down?" signal,
/// with a caller-supplied "is this key physically down right now?" query injected in.
///
/// A Win key-down that arrives while Ctrl is physically held is reported back to the caller as an
/// event to suppress, together with its matching key-up. While such a suppressed Win press is
/// pending and the chord is active, the chord is kept held even if the Win key no longer reports
/// as physically down.
/// </summary>
public sealed class ChordRecognizer
{
    public const int VK_CONTROL = 0x11;
    public const int VK_LCONTROL = 0xA2;
    public const int VK_RCONTROL = 0xA3;
    public const int VK_LWIN = 0x5B;
    public const int VK_RWIN = 0x5C;

    private readonly Func<int, bool> _isPhysicallyDown;
    private bool _chordActive;
    private bool _winSuppressed;

    public ChordRecognizer(Func<int, bool> isPhysicallyDown)
    {
        _isPhysicallyDown = isPhysicallyDown;
    }

    /// <summary>Fires once, when both Ctrl and a Win key are held down at the same time.</summary>
    public event Action? ChordPressed;

    /// <summary>Fires once, when the chord stops being held for any reason.</summary>
    public event Action? ChordReleased;

    /// <summary>
    /// Feeds one key transition and re-evaluates the chord. Returns whether the caller should
    /// suppress this event: a Win key-down that arrives while Ctrl is physically held, and the
    /// Win key-up that follows it.
    /// </summary>
    public bool OnKey(int vk, bool isDown)
    {
        var suppress = false;

        // Only the left and right Win codes set or clear the suppression latch; other keys only
        // re-evaluate the chord.
        if (vk is VK_LWIN or VK_RWIN)
        {
            if (isDown)
            {
                var ctrlDown = _isPhysicallyDown.Invoke(VK_CONTROL);
                // Only suppress when Ctrl is already held, so ordinary Win shortcuts keep working.
                _winSuppressed = ctrlDown;
                suppress = _winSuppressed;
            }
            else
            {
                // The key-up of a suppressed Win press is suppressed too, then the latch clears.
                suppress = _winSuppressed;
                _winSuppressed = false;
            }
        }

        Evaluate(vk, isDown);
        return suppress;
    }

    private void Evaluate(int changedVk, bool changedDown)
    {
        // A Ctrl event uses its own direction, because the live query may not reflect this
        // transition yet. Other keys read the generic Ctrl state.
        var ctrlDown = changedVk is VK_LCONTROL or VK_RCONTROL
            ? changedDown
            : _isPhysicallyDown.Invoke(VK_CONTROL);

        bool winDown;
        if (changedVk is VK_LWIN or VK_RWIN)
        {
            // While a suppressed Win press is pending and the chord is active, Win still counts as
            // held. This keeps the chord from releasing early when the suppressed key reports as
            // up.
            winDown = changedDown
                || (_chordActive && _winSuppressed);
        }
        else
        {
            winDown = _isPhysicallyDown.Invoke(VK_LWIN) || _isPhysicallyDown.Invoke(VK_RWIN)
                || (_chordActive && _winSuppressed);
        }

        var isChordDown = ctrlDown && winDown;

        // Events fire only on edges, so repeated key-downs from auto-repeat raise no further
        // ChordPressed.
        if (isChordDown && !_chordActive)
        {
            _chordActive = true;
            ChordPressed?.Invoke();
        }
        else if (!isChordDown && _chordActive)
        {
            _chordActive = false;
            ChordReleased?.Invoke();
        }
    }
}
