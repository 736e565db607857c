using BrasaVik.Abstractions.Asr;
using BrasaVik.Abstractions.Settings;
using BrasaVik.Core.Asr;
using Microsoft.Extensions.Logging.Abstractions;

namespace BrasaVik.Tests.Asr;

public class AsrServiceFactoryTests : IDisposable
{
    private readonly TempPaths _paths = new();
    private readonly AppSettings _settings = new();
    private readonly Dictionary<string, string> _credentials = new();
    private readonly WhisperEngine _whisper = new(NullLogger<WhisperEngine>.Instance, new CpuPlatform());
    private readonly WhisperModelManager _whisperModels;
    private readonly AsrModelManager _models;

    public AsrServiceFactoryTests()
    {
        _whisperModels = new WhisperModelManager(_paths, NullLogger<WhisperModelManager>.Instance);
        _models = new AsrModelManager(_whisperModels, _paths, NullLogger<AsrModelManager>.Instance);
        // xUnit builds a new instance per test, so each test gets the tiny model written as
        // ggml-small.bin and the "small" size finds a file on disk.
        AsrFixtures.WriteTinyWhisperModel(Path.Combine(_paths.ModelsDirectory, "ggml-small.bin"));
    }

    private AsrServiceFactory Factory(ParakeetEngine? parakeet = null) => new(new FakeSettings(_settings), new FakeCredentials(_credentials),
        _whisper, _whisperModels, _models, NullLogger<CloudAsrService>.Instance, parakeetEngine: parakeet);

    [Fact]
    public async Task Whisper_model_id_loads_the_generated_model_and_transcribes_speech()
    {
        _settings.SelectedAsrModelId = "small";
        var factory = Factory();
        var service = await factory.GetServiceAsync();

        // The factory hands back the injected engine itself, not a new one.
        Assert.Same(_whisper, service);
        Assert.True(service.IsInitialized);
        Assert.Equal("Local Whisper (Small (244M))", factory.LastResolvedBackend);
        // The model has random weights, so only the presence of the text, language and
        // log-probability is checked, never the words.
        var result = await service.TranscribeAsync(AsrFixtures.SpokenPcm("hello world, this is a dictation test", _paths.AppDataDirectory), language: "en");
        Assert.NotNull(result.Text);
        Assert.Equal("en", result.Language);
        Assert.NotNull(result.AverageLogProbability);
    }

    [Theory]
    [InlineData("no-such-model")]
    [InlineData("parakeet-v3")] // no Parakeet engine instance
    public async Task Unknown_or_unserved_model_id_falls_back_to_the_configured_Whisper_size(string modelId)
    {
        _settings.SelectedAsrModelId = modelId;
        var factory = Factory();

        Assert.Same(_whisper, await factory.GetServiceAsync());
        // A fallback reports the configured size and file name, a different label from a direct
        // model id.
        Assert.Equal("Local Whisper Small (ggml-small.bin)", factory.LastResolvedBackend);
    }

    [Fact]
    public async Task Parakeet_model_is_listed_as_not_downloaded_and_its_engine_fails_on_the_missing_files()
    {
        var model = await _models.GetModelAsync("parakeet-v3");
        // Parakeet is listed in the catalog but has no local files.
        Assert.False(model!.IsDownloaded);
        Assert.Null(model.LocalPath);

        var parakeet = new ParakeetEngine(new ParakeetCpuBridge(NullLogger<ParakeetCpuBridge>.Instance), NullLogger<ParakeetEngine>.Instance);
        // Initialising from a missing directory throws FileNotFoundException and leaves the engine
        // uninitialised.
        await Assert.ThrowsAsync<FileNotFoundException>(() => parakeet.InitializeAsync(Path.Combine(_paths.ModelsDirectory, "parakeet", "parakeet-tdt-0.6b-v3")));
        Assert.False(parakeet.IsInitialized);
        var qwen = new QwenAsrEngine(NullLogger<QwenAsrEngine>.Instance);
        await Assert.ThrowsAsync<FileNotFoundException>(() => qwen.InitializeAsync(Path.Combine(_paths.ModelsDirectory, "qwen3-asr", "Qwen3-ASR-0.6B-INT8")));
        Assert.False(qwen.IsInitialized);
    }

    [Fact]
    public async Task Parakeet_cpu_bridge_decodes_tokens_and_durations_through_the_ONNX_graphs()
    {
        var dir = Path.Combine(_paths.AppDataDirectory, "parakeet");
        Directory.CreateDirectory(dir);
        AsrFixtures.Run("/usr/bin/python3", $"\"{Path.Combine(AsrFixtures.RepoRoot(), "tests", "BrasaVik.Tests", "Asr", "make-parakeet-graphs.py")}\" \"{dir}\"");
        // Per frame: token (3 = blank) and duration index (4 + frames to advance). Frame 3 is skipped by frame 2's
        // duration; frame 4 is a blank with duration 0, which still advances one frame.
        (int Token, int Duration)[] frames = [(0, 5), (1, 5), (2, 6), (1, 5), (3, 4), (3, 5)];
        // This is a 128-row by 6-column grid of 16-bit samples, with sample (row * 6 + column) at
        // byte 2 * that. Column t holds 16384 in rows Token and Duration and zero elsewhere. Frame
        // 2 (2, 6) sets samples 14 and 38, at bytes 28 and 76.
        var pcm = new byte[128 * frames.Length * 2];
        for (int t = 0; t < frames.Length; t++)
            foreach (var c in new[] { frames[t].Token, frames[t].Duration })
                BitConverter.GetBytes((short)16384).CopyTo(pcm, 2 * (c * frames.Length + t));

        using var parakeet = new ParakeetEngine(new ParakeetCpuBridge(NullLogger<ParakeetCpuBridge>.Instance), NullLogger<ParakeetEngine>.Instance);
        await parakeet.InitializeAsync(dir);
        var result = await parakeet.TranscribeAsync(pcm, language: "en");

        Assert.Equal("hello world", result.Text);
        Assert.Equal("en", result.Language);
    }

    [Fact]
    public async Task Cloud_mode_needs_the_stored_key_and_then_returns_the_cloud_service()
    {
        _settings.AsrProvider = new AsrProviderSettings { Mode = AsrProviderMode.CloudApi, ApiBaseUrl = "http://127.0.0.1:9/v1" };
        var factory = Factory();
        // Cloud mode with no stored key fails with InvalidOperationException.
        await Assert.ThrowsAsync<InvalidOperationException>(() => factory.GetServiceAsync());

        // The factory reads the cloud key under the name asr_api_key.
        _credentials["asr_api_key"] = "test-key";
        Assert.IsType<CloudAsrService>(await factory.GetServiceAsync());
        // Resolving cloud mode never initialises the local Whisper engine.
        Assert.False(_whisper.IsInitialized);
    }

    public void Dispose()
    {
        _whisper.Dispose();
        _paths.Dispose();
    }
}
