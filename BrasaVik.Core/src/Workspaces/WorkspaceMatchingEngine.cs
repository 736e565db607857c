/*
 * Picks the active workspace that best fits the foreground context by scoring each workspace's
 * tags against a window title, an application name and a bundle identifier. FindBestMatch cleans
 * the title and app name, adds up a score per tag and keeps the workspace with the highest
 * positive total. Per-tag text scores come from ScoreTagAgainstText, which tries a substring
 * match, then a word match after stripping trailing digits, then an edit-distance match. The other
 * helpers do the trimming, word splitting and Levenshtein distance.
 */
using BrasaVik.Abstractions.Workspaces;

namespace BrasaVik.Core.Workspaces;

/// <summary>
/// Internal heuristic matching engine that automatically 
/// resolves a workspace association based on active window contexts.
/// </summary>
internal static class WorkspaceMatchingEngine
{
    /// <summary>
    /// Finds the single best match among active workspaces based on window title, app name, and bundleId.
    /// </summary>
    /// <param name="activeWorkspaces">The list of active workspaces to consider.</param>
    /// <param name="windowTitle">The foreground window title query text.</param>
    /// <param name="appName">The running application name identity text.</param>
    /// <param name="bundleId">Cross-platform bundleId signature if available (e.g. macOS native bundle bundle:com.apple.Safari).</param>
    /// <returns>The matching single highest-weighted workspace, or null if no association exists.</returns>
    public static Workspace? FindBestMatch(
        IReadOnlyList<Workspace> activeWorkspaces,
        string? windowTitle,
        string? appName = null,
        string? bundleId = null)
    {
        if (activeWorkspaces.Count == 0) return null;

        // CleanText drops leading and trailing non-alphanumerics and yields null for blank input,
        // so "— Inbox (3) —" becomes "Inbox (3".
        var cleanWindow = CleanText(windowTitle ?? string.Empty);
        var cleanApp = CleanText(appName ?? string.Empty);

        if (string.IsNullOrEmpty(cleanWindow) && string.IsNullOrEmpty(cleanApp) && string.IsNullOrEmpty(bundleId))
        {
            return null;
        }

        Workspace? bestMatch = null;
        int bestMatchWeight = 0;

        foreach (var ws in activeWorkspaces)
        {
            int currentWeight = 0;

            foreach (var tag in ws.Tags)
            {
                if (string.IsNullOrWhiteSpace(tag)) continue;
                var cleanTag = tag.Trim();

                // A tag "bundle:com.apple.Safari" matching bundleId "com.apple.Safari" in any case
                // adds twice the full tag length, 23 * 2 = 46, and skips text scoring for that
                // tag.
                if (!string.IsNullOrEmpty(bundleId) && 
                    cleanTag.StartsWith("bundle:", StringComparison.OrdinalIgnoreCase) &&
                    string.Equals(cleanTag.Substring("bundle:".Length), bundleId, StringComparison.OrdinalIgnoreCase))
                {
                    currentWeight += cleanTag.Length * 2;
                    continue;
                }

                int windowScore = 0;
                if (!string.IsNullOrEmpty(cleanWindow))
                {
                    windowScore = ScoreTagAgainstText(cleanTag, cleanWindow);
                }

                int appScore = 0;
                if (!string.IsNullOrEmpty(cleanApp))
                {
                    appScore = ScoreTagAgainstText(cleanTag, cleanApp);
                }

                // The title score wins. The app name counts only when the title gave nothing, and
                // then it counts one point less with a floor of 1, so tag "Slack" matching app
                // "Slack" but not the title adds 4 rather than 5.
                if (windowScore > 0)
                {
                    currentWeight += windowScore;
                }
                else if (appScore > 0)
                {
                    currentWeight += Math.Max(1, appScore - 1);
                }
            }

            // The strict comparison keeps the earlier workspace on a tie and never picks a
            // workspace scoring 0.
            if (currentWeight > bestMatchWeight)
            {
                bestMatchWeight = currentWeight;
                bestMatch = ws;
            }
        }

        return bestMatchWeight > 0 ? bestMatch : null;
    }

    private static int ScoreTagAgainstText(string tag, string text)
    {
        // Tiers from strongest: a case-insensitive substring (tag "git" in "GitHub" scores 3),
        // then an equal word after stripping trailing digits, then, for tags of 5 or more
        // characters, a word within edit distance 2, which scores half the tag length.
        if (text.Contains(tag, StringComparison.OrdinalIgnoreCase))
        {
            return tag.Length;
        }

        var words = Tokenize(text);
        var tagLower = tag.ToLowerInvariant();

        foreach (var word in words)
        {
            var wordLower = StripTrailingDigits(word.ToLowerInvariant());
            var tagStripped = StripTrailingDigits(tagLower);

            // Tag "Project2" against title "Project7 notes": both strip to "project", so the tag
            // scores 8.
            if (wordLower == tagStripped && wordLower.Length > 0)
            {
                return tag.Length;
            }
        }

        if (tag.Length >= 5)
        {
            foreach (var word in words)
            {
                var wordLower = word.ToLowerInvariant();
                // Tag "Notion" against word "notin" has distance 1 and scores 6 / 2 = 3.
                if (LevenshteinDistance(wordLower, tagLower) <= 2)
                {
                    return tag.Length / 2;
                }
            }
        }

        return 0;
    }

    private static string? CleanText(string text)
    {
        if (string.IsNullOrWhiteSpace(text)) return null;

        var trimmed = text.Trim();

        int firstAlnum = 0;
        while (firstAlnum < trimmed.Length && !char.IsLetterOrDigit(trimmed[firstAlnum])) firstAlnum++;

        int lastAlnum = trimmed.Length - 1;
        while (lastAlnum >= firstAlnum && !char.IsLetterOrDigit(trimmed[lastAlnum])) lastAlnum--;

        if (firstAlnum > lastAlnum) return null;

        return trimmed.Substring(firstAlnum, lastAlnum - firstAlnum + 1).Trim();
    }

    private static string[] Tokenize(string text)
    {
        // Splits on spaces, hyphens, en and em dashes, pipes, slashes, underscores, colons, dots
        // and brackets, and drops empty pieces.
        return text.Split(new[] { ' ', '-', '–', '—', '|', '/', '\\', '_', ':', '.', '[', ']', '(', ')' }, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
    }

    private static string StripTrailingDigits(string s)
    {
        int end = s.Length;
        while (end > 0 && char.IsDigit(s[end - 1])) end--;
        // An all-digit string such as "123" comes back unchanged rather than empty.
        return end > 0 ? s.Substring(0, end) : s;
    }

    private static int LevenshteinDistance(string source, string target)
    {
        if (string.IsNullOrEmpty(source)) return target?.Length ?? 0;
        if (string.IsNullOrEmpty(target)) return source.Length;

        var n = source.Length;
        var m = target.Length;
        // Uses two rows: pd is the previous row and d is the one being filled. They swap after
        // each row, so the final distance is read from pd.
        var d = new int[m + 1];
        var pd = new int[m + 1];

        for (int j = 0; j <= m; j++) pd[j] = j;

        for (int i = 1; i <= n; i++)
        {
            d[0] = i;
            for (int j = 1; j <= m; j++)
            {
                int cost = (source[i - 1] == target[j - 1]) ? 0 : 1;
                d[j] = Math.Min(Math.Min(d[j - 1] + 1, pd[j] + 1), pd[j - 1] + cost);
            }
            var temp = pd;
            pd = d;
            d = temp;
        }

        return pd[m];
    }
}
