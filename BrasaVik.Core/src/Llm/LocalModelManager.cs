using BrasaVik.Abstractions.Llm;
using BrasaVik.Abstractions.Settings;
using Microsoft.Extensions.Logging;

namespace BrasaVik.Core.Llm;

/// <summary>
/// The recommended GGUF models for local refinement, downloaded from Hugging Face into
/// <c>{ModelsDirectory}/llm</c>.
/// </summary>
public sealed class LocalModelManager : ILocalModelManager
{
    /// <summary>
    /// Order matters: GetDefaultModelPathAsync takes the first downloaded entry, so earlier entries
    /// win. Size is only used as the progress total when the server sends no Content-Length.
    /// </summary>
    private static readonly (string Id, string Name, string Repo, string File, long Size, string Description, int Speed, int Accuracy)[] Catalog =
    [
        ("qwen2.5-1.5b-instruct", "Qwen2.5 1.5B Instruct (Q4_K_M)", "Qwen/Qwen2.5-1.5B-Instruct-GGUF", "qwen2.5-1.5b-instruct-q4_k_m.gguf", 1_120_000_000, "Small and fast; basic clean-up.", 5, 2),
        ("llama-3.2-3b-instruct", "Llama 3.2 3B Instruct (Q4_K_M)", "bartowski/Llama-3.2-3B-Instruct-GGUF", "Llama-3.2-3B-Instruct-Q4_K_M.gguf", 2_020_000_000, "Balanced speed and quality.", 4, 3),
        ("qwen2.5-7b-instruct", "Qwen2.5 7B Instruct (Q4_K_M)", "bartowski/Qwen2.5-7B-Instruct-GGUF", "Qwen2.5-7B-Instruct-Q4_K_M.gguf", 4_680_000_000, "Best quality; needs about 6 GB of memory.", 2, 5),
    ];

    private readonly IStoragePathResolver _resolver;
    private readonly IHttpClientFactory _httpClientFactory;
    private readonly ILogger<LocalModelManager> _logger;

    public LocalModelManager(IStoragePathResolver resolver, IHttpClientFactory httpClientFactory, ILogger<LocalModelManager> logger)
    {
        _resolver = resolver;
        _httpClientFactory = httpClientFactory;
        _logger = logger;
    }

    private string ModelDirectory => Path.Combine(_resolver.ModelsDirectory, "llm");

    public Task<IReadOnlyList<LlmModelInfo>> GetRecommendedModelsAsync()
    {
        // Download state is read from disk on every call, so a file removed outside the app shows
        // as not downloaded on the next call.
        IReadOnlyList<LlmModelInfo> models = Catalog.Select(m =>
        {
            var path = Path.Combine(ModelDirectory, m.File);
            return new LlmModelInfo(m.Id, m.Name, m.File, m.Size, m.Description, File.Exists(path), path, m.Speed, m.Accuracy);
        }).ToList();
        return Task.FromResult(models);
    }

    public async Task<string?> GetDefaultModelPathAsync()
        => (await GetRecommendedModelsAsync()).FirstOrDefault(m => m.IsDownloaded)?.LocalPath;

    public async Task DownloadModelAsync(string modelId, IProgress<float>? progress = null, CancellationToken cancellationToken = default)
    {
        // FirstOrDefault on a value tuple yields a default tuple, not null, so an unknown id shows
        // up as a null Id.
        var entry = Catalog.FirstOrDefault(m => m.Id == modelId);
        if (entry.Id is null) throw new ArgumentException($"Unknown local model '{modelId}'", nameof(modelId));
        Directory.CreateDirectory(ModelDirectory);
        var path = Path.Combine(ModelDirectory, entry.File);
        // An existing file at the final name counts as complete. A leftover .tmp is never checked
        // here; File.Create below overwrites it.
        if (File.Exists(path)) return;

        var url = $"https://huggingface.co/{entry.Repo}/resolve/main/{entry.File}";
        _logger.LogInformation("Downloading local LLM {ModelId} from {Url}", modelId, url);
        var http = _httpClientFactory.CreateClient();
        // The cancellation token is the only way to stop the transfer. The HttpClient default
        // timeout of 100 s would abort multi-gigabyte downloads.
        http.Timeout = Timeout.InfiniteTimeSpan;
        // ResponseHeadersRead streams the body instead of buffering the whole file in memory.
        using var response = await http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, cancellationToken);
        response.EnsureSuccessStatusCode();
        var total = response.Content.Headers.ContentLength ?? entry.Size;
        var tempPath = path + ".tmp";
        try
        {
            long done = 0;
            await using (var source = await response.Content.ReadAsStreamAsync(cancellationToken))
            await using (var target = File.Create(tempPath))
            {
                var buffer = new byte[81920];
                int read;
                while ((read = await source.ReadAsync(buffer, cancellationToken)) > 0)
                {
                    await target.WriteAsync(buffer.AsMemory(0, read), cancellationToken);
                    done += read;
                    // Example: 560,000,000 of 1,120,000,000 bytes reports 0.5.
                    progress?.Report((float)done / total);
                }
            }
            // The move happens only after the stream is fully written, so the final name never
            // holds a partial file.
            File.Move(tempPath, path, overwrite: true);
            _logger.LogInformation("Local LLM {ModelId} downloaded to {Path}", modelId, path);
        }
        catch
        {
            // Cleanup errors are swallowed so the original exception, including cancellation, is
            // what propagates.
            try { if (File.Exists(tempPath)) File.Delete(tempPath); } catch { }
            throw;
        }
    }

    public Task DeleteModelAsync(string localPath)
    {
        if (File.Exists(localPath)) File.Delete(localPath);
        return Task.CompletedTask;
    }
}
