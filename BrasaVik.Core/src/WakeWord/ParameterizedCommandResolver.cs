using System.Collections.Concurrent;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.RegularExpressions;
using BrasaVik.Abstractions.WakeWord;

namespace BrasaVik.Core.WakeWord;

/// <summary>
/// Matches spoken text against phrases with <c>{name}</c> placeholders ("volume {level}"),
/// extracts the values (normalised by <see cref="SpokenValueNormalizer"/>) and fills the same
/// placeholders in the mapping's action parameters.
/// </summary>
public sealed partial class ParameterizedCommandResolver : IParameterizedCommandResolver
{
    [GeneratedRegex(@"\{(\w+)\}")]
    private static partial Regex PlaceholderPattern();

    private readonly ConcurrentDictionary<string, Regex> _patterns = new(StringComparer.OrdinalIgnoreCase);

    public ParameterizedResolveResult? TryResolve(string spokenText, IReadOnlyList<CommandMapping> paramMappings)
    {
        var spoken = string.Join(' ', spokenText.Trim().TrimEnd('.', '!', '?').Split(' ', StringSplitOptions.RemoveEmptyEntries));
        // Phrases with more literal text are more specific, so they are tried first.
        foreach (var mapping in paramMappings.OrderByDescending(m => PlaceholderPattern().Replace(m.SpokenPhrase, "").Length))
        {
            var match = _patterns.GetOrAdd(mapping.SpokenPhrase, Compile).Match(spoken);
            if (!match.Success) continue;
            var values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (Match p in PlaceholderPattern().Matches(mapping.SpokenPhrase))
                values[p.Groups[1].Value] = SpokenValueNormalizer.Normalize(match.Groups[p.Groups[1].Value].Value);
            var json = PlaceholderPattern().Replace(mapping.ActionParamsJson, m =>
                values.TryGetValue(m.Groups[1].Value, out var v)
                    ? JsonEncodedText.Encode(v, JavaScriptEncoder.Default).ToString() : m.Value);
            return new ParameterizedResolveResult(new ResolvedMapping(mapping.ActionType, json), values);
        }
        return null;
    }

    public IReadOnlySet<string> GetLiteralWords(IReadOnlyList<CommandMapping> paramMappings) =>
        paramMappings
            .SelectMany(m => PlaceholderPattern().Replace(m.SpokenPhrase, " ").Split(' ', StringSplitOptions.RemoveEmptyEntries))
            .Select(w => w.ToLowerInvariant())
            .ToHashSet(StringComparer.OrdinalIgnoreCase);

    public void InvalidatePatternCache() => _patterns.Clear();

    private static Regex Compile(string phrase)
    {
        var parts = PlaceholderPattern().Split(phrase.Trim());
        // Split keeps captured names at odd indexes; literal text sits at even indexes.
        var pattern = string.Concat(parts.Select((part, i) => i % 2 == 1
            ? $"(?<{part}>.+?)"
            : Regex.Replace(Regex.Escape(part), @"(\\ )+", @"\s+")));
        return new Regex($"^{pattern}$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
    }
}
