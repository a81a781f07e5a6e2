using WhisprFree.Core.Refinement;
using WhisprFree.Core.Settings;

namespace WhisprFree.Platform.Refinement;

/// <summary>Turns the cleanup settings into the refiner the orchestrator is built with.</summary>
public static class RefinerFactory
{
    /// <summary>
    /// Null when cleanup is off, or for an OpenAI-compatible provider without a base URL, since
    /// there is then nowhere to send the text. A custom base URL replaces the provider's own, and
    /// an empty model takes a small current model of that provider.
    /// </summary>
    public static IRefiner? Create(AppSettings settings)
    {
        if (!settings.RefinementEnabled) return null;

        var custom = settings.CustomBaseUrl.Trim();
        string Base(string official) => custom.Length > 0 ? custom : official;
        string Model(string small) => string.IsNullOrWhiteSpace(settings.Model) ? small : settings.Model.Trim();

        return settings.Provider switch
        {
            RefinerProvider.Claude => new MessagesRefiner(settings, Base("https://api.anthropic.com/v1"), Model("claude-haiku-4-5")),
            RefinerProvider.Groq => new ChatCompletionsRefiner(settings, Base("https://api.groq.com/openai/v1"), Model("llama-3.1-8b-instant")),
            RefinerProvider.OpenAI => new ChatCompletionsRefiner(settings, Base("https://api.openai.com/v1"), Model("gpt-4o-mini")),
            RefinerProvider.OpenAiCompatible when custom.Length > 0 => new ChatCompletionsRefiner(settings, custom, settings.Model.Trim()),
            _ => null,
        };
    }
}
