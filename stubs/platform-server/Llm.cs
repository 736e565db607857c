// Stands in for the language models: the platform's Responses API (/v1/responses) and OpenAI-compatible chat
// completions (/v1 and /openai/v1). No model runs: the reply is the user's text, unchanged.
using System.Text.Json;
using BrasaVik.Shared.Api;

namespace PlatformStandIn;

static class Llm
{
    public static void Map(WebApplication app)
    {
        var s = app.Services.GetRequiredService<Store>();
        app.MapPost("/v1/responses", async (HttpContext ctx, ResponsesApiRequest r) =>
        {
            if (s.Owner(ctx) is null) return Store.Error(401, PlatformErrorCodes.TokenInvalid, "Unknown or missing key.");
            var usage = new ResponseUsage(Words(r.Instructions) + Words(r.Input), Words(r.Input), Words(r.Instructions) + 2 * Words(r.Input));
            if (!r.Stream)
                return Results.Ok(new ResponsesApiResponse("resp_" + Guid.NewGuid().ToString("N"), r.Model,
                    [new ResponseOutput("message", "assistant", [new ResponseContent("output_text", r.Input)])], usage));
            ctx.Response.ContentType = "text/event-stream";
            foreach (var e in new object[] { new ResponseOutputTextDelta("response.output_text.delta", r.Input), new ResponseOutputTextDone("response.output_text.done", r.Input),
                         new ResponseCompletedPayload("response.completed", new ResponseCompletedData(null, usage)) })
                await ctx.Response.WriteAsync("data: " + JsonSerializer.Serialize(e, e.GetType(), JsonSerializerOptions.Web) + "\n\n");
            await ctx.Response.WriteAsync("data: [DONE]\n\n");
            return Results.Empty;
        });
        foreach (var prefix in new[] { "/v1", "/openai/v1" })
            app.MapPost(prefix + "/chat/completions", (HttpContext ctx, JsonElement body) =>
            {
                if (prefix == "/v1" && s.Owner(ctx) is null) return Store.Error(401, PlatformErrorCodes.TokenInvalid, "Unknown or missing key.");
                var user = body.GetProperty("messages").EnumerateArray().LastOrDefault(m => m.GetProperty("role").GetString() == "user");
                var text = user.ValueKind == JsonValueKind.Object ? user.GetProperty("content").ToString() : "";
                // Unlike OpenAI chat completions, this reply has no usage object, and a stream
                // request still gets this single JSON body.
                return Results.Ok(new
                {
                    id = "chatcmpl-" + Guid.NewGuid().ToString("N"), @object = "chat.completion", model = body.GetProperty("model").GetString(),
                    created = DateTimeOffset.UtcNow.ToUnixTimeSeconds(),
                    choices = new[] { new { index = 0, message = new { role = "assistant", content = text }, finish_reason = "stop" } },
                });
            });
        app.MapGet("/openai/v1/models", () => new { @object = "list", data = Platform.Models.Select(m => new { id = m.Id, @object = "model", owned_by = m.Provider }) });
    }

    static int Words(string? text) => text?.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries).Length ?? 0;
}
