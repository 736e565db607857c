using System.Text.RegularExpressions;

namespace BrasaVik.Core.Llm;

/// <summary>
/// Guards against a model that answers or invents instead of rewriting.
/// </summary>
public static class RefinementPostProcessor
{
    private static readonly Regex Word = new(@"[\p{L}\p{N}']+", RegexOptions.Compiled);
    private static readonly Regex QuestionStart = new(@"^\W*(what|who|whom|whose|where|when|why|how|which|is|are|can|could|do|does|did|will|would|should)\b", RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// <summary>
    /// Diverged when the output is empty, far shorter or longer than the input (0.3x..2.5x; 0.2x..4x
    /// with a tone or code mode, which may reword and expand), or when too few of its words come from
    /// the input (under 40%, or 10% with a tone or code mode). The word check needs at least 4 input
    /// words, the length check at least 20 input characters. Without tone or code mode, a dictated
    /// question that comes back without a question mark but with new words was answered.
    /// </summary>
    public static bool OutputDivergedFromInput(string raw, string refined, bool hasToneOrCode)
    {
        if (string.IsNullOrWhiteSpace(raw)) return false;
        if (string.IsNullOrWhiteSpace(refined)) return true;

        var ratio = (double)refined.Trim().Length / raw.Trim().Length;
        if (raw.Trim().Length >= 20 && (ratio < (hasToneOrCode ? 0.2 : 0.3) || ratio > (hasToneOrCode ? 4.0 : 2.5))) return true;

        var rawWords = Words(raw).ToHashSet();
        var outWords = Words(refined).ToList();
        if (!hasToneOrCode && QuestionStart.IsMatch(raw) && !refined.Contains('?') && outWords.Any(w => !rawWords.Contains(w))) return true;
        if (rawWords.Count < 4 || outWords.Count == 0) return false;
        var overlap = (double)outWords.Count(rawWords.Contains) / outWords.Count;
        return overlap < (hasToneOrCode ? 0.1 : 0.4);
    }

    private static IEnumerable<string> Words(string text) => Word.Matches(text).Select(m => m.Value.ToLowerInvariant());
}
