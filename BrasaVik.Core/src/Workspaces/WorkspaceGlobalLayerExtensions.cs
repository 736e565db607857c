using BrasaVik.Abstractions.Workspaces;
using BrasaVik.Shared.Sync;

namespace BrasaVik.Core.Workspaces;

/// <summary>
/// Per-workspace global-layer override resolution. The override is read from the
/// workspace metadata (<c>globalLayer.personalContext</c> / <c>globalLayer.vocabulary</c>,
/// each "on", "off" or "inherit"), and the helpers resolve the personal context and
/// vocabulary layers' state and merge the vocabulary term sets (workspace terms first).
/// </summary>
public static class WorkspaceGlobalLayerExtensions
{
    /// <summary>
    /// Reads the workspace's global-layer override from its metadata blob.
    /// Missing keys and null values resolve to "inherit".</summary>
    public static WorkspaceGlobalLayerOverride GetGlobalLayerOverride(this Workspace? workspace)
    {
        // A null workspace or null metadata gives the full inherit override, so callers may pass
        // null workspaces freely.
        if (workspace?.Metadata == null)
        {
            return WorkspaceGlobalLayerOverride.Inherit;
        }

        string personalContext;
        if (!workspace.Metadata.TryGetValue("globalLayer.personalContext", out var rawPersonalContext))
        {
            personalContext = "inherit";
        }
        else
        {
            // Any other value is kept as text; values other than "on" and "off" then act like
            // inherit in the resolvers.
            personalContext = rawPersonalContext?.ToString() ?? "inherit";
        }

        string vocabulary;
        if (!workspace.Metadata.TryGetValue("globalLayer.vocabulary", out var rawVocabulary))
        {
            vocabulary = "inherit";
        }
        else
        {
            vocabulary = rawVocabulary?.ToString() ?? "inherit";
        }

        return new WorkspaceGlobalLayerOverride(personalContext, vocabulary);
    }

    /// <summary>
    /// Resolves the personal context layer's live state for this workspace:
    /// a workspace "on" forces the layer ACTIVE even under the global master OFF.
    /// "off" forces inactive regardless. "inherit" follows the master and requires
    /// a non-blank personal context.</summary>
    public static bool ResolvePersonalContextActive(
        this Workspace? workspace,
        SyncedSettingsData settings)
    {
        var mode = workspace.GetGlobalLayerOverride().PersonalContext;
        // "on" short-circuits before the master and blank checks, so it is active even with an
        // empty personal context.
        if (mode == "on") return true;
        if (mode == "off") return false;

        // Inherit (or any unrecognised value) needs both the master switch and non-whitespace
        // context text.
        return settings.GlobalLayerMaster
               && !string.IsNullOrWhiteSpace(settings.PersonalContext);
    }

    /// <summary>
    /// Resolves the global custom vocabulary layer's live state for this workspace —
    /// the vocabulary analog of <see cref="ResolvePersonalContextActive"/>. A workspace
    /// "on" forces it ACTIVE even under the global master OFF; "off" forces inactive;
    /// "inherit" follows the master and additionally requires terms in either the
    /// workspace or the global custom vocabulary.</summary>
    public static bool ResolveVocabularyActive(
        this Workspace? workspace,
        SyncedSettingsData settings)
    {
        var mode = workspace.GetGlobalLayerOverride().Vocabulary;
        if (mode == "on") return true;
        if (mode == "off") return false;

        if (!settings.GlobalLayerMaster) return false;
        // With a null workspace or null Vocabularies, only the global vocabulary count decides.
        return workspace?.Vocabularies?.Count > 0 || settings.CustomVocabulary.Count > 0;
    }

    /// <summary>
    /// The 4-way vocabulary composition, computed from the global master, the
    /// workspace's effective override, and whether the ASR is cloud-based (which
    /// additionally requires the cloud vocabulary setting).
    /// </summary>
    public static VocabularyComposition ResolveVocabularyComposition(
        this Workspace? workspace,
        SyncedSettingsData settings,
        bool isCloudAsr)
    {
        var mode = workspace.GetGlobalLayerOverride().Vocabulary;
        // Local ASR always allows global terms; cloud ASR also needs CustomVocabularyCloud.
        // Example: cloud ASR with the cloud setting off gives globalEligible false.
        var cloudAllowed = !isCloudAsr || settings.CustomVocabularyCloud;
        var globalEligible = settings.GlobalLayerMaster && cloudAllowed;

        // Workspace override wins first: off / on forces that branch,
        // then the global eligibility decides for the "inherit" default.
        return mode switch
        {
            "off" => VocabularyComposition.WorkspaceOnly,
            "on" => cloudAllowed
                ? VocabularyComposition.ForcedGlobalPlusWorkspace : VocabularyComposition.WorkspaceOnly,
            _ => globalEligible
                ? VocabularyComposition.WorkspacePlusGlobal : VocabularyComposition.WorkspaceOnly,
        };
    }

    /// <summary>
    /// Merges workspace terms with global Term values; workspace entries come first so they win on
    /// case-insensitive duplicates and survive the 50-item cap.
    /// </summary>
    public static IReadOnlyList<string> MergeVocabularyTerms(
        this Workspace? workspace,
        IEnumerable<VocabEntry> globalVocabulary)
    {
        var globalTerms = globalVocabulary.Select(entry => entry.Term);
        return workspace?.Vocabularies is { Count: > 0 } terms
            ? MergeVocabularyValues(terms, globalTerms)
            : MergeVocabularyValues(Array.Empty<string>(), globalTerms);
    }

    /// <summary>
    /// Known-token denominator for LLM transformers: workspace terms first, then canonical global terms.
    /// </summary>
    public static IReadOnlyList<string> MergeKnownTerms(
        this Workspace? workspace,
        IEnumerable<VocabEntry> globalVocabulary)
    {
        // Uses Canonical rather than Term, so spelling variants map to their canonical form in the
        // known-token list.
        var canonicals = globalVocabulary.Select(entry => entry.Canonical);
        return workspace?.Vocabularies is { Count: > 0 } terms
            ? MergeVocabularyValues(terms, canonicals)
            : MergeVocabularyValues(Array.Empty<string>(), canonicals);
    }

    /// <summary>
    /// Trims each value, drops null or blank ones, and keeps the first spelling of case-insensitive
    /// duplicates. Example: " API", "api" gives ["API"].
    /// </summary>
    private static IReadOnlyList<string> MergeVocabularyValues(
        IEnumerable<string> workspaceTerms,
        IEnumerable<string> globalValues)
    {
        var merged = new List<string>();
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var raw in workspaceTerms.Concat(globalValues))
        {
            var trimmed = raw?.Trim();
            if (string.IsNullOrEmpty(trimmed)) continue;
            if (!seen.Add(trimmed)) continue;
            merged.Add(trimmed);
        }
        // Prompt builders append this merged list directly, so keep it bounded.
        return merged.Count <= 50 ? merged : merged.Take(50).ToList();
    }
}
