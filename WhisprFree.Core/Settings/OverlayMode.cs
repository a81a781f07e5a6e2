namespace WhisprFree.Core.Settings;

/// <summary>
/// When the floating dictation pill is shown on screen. Defaults to always visible (see
/// <c>AppSettings.OverlayMode</c>), giving an always-present "the app is running and ready" signal.
/// </summary>
public enum OverlayMode
{
    /// <summary>No overlay.</summary>
    Hidden,
    /// <summary>Shown only while actively recording/transcribing/refining, hidden again when the pipeline goes idle.</summary>
    WhenActive,
    /// <summary>Always shown in a subdued idle state; expands in place while recording or processing.</summary>
    AlwaysVisible
}
