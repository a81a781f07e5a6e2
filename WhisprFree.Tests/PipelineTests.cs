/*
 * Each test runs one push-to-talk dictation through Rig and checks the text between transcription
 * and injection. The cases cover voice commands, refinement with the app captured at stop,
 * product-name spelling, refused injection and failures.
 */
using WhisprFree.Core.Commands;
using WhisprFree.Core.Pipeline;
using WhisprFree.Core.Refinement;

namespace WhisprFree.Tests;

public class PipelineTests
{
    [Fact]
    public async Task VoiceCommandsAndCleanup_RefinerGetsCommandedTextAndStopContext_ItsResultIsTyped()
    {
        // The refiner pads its result with spaces and adds a full stop. The typed text asserted
        // below has no padding, so the pipeline trims the refiner's output.
        var refiner = new FakeRefiner(text => "  " + text.Replace("buy", "Buy") + ".  ");
        var rig = new Rig(refiner, new VoiceCommandProcessor());
        // "whisper free new line" is the wake word plus a command, and it is already a newline in
        // the text the refiner receives.
        rig.Transcriber.Text = "shopping whisper free new line buy milk";
        rig.Foreground.App = "Outlook";
        // Focus moves while transcribing; the prompt must name the app that was focused at stop.
        rig.Transcriber.OnCall = () => rig.Foreground.App = "Slack";

        await rig.DictateAsync();

        Assert.Equal("shopping\nbuy milk", refiner.Input);
        Assert.Equal("Outlook", refiner.Context?.AppName);
        Assert.Equal(["shopping\nBuy milk."], rig.Injector.Texts);
        Assert.Contains(DictationStatus.Refining, rig.Statuses);
    }

    [Fact]
    public async Task ProductName_IsSpelledCanonicallyInTypedText()
    {
        var rig = new Rig();
        // The rewrite to WhisprFree happens even with no refiner or voice-command processor in the
        // rig.
        rig.Transcriber.Text = "I switched on whisper-free mode";

        await rig.DictateAsync();

        Assert.Equal(["I switched on WhisprFree mode"], rig.Injector.Texts);
    }

    [Fact]
    public async Task DroppedText_RaisesTextDropped_NotTextProduced()
    {
        var rig = new Rig();
        // With the injector refusing, the text is still attempted but reported as dropped.
        rig.Injector.Accepts = false;

        await rig.DictateAsync();

        Assert.Equal(["hello world"], rig.Dropped);
        Assert.Empty(rig.Produced);
    }

    [Fact]
    public async Task Failures_ThrowingTranscriberRaisesFailedAndEndsIdle_EmptyRecordingSkipsTranscriber()
    {
        var failing = new Rig();
        failing.Transcriber.Throws = new InvalidOperationException("model gone");
        await failing.DictateAsync();
        Assert.Equal("model gone", Assert.Single(failing.Failures).Message);
        // After a failed transcription the last status is Idle, so the pipeline ends ready for the
        // next dictation.
        Assert.Equal(DictationStatus.Idle, failing.Statuses[^1]);
        Assert.Empty(failing.Injector.Texts);

        var empty = new Rig();
        // An empty recording goes straight from Recording to Idle and the transcriber is never
        // called.
        empty.Capture.Recording = [];
        await empty.DictateAsync();
        Assert.Equal([DictationStatus.Recording, DictationStatus.Idle], empty.Statuses);
        Assert.Equal(0, empty.Transcriber.Calls);
    }
}
