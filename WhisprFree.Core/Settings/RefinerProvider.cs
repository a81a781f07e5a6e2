namespace WhisprFree.Core.Settings;

/// <summary>The LLM service used for refinement.</summary>
public enum RefinerProvider
{
    /// <summary>
    /// First member, so it is also the value a zero-initialised setting takes.
    /// </summary>
    Claude,
    Groq,
    OpenAI,
    /// <summary>
    /// Used together with CustomBaseUrl when the endpoint is not one of the named services.
    /// </summary>
    OpenAiCompatible
}
