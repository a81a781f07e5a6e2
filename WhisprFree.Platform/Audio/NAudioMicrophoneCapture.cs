using System.Runtime.Versioning;
using NAudio.Wave;
using WhisprFree.Core.Audio;
using WhisprFree.Platform.Diagnostics;

namespace WhisprFree.Platform.Audio;

/// <summary>
/// Records the default microphone through winmm (Windows only) as 16 kHz 16-bit mono, the input
/// Whisper expects, so no resampling is needed before transcription.
/// NAudio 3 names its event-callback recorder (formerly WaveInEvent) <see cref="WaveIn"/>.
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class NAudioMicrophoneCapture : IAudioCapture
{
    private readonly WaveIn _waveIn;
    private readonly List<float> _samples = new();
    private readonly ManualResetEventSlim _stopped = new(true);

    public NAudioMicrophoneCapture()
    {
        // WaveIn posts RecordingStopped to the synchronization context it is created on. Stop
        // waits for that event, and is called on the UI thread, so the device is created with no
        // context: the event then comes on the capture thread and the wait cannot deadlock.
        var context = SynchronizationContext.Current;
        SynchronizationContext.SetSynchronizationContext(null);
        try
        {
            _waveIn = new WaveIn { WaveFormat = new WaveFormat(SampleRate, 16, 1) };
        }
        finally
        {
            SynchronizationContext.SetSynchronizationContext(context);
        }
        _waveIn.DataAvailable += OnDataAvailable;
        _waveIn.RecordingStopped += OnRecordingStopped;
    }

    public int SampleRate => 16_000;

    public bool IsCapturing { get; private set; }

    public void Start()
    {
        lock (_samples) _samples.Clear();
        _stopped.Reset();
        try
        {
            _waveIn.StartRecording();
        }
        catch
        {
            _stopped.Set();
            throw;
        }
        IsCapturing = true;
    }

    /// <summary>
    /// Returns once RecordingStopped has come, so the last buffer is in the recording. A device
    /// that failed mid-recording has already raised it, so the wait ends at once.
    /// </summary>
    public float[] Stop()
    {
        _waveIn.StopRecording();
        _stopped.Wait();
        IsCapturing = false;
        lock (_samples) return _samples.ToArray();
    }

    private void OnDataAvailable(object? sender, WaveInEventArgs e)
    {
        lock (_samples)
        {
            for (var i = 0; i + 1 < e.BytesRecorded; i += 2)
                _samples.Add(BitConverter.ToInt16(e.Buffer, i) / 32768f);
        }
    }

    private void OnRecordingStopped(object? sender, StoppedEventArgs e)
    {
        if (e.Exception is not null) DiagnosticLog.Write("audio: recording stopped by error: " + e.Exception.Message);
        _stopped.Set();
    }

    public void Dispose()
    {
        _waveIn.Dispose();
        _stopped.Dispose();
    }
}
