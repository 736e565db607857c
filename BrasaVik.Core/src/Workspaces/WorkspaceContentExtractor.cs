/*
 * Turns a file on disk into plain text for a workspace entry. CanHandle only answers whether an
 * extension is in the allowed set, while ExtractTextAsync checks that the file exists and is
 * within the size limit before choosing between PDF page extraction and a whole-file text read.
 */
using BrasaVik.Abstractions.Workspaces;
using System.Text;
using UglyToad.PdfPig;

namespace BrasaVik.Core.Workspaces;

/// <summary>
/// Extracts plain text from file-backed workspace entries.
/// Supports PDF (via PdfPig) and plain text files (txt, md, csv, etc.).
/// </summary>
public class WorkspaceContentExtractor : IWorkspaceContentExtractor
{
    /// <summary>
    /// Matching ignores case, so "NOTES.MD" counts as markdown.
    /// </summary>
    private static readonly HashSet<string> SupportedTextExtensions = new(StringComparer.OrdinalIgnoreCase)
    {
        ".txt", ".md", ".markdown", ".csv", ".json", ".xml", ".yaml", ".yml", ".log"
    };

    /// <summary>
    /// Copies every text extension and adds ".pdf", so a new text format only needs adding to the
    /// set above.
    /// </summary>
    private static readonly HashSet<string> SupportedExtensions = new(SupportedTextExtensions, StringComparer.OrdinalIgnoreCase)
    {
        ".pdf"
    };

    private const long MaxFileSizeBytes = 10 * 1024 * 1024; // 10 MB

    /// <inheritdoc />
    public bool CanHandle(string fileExtension)
    {
        // Accepts the extension with or without its dot: "pdf" and ".pdf" both look up ".pdf".
        var ext = fileExtension.StartsWith('.') ? fileExtension : "." + fileExtension;
        return SupportedExtensions.Contains(ext);
    }

    /// <inheritdoc />
    public async Task<string> ExtractTextAsync(string filePath)
    {
        // Path.GetExtension keeps the dot, so it matches the set entries directly; a name with no
        // extension gives an empty string and ends in the ArgumentException below.
        var ext = Path.GetExtension(filePath);
        var fileInfo = new FileInfo(filePath);

        if (!fileInfo.Exists)
            throw new FileNotFoundException($"File not found: {filePath}", filePath);

        // 10 * 1024 * 1024 = 10,485,760 bytes; a file of exactly that size passes, one byte more
        // throws.
        if (fileInfo.Length > MaxFileSizeBytes)
            throw new InvalidOperationException(
                $"File too large ({fileInfo.Length:N0} bytes, max {MaxFileSizeBytes:N0}): {Path.GetFileName(filePath)}");

        if (string.Equals(ext, ".pdf", StringComparison.OrdinalIgnoreCase))
            return ExtractPdfText(filePath);

        if (SupportedTextExtensions.Contains(ext))
            return await File.ReadAllTextAsync(filePath);

        throw new ArgumentException($"Unsupported file extension: {ext}", nameof(filePath));
    }

    private static string ExtractPdfText(string filePath)
    {
        var sb = new StringBuilder();

        using var document = PdfDocument.Open(filePath);
        // A 120-page PDF yields the text of pages 1 to 50 only.
        var pageCount = Math.Min(document.NumberOfPages, 50); // Cap at 50 pages

        // PdfPig numbers pages from 1, hence the inclusive 1..pageCount loop.
        for (var i = 1; i <= pageCount; i++)
        {
            var page = document.GetPage(i);
            var text = page.Text;
            if (!string.IsNullOrWhiteSpace(text))
            {
                // Blank pages are skipped and a newline goes only between kept pages; a PDF with
                // no text returns an empty string.
                if (sb.Length > 0) sb.AppendLine();
                sb.Append(text);
            }
        }

        return sb.ToString();
    }
}
