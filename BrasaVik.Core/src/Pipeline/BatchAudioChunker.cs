/*
 * Cuts long PCM audio (32000 bytes per second of 16-bit little-endian samples) into chunks no
 * longer than a per-model limit, then cleans up the text transcribed from them. Split looks near
 * the end of each allowed span for the first quiet window and cuts there with no overlap; if none
 * is quiet, it cuts at the quietest window and starts the next chunk 0.5 s earlier.
 * SplitWithOffsets maps chunks back to byte positions in the source. MergeTranscriptions joins
 * chunk texts and drops words that an overlap repeated, and CollapseHallucinationLoops removes
 * long runs of one repeated sentence. Callers dispose pooled chunks to return their arrays.
 */
using System.Buffers;
using BrasaVik.Shared.Asr;

namespace BrasaVik.Core.Pipeline;

public static class BatchAudioChunker
{
    /// <summary>
    /// PcmData can be a rented array longer than the audio, so only the first Length bytes are
    /// valid; read it through Span. Dispose returns the array only when IsPooled, so the caller's
    /// own array in the single-chunk case is left alone. Copies of this struct share one array, so
    /// disposing more than one copy returns it twice.
    /// </summary>
    public struct AudioChunk : IDisposable
    {
        public byte[] PcmData { get; init; }

        public int Length { get; init; }

        /// <summary>
        /// True when the chunk's first bytes repeat the end of the previous chunk, because the cut
        /// before it fell in sound rather than in silence.
        /// </summary>
        public bool HasLeadingOverlap { get; init; }

        public bool IsPooled { get; init; }

        public ReadOnlySpan<byte> Span => PcmData.AsSpan(0, Length);

        public void Dispose()
        {
            if (IsPooled && PcmData != null)
            {
                ArrayPool<byte>.Shared.Return(PcmData);
            }
        }
    }

    /// <summary>
    /// Pairs a chunk with the byte offset in the source audio where SplitWithOffsets places its
    /// first byte.
    /// </summary>
    public readonly record struct AudioChunkWithOffset(long AbsoluteStartBytes, AudioChunk Chunk);

    /// <summary>
    /// Original keeps the exact text with its trailing spaces, so joining spans rebuilds the input.
    /// Normalized drops edge spaces and trailing periods for comparison.
    /// </summary>
    private readonly struct SentenceSpan
    {
        public string Original { get; init; }

        public string Normalized { get; init; }
    }

    /// <summary>
    /// SplitOffset is relative to the current chunk's start, and FoundSilence says whether it came
    /// from a window under the silence threshold.
    /// </summary>
    private readonly struct SplitResult
    {
        public int SplitOffset { get; init; }

        public bool FoundSilence { get; init; }
    }

    private const int BytesPerSecond = 32000;

    private const int DefaultMaxAudioSeconds = 30;

    public static int GetDefaultMaxAudioSeconds(string? modelName)
    {
        return AsrModelCapabilities.GetDefaultMaxAudioSeconds(modelName);
    }

    /// <summary>
    /// The cut search starts at this share of the limit, truncated to whole seconds. A 30 s limit
    /// gives 26 s, or 832000 bytes, which leaves 4 s (40 analysis windows) to search.
    /// </summary>
    private const double SplitZoneRatio = 0.87;

    /// <summary>
    /// 64000 bytes is 2 s. Shorter tails are merged into the previous chunk, and after an
    /// overlapped cut the start moves at least this far.
    /// </summary>
    private const int MinChunkBytes = 64000;

    /// <summary>
    /// 16000 bytes is 0.5 s of audio, repeated at the start of the next chunk after a cut that
    /// found no silence.
    /// </summary>
    private const int OverlapBytes = 16000;

    /// <summary>
    /// 3200 bytes is 0.1 s, or 1600 samples, per RMS window.
    /// </summary>
    private const int AnalysisWindowBytes = 3200;

    /// <summary>
    /// Compared with an RMS scaled so that full-scale audio is 1.0.
    /// </summary>
    private const float SilenceRmsThreshold = 0.005f;

    public static List<AudioChunk> Split(byte[] pcmAudio, int maxAudioSeconds = DefaultMaxAudioSeconds)
    {
        // Limits below 1 s fall back to 30 s. The 36000 s cap keeps 36000 * 32000 = 1,152,000,000
        // bytes within int range.
        if (maxAudioSeconds < 1)
        {
            maxAudioSeconds = DefaultMaxAudioSeconds;
        }

        if (maxAudioSeconds > 36000)
        {
            maxAudioSeconds = 36000;
        }

        int maxBytes = maxAudioSeconds * BytesPerSecond;
        int splitZoneStartBytes = (int)(maxAudioSeconds * SplitZoneRatio) * BytesPerSecond;
        // Audio within the limit becomes one chunk. It wraps the caller's array without copying
        // and is marked not pooled.
        if (pcmAudio.Length <= maxBytes)
        {
            return new List<AudioChunk>
            {
                new AudioChunk
                {
                    PcmData = pcmAudio,
                    Length = pcmAudio.Length,
                    HasLeadingOverlap = false,
                    IsPooled = false
                }
            };
        }

        List<AudioChunk> chunks = new List<AudioChunk>();
        int offset = 0;
        bool hasLeadingOverlap = false;
        // offset is where the next chunk starts, and hasLeadingOverlap says whether that start
        // lies inside the previous chunk.
        while (offset < pcmAudio.Length)
        {
            int remaining = pcmAudio.Length - offset;
            if (remaining <= maxBytes)
            {
                // A tail under 2 s is appended to the last chunk instead of standing alone, so the
                // merged chunk can exceed maxBytes by less than MinChunkBytes.
                if (remaining < MinChunkBytes && chunks.Count > 0)
                {
                    AudioChunk previous = chunks[^1];
                    // remainderOverlap counts the tail bytes the previous chunk already holds,
                    // which is the distance the last advance left behind. With previous.Length
                    // 900000 the start moved 884000, so the first 16000 tail bytes are skipped;
                    // the clamp keeps this count within the tail's size.
                    int remainderOverlap = hasLeadingOverlap ? Math.Clamp(previous.Length - Math.Max(previous.Length - OverlapBytes, MinChunkBytes), 0, remaining) : 0;
                    int mergedLength = previous.Length + remaining - remainderOverlap;
                    byte[] mergedData = ArrayPool<byte>.Shared.Rent(mergedLength);
                    Buffer.BlockCopy(previous.PcmData, 0, mergedData, 0, previous.Length);
                    Buffer.BlockCopy(pcmAudio, offset + remainderOverlap, mergedData, previous.Length, remaining - remainderOverlap);
                    // The old pooled array goes back to the pool only after its bytes have been
                    // copied into the merged array.
                    previous.Dispose();
                    // The merged chunk keeps the previous chunk's overlap flag, because it still
                    // starts where that chunk did.
                    chunks[^1] = new AudioChunk
                    {
                        PcmData = mergedData,
                        Length = mergedLength,
                        HasLeadingOverlap = previous.HasLeadingOverlap,
                        IsPooled = true
                    };
                    break;
                }

                // A tail of at least 2 s becomes its own pooled chunk and carries the overlap flag
                // left by the previous cut.
                byte[] remainderData = ArrayPool<byte>.Shared.Rent(remaining);
                Buffer.BlockCopy(pcmAudio, offset, remainderData, 0, remaining);
                chunks.Add(new AudioChunk
                {
                    PcmData = remainderData,
                    Length = remaining,
                    HasLeadingOverlap = hasLeadingOverlap,
                    IsPooled = true
                });
                break;
            }
            else
            {
                // This branch runs only while more than maxBytes remain, so the whole search zone
                // lies inside the audio.
                SplitResult splitResult = FindEagerlySplitPoint(pcmAudio, offset, splitZoneStartBytes, maxBytes);
                // After a silent cut, the next chunk starts exactly at the cut and repeats no
                // audio.
                if (splitResult.FoundSilence)
                {
                    int splitOffset = splitResult.SplitOffset;
                    byte[] silenceChunkData = ArrayPool<byte>.Shared.Rent(splitOffset);
                    Buffer.BlockCopy(pcmAudio, offset, silenceChunkData, 0, splitOffset);
                    chunks.Add(new AudioChunk
                    {
                        PcmData = silenceChunkData,
                        Length = splitOffset,
                        HasLeadingOverlap = hasLeadingOverlap,
                        IsPooled = true
                    });
                    offset += splitOffset;
                    hasLeadingOverlap = false;
                    continue;
                }

                int quietestOffset = splitResult.SplitOffset;
                byte[] quietestChunkData = ArrayPool<byte>.Shared.Rent(quietestOffset);
                Buffer.BlockCopy(pcmAudio, offset, quietestChunkData, 0, quietestOffset);
                chunks.Add(new AudioChunk
                {
                    PcmData = quietestChunkData,
                    Length = quietestOffset,
                    HasLeadingOverlap = hasLeadingOverlap,
                    IsPooled = true
                });
                // After a cut in sound, the next chunk starts 16000 bytes before the cut, but at
                // least 64000 bytes past this chunk's start. A cut at 850000 moves offset by
                // 834000; a cut at 30000 moves it by 64000.
                offset += Math.Max(quietestOffset - OverlapBytes, MinChunkBytes);
                hasLeadingOverlap = true;
            }
        }

        return chunks;
    }

    public static List<AudioChunkWithOffset> SplitWithOffsets(byte[] pcmAudio, int maxAudioSeconds = DefaultMaxAudioSeconds)
    {
        List<AudioChunk> chunks = Split(pcmAudio, maxAudioSeconds);
        List<AudioChunkWithOffset> withOffsets = new List<AudioChunkWithOffset>(chunks.Count);
        long absoluteStart = 0L;
        int previousLength = 0;
        for (int i = 0; i < chunks.Count; i++)
        {
            AudioChunk audioChunk = chunks[i];
            if (i > 0)
            {
                // Each chunk starts where the previous one ended, moved back 16000 bytes when it
                // overlaps. A 900000-byte first chunk followed by an overlapping chunk puts the
                // second chunk at 884000.
                absoluteStart += previousLength - (audioChunk.HasLeadingOverlap ? OverlapBytes : 0);
            }

            previousLength = audioChunk.Length;
            withOffsets.Add(new AudioChunkWithOffset(absoluteStart, audioChunk));
        }

        return withOffsets;
    }

    /// <summary>
    /// Texts are joined in order. Each is trimmed, empty ones are skipped, and words repeated from
    /// the text so far are removed before a single space is added.
    /// </summary>
    public static string MergeTranscriptions(IReadOnlyList<string> texts, IReadOnlyList<bool> hasOverlap)
    {
        if (texts.Count == 0)
        {
            return string.Empty;
        }

        // A single text is returned as given, without trimming.
        if (texts.Count == 1)
        {
            return texts[0];
        }

        string merged = texts[0].Trim();
        for (int i = 1; i < texts.Count; i++)
        {
            string piece = texts[i].Trim();
            if (!string.IsNullOrEmpty(piece))
            {
                piece = StripOverlap(merged, piece);
                if (!string.IsNullOrEmpty(piece))
                {
                    merged = merged.TrimEnd() + " " + piece.TrimStart();
                }
            }
        }

        return merged.Trim();
    }

    /// <summary>
    /// Tries an exact suffix-prefix match first and uses the fuzzy search only when that finds
    /// nothing. If neither matches, the new text is kept whole, including its original spacing;
    /// after a strip, the remaining words are rejoined with single spaces.
    /// </summary>
    private static string StripOverlap(string accumulated, string newText)
    {
        string[] accumWords = accumulated.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        string[] newWords = newText.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        int exactOverlap = FindExactSuffixPrefixOverlap(accumWords, newWords);
        if (exactOverlap > 0)
        {
            return string.Join(' ', newWords.Skip(exactOverlap));
        }

        int fuzzyOverlap = FindFuzzyNgramOverlap(accumWords, newWords);
        if (fuzzyOverlap > 0)
        {
            return string.Join(' ', newWords.Skip(fuzzyOverlap));
        }

        return newText;
    }

    /// <summary>
    /// Returns the longest count k where the last k words of the text so far equal the first k new
    /// words, ignoring case. For example, 'we went to the park' and 'the park was closed' give 2,
    /// which leaves 'was closed'.
    /// </summary>
    private static int FindExactSuffixPrefixOverlap(string[] accumWords, string[] newWords)
    {
        int maxOverlap = Math.Min(accumWords.Length, newWords.Length);
        int result = 0;
        // Every length is tested and the last match wins, so a longer overlap replaces a shorter
        // one such as a single repeated word.
        for (int i = 1; i <= maxOverlap; i++)
        {
            bool allMatch = true;
            for (int j = 0; j < i; j++)
            {
                if (!string.Equals(accumWords[accumWords.Length - i + j], newWords[j], StringComparison.OrdinalIgnoreCase))
                {
                    allMatch = false;
                    break;
                }
            }

            if (allMatch)
            {
                result = i;
            }
        }

        return result;
    }

    /// <summary>
    /// Looks for a run of at least 4 equal words that links the last 40 words so far to a new-text
    /// start with at most 2 extra leading words. Returns how many new words to drop.
    /// </summary>
    private static int FindFuzzyNgramOverlap(string[] accumWords, string[] newWords)
    {
        if (accumWords.Length < 4 || newWords.Length < 4)
        {
            return 0;
        }

        // Only the last 40 accumulated words and the first 40 new words can begin a match, though
        // a run may extend past the new-text bound.
        int accumSearchStart = Math.Max(0, accumWords.Length - 40);
        int newSearchEnd = Math.Min(newWords.Length, 40);
        int result = 0;
        for (int i = 0; i <= newSearchEnd - 4; i++)
        {
            for (int j = accumSearchStart; j < accumWords.Length; j++)
            {
                if (!string.Equals(accumWords[j], newWords[i], StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                int runLength = 0;
                int accumIndex = j;
                int newIndex = i;
                while (accumIndex < accumWords.Length && newIndex < newWords.Length && string.Equals(accumWords[accumIndex], newWords[newIndex], StringComparison.OrdinalIgnoreCase))
                {
                    runLength++;
                    accumIndex++;
                    newIndex++;
                }

                // The run must start within the first 3 new words, and any extra leading words are
                // dropped with it. Against text ending 'a b c d', 'uh a b c d e' gives i 1, run 4
                // and drop 5, which leaves 'e'.
                if (runLength >= 4 && i <= 2)
                {
                    int dropCount = i + runLength;
                    if (dropCount > result)
                    {
                        result = dropCount;
                    }
                }
            }
        }

        return result;
    }

    /// <summary>
    /// Keeps at most two consecutive copies of a sentence. With X a sentence of three or more
    /// words, 'X. X. X. X. Y' becomes 'X. X. Y'. Text with fewer than 3 spans, or with nothing
    /// dropped, comes back unchanged.
    /// </summary>
    public static string CollapseHallucinationLoops(string text)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            return text;
        }

        List<SentenceSpan> sentences = SplitIntoSentences(text);
        if (sentences.Count < 3)
        {
            return text;
        }

        List<SentenceSpan> kept = new List<SentenceSpan>(sentences.Count);
        SentenceSpan? previous = null;
        int runLength = 0;
        int droppedCount = 0;
        foreach (SentenceSpan sentence in sentences)
        {
            // previous stays on the first sentence of a run, and equal normalized text (ignoring
            // case) extends the run. The third and later copies are dropped.
            if (previous.HasValue && string.Equals(sentence.Normalized, previous.Value.Normalized, StringComparison.OrdinalIgnoreCase))
            {
                runLength++;
                if (runLength >= 3)
                {
                    droppedCount++;
                    continue;
                }
            }
            else
            {
                runLength = 1;
                previous = sentence;
            }

            kept.Add(sentence);
        }

        if (droppedCount == 0)
        {
            return text;
        }

        // Kept spans still hold their trailing spaces, so joining them rebuilds the text without
        // the dropped sentences.
        return string.Join("", kept.Select(s => s.Original)).Trim();
    }

    /// <summary>
    /// Applies the same rule without building output and returns true as soon as three consecutive
    /// spans match.
    /// </summary>
    public static bool HasHallucinationLoops(string? text)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            return false;
        }

        int runLength = 0;
        string previousNormalized = null;
        foreach (SentenceSpan sentence in SplitIntoSentences(text))
        {
            if (previousNormalized != null && string.Equals(sentence.Normalized, previousNormalized, StringComparison.OrdinalIgnoreCase))
            {
                runLength++;
                if (runLength >= 3)
                {
                    return true;
                }
            }
            else
            {
                runLength = 1;
                previousNormalized = sentence.Normalized;
            }
        }

        return false;
    }

    /// <summary>
    /// Splits at '。' or at '.' followed by a space, and keeps any following spaces in the sentence
    /// so spans join back into the text. Pieces under 3 words are glued to the previous span, so
    /// short fragments do not count as sentences.
    /// </summary>
    private static List<SentenceSpan> SplitIntoSentences(string text)
    {
        List<SentenceSpan> sentences = new List<SentenceSpan>();
        int sentenceStart = 0;
        for (int i = 0; i < text.Length; i++)
        {
            bool isSentenceEnd = false;
            int sentenceEnd = i;
            if (text[i] == '。')
            {
                sentenceEnd = i + 1;
                while (sentenceEnd < text.Length && text[sentenceEnd] == ' ')
                {
                    sentenceEnd++;
                }

                isSentenceEnd = true;
            }
            else if (text[i] == '.' && i + 1 < text.Length && text[i + 1] == ' ')
            {
                // A period counts only when a space follows, so neither '3.5' nor a final period
                // without a space ends a sentence.
                sentenceEnd = i + 2;
                while (sentenceEnd < text.Length && text[sentenceEnd] == ' ')
                {
                    sentenceEnd++;
                }

                isSentenceEnd = true;
            }

            if (isSentenceEnd)
            {
                string original = text.Substring(sentenceStart, sentenceEnd - sentenceStart);
                // Drops edge spaces and any trailing periods, so 'Good morning all.' and 'good
                // morning all' compare equal case-insensitively.
                string normalized = original.Trim().TrimEnd('.', '。').Trim();
                if (normalized.Split(' ', StringSplitOptions.RemoveEmptyEntries).Length >= 3)
                {
                    sentences.Add(new SentenceSpan
                    {
                        Original = original,
                        Normalized = normalized
                    });
                }
                else if (sentences.Count > 0)
                {
                    SentenceSpan last = sentences[^1];
                    sentences[^1] = new SentenceSpan
                    {
                        Original = last.Original + original,
                        Normalized = last.Normalized + " " + normalized
                    };
                }
                else
                {
                    // A short piece with nothing before it still becomes its own span.
                    sentences.Add(new SentenceSpan
                    {
                        Original = original,
                        Normalized = normalized
                    });
                }

                sentenceStart = sentenceEnd;
            }
        }

        // Text after the last boundary becomes a span of any word count, unless it contains only
        // spaces and periods.
        if (sentenceStart < text.Length)
        {
            string original = text.Substring(sentenceStart);
            string normalized = original.Trim().TrimEnd('.', '。').Trim();
            if (normalized.Length > 0)
            {
                sentences.Add(new SentenceSpan
                {
                    Original = original,
                    Normalized = normalized
                });
            }
        }

        return sentences;
    }

    /// <summary>
    /// Scans 0.1 s windows from the zone start up to the hard limit and returns the first one under
    /// the silence threshold. If no window is silent it returns the quietest one, and if no full
    /// window fits it returns the zone start.
    /// </summary>
    private static SplitResult FindEagerlySplitPoint(byte[] pcm, int baseOffset, int splitZoneStartBytes, int hardLimitBytes)
    {
        int available = pcm.Length - baseOffset;
        int searchEnd = Math.Min(hardLimitBytes, available);
        int bestOffset = splitZoneStartBytes;
        float lowestRms = float.MaxValue;
        for (int i = splitZoneStartBytes; i + AnalysisWindowBytes <= searchEnd; i += AnalysisWindowBytes)
        {
            float rms = ComputeWindowRms(pcm, baseOffset + i, AnalysisWindowBytes);
            if (rms < lowestRms)
            {
                lowestRms = rms;
                // Offsets point at the middle of the window, 1600 bytes in, which is half of 3200.
                bestOffset = i + 1600;
            }

            // The first silent window wins even if a later one is quieter, so the cut comes as
            // early as the zone allows.
            if (rms < SilenceRmsThreshold)
            {
                return new SplitResult
                {
                    SplitOffset = i + 1600,
                    FoundSilence = true
                };
            }
        }

        return new SplitResult
        {
            SplitOffset = bestOffset,
            FoundSilence = false
        };
    }

    /// <summary>
    /// Computes the RMS of the 16-bit samples in the range, divided by 32768 so that full scale is
    /// about 1.0. Reading stops at the end of the array.
    /// </summary>
    private static float ComputeWindowRms(byte[] pcm, int offset, int length)
    {
        double sumOfSquares = 0.0;
        int sampleCount = length / 2;
        for (int i = 0; i < sampleCount; i++)
        {
            int byteIndex = offset + i * 2;
            if (byteIndex + 1 >= pcm.Length)
            {
                break;
            }

            // Samples are little-endian, low byte first, and the short cast makes the value
            // signed.
            short sample = (short)(pcm[byteIndex] | (pcm[byteIndex + 1] << 8));
            sumOfSquares += (double)sample * sample;
        }

        if (sampleCount <= 0)
        {
            return 0f;
        }

        return (float)Math.Sqrt(sumOfSquares / sampleCount) / 32768f;
    }
}
