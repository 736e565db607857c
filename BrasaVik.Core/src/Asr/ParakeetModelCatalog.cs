using BrasaVik.Abstractions.Asr;

namespace BrasaVik.Core.Asr;

/// <summary>
/// Static catalog of the Parakeet TDT models (ONNX export: nemo128 preprocessor, encoder,
/// decoder-joint, vocab). Sizes are estimates used for progress only.
/// </summary>
public static class ParakeetModelCatalog
{
    /// <summary>
    /// Lookups ignore case, so "Parakeet-V3" finds this entry.
    /// </summary>
    private static readonly Dictionary<string, CatalogEntry> Catalog = new(StringComparer.OrdinalIgnoreCase)
    {
        ["parakeet-v3"] = new(
            DisplayName: "Parakeet TDT 0.6B v3",
            DirName: "parakeet-tdt-0.6b-v3",
            HuggingFaceRepo: "istupakov/parakeet-tdt-0.6b-v3-onnx",
            Description: "Fast multilingual on-device transcription (25 European languages).",
            Speed: 9,
            Accuracy: 8,
            LanguageSupport: "25 European languages",
            Files:
            [
                new("nemo128.onnx", "nemo128.onnx", 140_000),
                new("encoder-model.int8.onnx", "encoder-model.int8.onnx", 652_000_000),
                new("decoder_joint-model.int8.onnx", "decoder_joint-model.int8.onnx", 18_200_000),
                new("vocab.txt", "vocab.txt", 94_000),
            ]),
    };

    /// <summary>
    /// HuggingFacePath is the name in the repo and LocalName is the name on disk; the two are equal
    /// in every entry here.
    /// </summary>
    public record CatalogFile(string HuggingFacePath, string LocalName, long SizeBytes);

    public record CatalogEntry(
        string DisplayName,
        string DirName,
        string HuggingFaceRepo,
        string Description,
        int Speed,
        int Accuracy,
        string LanguageSupport,
        CatalogFile[] Files)
    {
        /// <summary>
        /// For v3: 140,000 + 652,000,000 + 18,200,000 + 94,000 = 670,434,000 bytes.
        /// </summary>
        public long TotalSizeBytes => Files.Sum(f => f.SizeBytes);
    }

    /// <summary>
    /// A model is downloaded only when every catalog file is on disk under models/parakeet/DirName.
    /// </summary>
    public static IReadOnlyList<AsrModelInfo> GetModels(string modelsDirectory) =>
        Catalog.Select(pair =>
        {
            var entry = pair.Value;
            var directory = Path.Combine(modelsDirectory, "parakeet", entry.DirName);
            // A partial download counts as not downloaded, and LocalPath is then null.
            var isDownloaded = entry.Files.All(f => File.Exists(Path.Combine(directory, f.LocalName)));
            // HuggingFacePath is left empty because the per-file paths live in Files.
            return new AsrModelInfo(
                Id: pair.Key,
                DisplayName: entry.DisplayName,
                Engine: "parakeet",
                FileName: entry.DirName,
                SizeBytes: entry.TotalSizeBytes,
                Description: entry.Description,
                IsDownloaded: isDownloaded,
                LocalPath: isDownloaded ? directory : null,
                Speed: entry.Speed,
                Accuracy: entry.Accuracy,
                HuggingFaceRepo: entry.HuggingFaceRepo,
                HuggingFacePath: string.Empty,
                LanguageSupport: entry.LanguageSupport);
        }).ToList();

    /// <summary>
    /// Unknown ids return null instead of throwing.
    /// </summary>
    public static CatalogEntry? GetCatalogEntry(string modelId)
        => Catalog.TryGetValue(modelId, out var entry) ? entry : null;
}
