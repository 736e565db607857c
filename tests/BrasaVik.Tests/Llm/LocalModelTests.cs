using BrasaVik.Abstractions.Settings;
using BrasaVik.Core.Llm;
using Microsoft.Extensions.Logging.Abstractions;

namespace BrasaVik.Tests.Llm;

public class LocalModelTests
{
    [Fact]
    public async Task Without_a_downloaded_gguf_there_is_no_default_model_and_nothing_loads()
    {
        var dir = Directory.CreateTempSubdirectory("brasavik-llm-").FullName;
        try
        {
            // Only the ModelsDirectory getter answers; every other resolver member returns null,
            // so models are looked for in the temp directory alone.
            var resolver = Fake<IStoragePathResolver>.Of((m, _) => m.Name == "get_ModelsDirectory" ? dir : null);
            // The HTTP handler throws on any request, so listing models and resolving the default
            // here must not touch the network.
            var manager = new LocalModelManager(resolver, new StubHttpClientFactory(new StubHandler((_, _) => throw new InvalidOperationException())), NullLogger<LocalModelManager>.Instance);
            var models = await manager.GetRecommendedModelsAsync();
            Assert.All(models, m => Assert.False(m.IsDownloaded));
            Assert.Null(await manager.GetDefaultModelPathAsync());

            var local = new LlamaSharpLocalService(NullLogger<LlamaSharpLocalService>.Instance);
            // A path with no file on disk throws FileNotFoundException and leaves the service
            // uninitialized.
            await Assert.ThrowsAsync<FileNotFoundException>(() => local.InitializeAsync(models[0].LocalPath));
            Assert.False(local.IsInitialized);

            // A one-byte file counts as downloaded; with only models[1] present it becomes the
            // default.
            Directory.CreateDirectory(Path.GetDirectoryName(models[1].LocalPath)!);
            await File.WriteAllTextAsync(models[1].LocalPath, "x");
            Assert.Equal(models[1].LocalPath, await manager.GetDefaultModelPathAsync());
            await manager.DeleteModelAsync(models[1].LocalPath);
            Assert.Null(await manager.GetDefaultModelPathAsync());
        }
        finally { Directory.Delete(dir, true); }
    }
}
