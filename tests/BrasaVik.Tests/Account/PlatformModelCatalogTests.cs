using System.Net;
using System.Text;
using BrasaVik.Abstractions.Settings;
using BrasaVik.Core.Services;
using BrasaVik.Core.Settings;
using BrasaVik.Tests.Asr;
using BrasaVik.Tests.Sync;
using Microsoft.Extensions.Logging.Abstractions;

namespace BrasaVik.Tests.Account;

/// <summary>Answers each request through a delegate and records the paths asked for.</summary>
sealed class RouteHandler(Func<HttpRequestMessage, (HttpStatusCode, string)> route) : HttpMessageHandler, IHttpClientFactory
{
    /// <summary>
    /// Each entry is "METHOD /path", so tests can count how often an endpoint was called.
    /// </summary>
    public List<string> Paths { get; } = [];
    /// <summary>
    /// Disposing an HttpClient made with disposeHandler: false leaves this handler alive. It can
    /// then serve later clients and keep Paths.
    /// </summary>
    public HttpClient CreateClient(string name) => new(this, disposeHandler: false);
    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
    {
        Paths.Add(request.Method + " " + request.RequestUri!.AbsolutePath);
        // A route that throws makes the send fail with that same exception, which is how the
        // offline tests work.
        var (status, body) = route(request);
        // The request body is read and discarded, so content that is serialised lazily is still
        // produced as on a real send.
        if (request.Content is not null) await request.Content.ReadAsStringAsync(ct);
        // Every answer, even an empty error body, is labelled as JSON.
        return new HttpResponseMessage(status) { Content = new StringContent(body, Encoding.UTF8, "application/json") };
    }
}

public sealed class PlatformModelCatalogTests
{
    /// <summary>
    /// asr-pro is an audio model on the pro tier, with 600 max audio seconds and a phrase list
    /// limit of 50. txt-free is a free text model with 8000 max context tokens.
    /// </summary>
    const string Models = """
        [{"id":"asr-pro","displayName":"ASR Pro","provider":"up","creator":"c","type":"audio","description":"","tier":"pro","isAvailable":true,"requiredTier":"pro",
          "metadata":{"speedRating":1,"accuracyRating":1,"localOnly":false,"maxAudioSeconds":600,"phraseListLimit":50}},
         {"id":"txt-free","displayName":"Text","provider":"up","creator":"c","type":"text","description":"","tier":"free","isAvailable":true,
          "metadata":{"speedRating":1,"accuracyRating":1,"localOnly":false,"maxContextTokens":8000}}]
        """;
    const string Active = """{"speechRecognition":{"id":"asr-pro","displayName":"","provider":"","creator":"","source":""},"textProcessing":{"id":"txt-free","displayName":"","provider":"","creator":"","source":""}}""";

    [Fact]
    public async Task Fetch_reads_models_and_defaults_then_keeps_the_cache_when_the_platform_fails()
    {
        var fail = false;
        // Once fail is set, every request answers 503.
        var http = new RouteHandler(r => fail ? (HttpStatusCode.ServiceUnavailable, "") :
            r.RequestUri!.AbsolutePath.EndsWith("/active") ? (HttpStatusCode.OK, Active) : (HttpStatusCode.OK, Models));
        var catalog = new PlatformModelCatalogService(http, new FakeSettings(new AppSettings()), NullLogger<PlatformModelCatalogService>.Instance);

        // The "audio" filter keeps only asr-pro out of the two models.
        var audio = await catalog.FetchModelsAsync("audio");
        Assert.Equal(("asr-pro", "pro", 600, 50), (audio.Single().Id, audio.Single().Tier, audio.Single().MaxAudioSeconds, audio.Single().PhraseListLimit));
        Assert.Equal(("asr-pro", "txt-free"), (catalog.DefaultAudioModelId, catalog.DefaultTextModelId));

        fail = true;
        // A forced refresh that gets 503 still returns the two cached models rather than an empty
        // list.
        Assert.Equal(2, (await catalog.FetchModelsAsync(forceRefresh: true)).Count);
        Assert.Equal(8000, catalog.GetCachedModels()[1].MaxContextTokens);
    }

    [Fact]
    public async Task Device_registration_makes_the_built_in_provider_with_the_catalog_models_and_a_later_sync_drops_stale_ones()
    {
        // A unique file per run keeps parallel tests apart. It is deleted in finally even when an
        // assertion fails.
        var db = Path.Combine(Path.GetTempPath(), $"bv-models-{Guid.NewGuid():N}.db");
        try
        {
            // The route lambda captures this local, so reassigning it later changes what the
            // catalog serves.
            var models = Models;
            var http = new RouteHandler(r => r.RequestUri!.AbsolutePath switch
            {
                "/v1/devices/register" => (HttpStatusCode.OK, """{"deviceId":"dev-1","deviceApiKey":"dk-1"}"""),
                "/v1/models/active" => (HttpStatusCode.OK, Active),
                _ => (HttpStatusCode.OK, models)
            });
            var settings = new FakeSettings(new AppSettings());
            var platform = ProgramPlatform.Create(db, settings, http);
            var catalog = new PlatformModelCatalogService(http, settings, NullLogger<PlatformModelCatalogService>.Instance);
            platform.Providers.SetCatalogService(catalog);

            Assert.Equal(DeviceRegistrationOutcome.Succeeded, (await platform.Auth.EnsureDeviceRegisteredAsync()).Outcome);
            var builtIn = (await platform.Providers.GetBuiltInProviderAsync())!;
            // The built-in provider's key is the device API key returned by registration.
            Assert.Equal("dk-1", await platform.Providers.GetApiKeyAsync(builtIn.Id));
            // Type maps to capability, audio to SpeechRecognition and text to TextProcessing. Only
            // the audio model carries MaxAudioSeconds.
            Assert.Equal([("asr-pro", "pro", ModelCapability.SpeechRecognition, (int?)600), ("txt-free", "free", ModelCapability.TextProcessing, null)],
                (await platform.Providers.GetModelsAsync(builtIn.Id)).OrderBy(m => m.ModelId).Select(m => (m.ModelId, m.Tier, m.Capabilities, m.MaxAudioSeconds)));

            // A later catalog sync, after the platform replaced the speech model.
            models = Models.Replace("\"asr-pro\"", "\"asr-next\"");
            await platform.Providers.SyncBuiltInModelsFromCatalogAsync([.. (await catalog.FetchModelsAsync(forceRefresh: true))
                .Select(m => (m.Id, m.DisplayName, m.Provider, m.Tier, m.Type, m.MaxAudioSeconds, m.MaxContextTokens))]);
            // The sync adds asr-next and removes asr-pro, which the catalog no longer lists.
            Assert.Equal(["asr-next", "txt-free"], (await platform.Providers.GetModelsAsync(builtIn.Id)).Select(m => m.ModelId).Order());
        }
        finally { File.Delete(db); }
    }
}
