using System.Net;
using System.Text;
using BrasaVik.Abstractions.Settings;
using BrasaVik.Core.Services;
using BrasaVik.Core.Settings;
using BrasaVik.Tests.Asr;
using BrasaVik.Tests.Pipeline;
using Microsoft.Extensions.Logging.Abstractions;

namespace BrasaVik.Tests.Account;

/// <summary>Answers each request through a delegate and records the paths asked for.</summary>
sealed class RouteHandler(Func<HttpRequestMessage, (HttpStatusCode, string)> route) : HttpMessageHandler, IHttpClientFactory
{
    public List<string> Paths { get; } = [];
    public HttpClient CreateClient(string name) => new(this, disposeHandler: false);
    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
    {
        Paths.Add(request.Method + " " + request.RequestUri!.AbsolutePath);
        var (status, body) = route(request);
        if (request.Content is not null) await request.Content.ReadAsStringAsync(ct);
        return new HttpResponseMessage(status) { Content = new StringContent(body, Encoding.UTF8, "application/json") };
    }
}

public sealed class PlatformModelCatalogTests
{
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
        var http = new RouteHandler(r => fail ? (HttpStatusCode.ServiceUnavailable, "") :
            r.RequestUri!.AbsolutePath.EndsWith("/active") ? (HttpStatusCode.OK, Active) : (HttpStatusCode.OK, Models));
        var catalog = new PlatformModelCatalogService(http, new FakeSettings(new AppSettings()), NullLogger<PlatformModelCatalogService>.Instance);

        var audio = await catalog.FetchModelsAsync("audio");
        Assert.Equal(("asr-pro", "pro", 600, 50), (audio.Single().Id, audio.Single().Tier, audio.Single().MaxAudioSeconds, audio.Single().PhraseListLimit));
        Assert.Equal(("asr-pro", "txt-free"), (catalog.DefaultAudioModelId, catalog.DefaultTextModelId));

        fail = true;
        Assert.Equal(2, (await catalog.FetchModelsAsync(forceRefresh: true)).Count);
        Assert.Equal(8000, catalog.GetCachedModels()[1].MaxContextTokens);
    }

    [Fact]
    public async Task Catalog_sync_writes_built_in_models_with_their_tier_and_type_and_drops_stale_ones()
    {
        var db = Path.Combine(Path.GetTempPath(), $"bv-models-{Guid.NewGuid():N}.db");
        try
        {
            var service = new AiProviderService(new SqliteAiProviderRepository($"Data Source={db};Pooling=False"), new FakeSettings(new AppSettings()),
                new ApiKeyEncryptionService(Fake<ISecureCredentialStore>.New().Obj, NullLogger<ApiKeyEncryptionService>.Instance), NullLogger<AiProviderService>.Instance);
            var builtIn = new AiProvider { Name = "BrasaVik", ApiBaseUrl = "http://127.0.0.1:9/v1", IsBuiltIn = true };
            await service.CreateProviderAsync(builtIn);
            await service.CreateModelAsync(new AiModel { ProviderId = builtIn.Id, ModelId = "retired", DisplayName = "Old" });
            var catalog = new PlatformModelCatalogService(new RouteHandler(_ => (HttpStatusCode.OK, Models)),
                new FakeSettings(new AppSettings()), NullLogger<PlatformModelCatalogService>.Instance);

            await service.SyncBuiltInModelsFromCatalogAsync((await catalog.FetchModelsAsync())
                .Select(m => (m.Id, m.DisplayName, m.Provider, m.Tier, m.Type, m.MaxAudioSeconds, m.MaxContextTokens)).ToList());

            var models = (await service.GetModelsAsync(builtIn.Id)).OrderBy(m => m.ModelId)
                .Select(m => (m.ModelId, m.Tier, m.Capabilities, m.MaxAudioSeconds)).ToList();
            Assert.Equal([("asr-pro", "pro", ModelCapability.SpeechRecognition, (int?)600), ("txt-free", "free", ModelCapability.TextProcessing, null)], models);
        }
        finally { File.Delete(db); }
    }
}
