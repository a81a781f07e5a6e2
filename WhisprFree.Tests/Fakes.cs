/*
 * In-memory versions of audio capture, transcription, text injection, refinement and
 * foreground-app lookup each record what they were given and return values a test sets. Rig wires
 * them into a DictationOrchestrator driven by a HotkeyStateMachine and collects every status,
 * produced text, dropped text and failure into lists. Tests drive the machine with explicit
 * timestamps and then await Finished. Finished completes on the first Idle status, and later Idle
 * statuses leave that completed task unchanged.
 */
using WhisprFree.Core.Audio;
using WhisprFree.Core.Commands;
using WhisprFree.Core.Hotkey;
using WhisprFree.Core.Injection;
using WhisprFree.Core.Pipeline;
using WhisprFree.Core.Refinement;
using WhisprFree.Core.Transcription;

namespace WhisprFree.Tests;

/// <summary>Hand-written fakes of the Core's platform interfaces.</summary>
internal sealed class FakeCapture : IAudioCapture
{
    /// <summary>
    /// The default of 1600 samples at the 16 kHz rate below is a tenth of a second. Tests set an
    /// empty array to take the empty-recording path.
    /// </summary>
    public float[] Recording { get; set; } = new float[1600];
    public int SampleRate => 16_000;
    public bool IsCapturing { get; private set; }
    public void Start() => IsCapturing = true;
    /// <summary>
    /// Returns the Recording array itself, so each Stop hands back whatever the test assigned last.
    /// </summary>
    public float[] Stop() { IsCapturing = false; return Recording; }
    public void Dispose() { }
}

internal sealed class FakeTranscriber : ITranscriber
{
    public string Text { get; set; } = "hello world";
    public Exception? Throws { get; set; }
    public Action? OnCall { get; set; }
    public int Calls { get; private set; }

    /// <summary>
    /// The call is counted first, so a test can tell whether the orchestrator skipped
    /// transcription. OnCall runs synchronously inside the call, which lets a test change state
    /// mid-transcription. A set Throws value faults the returned task rather than throwing from the
    /// method.
    /// </summary>
    public Task<string> TranscribeAsync(float[] samples, CancellationToken cancellationToken = default)
    {
        Calls++;
        OnCall?.Invoke();
        return Throws is null ? Task.FromResult(Text) : Task.FromException<string>(Throws);
    }

    public ValueTask DisposeAsync() => ValueTask.CompletedTask;
}

internal sealed class FakeInjector : ITextInjector
{
    public bool Accepts { get; set; } = true;
    public List<string> Texts { get; } = new();

    /// <summary>
    /// Every text is recorded even when Accepts is false, so a test sees what was attempted while
    /// Rig's lists show whether it was produced or dropped.
    /// </summary>
    public Task<bool> InjectAsync(string text, CancellationToken cancellationToken = default)
    {
        Texts.Add(text);
        return Task.FromResult(Accepts);
    }
}

internal sealed class FakeRefiner(Func<string, string> refine) : IRefiner
{
    public string? Input { get; private set; }
    public RefinementContext? Context { get; private set; }

    /// <summary>
    /// Keeps the last input and context for assertions and returns the supplied function applied to
    /// the raw text.
    /// </summary>
    public Task<string> RefineAsync(string rawText, RefinementContext? context = null, CancellationToken cancellationToken = default)
    {
        Input = rawText;
        Context = context;
        return Task.FromResult(refine(rawText));
    }
}

internal sealed class FakeForeground : IForegroundContextProvider
{
    public string? App { get; set; } = "Notepad";
    /// <summary>
    /// Builds the context from App as it is at the moment of the call, so a later change to App
    /// does not affect a context already captured.
    /// </summary>
    public RefinementContext? Capture() => new(App);
}

/// <summary>The hotkey machine joined to the orchestrator the way App.xaml.cs joins them.</summary>
internal sealed class Rig
{
    /// <summary>
    /// RunContinuationsAsynchronously keeps the awaiting test's continuation off the thread that
    /// raises StatusChanged, so assertions do not run inside the orchestrator's event handler.
    /// </summary>
    private readonly TaskCompletionSource _idle = new(TaskCreationOptions.RunContinuationsAsynchronously);

    public FakeCapture Capture { get; } = new();
    public FakeTranscriber Transcriber { get; } = new();
    public FakeInjector Injector { get; } = new();
    public FakeForeground Foreground { get; } = new();
    public HotkeyStateMachine Machine { get; } = new(new HotkeyOptions());
    public DictationOrchestrator Orchestrator { get; }
    public List<DictationStatus> Statuses { get; } = new();
    public List<string> Produced { get; } = new();
    public List<string> Dropped { get; } = new();
    public List<Exception> Failures { get; } = new();

    public Rig(IRefiner? refiner = null, VoiceCommandProcessor? commands = null)
    {
        // The refiner and voice-command processor are optional; without them the orchestrator gets
        // null for both.
        Orchestrator = new DictationOrchestrator(Capture, Transcriber, Injector, refiner, Foreground, commands);
        // Each command the machine issues goes straight to the orchestrator, the same coupling the
        // summary above describes.
        Machine.CommandIssued += Orchestrator.Handle;
        Orchestrator.StatusChanged += s =>
        {
            // Statuses is locked because the status that ends a dictation may be raised from the
            // task that runs the stop.
            lock (Statuses) Statuses.Add(s);
            // TrySetResult is used because SetResult would throw on a second Idle.
            if (s == DictationStatus.Idle) _idle.TrySetResult();
        };
        Orchestrator.TextProduced += Produced.Add;
        Orchestrator.TextDropped += Dropped.Add;
        Orchestrator.Failed += Failures.Add;
    }

    /// <summary>Completes when the fire-and-forget stop has brought the pipeline back to Idle.</summary>
    public Task Finished => _idle.Task.WaitAsync(TimeSpan.FromSeconds(10));

    public static TimeSpan Ms(double ms) => TimeSpan.FromMilliseconds(ms);

    /// <summary>A push-to-talk dictation: hold past the threshold, then release.</summary>
    public Task DictateAsync()
    {
        // The press starts at 0 ms. The tick at 500 ms passes the 450 ms hold threshold pinned in
        // HotkeyTests and starts recording, and the release at 900 ms stops it.
        Machine.ChordDown(Ms(0));
        Machine.Tick(Ms(500));
        Machine.ChordUp(Ms(900));
        return Finished;
    }
}
