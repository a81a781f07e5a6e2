/*
 * Tests drive HotkeyStateMachine through a Rig and check when capture starts and stops for
 * push-to-talk and double-tap toggle. Time advances only through the values passed to ChordDown,
 * ChordUp and Tick, so the thresholds are exact. A separate test feeds key events to
 * ChordRecognizer, using a hash set as the keyboard state.
 */
using WhisprFree.Core.Hotkey;
using WhisprFree.Core.Pipeline;
using static WhisprFree.Tests.Rig;

namespace WhisprFree.Tests;

public class HotkeyTests
{
    [Fact]
    public async Task PushToTalk_RecordsWhileHeld_AndTypesTheTranscript()
    {
        var rig = new Rig();
        rig.Machine.ChordDown(Ms(0));
        // At 449 ms capture is still off and at 450 ms it is on, so push-to-talk begins exactly
        // 450 ms after the press.
        rig.Machine.Tick(Ms(449));
        Assert.False(rig.Capture.IsCapturing);

        rig.Machine.Tick(Ms(450));
        Assert.True(rig.Capture.IsCapturing);
        Assert.Equal(RecordingMode.PushToTalk, rig.Machine.CurrentMode);

        rig.Machine.ChordUp(Ms(1200));
        await rig.Finished;

        Assert.Equal(["hello world"], rig.Injector.Texts);
        Assert.Equal(["hello world"], rig.Produced);
        // This is the full status sequence for a dictation without a refiner; no Refining step
        // appears.
        Assert.Equal(
            [DictationStatus.Recording, DictationStatus.Transcribing, DictationStatus.Injecting, DictationStatus.Idle],
            rig.Statuses);
    }

    [Fact]
    public async Task Toggle_DoubleTapStarts_NextPressAndReleaseStops()
    {
        var rig = new Rig();
        rig.Machine.ChordDown(Ms(0));
        // A tap released at 100 ms followed by a press at 300 ms falls inside the double-tap
        // window, so the second release at 400 ms turns toggle recording on.
        rig.Machine.ChordUp(Ms(100));
        rig.Machine.ChordDown(Ms(300));
        rig.Machine.ChordUp(Ms(400));
        Assert.True(rig.Capture.IsCapturing);
        Assert.Equal(RecordingMode.Toggle, rig.Machine.CurrentMode);

        // A long hold while toggled on does not count as push-to-talk: the release stops it once.
        rig.Machine.ChordDown(Ms(3000));
        // At 1000 ms this hold is well past the push-to-talk threshold, yet capture simply
        // continues in toggle mode.
        rig.Machine.Tick(Ms(4000));
        Assert.True(rig.Capture.IsCapturing);
        rig.Machine.ChordUp(Ms(4100));
        await rig.Finished;

        Assert.False(rig.Capture.IsCapturing);
        Assert.Equal(["hello world"], rig.Injector.Texts);
    }

    [Fact]
    public void Toggle_LoneTapWhoseWindowRunsOut_StartsNothing()
    {
        var rig = new Rig();
        rig.Machine.ChordDown(Ms(0));
        rig.Machine.ChordUp(Ms(100));
        // The tick at 701 ms lets the first tap's window expire before the next press arrives.
        rig.Machine.Tick(Ms(701));
        // The expired first tap is forgotten, so this tap is a new first tap, not a second one.
        rig.Machine.ChordDown(Ms(750));
        rig.Machine.ChordUp(Ms(800));

        Assert.False(rig.Capture.IsCapturing);
        // An empty status list shows the orchestrator never received a command.
        Assert.Empty(rig.Statuses);
    }

    [Fact]
    public void ChordRecognizer_SwallowsWinAfterCtrl_AndReleasesOnEitherKey()
    {
        var down = new HashSet<int>();
        // The recognizer reads key state through down.Contains, so Key updates the set before
        // calling OnKey, matching what it would see during a real key event.
        var recognizer = new ChordRecognizer(down.Contains);
        int pressed = 0, released = 0;
        recognizer.ChordPressed += () => pressed++;
        recognizer.ChordReleased += () => released++;

        bool Key(int vk, bool isDown)
        {
            if (isDown) down.Add(vk); else down.Remove(vk);
            // Pressing left Ctrl also marks the generic VK_CONTROL as held, so a check of either
            // code sees Ctrl down.
            if (vk == ChordRecognizer.VK_LCONTROL)
            {
                if (isDown) down.Add(ChordRecognizer.VK_CONTROL); else down.Remove(ChordRecognizer.VK_CONTROL);
            }
            // OnKey returns whether the event is swallowed.
            return recognizer.OnKey(vk, isDown);
        }

        // Win alone is an ordinary Win shortcut: not swallowed, no chord.
        Assert.False(Key(ChordRecognizer.VK_LWIN, true));
        Assert.False(Key(ChordRecognizer.VK_LWIN, false));
        Assert.Equal(0, pressed);

        // Ctrl then Win: one ChordPressed, the Win down (and its auto-repeat) and up swallowed.
        Assert.False(Key(ChordRecognizer.VK_LCONTROL, true));
        Assert.True(Key(ChordRecognizer.VK_LWIN, true));
        // The repeated Win down is swallowed again but raises no second ChordPressed.
        Assert.True(Key(ChordRecognizer.VK_LWIN, true));
        Assert.Equal(1, pressed);
        Assert.True(Key(ChordRecognizer.VK_LWIN, false));
        Assert.Equal(1, released);

        // Releasing Ctrl first ends the chord as well.
        Assert.True(Key(ChordRecognizer.VK_RWIN, true));
        Assert.Equal(2, pressed);
        // The Ctrl release itself is passed through (false) even though it ends the chord.
        Assert.False(Key(ChordRecognizer.VK_LCONTROL, false));
        Assert.Equal(2, released);
    }
}
