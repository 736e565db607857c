using System.Net;
using System.Reflection;
using System.Text;
using BrasaVik.Abstractions.Settings;

namespace BrasaVik.Tests.Llm;

/// <summary>Interface double whose methods answer through one delegate (default: default value / completed task).</summary>
public class Fake<T> : DispatchProxy where T : class
{
    private Func<MethodInfo, object?[], object?>? _answer;

    public static T Of(Func<MethodInfo, object?[], object?>? answer = null)
    {
        var proxy = Create<T, Fake<T>>();
        ((Fake<T>)(object)proxy)._answer = answer;
        return proxy;
    }

    protected override object? Invoke(MethodInfo? method, object?[]? args)
    {
        // When there is no delegate, or it returns null, the return type decides a default.
        var result = _answer?.Invoke(method!, args ?? []);
        if (result is not null || method!.ReturnType == typeof(void)) return result;
        if (method.ReturnType == typeof(Task)) return Task.CompletedTask;
        if (method.ReturnType.IsGenericType && method.ReturnType.GetGenericTypeDefinition() == typeof(Task<>))
            return typeof(Task).GetMethod(nameof(Task.FromResult))!.MakeGenericMethod(method.ReturnType.GetGenericArguments()[0]).Invoke(null, [null]);
        return method.ReturnType.IsValueType ? Activator.CreateInstance(method.ReturnType) : null;
    }
}

/// <summary>Records each request and answers with the given function.</summary>
public sealed class StubHandler(Func<HttpRequestMessage, string, HttpResponseMessage> respond) : HttpMessageHandler
{
    public List<(HttpRequestMessage Request, string Body)> Requests { get; } = [];

    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
    {
        // The body is read here, before respond runs, so it is still recorded if the content is
        // disposed later.
        var body = request.Content is null ? "" : await request.Content.ReadAsStringAsync(cancellationToken);
        Requests.Add((request, body));
        return respond(request, body);
    }

    public static HttpResponseMessage Json(string json, HttpStatusCode status = HttpStatusCode.OK)
        => new(status) { Content = new StringContent(json, Encoding.UTF8, "application/json") };
}

public sealed class StubHttpClientFactory(HttpMessageHandler handler) : IHttpClientFactory
{
    /// <summary>
    /// disposeHandler is false, so one handler and its Requests list outlive every client created
    /// from it.
    /// </summary>
    public HttpClient CreateClient(string name) => new(handler, disposeHandler: false);
}

public static class LlmFakes
{
    public static ResolvedModelConfig Model(bool builtIn, string apiId = "gpt-4.1") => new(
        Guid.NewGuid(), builtIn ? "BrasaVik" : "Custom", "http://127.0.0.1:9/v1", "test-key", 30,
        Guid.NewGuid(), apiId, ModelCapability.TextProcessing, IsBuiltIn: builtIn, DisplayName: apiId);

    public static IAiProviderService Provider(ResolvedModelConfig? model)
        => Fake<IAiProviderService>.Of((m, _) => m.Name is "ResolveActiveModelAsync" or "ResolveModelAsync" ? Task.FromResult(model) : null);

    public static ISettingsService Settings(AppSettings? settings = null)
        => Fake<ISettingsService>.Of((m, _) => m.Name == "LoadAsync" ? Task.FromResult(settings ?? new AppSettings()) : null);
}
