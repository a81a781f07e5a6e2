using WhisprFree.Core.Models;

namespace WhisprFree.Core.Settings;

/// <summary>The persisted, user-facing settings.</summary>
public sealed class AppSettings
{
    /// <summary>
    /// Whisper model downloaded and used for local transcription, Small unless the user picks
    /// another.
    /// </summary>
    public WhisperModelSize ModelSize { get; set; } = WhisperModelSize.Small;
    public bool RefinementEnabled { get; set; }
    public RefinerProvider Provider { get; set; } = RefinerProvider.Claude;
    public CleanupStyle Style { get; set; } = CleanupStyle.Light;
    public bool VoiceCommandsEnabled { get; set; }

    /// <summary>Index of the GPU to run Whisper on. Defaults to 0, the first GPU.</summary>
    public int GpuDevice { get; set; } = 0;

    /// <summary>
    /// Empty means not set; nothing in these settings checks it against the chosen provider.
    /// </summary>
    public string ApiKey { get; set; } = string.Empty;
    public string Model { get; set; } = string.Empty;
    public string CustomBaseUrl { get; set; } = string.Empty;

    /// <summary>
    /// Words/terms the refiner should preserve and spell correctly (names, jargon). Fed to the
    /// cleanup prompt.
    /// </summary>
    public List<string> Dictionary { get; set; } = new();

    /// <summary>
    /// When the floating dictation pill is shown on screen. Defaults to always visible — see
    /// <see cref="OverlayMode"/>.
    /// </summary>
    public OverlayMode OverlayMode { get; set; } = OverlayMode.AlwaysVisible;

    /// <summary>
    /// Shallow copy: the clone shares the same Dictionary list, so adding a term to either copy
    /// changes both.
    /// </summary>
    public AppSettings Clone() => (AppSettings)MemberwiseClone();
}
