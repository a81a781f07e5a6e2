namespace WhisprFree.Core.Refinement;

/// <summary>Provides the target application where dictated text is about to be injected.</summary>
public interface IForegroundContextProvider
{
    /// <summary>Capture the foreground application context. null if the context cannot be determined.</summary>
    RefinementContext? Capture();
}
