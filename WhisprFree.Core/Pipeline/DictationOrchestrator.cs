using WhisprFree.Core.Audio;
using WhisprFree.Core.Commands;
using WhisprFree.Core.Hotkey;
using WhisprFree.Core.Injection;
using WhisprFree.Core.Refinement;
using WhisprFree.Core.Text;
using WhisprFree.Core.Transcription;

namespace WhisprFree.Core.Pipeline;

/// <summary>Pipeline stage, for the overlay.</summary>
public enum DictationStatus
{
    Idle,
    Recording,
    Transcribing,
    Refining,
    Injecting
}

/// <summary>
/// Wires the dictation stages together: hotkey command → capture → transcribe → (voice commands)
/// → (refine) → inject. Pure logic over the audio/transcription/injection/refinement abstractions,
/// so it is testable without a microphone, a speech model, or a live LLM.
///
/// Stopping is dispatched fire-and-forget, moving the expensive transcribe/refine/inject work onto
/// the thread pool and keeping only the cheap synchronous half (arming capture) inline.
/// </summary>
public sealed class DictationOrchestrator
{
    private readonly IAudioCapture _capture;
    private readonly ITranscriber _transcriber;
    private readonly ITextInjector _injector;
    private readonly IRefiner? _refiner;
    private readonly IForegroundContextProvider? _contextProvider;
    private readonly VoiceCommandProcessor? _commandProcessor;

    public DictationOrchestrator(
        IAudioCapture capture,
        ITranscriber transcriber,
        ITextInjector injector,
        IRefiner? refiner = null,
        IForegroundContextProvider? contextProvider = null,
        VoiceCommandProcessor? commandProcessor = null)
    {
        _capture = capture;
        _transcriber = transcriber;
        _injector = injector;
        _refiner = refiner;
        _contextProvider = contextProvider;
        _commandProcessor = commandProcessor;
    }

    /// <summary>Current pipeline stage, for the overlay.</summary>
    public event Action<DictationStatus>? StatusChanged;

    /// <summary>Raised with the final cleaned text after a successful inject.</summary>
    public event Action<string>? TextProduced;

    /// <summary>Raised with the cleaned text when it could not be typed (focus was lost during the
    /// transcribe/refine window) and was left on the clipboard instead.</summary>
    public event Action<string>? TextDropped;

    /// <summary>Raised when a stage fails (model load, mic permission, network refusal, …).</summary>
    public event Action<Exception>? Failed;

    /// <summary>
    /// Raised with a human-readable trace of the transcript and of the text after voice commands.
    /// Raised from the pipeline's worker thread, so handlers must not touch UI directly.
    /// </summary>
    public event Action<string>? Diagnostic;

    public bool RefinementEnabled => _refiner is not null;

    /// <summary>
    /// Entry point for the hotkey state machine. Start is instant, and stop/transcribe/inject is
    /// always fire-and-forget onto the thread pool.
    /// </summary>
    public void Handle(DictationCommand command)
    {
        switch (command)
        {
            case DictationCommand.StartRecording:
                StartRecording();
                break;
            case DictationCommand.StopRecording:
                // fire-and-forget: never block the event handler on a slow transcribe/refine/inject
                _ = StopAndProcessAsync();
                break;
        }
    }

    /// <summary>
    /// A start arriving while already capturing is ignored, so a repeated start neither restarts
    /// capture nor raises a second Recording status.
    /// </summary>
    private void StartRecording()
    {
        if (_capture.IsCapturing) return;
        _capture.Start();
        SetStatus(DictationStatus.Recording);
    }

    /// <summary>
    /// Stops capture, transcribes, applies voice commands, refines (if enabled), and injects.
    /// The heavy work runs on the thread pool.
    /// </summary>
    public async Task StopAndProcessAsync(CancellationToken cancellationToken = default)
    {
        // Stop without an active capture is a no-op, so a stray or duplicate stop raises no status
        // change.
        if (!_capture.IsCapturing) return;

        float[] samples;
        try
        {
            // A failing Stop is reported and the status goes back to Idle, because the worker
            // below, whose finally block does that, is never reached.
            samples = _capture.Stop();
        }
        catch (Exception ex)
        {
            Failed?.Invoke(ex);
            SetStatus(DictationStatus.Idle);
            return;
        }

        // An empty recording, such as a chord released at once, returns to Idle without calling
        // the transcriber.
        if (samples.Length == 0)
        {
            SetStatus(DictationStatus.Idle);
            return;
        }

        // The foreground app may change while we transcribe + refine — snapshot the destination now.
        var context = _contextProvider?.Capture() ?? RefinementContext.None;

        // Exceptions inside the worker are raised through Failed rather than thrown, and the
        // finally block returns the status to Idle unless a new recording has started. The
        // one exception is a token cancelled before Task.Run starts, which skips the delegate
        // entirely.
        await Task.Run(async () =>
        {
            try
            {
                SetWorkerStatus(DictationStatus.Transcribing);
                var transcript = (await _transcriber.TranscribeAsync(samples, cancellationToken).ConfigureAwait(false))
                    .Trim();

                Diagnostic?.Invoke($"transcript: \"{transcript}\"");

                // Voice commands run before refinement, so the refiner sees the inserted line
                // breaks and bullet markers and is told to keep them.
                if (transcript.Length > 0 && _commandProcessor is not null)
                {
                    var beforeCommands = transcript;
                    transcript = _commandProcessor.Apply(transcript).Trim();
                    if (transcript != beforeCommands)
                        Diagnostic?.Invoke($"after voice commands: \"{transcript}\"");
                }

                if (transcript.Length > 0 && _refiner is not null)
                {
                    SetWorkerStatus(DictationStatus.Refining);
                    transcript = (await _refiner.RefineAsync(transcript, context, cancellationToken).ConfigureAwait(false))
                        .Trim();
                }

                // Text emptied by transcription, commands or refinement, such as a lone "scratch
                // that", is neither injected nor reported, though the status still goes through
                // the finally block.
                if (transcript.Length == 0) return;

                // Last, after refinement, so the product name is spelled canonically whether or not
                // refinement ran.
                transcript = BrandNormalizer.Normalize(transcript);

                SetWorkerStatus(DictationStatus.Injecting);
                var injected = await _injector.InjectAsync(transcript, cancellationToken).ConfigureAwait(false);
                // false means the text was left on the clipboard, so it is reported as dropped,
                // not as a failure.
                if (injected)
                {
                    TextProduced?.Invoke(transcript);
                }
                else
                {
                    TextDropped?.Invoke(transcript);
                }
            }
            catch (Exception ex)
            {
                Failed?.Invoke(ex);
            }
            finally
            {
                SetWorkerStatus(DictationStatus.Idle);
            }
        }, cancellationToken).ConfigureAwait(false);
    }

    private void SetStatus(DictationStatus status) => StatusChanged?.Invoke(status);

    /// <summary>
    /// A stage of a stop's worker. A new recording started while this earlier job runs keeps its
    /// Recording status, so the overlay is not told this job's stage or its Idle.
    /// </summary>
    private void SetWorkerStatus(DictationStatus status)
    {
        if (!_capture.IsCapturing) SetStatus(status);
    }
}
