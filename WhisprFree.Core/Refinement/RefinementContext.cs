namespace WhisprFree.Core.Refinement;

/// <summary>
/// The destination the dictated text is about to be typed into, so the cleanup prompt can match
/// that app's conventions. Captured when recording stops, since focus may move while transcribing.
/// </summary>
public sealed record RefinementContext(string? AppName)
{
    /// <summary>No known destination: the prompt then names no app.</summary>
    public static RefinementContext None { get; } = new((string?)null);

    /// <summary>True when a non-blank app name was captured.</summary>
    public bool HasApp => !string.IsNullOrWhiteSpace(AppName);
}
