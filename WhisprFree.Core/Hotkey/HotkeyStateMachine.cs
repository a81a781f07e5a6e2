namespace WhisprFree.Core.Hotkey;

/// <summary>Push-to-talk vs toggle, distinguished by how the chord was activated.</summary>
public enum RecordingMode { PushToTalk, Toggle }

/// <summary>A request produced by the hotkey machine for the rest of the pipeline to act on.</summary>
public enum DictationCommand { StartRecording, StopRecording }

/// <summary>
/// Turns raw chord up/down transitions into push-to-talk / toggle commands. The pure policy core:
/// no OS, no hook, deterministic given its input timestamps, so it is exhaustively unit-testable.
/// A live message pump / hook owns the real timing and feeds ChordDown/ChordUp/Tick.
///
/// Two interaction modes, disambiguated by duration:
///   - Hold (PushToTalk):  chord down, then up after >= HoldThreshold → record exactly while held.
///   - Toggle:             two quick taps of the chord (each up after < HoldThreshold, within
///                         DoubleTapWindow of the first) → start; a third press → stop.
/// </summary>
public sealed class HotkeyStateMachine
{
    private enum State
    {
        Idle,
        ChordHeld,          // first tap in progress, may become a hold (push-to-talk)
        PushToTalk,         // recording while held until release
        AwaitingSecondTap,  // short tap released, second tap may follow to start toggle
        ToggleActive,       // toggle recording; next press stops
        ToggleChordHeld     // pressing toggle-stop; release ends the recording
    }

    private readonly HotkeyOptions _options;
    private State _state = State.Idle;
    private TimeSpan _chordDownAt;
    private TimeSpan? _lastTapAt;

    public HotkeyStateMachine(HotkeyOptions? options = null)
    {
        _options = options ?? new HotkeyOptions();
    }

    /// <summary>Fires whenever a recording action is decided. StartRecording carries the mode via <see cref="CurrentMode"/>.</summary>
    public event Action<DictationCommand>? CommandIssued;

    /// <summary>True while a recording is in progress (push-to-talk or toggle).</summary>
    public bool IsRecording => _state is State.PushToTalk or State.ToggleActive or State.ToggleChordHeld;

    /// <summary>The mode of the most recently started recording.</summary>
    public RecordingMode CurrentMode { get; private set; }

    /// <summary>The chord went down at <paramref name="now"/>.</summary>
    public void ChordDown(TimeSpan now)
    {
        switch (_state)
        {
            // A press during AwaitingSecondTap restarts the hold timer but keeps _lastTapAt, which
            // ChordUp then compares against the double-tap window.
            case State.Idle:
            case State.AwaitingSecondTap:
                // start (or continue) timing this tap: resolved by release vs Tick
                _chordDownAt = now;
                _state = State.ChordHeld;
                break;
            case State.ToggleActive:
                // pressing the chord again to STOP the toggle — commit so releasing it doesn't double-toggle
                _chordDownAt = now;
                _state = State.ToggleChordHeld;
                break;
                // duplicate edge while already down — ignore
        }
    }

    /// <summary>The chord went up at <paramref name="now"/>.</summary>
    public void ChordUp(TimeSpan now)
    {
        switch (_state)
        {
            case State.PushToTalk:
                // hold recording ends on release
                _state = State.Idle;
                _lastTapAt = null;
                Emit(DictationCommand.StopRecording);
                break;

            case State.ToggleChordHeld:
                // releasing the toggle-stop chord ends that recording — don't start a new one
                _state = State.Idle;
                _lastTapAt = null;
                Emit(DictationCommand.StopRecording);
                break;

            case State.ChordHeld:
                // The window is measured from the first tap's release to the second tap's release,
                // inclusive. With a 300 ms window, releases at 1.0 s and 1.3 s start toggle mode;
                // 1.31 s does not.
                if (_lastTapAt is { } prevTap && now - prevTap <= _options.DoubleTapWindow)
                {
                    // second quick tap → toggle mode
                    _lastTapAt = null;
                    _state = State.ToggleActive;
                    CurrentMode = RecordingMode.Toggle;
                    Emit(DictationCommand.StartRecording);
                }
                else
                {
                    // first tap (or late second tap) → await a possible second tap
                    _lastTapAt = now;
                    _state = State.AwaitingSecondTap;
                }
                break;

            case State.AwaitingSecondTap:
            case State.ToggleActive:
                // no chord was down in these states — nothing to resolve
                break;
        }
    }

    /// <summary>Advance pending time-based resolution to <paramref name="now"/>.</summary>
    public void Tick(TimeSpan now)
    {
        switch (_state)
        {
            // Tick must be called while the chord is held, because only Tick promotes a hold to
            // push-to-talk. Without ticks a long hold ends as an ordinary tap.
            case State.ChordHeld when now - _chordDownAt >= _options.HoldThreshold:
                // held past threshold → push-to-talk
                _lastTapAt = null;
                _state = State.PushToTalk;
                CurrentMode = RecordingMode.PushToTalk;
                Emit(DictationCommand.StartRecording);
                break;

            // The timeout is strictly greater, matching the inclusive check in ChordUp, so a
            // release exactly at the window's end still counts as a double tap.
            case State.AwaitingSecondTap when _lastTapAt is { } firstTap && now - firstTap > _options.DoubleTapWindow:
                // double-tap window elapsed with no second tap → discard the lone tap
                _lastTapAt = null;
                _state = State.Idle;
                break;
        }
    }

    private void Emit(DictationCommand command) => CommandIssued?.Invoke(command);
}
