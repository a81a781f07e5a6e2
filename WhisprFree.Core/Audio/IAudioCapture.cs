namespace WhisprFree.Core.Audio;

/// <summary>
/// Microphone capture surface for the dictation pipeline. Captures audio only between
/// <see cref="Start"/> and <see cref="Stop"/> and returns the complete recording as a
/// contiguous mono float buffer.
/// </summary>
public interface IAudioCapture : IDisposable
{
    /// <summary>Sample rate of returned buffers.</summary>
    int SampleRate { get; }

    /// <summary>True between <see cref="Start"/> and the matching <see cref="Stop"/>.</summary>
    bool IsCapturing { get; }

    /// <summary>Begin a capture.</summary>
    void Start();

    /// <summary>Stop capturing and return the complete recording.</summary>
    float[] Stop();
}
