namespace WhisprFree.Core.Models;

/// <summary>The Whisper.cpp GGML model sizes offered in Settings.</summary>
public enum WhisperModelSize { Tiny, Base, Small, Medium }

/// <summary>Ensures a Whisper.cpp GGML model file exists locally.</summary>
public interface IWhisperModelProvider
{
    /// <summary>
    /// Returns the path to the GGML model for <paramref name="size"/>, obtaining it first if it
    /// is not already cached. Progress is reported as a 0–1 fraction.
    /// </summary>
    Task<string> EnsureModelAsync(WhisperModelSize size, IProgress<double>? progress = null, CancellationToken cancellationToken = default);
}
