/*
 * Checks the HTTP refiners that RefinerFactory builds, using LoopbackServer. It covers the path,
 * auth headers, model, temperature and prompt text each wire format sends, how the reply text is
 * extracted, and that an error status throws with its details. AssertPrompts holds the prompt
 * checks both formats share.
 */
using System.Net;
using System.Text.Json;
using WhisprFree.Core.Refinement;
using WhisprFree.Core.Settings;
using WhisprFree.Platform.Refinement;

namespace WhisprFree.Tests;

public class RefinerTests
{
    /// <summary>
    /// Builds settings with cleanup on, a fixed key, Formal style and the single term Anya, which
    /// AssertPrompts later looks for. Model defaults to empty, leaving the provider's own default
    /// model.
    /// </summary>
    private static AppSettings Cleanup(RefinerProvider provider, string baseUrl, string model = "") => new()
    {
        RefinementEnabled = true, Provider = provider, ApiKey = "secret", Model = model,
        CustomBaseUrl = baseUrl, Style = CleanupStyle.Formal, Dictionary = ["Anya"],
    };

    [Fact]
    public async Task Claude_PostsMessagesWithKeyModelAndPrompts_AndReturnsTheReplyText()
    {
        using var server = new LoopbackServer(_ => LoopbackServer.Text(200,
            """{"content":[{"type":"text","text":"Hello, Anya."}]}"""));
        // A base URL without a trailing slash still yields /v1/messages. The Chat Completions test
        // passes one with a slash and gets /v1/chat/completions.
        var refiner = RefinerFactory.Create(Cleanup(RefinerProvider.Claude, server.BaseUrl + "/v1"))!;

        var text = await refiner.RefineAsync("hello anya", new RefinementContext("Outlook"));

        Assert.Equal("Hello, Anya.", text);
        var request = Assert.Single(server.Requests);
        Assert.Equal(("POST", "/v1/messages"), (request.Method, request.Path));
        // The Messages format sends the key in x-api-key along with a version header.
        Assert.Equal("secret", request.Headers["x-api-key"]);
        Assert.Equal("2023-06-01", request.Headers["anthropic-version"]);
        var body = JsonDocument.Parse(request.Body).RootElement;
        // With Model empty, the Claude refiner falls back to this model name.
        Assert.Equal("claude-haiku-4-5", body.GetProperty("model").GetString());
        Assert.Equal(0, body.GetProperty("temperature").GetInt32());
        // The system prompt is a top-level field here, and the user message is first in messages.
        AssertPrompts(body.GetProperty("system").GetString(), body.GetProperty("messages")[0]);
    }

    [Fact]
    public async Task ChatCompletions_PostsWithBearerKeyModelAndPrompts_AndA401Throws()
    {
        // The handler decides by the Authorization header, so the same server covers both the
        // success and the 401 case.
        using var server = new LoopbackServer(r => r.Headers["Authorization"] == "Bearer secret"
            ? LoopbackServer.Text(200, """{"choices":[{"message":{"role":"assistant","content":"Hello, Anya."}}]}""")
            : LoopbackServer.Text(401, """{"error":{"message":"invalid key"}}"""));
        var settings = Cleanup(RefinerProvider.OpenAiCompatible, server.BaseUrl + "/v1/", "local-model");

        var text = await RefinerFactory.Create(settings)!.RefineAsync("hello anya", new RefinementContext("Outlook"));

        Assert.Equal("Hello, Anya.", text);
        var request = Assert.Single(server.Requests);
        Assert.Equal(("POST", "/v1/chat/completions"), (request.Method, request.Path));
        Assert.Equal("Bearer secret", request.Headers["Authorization"]);
        var body = JsonDocument.Parse(request.Body).RootElement;
        Assert.Equal("local-model", body.GetProperty("model").GetString());
        var messages = body.GetProperty("messages");
        Assert.Equal("system", messages[0].GetProperty("role").GetString());
        // In this format the system prompt is the first message and the user message the second.
        AssertPrompts(messages[0].GetProperty("content").GetString(), messages[1]);

        // Changing the key and building a new refiner makes the server answer 401.
        settings.ApiKey = "wrong";
        var error = await Assert.ThrowsAsync<HttpRequestException>(() => RefinerFactory.Create(settings)!.RefineAsync("hi"));
        Assert.Equal(HttpStatusCode.Unauthorized, error.StatusCode);
        // The thrown exception carries both the status code and text from the error body.
        Assert.Contains("invalid key", error.Message);
    }

    [Fact]
    public void Factory_GivesNoRefiner_WhenCleanupIsOff_OrACompatibleEndpointHasNoBaseUrl()
    {
        // Turning cleanup off yields no refiner whatever the provider.
        var off = Cleanup(RefinerProvider.Groq, "");
        off.RefinementEnabled = false;
        Assert.Null(RefinerFactory.Create(off));
        // A whitespace-only base URL counts as none for a compatible endpoint. Groq with an empty
        // URL still gets a ChatCompletionsRefiner.
        Assert.Null(RefinerFactory.Create(Cleanup(RefinerProvider.OpenAiCompatible, "  ")));
        Assert.IsType<ChatCompletionsRefiner>(RefinerFactory.Create(Cleanup(RefinerProvider.Groq, "")));
    }

    private static void AssertPrompts(string? system, JsonElement userMessage)
    {
        Assert.Contains("polished and professional", system);
        Assert.Contains("Known terms (names, jargon, product names): Anya.", system);
        Assert.Equal("user", userMessage.GetProperty("role").GetString());
        var user = userMessage.GetProperty("content").GetString();
        Assert.Contains("typed into \"Outlook\"", user);
        // The transcript sits on its own lines between the markers.
        Assert.Contains("===BEGIN TRANSCRIPT===\nhello anya\n===END TRANSCRIPT===", user);
    }
}
