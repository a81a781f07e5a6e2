/*
 * Fills in the Chat Completions wire format for the shared LlmRefiner flow, which calls
 * CreateRequest, sends the request, and hands the parsed reply to ReadText.
 */
using System.Net.Http.Headers;
using System.Text.Json;
using WhisprFree.Core.Settings;

namespace WhisprFree.Platform.Refinement;

/// <summary>Cleanup through the Chat Completions API: OpenAI, Groq and any compatible endpoint.</summary>
public sealed class ChatCompletionsRefiner(AppSettings settings, string baseUrl, string model)
    : LlmRefiner(settings, baseUrl, model)
{
    protected override HttpRequestMessage CreateRequest(string systemPrompt, string userMessage)
    {
        // The prompt and dictation go as two messages, system first; temperature 0 keeps the
        // cleanup as repeatable as the service allows.
        var request = Post($"{Endpoint}/chat/completions", new
        {
            model = Model,
            temperature = 0,
            messages = new[]
            {
                new { role = "system", content = systemPrompt },
                new { role = "user", content = userMessage },
            },
        });
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", ApiKey);
        return request;
    }

    /// <summary>
    /// Only the first choice is read; null content gives an empty string, while a reply without
    /// choices throws.
    /// </summary>
    protected override string ReadText(JsonElement reply)
        => reply.GetProperty("choices")[0].GetProperty("message").GetProperty("content").GetString() ?? string.Empty;
}
