// Stand-in for the LLM services behind WhisprFree's AI cleanup (Claude's Messages API and the
// Chat Completions API of OpenAI, Groq and compatible servers), which can't be reached here. It
// is not an LLM: it answers both wire formats on 127.0.0.1 and really cleans the transcript with
// fixed rules (drops um/uh/er/ah, collapses spaces, capitalises, ends with a full stop), so the
// app's cleanup path can be run end to end against this machine.
// Usage: dotnet run --project stubs/LlmStandIn -- <port>
using System.Net;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

var port = args.Length > 0 ? int.Parse(args[0]) : 8089;
using var listener = new HttpListener();
listener.Prefixes.Add($"http://127.0.0.1:{port}/");
listener.Start();
Console.WriteLine($"LLM stand-in listening on http://127.0.0.1:{port}/v1");

while (true)
{
    var context = await listener.GetContextAsync();
    var request = context.Request;
    var path = request.Url!.AbsolutePath.TrimEnd('/');
    var isMessages = path == "/v1/messages";
    int status;
    JsonObject reply;

    if (request.HttpMethod != "POST" || !(isMessages || path == "/v1/chat/completions"))
    {
        (status, reply) = (404, Error(isMessages, "not_found_error", $"no endpoint {request.HttpMethod} {path}"));
    }
    else
    {
        using var reader = new StreamReader(request.InputStream);
        JsonObject? body;
        try { body = JsonNode.Parse(await reader.ReadToEndAsync()) as JsonObject; }
        catch (JsonException) { body = null; }
        var key = isMessages ? request.Headers["x-api-key"] : request.Headers["Authorization"]?.Replace("Bearer", "").Trim();
        var transcript = body is null ? null : Transcript(body);
        var model = body?["model"]?.GetValue<string>() ?? "";

        if (body is null)
            (status, reply) = (400, Error(isMessages, "invalid_request_error", "the body is not a JSON object"));
        else if (string.IsNullOrWhiteSpace(key))
            (status, reply) = (401, Error(isMessages, "authentication_error", "missing API key"));
        else if (transcript is null)
            (status, reply) = (400, Error(isMessages, "invalid_request_error", "the last user message has no transcript block"));
        else if (isMessages)
            (status, reply) = (200, new JsonObject
            {
                ["id"] = "msg_standin", ["type"] = "message", ["role"] = "assistant", ["model"] = model,
                ["content"] = new JsonArray(new JsonObject { ["type"] = "text", ["text"] = Clean(transcript) }),
                ["stop_reason"] = "end_turn",
            });
        else
            (status, reply) = (200, new JsonObject
            {
                ["id"] = "chatcmpl-standin", ["object"] = "chat.completion", ["model"] = model,
                ["choices"] = new JsonArray(new JsonObject
                {
                    ["index"] = 0,
                    ["message"] = new JsonObject { ["role"] = "assistant", ["content"] = Clean(transcript) },
                    ["finish_reason"] = "stop",
                }),
            });
    }

    var bytes = Encoding.UTF8.GetBytes(reply.ToJsonString());
    try
    {
        context.Response.StatusCode = status;
        context.Response.ContentType = "application/json";
        context.Response.ContentLength64 = bytes.Length;
        await context.Response.OutputStream.WriteAsync(bytes);
        context.Response.Close();
        Console.WriteLine($"{request.HttpMethod} {path} -> {status}");
    }
    catch (ObjectDisposedException)
    {
        // The listener has answered this request itself (off Windows, 411 to a POST without a Content-Length).
    }
}

// Each API's error shape: Messages wraps it in a typed envelope, Chat Completions in "error".
static JsonObject Error(bool isMessages, string type, string message)
{
    var error = new JsonObject { ["type"] = type, ["message"] = message };
    return isMessages ? new JsonObject { ["type"] = "error", ["error"] = error } : new JsonObject { ["error"] = error };
}

// The text between the markers of the last user message; content may be a string or text blocks.
static string? Transcript(JsonNode body)
{
    var user = body["messages"]?.AsArray().LastOrDefault(m => m?["role"]?.GetValue<string>() == "user");
    var content = user?["content"];
    var text = content is JsonArray blocks
        ? string.Concat(blocks.Select(b => b?["text"]?.GetValue<string>()))
        : content?.GetValueKind() == JsonValueKind.String ? content.GetValue<string>() : null;
    var match = text is null ? null : Regex.Match(text, @"===BEGIN TRANSCRIPT===\n?(.*?)\n?===END TRANSCRIPT===", RegexOptions.Singleline);
    return match is { Success: true } ? match.Groups[1].Value : null;
}

static string Clean(string text)
{
    var lines = text.Split('\n').Select(line =>
    {
        line = Regex.Replace(line, @"\b(?:um|uh|er|ah)\b[,.]?", "", RegexOptions.IgnoreCase);
        return Regex.Replace(line, @" {2,}", " ").Trim();
    });
    var cleaned = string.Join("\n", lines).Trim();
    if (cleaned.Length == 0) return cleaned;
    cleaned = char.ToUpperInvariant(cleaned[0]) + cleaned[1..];
    return cleaned[^1] is '.' or '!' or '?' ? cleaned : cleaned + ".";
}
