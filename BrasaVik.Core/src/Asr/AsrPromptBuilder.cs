/*
 * Builds the text prompt and keyword lists handed to speech recognition from workspace vocabulary,
 * global custom vocabulary and caller-supplied extra terms. BuildTerms picks sources by
 * composition and concatenates them in a fixed order: workspace, then global, then extra.
 * NormalizeTerms then trims each term and drops empty terms, case-insensitive repeats and terms
 * over MaxTermChars, keeping the first occurrence. Build joins the result with ", " inside
 * MaxPromptChars, and BuildWithContext appends newline-separated context entries in whatever
 * budget remains. BuildKeywords caps the same term list at MaxKeywords, while EffectiveCharCount
 * measures the joined length without the length filter or budget.
 */
using System.Runtime.CompilerServices;
using System.Text;
using BrasaVik.Abstractions.Workspaces;
using BrasaVik.Core.Workspaces;
using BrasaVik.Shared.Sync;

namespace BrasaVik.Core.Asr;

public static class AsrPromptBuilder
{
    public const int DefaultMaiPhraseListLimit = 50;
    /// <summary>
    /// Hard cap for the whole prompt, vocabulary and context together; JoinWithinBudget and
    /// AppendContextWithinBudget both keep within it.
    /// </summary>
    public const int MaxPromptChars = 1024;
    public const int MaxContextChars = 400;
    /// <summary>
    /// Context is added only if at least this many characters are left after the vocabulary and its
    /// separating newline.
    /// </summary>
    public const int MinContextRemainingChars = 120;
    public const int MaxKeywords = 100;
    public const int MaxTermChars = 50;

    public static string? Build(
        Workspace workspace,
        SyncedSettingsData settings,
        VocabularyComposition composition,
        IEnumerable<string>? extraTerms = null)
    {
        return JoinWithinBudget(BuildTerms(workspace, settings, composition, extraTerms));
    }

    public static string? BuildWithContext(
        Workspace workspace,
        SyncedSettingsData settings,
        VocabularyComposition composition,
        IEnumerable<string>? extraTerms = null,
        string? workspaceSystemPrompt = null,
        IEnumerable<string>? domainContextEntries = null)
    {
        var vocabulary = Build(workspace, settings, composition, extraTerms);
        var contextEntries = EnumerateContextEntries(workspaceSystemPrompt, domainContextEntries);
        return AppendContextWithinBudget(vocabulary, contextEntries);
    }

    public static IReadOnlyList<string> BuildTerms(
        Workspace workspace,
        SyncedSettingsData settings,
        VocabularyComposition composition,
        IEnumerable<string>? extraTerms = null)
    {
        // Whichever source is enabled, workspace terms always come before global ones, so on a
        // case-insensitive clash the workspace spelling is kept.
        var useWorkspace = composition is
            VocabularyComposition.WorkspaceOnly or
            VocabularyComposition.WorkspacePlusGlobal or VocabularyComposition.ForcedGlobalPlusWorkspace;

        var useGlobal = composition is
            VocabularyComposition.GlobalOnly or
            VocabularyComposition.WorkspacePlusGlobal or VocabularyComposition.ForcedGlobalPlusWorkspace;

        IEnumerable<string> ordered = [];

        if (useWorkspace)
            ordered = ordered.Concat(workspace?.Vocabularies ?? new List<string>());

        if (useGlobal)
            ordered = ordered.Concat(settings.CustomVocabulary.Select(entry => entry.Canonical));

        if (extraTerms is not null)
            ordered = ordered.Concat(extraTerms);

        return NormalizeTerms(Enumerable.Select(ordered, term => new NormalizedTerm(term)), applyTermLengthFilter: true)
            .Select(term => term.Value)
            .ToList();
    }

    public static IReadOnlyList<string>? BuildKeywords(
        Workspace workspace,
        SyncedSettingsData settings,
        VocabularyComposition composition,
        IEnumerable<string>? extraTerms = null)
    {
        var terms = BuildTerms(workspace, settings, composition, extraTerms).Take(MaxKeywords).ToList();
        // Returns null rather than an empty list when normalization leaves nothing.
        return terms.Count > 0 ? terms : null;
    }

    public static IReadOnlyList<GlobalKeywordCandidate> BuildGlobalKeywordCandidates(IReadOnlyList<VocabEntry> entries)
    {
        ArgumentNullException.ThrowIfNull(entries);

        // SourceIndex is the entry's position in the unfiltered input, so it still points at the
        // right entry after duplicates are dropped: entries "a", "A", "b" give (0, "a") and (2,
        // "b").
        return NormalizeTerms(entries.Select((entry, index) => new NormalizedTerm(entry.Canonical, index)), applyTermLengthFilter: true)
            .Select(term => new GlobalKeywordCandidate(term.SourceIndex!.Value, term.Value))
            .ToList();
    }

    public static int EffectiveCharCount(
        IEnumerable<string>? workspaceTerms,
        IEnumerable<VocabEntry>? global,
        string mode)
    {
        // "off" uses workspace terms only, "on" uses both, and any other string uses global terms
        // only.
        var useWorkspace = mode is "on" or "off";
        var useGlobal = mode is not "off";
        IEnumerable<string> ordered = [];

        if (useWorkspace)
            ordered = ordered.Concat(workspaceTerms ?? Array.Empty<string>());

        if (useGlobal)
            ordered = ordered.Concat((global ?? Array.Empty<VocabEntry>()).Select(entry => entry.Canonical));

        // No length filter here, so terms longer than MaxTermChars are counted even though
        // BuildTerms drops them, and the total is not capped at MaxPromptChars.
        var deduped = NormalizeTerms(ordered.Select(term => new NormalizedTerm(term)), applyTermLengthFilter: false)
            .Select(term => term.Value);
        return string.Join(", ", deduped).Length;
    }

    private static string? JoinWithinBudget(IReadOnlyList<string> terms)
    {
        var builder = new StringBuilder();
        foreach (var term in terms)
        {
            // The first term needs no separator: with "alpha" already present, adding "beta" costs
            // 2 + 4, giving 11.
            var additionalChars = builder.Length == 0 ? term.Length : ", ".Length + term.Length;
            // Stops at the first term that does not fit, so shorter terms after it are never
            // tried.
            if (builder.Length + additionalChars > MaxPromptChars)
                break;

            if (builder.Length > 0)
                builder.Append(", ");

            builder.Append(term);
        }

        return builder.Length > 0 ? builder.ToString() : null;
    }

    private static IEnumerable<string> EnumerateContextEntries(
        string? workspaceSystemPrompt,
        IEnumerable<string>? domainContextEntries)
    {
        if (!string.IsNullOrWhiteSpace(workspaceSystemPrompt))
            yield return workspaceSystemPrompt;

        if (domainContextEntries is null)
            yield break;

        foreach (var entry in domainContextEntries)
        {
            if (!string.IsNullOrWhiteSpace(entry))
                yield return entry;
        }
    }

    private static string? AppendContextWithinBudget(string? vocabulary, IEnumerable<string> contextEntries)
    {
        // Example: a 900-character vocabulary leaves 1024 - 900 - 1 = 123, which passes the 120
        // minimum and gives min(123, 400) = 123 for context.
        var remainingVocabularyBudget = MaxPromptChars - (vocabulary?.Length ?? 0);
        if (vocabulary is not null)
            remainingVocabularyBudget -= "\n".Length;

        if (remainingVocabularyBudget < MinContextRemainingChars)
            return vocabulary;

        var contextChars = Math.Min(remainingVocabularyBudget, MaxContextChars);
        var contextBuilder = new StringBuilder();
        foreach (var entry in contextEntries)
        {
            var additionalChars = contextBuilder.Length == 0 ? entry.Length : "\n".Length + entry.Length;
            // Unlike the vocabulary loop, an entry that does not fit is skipped and later, shorter
            // entries are still tried.
            if (contextBuilder.Length + additionalChars <= contextChars)
            {
                if (contextBuilder.Length > 0)
                    contextBuilder.Append("\n");
                contextBuilder.Append(entry);
            }
        }

        if (contextBuilder.Length == 0)
            return vocabulary;

        // The vocabulary is at most MaxPromptChars, and context is limited to what remains after
        // the newline, so the combined string stays within MaxPromptChars.
        return vocabulary is null ? contextBuilder.ToString() : vocabulary + "\n" + contextBuilder;
    }

    private static IReadOnlyList<NormalizedTerm> NormalizeTerms(IEnumerable<NormalizedTerm> ordered, bool applyTermLengthFilter)
    {
        // Terms are compared after trimming and ignoring case, so " Foo" and "foo" count as one
        // term.
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var terms = new List<NormalizedTerm>();

        foreach (var entry in ordered)
        {
            var trimmedTerm = entry.Value?.Trim();
            // A term enters seen before the length check, so its repeats are dropped even when the
            // first copy is too long.
            if (string.IsNullOrEmpty(trimmedTerm) || !seen.Add(trimmedTerm))
                continue;

            if (applyTermLengthFilter && trimmedTerm.Length > MaxTermChars)
                continue;

            // The with-expression keeps SourceIndex and replaces only Value with the trimmed text.
            terms.Add(entry with { Value = trimmedTerm });
        }

        return terms;
    }

    private readonly record struct NormalizedTerm(string Value, int? SourceIndex = null);

    public readonly record struct GlobalKeywordCandidate(int SourceIndex, string Canonical);
}
