using System.Text;
using Whisper.net;
using Whisper.net.LibraryLoader;
using WhisprFree.Core.Transcription;
using WhisprFree.Platform.Diagnostics;

namespace WhisprFree.Platform.Transcription;

/// <summary>
/// Local speech-to-text with whisper.cpp through Whisper.net. One processor is shared by every
/// dictation, and a processor runs one job at a time, so calls are serialised: a second dictation
/// that finishes while the first is still being transcribed waits its turn.
/// </summary>
public sealed class WhisperTranscriber : ITranscriber
{
    private readonly WhisperFactory _factory;
    private readonly WhisperProcessor _processor;
    private readonly SemaphoreSlim _gate = new(1, 1);

    private WhisperTranscriber(WhisperFactory factory, WhisperProcessor processor, bool usingGpu)
    {
        _factory = factory;
        _processor = processor;
        UsingGpu = usingGpu;
    }

    /// <summary>True when the native runtime Whisper.net loaded is a GPU one (CUDA, Vulkan, …).</summary>
    public bool UsingGpu { get; }

    /// <summary>
    /// Loads the GGML model at <paramref name="modelPath"/>. <paramref name="language"/> is a
    /// two-letter code, or "auto" to detect the spoken language on each recording.
    /// </summary>
    public static WhisperTranscriber Create(string modelPath, bool preferGpu, string language, int gpuDevice)
    {
        var factory = WhisperFactory.FromPath(modelPath, new WhisperFactoryOptions { UseGpu = preferGpu, GpuDevice = gpuDevice });
        try
        {
            var builder = factory.CreateBuilder();
            builder = language == "auto" ? builder.WithLanguageDetection() : builder.WithLanguage(language);
            var processor = builder.Build();
            var usingGpu = preferGpu
                && RuntimeOptions.LoadedLibrary is { } loaded
                && loaded is not (RuntimeLibrary.Cpu or RuntimeLibrary.CpuNoAvx);
            DiagnosticLog.Write($"whisper: loaded {modelPath} on runtime {RuntimeOptions.LoadedLibrary}");
            return new WhisperTranscriber(factory, processor, usingGpu);
        }
        catch
        {
            factory.Dispose();
            throw;
        }
    }

    /// <summary>Expects 16 kHz mono samples; returns the text of all segments joined.</summary>
    public async Task<string> TranscribeAsync(float[] samples, CancellationToken cancellationToken = default)
    {
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            var text = new StringBuilder();
            await foreach (var segment in _processor.ProcessAsync(samples, cancellationToken).ConfigureAwait(false))
                text.Append(segment.Text);
            return text.ToString();
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>Waits for a running transcription, then frees the native processor and model.</summary>
    public async ValueTask DisposeAsync()
    {
        await _gate.WaitAsync().ConfigureAwait(false);
        await _processor.DisposeAsync().ConfigureAwait(false);
        _factory.Dispose();
        _gate.Dispose();
    }
}
