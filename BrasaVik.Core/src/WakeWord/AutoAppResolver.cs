using System.Text.Json;
using BrasaVik.Abstractions.WakeWord;
using Microsoft.Extensions.Logging;

namespace BrasaVik.Core.WakeWord;

/// <summary>
/// Resolves spoken app commands by matching against the user's app favorites.
/// Used in auto mode after the wake/action word regex matches.
/// </summary>
public sealed class AutoAppResolver : IAutoAppResolver
{
    private readonly IAppFavoritesService _favorites;
    private readonly ILogger<AutoAppResolver> _logger;

    public AutoAppResolver(IAppFavoritesService favorites, ILogger<AutoAppResolver> logger)
    {
        _favorites = favorites;
        _logger = logger;
    }

    /// <summary>
    /// Returns null when no mapping phrase is followed by a space and a non-empty app name.
    /// Otherwise returns a result whose resolved mapping is set only when the best score is at
    /// least 0.85.
    /// </summary>
    public AutoResolveResult? TryResolve(string spokenText, IReadOnlyList<CommandMapping> autoMappings)
    {
        var normalized = spokenText.Trim().ToLowerInvariant();

        // 1. Try to extract app name based on the mapping prefix
        string? tail = null;
        CommandMapping? matchedMapping = null;

        // Sort by longest first so "open" matches before a shorter prefix
        foreach (var mapping in autoMappings.OrderByDescending(m => m.SpokenPhrase.Length))
        {
            var phrase = mapping.SpokenPhrase.Trim().ToLowerInvariant();
            // Only match if there's a non-empty app name after the phrase (at least one space)
            if (normalized.StartsWith(phrase + " ", StringComparison.Ordinal))
            {
                // Skips the phrase and its single trailing space. For "open  maps", the extra
                // inner space is removed by Trim, leaving "maps".
                tail = normalized[(phrase.Length + 1)..].Trim();
                matchedMapping = mapping;
                break;
            }
        }

        // A tail of only spaces trims to empty, so it is declined here like a missing one.
        if (tail == null || string.IsNullOrEmpty(tail) || matchedMapping == null)
        {
            // No app name portion — not a command for us
            return null;
        }

        // 2. Fuzzy match the tail against app favorites
        var favorites = _favorites.GetAllAsync().GetAwaiter().GetResult();
        var (best, score, candidates) = FuzzyMatchApp(tail, favorites);

        _logger.LogDebug(
            "Auto resolve: tail=\"{Tail}\" → best=\"{Best}\" score={Score:F2}",
            tail, best?.DisplayName ?? "(none)", score);

        // Scores of 0.85 and above come only from exact, first-word or substring matches, or from
        // a Levenshtein similarity that high. For example, "spotifi" against "spotify" is one edit
        // over 7 characters, giving about 0.857.
        if (score >= 0.85 && best != null)
        {
            // High confidence — build a resolved mapping
            var paramsJson = BuildParamsJson(matchedMapping.ActionType, best.AppIdentifier, best.DisplayName);
            var resolved = new ResolvedMapping(matchedMapping.ActionType, paramsJson);

            return new AutoResolveResult(resolved, best.DisplayName, best.AppIdentifier, score, Array.Empty<string>());
        }

        // From 0.6 up to 0.85, no mapping is resolved, so the caller must confirm among the
        // candidates. Below 0.6, the candidate list is always empty because FuzzyMatchApp keeps
        // only entries scoring 0.6 or more.
        if (score >= 0.6)
        {
            // Ambiguous — return candidates for confirmation
            return new AutoResolveResult(null, best?.DisplayName, best?.AppIdentifier, score, candidates);
        }

        // No match above threshold
        return new AutoResolveResult(null, null, null, score, candidates);
    }

    /// <summary>
    /// Fuzzy-matches an input string against the user's app favorites.
    /// </summary>
    private static (AppFavorite? Best, double Score, List<string> Candidates) FuzzyMatchApp(
        string input, IReadOnlyList<AppFavorite> favorites)
    {
        // bestScore starts at 0, so an empty favorites list, or one where every score is 0, leaves
        // bestMatch null with a score of 0.
        AppFavorite? bestMatch = null;
        double bestScore = 0;
        var scoredEntries = new List<(AppFavorite Favorite, double Score)>();

        foreach (var fav in favorites)
        {
            var score = ScoreMatch(input, fav);
            // Strict greater-than means that, on a tie, the favorite listed first stays best.
            if (score > bestScore)
            {
                bestScore = score;
                bestMatch = fav;
            }

            // Candidates use the same 0.6 floor as the ambiguous band in TryResolve, so every
            // ambiguous result carries at least the best match.
            if (score >= 0.6)
                scoredEntries.Add((fav, score));
        }

        // The top five by score are kept. OrderByDescending is stable, so ties keep their
        // favorites-list order.
        var candidates = scoredEntries
            .OrderByDescending(s => s.Score)
            .Take(5)
            .Select(s => s.Favorite.DisplayName)
            .ToList();

        return (bestMatch, bestScore, candidates);
    }

    /// <summary>
    /// Scores a match between the input and an AppFavorite.
    /// Checks display name, aliases, then Levenshtein distance on each.
    /// Returns a value from 0.0 (no match) to 1.0 (exact match).
    /// </summary>
    private static double ScoreMatch(string input, AppFavorite fav)
    {
        var displayNameLower = fav.DisplayName.ToLowerInvariant();
        // The input is lowercased again here even though TryResolve already lowercases it. This
        // keeps the method correct for any caller.
        input = input.ToLowerInvariant();

        // Exact match on display name
        if (input == displayNameLower)
            return 1.0;

        // Exact match on any alias
        foreach (var alias in fav.Aliases)
        {
            if (input == alias.ToLowerInvariant())
                return 0.98;
        }

        // Input equals the first word of the display name
        var nameFirstWord = displayNameLower.Split(' ')[0];
        // The checks run in falling score order and return on the first hit, so a later,
        // higher-scoring rule can never be reached once an earlier one matches.
        if (input == nameFirstWord)
            return 0.95;

        // Display name contains input as substring
        if (displayNameLower.Contains(input))
            return 0.90;

        // Alias contains input as substring
        foreach (var alias in fav.Aliases)
        {
            if (alias.ToLowerInvariant().Contains(input))
                return 0.88;
        }

        // Levenshtein similarity — check against display name and each alias, take the best
        var bestSimilarity = LevenshteinSimilarity(input, displayNameLower);
        foreach (var alias in fav.Aliases)
        {
            var sim = LevenshteinSimilarity(input, alias.ToLowerInvariant());
            if (sim > bestSimilarity)
                bestSimilarity = sim;
        }

        // Also check similarity against each word of the display name
        foreach (var word in displayNameLower.Split(' '))
        {
            // Comparing against single words lets "maps" score 1.0 against the word "maps" inside
            // a longer name. The exact-word case only reaches this point when it is not the first
            // word and not a substring, which cannot happen, so in practice this mainly helps
            // near-misses.
            var sim = LevenshteinSimilarity(input, word);
            if (sim > bestSimilarity)
                bestSimilarity = sim;
        }

        return bestSimilarity;
    }

    /// <summary>
    /// Computes a normalized Levenshtein similarity between two strings.
    /// </summary>
    private static double LevenshteinSimilarity(string a, string b)
    {
        int distance = LevenshteinDistance(a, b);
        int maxLen = Math.Max(a.Length, b.Length);
        // Two empty strings count as identical. Otherwise the result is 1 minus edits over the
        // longer length, for example "cat" vs "cart" gives 1 - 1/4 = 0.75, and it always falls
        // between 0 and 1.
        return maxLen == 0 ? 1.0 : 1.0 - (double)distance / maxLen;
    }

    /// <summary>
    /// Classic Levenshtein (edit) distance implementation.
    /// </summary>
    private static int LevenshteinDistance(string a, string b)
    {
        int n = a.Length;
        int m = b.Length;
        var dp = new int[n + 1, m + 1];

        // Row and column zero hold the cost of building a prefix entirely from insertions or
        // deletions.
        for (int i = 0; i <= n; i++) dp[i, 0] = i;
        for (int j = 0; j <= m; j++) dp[0, j] = j;

        for (int i = 1; i <= n; i++)
        {
            for (int j = 1; j <= m; j++)
            {
                // Each cell takes the cheapest of a deletion, an insertion or a substitution,
                // where the substitution is free when the characters match. Memory is n+1 by m+1
                // cells.
                int cost = a[i - 1] == b[j - 1] ? 0 : 1;
                dp[i, j] = Math.Min(
                    Math.Min(dp[i - 1, j] + 1, dp[i, j - 1] + 1),
                    dp[i - 1, j - 1] + cost);
            }
        }

        return dp[n, m];
    }

    /// <summary>
    /// Builds the ParamsJson payload for an auto-resolved command.
    /// OpenApp uses { AppIdentifier, DisplayName }.
    /// Other action types use { AppIdentifier, DisplayName, IsManualEntry }.
    /// </summary>
    private static string BuildParamsJson(CommandActionType actionType, string appIdentifier, string displayName)
    {
        // Only OpenApp omits IsManualEntry. Every other action type gets it set to false.
        return actionType switch
        {
            CommandActionType.OpenApp => JsonSerializer.Serialize(new { AppIdentifier = appIdentifier, DisplayName = displayName }),
            _ => JsonSerializer.Serialize(new { AppIdentifier = appIdentifier, DisplayName = displayName, IsManualEntry = false })
        };
    }
}
