using BrasaVik.Abstractions.Llm;
using BrasaVik.Abstractions.Settings;
using BrasaVik.Core.Llm;
using BrasaVik.Core.Llm.Clients;
using Microsoft.Extensions.Logging.Abstractions;

namespace BrasaVik.Tests.Llm;

public class LlmRefinementTests
{
    private const string Raw = "um so the meeting is moved to thursday at three";
    private const string Refined = "The meeting is moved to Thursday at three.";
    private static readonly RefinementContext Context = new("Notepad", "");

    /// <summary>
    /// Both services get the same cache and the same handler, so every request is recorded in one
    /// list whichever path is routed.
    /// </summary>
    private static RoutingLlmRefinementService Routing(ResolvedModelConfig model, StubHandler handler, LlmResponseCache? cache = null)
    {
        var settings = LlmFakes.Settings();
        var provider = LlmFakes.Provider(model);
        cache ??= new LlmResponseCache();
        var responses = new ResponsesApiRefinementService(provider, settings, new TonePresetResolver(), cache,
            new StubHttpClientFactory(handler), NullLogger<ResponsesApiRefinementService>.Instance);
        var sk = new SemanticKernelRefinementService(settings, Fake<ISecureCredentialStore>.Of(), NullLogger<SemanticKernelRefinementService>.Instance,
            new TonePresetResolver(), cache, aiProviderService: provider, httpHandler: handler);
        return new RoutingLlmRefinementService(provider, responses, sk, NullLogger<RoutingLlmRefinementService>.Instance);
    }

    /// <summary>
    /// With $$$ the JSON braces stay literal and {{{text}}} interpolates. The text is inserted
    /// unescaped, so it must hold no quotes or backslashes.
    /// </summary>
    private static string ResponsesJson(string text) =>
        $$$"""{"id":"r1","model":"m","output":[{"type":"message","role":"assistant","content":[{"type":"output_text","text":"{{{text}}}"}]}],"usage":{"input_tokens":1,"output_tokens":1,"total_tokens":2}}""";

    private static string ChatJson(string text) =>
        $$$"""{"id":"c1","object":"chat.completion","created":1,"model":"m","choices":[{"index":0,"message":{"role":"assistant","content":"{{{text}}}"},"finish_reason":"stop"}],"usage":{"prompt_tokens":1,"completion_tokens":1,"total_tokens":2}}""";

    [Fact]
    public async Task Built_in_model_goes_to_the_responses_api()
    {
        var handler = new StubHandler((_, _) => StubHandler.Json(ResponsesJson(Refined)));
        var result = await Routing(LlmFakes.Model(builtIn: true), handler).RefineAsync(Raw, Context);

        Assert.Equal(Refined, result.RefinedText);
        Assert.False(result.IsRawFallback);
        var (request, body) = Assert.Single(handler.Requests);
        // The URL is the fake model's base URL with "/responses" appended.
        Assert.Equal("http://127.0.0.1:9/v1/responses", request.RequestUri!.ToString());
        Assert.Equal("Bearer test-key", request.Headers.Authorization!.ToString());
        Assert.Contains("[RAW TRANSCRIPTION]", body);
        Assert.Contains("\"max_output_tokens\"", body);
    }

    [Fact]
    public async Task Custom_provider_goes_to_chat_completions()
    {
        var handler = new StubHandler((_, _) => StubHandler.Json(ChatJson(Refined)));
        var result = await Routing(LlmFakes.Model(builtIn: false), handler).RefineAsync(Raw, Context);

        Assert.Equal(Refined, result.RefinedText);
        Assert.False(result.IsRawFallback);
        var (request, body) = Assert.Single(handler.Requests);
        Assert.Equal("http://127.0.0.1:9/v1/chat/completions", request.RequestUri!.ToString());
        Assert.Contains("[RAW TRANSCRIPTION]", body);
    }

    [Fact]
    public async Task Responses_stream_reports_growing_text_and_repeat_is_cached()
    {
        var sse = "data: {\"type\":\"response.output_text.delta\",\"delta\":\"The meeting is moved \"}\n\n"
                + "data: {\"type\":\"response.output_text.delta\",\"delta\":\"to Thursday at three.\"}\n\n"
                + "data: {\"type\":\"response.completed\"}\n\ndata: [DONE]\n\n";
        var handler = new StubHandler((_, _) => new HttpResponseMessage { Content = new StringContent(sse) });
        var routing = Routing(LlmFakes.Model(builtIn: true), handler);
        var tokens = new List<string>();

        var result = await routing.RefineStreamingAsync(Raw, Context, tokens.Add);
        // The same input and context are served from the cache, so no second request is sent.
        var again = await routing.RefineAsync(Raw, Context);

        Assert.Equal(Refined, result.RefinedText);
        // Each callback receives the text accumulated so far, not the single delta.
        Assert.Equal(["The meeting is moved ", Refined], tokens);
        Assert.Contains("\"stream\":true", handler.Requests[0].Body);
        Assert.Equal(Refined, again.RefinedText);
        Assert.Single(handler.Requests);
    }

    [Fact]
    public async Task Answer_instead_of_rewrite_and_quota_are_handled()
    {
        var answering = new StubHandler((_, _) => StubHandler.Json(ResponsesJson("Sure! I have updated your calendar and notified everyone involved for you.")));
        var diverged = await Routing(LlmFakes.Model(builtIn: true), answering).RefineAsync(Raw, Context);
        // An answer instead of a rewrite falls back to the raw transcription.
        Assert.True(diverged.IsRawFallback);
        Assert.Equal(Raw, diverged.RefinedText);

        var quota = new StubHandler((_, _) => StubHandler.Json("""{"error":{"code":"monthly_llm_quota"}}""", System.Net.HttpStatusCode.TooManyRequests));
        // A 429 carrying an error code surfaces as an exception holding that code, not as a raw
        // fallback.
        var ex = await Assert.ThrowsAsync<BrasaVik.Core.PlatformQuotaExceededException>(() => Routing(LlmFakes.Model(builtIn: true), quota).RefineAsync(Raw, Context));
        Assert.Equal("monthly_llm_quota", ex.ErrorCode);
    }

    [Fact]
    public async Task Command_mode_rewrites_selection_through_the_routed_chat_client()
    {
        var handler = new StubHandler((_, _) => StubHandler.Json(ChatJson("Bonjour tout le monde")));
        var factory = new StubHttpClientFactory(handler);
        var router = new LlmChatClientRouter(new ResponsesApiChatClient(factory, NullLogger<ResponsesApiChatClient>.Instance),
            new ChatCompletionsChatClient(factory, NullLogger<ChatCompletionsChatClient>.Instance), NullLogger<LlmChatClientRouter>.Instance);
        var service = new CommandModeService(router, LlmFakes.Provider(LlmFakes.Model(builtIn: false)), NullLogger<CommandModeService>.Instance);

        var result = await service.ExecuteAsync("translate to French", "Hello everyone", Context);

        Assert.Equal("Bonjour tout le monde", result.RefinedText);
        Assert.EndsWith("/chat/completions", handler.Requests[0].Request.RequestUri!.AbsolutePath);
        // The body is JSON, so the prompt's newlines appear as escaped \n.
        Assert.Contains("[TEXT]\\nHello everyone\\n[/TEXT]", handler.Requests[0].Body);
        // Only the first 40 characters are compared. Later parts of the prompt may contain
        // characters that JSON escaping changes.
        Assert.Contains(RefinementPrompts.CommandModePrompt[..40], handler.Requests[0].Body);
    }

    [Fact]
    public async Task Command_mode_without_any_model_leaves_selection()
    {
        // No model resolves, and the fake chat client only returns defaults, so the selection
        // comes back unchanged as a raw fallback.
        var service = new CommandModeService(Fake<ILlmChatClient>.Of(), LlmFakes.Provider(null), NullLogger<CommandModeService>.Instance,
            new LlamaSharpLocalService(NullLogger<LlamaSharpLocalService>.Instance));
        var result = await service.ExecuteAsync("make it shorter", "Some selected text", Context);
        Assert.True(result.IsRawFallback);
        Assert.Equal("Some selected text", result.RefinedText);
    }
}
