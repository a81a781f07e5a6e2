namespace WhisprFree.Core.Refinement;

/// <summary>Cleans up a raw transcript. Provider-swappable (Claude / Groq / OpenAI).</summary>
public interface IRefiner
{
    /// <summary>
    /// The orchestrator trims the result and treats an empty string as nothing to inject.
    /// </summary>
    Task<string> RefineAsync(string rawText, RefinementContext? context = null, CancellationToken cancellationToken = default);
}
