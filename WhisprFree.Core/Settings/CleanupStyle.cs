namespace WhisprFree.Core.Settings;

/// <summary>How the refiner should shape the cleaned text.</summary>
public enum CleanupStyle
{
    /// <summary>
    /// Default branch of the prompt builder; any unrecognised value is treated the same way.
    /// </summary>
    Light,
    Formal,
    Bullets
}
