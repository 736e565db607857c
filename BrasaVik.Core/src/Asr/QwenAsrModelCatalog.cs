/*
 * Describes two offline Qwen3-ASR models and reports which of them are fully present under a
 * models directory. Catalog maps model ids to entries. GetModels walks the catalog, builds each
 * model's folder under a "qwen3-asr" subfolder and asks IsComplete whether the folder holds every
 * required path, which sets the download flag and local path. GetCatalogEntry returns the raw
 * entry, with its download URLs and hashes, for a given id. An entry either names one archive with
 * a hash and an empty Files list, or lists individual files and leaves ArchiveUrl null.
 */
using BrasaVik.Abstractions.Asr;

namespace BrasaVik.Core.Asr;

public static class QwenAsrModelCatalog
{
    // CN users gravitate to ModelScope (faster, no VPN).
    private static ModelFile ModelScopeFile(string remotePath, string localPath, long sizeBytes, string sha256)
        => new("https://www.modelscope.cn/models/sample-uploader/Qwen3-ASR-onnx/resolve/master/" + remotePath,
               localPath, sizeBytes, sha256);

    /// <summary>
    /// Keys compare ignoring case, so "QWEN3-ASR-0.6B-INT8" finds the same entry. For the 1.7B
    /// entry, RequiredPaths checks 6 of the 9 listed files, so a folder missing a file such as
    /// tokenizer/config.json still counts as complete.
    /// </summary>
    private static readonly Dictionary<string, CatalogEntry> Catalog = new(StringComparer.OrdinalIgnoreCase)
    {
        ["qwen3-asr-0.6b-int8"] = new(
            DisplayName: "Qwen3-ASR 0.6B INT8 — Native",
            DirName: "Qwen3-ASR-0.6B-INT8",
            TotalSizeBytes: 878702423,
            Description: "Native offline Qwen transcription for desktop PCs; no Python installation required.",
            Speed: 9,
            Accuracy: 8,
            ArchiveUrl: "https://github.com/k2-fsa/sherpa-onnx/releases/download/asr-models/sherpa-onnx-qwen3-asr-0.6B-int8-2026-03-25.tar.bz2",
            ArchiveSha256: "393f8a14e2f5fb96746aaab342997a40641001fbd5bf9592a080a8329178ee96",
            Files: [],
            RequiredPaths:
            [
                "conv_frontend.onnx",
                "encoder.int8.onnx",
                "decoder.int8.onnx",
                "tokenizer/merges.txt",
                "tokenizer/tokenizer_config.json",
                "tokenizer/vocab.json",
            ],
            LanguageSupport: "30 languages + 22 Chinese dialects",
            HardwareProfile: "Lower-end to high-end desktop"),
        ["qwen3-asr-1.7b-int8"] = new(
            DisplayName: "Qwen3-ASR 1.7B INT8 — High accuracy",
            DirName: "Qwen3-ASR-1.7B-INT8",
            TotalSizeBytes: 2404230105,
            Description: "Higher-accuracy native offline Qwen transcription for high-end desktop PCs.",
            Speed: 6,
            Accuracy: 10,
            ArchiveUrl: null,
            ArchiveSha256: null,
            Files:
            [
                ModelScopeFile("model_1.7B/conv_frontend.onnx", "conv_frontend.onnx", 48080441, "fa894a4ba53da6a4238f2a6ca0b09362e505d39cecbd646051b033e2e8d7e2fb"),
                ModelScopeFile("model_1.7B/encoder.int8.onnx", "encoder.int8.onnx", 314222162, "436fbd910a0c8914851e5ac1354e807be9f283d08a5da728adaa609731c41469"),
                ModelScopeFile("model_1.7B/decoder.int8.onnx", "decoder.int8.onnx", 2037458645, "c43c853fa6e97d08365cb8a5502b360b595cd43c00dc60e4d8ca7cc18cad460b"),
                ModelScopeFile("tokenizer/chat_template.json", "tokenizer/chat_template.json", 1161, "75a8cfca24f00de72d796fbfed6858fc9614ef3dabd8696684cc3bc03a9c58ff"),
                ModelScopeFile("tokenizer/config.json", "tokenizer/config.json", 6193, "76d3ae4601ce939830b2517f4a6cadb86cc51316c3900af6b020b051c21a478c"),
                ModelScopeFile("tokenizer/merges.txt", "tokenizer/merges.txt", 1671853, "8831e4f1a044471340f7c0a83d7bd71306a5b867e95fd870f74d0c5308a904d5"),
                ModelScopeFile("tokenizer/preprocessor_config.json", "tokenizer/preprocessor_config.json", 330, "45e120a4eda2c20c5d7f2ea9354e63536bf35e27aa573fb7cdf78017b378770d"),
                ModelScopeFile("tokenizer/tokenizer_config.json", "tokenizer/tokenizer_config.json", 12487, "4942d005604266809309cabc9f4e9cb89ce855d59b14681fdc0e1cc62ea26c4c"),
                ModelScopeFile("tokenizer/vocab.json", "tokenizer/vocab.json", 2776833, "ca10d7e9fb3ed18575dd1e277a2579c16d108e32f27439684afa0e10b1440910"),
            ],
            RequiredPaths:
            [
                "conv_frontend.onnx",
                "encoder.int8.onnx",
                "decoder.int8.onnx",
                "tokenizer/merges.txt",
                "tokenizer/tokenizer_config.json",
                "tokenizer/vocab.json",
            ],
            LanguageSupport: "30 languages + 22 Chinese dialects",
            HardwareProfile: "High-end desktop"),
    };

    /// <summary>
    /// LocalPath is relative to the model's own directory. SizeBytes and Sha256 are the expected
    /// size and hex SHA-256 digest of that file.
    /// </summary>
    public record ModelFile(string Url, string LocalPath, long SizeBytes, string Sha256);

    /// <summary>
    /// TotalSizeBytes is reported unchanged as the model's size. Speed and Accuracy are small
    /// scores, such as 9 and 8, copied through to AsrModelInfo as given.
    /// </summary>
    public record CatalogEntry(
        string DisplayName,
        string DirName,
        long TotalSizeBytes,
        string Description,
        int Speed,
        int Accuracy,
        string? ArchiveUrl,
        string? ArchiveSha256,
        ModelFile[] Files,
        string[] RequiredPaths,
        string LanguageSupport,
        string HardwareProfile);

    public static IReadOnlyList<AsrModelInfo> GetModels(string modelsDirectory)
    {
        // With modelsDirectory "C:\m", the 0.6B model is looked for in
        // "C:\m\qwen3-asr\Qwen3-ASR-0.6B-INT8".
        var qwenDirectory = Path.Combine(modelsDirectory, "qwen3-asr");
        return Catalog.Select(pair =>
        {
            var entry = pair.Value;
            var directory = Path.Combine(qwenDirectory, entry.DirName);
            // The filesystem is probed on every call and nothing is cached, so a folder completed
            // after an earlier call shows as downloaded the next time.
            var isAvailable = IsComplete(directory, entry);
            // The catalog key becomes the Id. The folder name fills FileName. The Hugging Face
            // fields are empty because entries carry no repository. LocalPath stays null unless
            // the folder is complete.
            return new AsrModelInfo(
                Id: pair.Key,
                DisplayName: entry.DisplayName,
                Engine: "qwen3-asr",
                FileName: entry.DirName,
                SizeBytes: entry.TotalSizeBytes,
                Description: entry.Description,
                IsDownloaded: isAvailable,
                LocalPath: isAvailable ? directory : null,
                Speed: entry.Speed,
                Accuracy: entry.Accuracy,
                HuggingFaceRepo: string.Empty,
                HuggingFacePath: string.Empty,
                LanguageSupport: entry.LanguageSupport);
        }).ToList();
    }

    /// <summary>
    /// An unknown id yields null rather than an exception.
    /// </summary>
    public static CatalogEntry? GetCatalogEntry(string modelId)
        => Catalog.TryGetValue(modelId, out var entry) ? entry : null;

    /// <summary>
    /// Only existence is checked: a file that is truncated or has a wrong hash still passes, and a
    /// required path may exist as a directory instead of a file. If RequiredPaths were empty, an
    /// existing folder alone would count as complete.
    /// </summary>
    public static bool IsComplete(string modelDirectory, CatalogEntry entry)
        => Directory.Exists(modelDirectory)
        && entry.RequiredPaths.All(path =>
            File.Exists(Path.Combine(modelDirectory, path))
            || Directory.Exists(Path.Combine(modelDirectory, path)));
}
