using System.Net.Http.Json;
using System.Text.Json;
using WhisprFree.Core.Refinement;
using WhisprFree.Core.Settings;

namespace WhisprFree.Platform.Refinement;

/// <summary>
/// The part every LLM wire format shares: the prompts from <see cref="RefinementPromptBuilder"/>,
/// one JSON POST per dictation, and a failure carrying the service's own error text so the
/// orchestrator can report why cleanup failed.
/// </summary>
public abstract class LlmRefiner : IRefiner
{
    private static readonly HttpClient Http = new();

    private readonly string _system;

    protected LlmRefiner(AppSettings settings, string baseUrl, string model)
    {
        Endpoint = baseUrl.TrimEnd('/');
        ApiKey = settings.ApiKey;
        Model = model;
        _system = RefinementPromptBuilder.BuildSystemPrompt(settings.Style, settings.Dictionary);
    }

    protected string Endpoint { get; }
    protected string ApiKey { get; }
    protected string Model { get; }

    public async Task<string> RefineAsync(string rawText, RefinementContext? context = null, CancellationToken cancellationToken = default)
    {
        using var request = CreateRequest(_system, RefinementPromptBuilder.BuildUserMessage(rawText, context));
        using var response = await Http.SendAsync(request, cancellationToken).ConfigureAwait(false);
        var body = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
        if (!response.IsSuccessStatusCode)
            throw new HttpRequestException(
                $"AI cleanup failed: {(int)response.StatusCode} {response.StatusCode}: {body}", null, response.StatusCode);

        using var reply = JsonDocument.Parse(body);
        return ReadText(reply.RootElement);
    }

    /// <summary>Builds the POST for this wire format, with its path, key header and body.</summary>
    protected abstract HttpRequestMessage CreateRequest(string systemPrompt, string userMessage);

    /// <summary>Takes the model's text out of a successful reply.</summary>
    protected abstract string ReadText(JsonElement reply);

    protected static HttpRequestMessage Post(string url, object body)
        => new(HttpMethod.Post, url) { Content = JsonContent.Create(body) };
}
