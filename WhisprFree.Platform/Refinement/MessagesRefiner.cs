using System.Text;
using System.Text.Json;
using WhisprFree.Core.Settings;

namespace WhisprFree.Platform.Refinement;

/// <summary>Cleanup through Anthropic's Messages API (Claude).</summary>
public sealed class MessagesRefiner(AppSettings settings, string baseUrl, string model)
    : LlmRefiner(settings, baseUrl, model)
{
    protected override HttpRequestMessage CreateRequest(string systemPrompt, string userMessage)
    {
        var request = Post($"{Endpoint}/messages", new
        {
            model = Model,
            // The API requires a cap; cleaned dictation is never longer than this.
            max_tokens = 4096,
            temperature = 0,
            system = systemPrompt,
            messages = new[] { new { role = "user", content = userMessage } },
        });
        request.Headers.Add("x-api-key", ApiKey);
        request.Headers.Add("anthropic-version", "2023-06-01");
        return request;
    }

    /// <summary>The reply's content is a list of blocks; the text blocks are joined.</summary>
    protected override string ReadText(JsonElement reply)
    {
        var text = new StringBuilder();
        foreach (var block in reply.GetProperty("content").EnumerateArray())
        {
            if (block.GetProperty("type").GetString() == "text")
                text.Append(block.GetProperty("text").GetString());
        }
        return text.ToString();
    }
}
