namespace WhisprFree.Core.Transcription;

/// <summary>Transcribes a complete mono PCM recording into finished text.</summary>
public interface ITranscriber : IAsyncDisposable
{
    /// <summary>
    /// The orchestrator only calls this with a non-empty buffer and trims the text it returns.
    /// </summary>
    Task<string> TranscribeAsync(float[] samples, CancellationToken cancellationToken = default);
}
