using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using Microsoft.Extensions.Logging;

namespace BrasaVik.Core.WakeWord;

/// <summary>
/// Manages the Vosk grammar vocabulary for constrained speech recognition.
/// The vocabulary is loaded from an embedded resource (gzip-compressed word list).
/// Used to build the JSON grammar for KaldiRecognizer and validate wake phrases.
/// </summary>
public sealed class VoskVocabulary
{
    private readonly HashSet<string> _words;
    private readonly ILogger<VoskVocabulary>? _logger;

    private VoskVocabulary(HashSet<string> words, ILogger<VoskVocabulary>? logger)
    {
        _words = words;
        _logger = logger;
    }

    /// <summary>Number of words in the vocabulary.</summary>
    public int Count => _words.Count;

    /// <summary>Check if a word is in the vocabulary.</summary>
    public bool Contains(string word) => _words.Contains(word.ToLowerInvariant());

    /// <summary>Check if all words in a phrase are in the vocabulary.</summary>
    public bool ContainsAll(string phrase)
    {
        // Splitting is on single spaces only, so tabs or other whitespace stay inside a word and
        // make it miss. An empty or all-space phrase yields no words, so the result is true.
        return phrase.Split(' ', StringSplitOptions.RemoveEmptyEntries)
                     .All(w => _words.Contains(w.ToLowerInvariant()));
    }

    /// <summary>Get words from a phrase that are NOT in the vocabulary.</summary>
    public IReadOnlyList<string> FindMissingWords(string phrase)
    {
        // Missing words are returned with their original casing, in phrase order, and duplicates
        // are kept.
        return phrase.Split(' ', StringSplitOptions.RemoveEmptyEntries)
                     .Where(w => !_words.Contains(w.ToLowerInvariant()))
                     .ToList();
    }

    /// <summary>
    /// Search the vocabulary for words starting with the given prefix.
    /// Used for smart keyboard suggestions.
    /// Returns up to maxResults words, shorter words first.
    /// </summary>
    public IReadOnlyList<string> SearchPrefix(string prefix, int maxResults = 10)
    {
        // Prefixes shorter than two characters return nothing, which keeps suggestion lists from
        // covering a large share of the vocabulary.
        if (string.IsNullOrWhiteSpace(prefix) || prefix.Length < 2)
            return Array.Empty<string>();

        var lower = prefix.ToLowerInvariant();
        // Every call scans the whole set; only letter-only words of 3 to 15 characters are
        // offered. For example, prefix "he" can return "Hey" before "Hello".
        return _words
            .Where(w => w.StartsWith(lower, StringComparison.Ordinal) && w.Length >= 3 && w.Length <= 15 && w.All(c => char.IsLetter(c)))
            .OrderBy(w => w.Length)
            .ThenBy(w => w)
            .Take(maxResults)
            .Select(w => char.ToUpper(w[0]) + w[1..])
            .ToList();
    }

    /// <summary>
    /// Load the Vosk vocabulary from the embedded gzip resource.
    /// </summary>
    public static VoskVocabulary Load(ILogger<VoskVocabulary>? logger = null)
    {
        const string resourceName = "vosk-vocabulary.txt.gz";

        using var resourceStream = typeof(VoskVocabulary).Assembly
            .GetManifestResourceStream(resourceName)
            ?? throw new InvalidOperationException($"Vosk vocabulary resource not found in assembly");

        using var gzipStream = new GZipStream(resourceStream, CompressionMode.Decompress);
        using var reader = new StreamReader(gzipStream);

        // The set is ordinal and keeps entries exactly as stored, so lookups depend on the list
        // already being lowercase; callers lowercase the queried word with the invariant culture.
        var words = new HashSet<string>(StringComparer.Ordinal);
        string? line;
        while ((line = reader.ReadLine()) != null)
        {
            // Surrounding whitespace and blank lines are dropped so they never become entries;
            // repeated words collapse into one.
            var trimmed = line.Trim();
            if (trimmed.Length > 0)
                words.Add(trimmed);
        }

        logger?.LogInformation("Vosk vocabulary loaded: {Count} words", words.Count);

        return new VoskVocabulary(words, logger);
    }
}
