using System.Buffers;
using BrasaVik.Shared.Asr;

namespace BrasaVik.Core.Pipeline;

/// <summary>
/// Cuts 16-bit mono 16 kHz PCM (32000 bytes/s) into chunks no longer than a maximum duration and
/// rejoins their transcripts.
/// </summary>
public static class BatchAudioChunker
{
    public struct AudioChunk : IDisposable
    {
        public byte[] PcmData { get; init; }

        public int Length { get; init; }

        public bool HasLeadingOverlap { get; init; }

        public bool IsPooled { get; init; }

        public ReadOnlySpan<byte> Span => PcmData.AsSpan(0, Length);

        /// <summary>
        /// Only pooled arrays go back to the pool; a chunk that wraps the caller's own array does
        /// not.
        /// </summary>
        public void Dispose()
        {
            if (IsPooled && PcmData != null)
            {
                ArrayPool<byte>.Shared.Return(PcmData);
            }
        }
    }

    public readonly record struct AudioChunkWithOffset(long AbsoluteStartBytes, AudioChunk Chunk);

    private readonly struct SentenceSpan
    {
        public string Original { get; init; }

        public string Normalized { get; init; }
    }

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

    private const double SplitZoneRatio = 0.87;

    private const int MinChunkBytes = 64000;

    private const int OverlapBytes = 16000;

    private const int AnalysisWindowBytes = 3200;

    private const float SilenceRmsThreshold = 0.005f;

    /// <summary>
    /// Dispose every returned chunk; pooled arrays can be longer than Length, so read only through
    /// Span or Length.
    /// </summary>
    public static List<AudioChunk> Split(byte[] pcmAudio, int maxAudioSeconds = 30)
    {
        if (maxAudioSeconds < 1)
        {
            maxAudioSeconds = 30;
        }

        // The cap keeps seconds times 32000 inside int range: 36000 s gives 1152000000 bytes.
        if (maxAudioSeconds > 36000)
        {
            maxAudioSeconds = 36000;
        }

        int num = maxAudioSeconds * 32000;
        // Searching for a split starts at 87% of the maximum, rounded down to whole seconds; for
        // 30 s that is 26 s, or 832000 bytes.
        int num2 = (int)((double)maxAudioSeconds * 0.87) * 32000;
        if (pcmAudio.Length <= num)
        {
            // Short audio is returned without copying and is not pooled.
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

        List<AudioChunk> list = new List<AudioChunk>();
        int num3 = 0;
        bool hasLeadingOverlap = false;
        while (num3 < pcmAudio.Length)
        {
            int num4 = pcmAudio.Length - num3;
            if (num4 <= num)
            {
                // A remainder under 2 s is appended to the previous chunk rather than sent alone,
                // so that chunk may run past the maximum.
                if (num4 < 64000 && list.Count > 0)
                {
                    AudioChunk audioChunk = list[^1];
                    int num6 = hasLeadingOverlap ? Math.Clamp(audioChunk.Length - Math.Max(audioChunk.Length - 16000, 64000), 0, num4) : 0;
                    int num5 = audioChunk.Length + num4 - num6;
                    byte[] array = ArrayPool<byte>.Shared.Rent(num5);
                    Buffer.BlockCopy(audioChunk.PcmData, 0, array, 0, audioChunk.Length);
                    Buffer.BlockCopy(pcmAudio, num3 + num6, array, audioChunk.Length, num4 - num6);
                    audioChunk.Dispose();
                    list[^1] = new AudioChunk
                    {
                        PcmData = array,
                        Length = num5,
                        HasLeadingOverlap = audioChunk.HasLeadingOverlap,
                        IsPooled = true
                    };
                    break;
                }

                byte[] array2 = ArrayPool<byte>.Shared.Rent(num4);
                Buffer.BlockCopy(pcmAudio, num3, array2, 0, num4);
                list.Add(new AudioChunk
                {
                    PcmData = array2,
                    Length = num4,
                    HasLeadingOverlap = hasLeadingOverlap,
                    IsPooled = true
                });
                break;
            }
            else
            {
                SplitResult splitResult = FindEagerlySplitPoint(pcmAudio, num3, num2, num);
                if (splitResult.FoundSilence)
                {
                    int splitOffset = splitResult.SplitOffset;
                    byte[] array3 = ArrayPool<byte>.Shared.Rent(splitOffset);
                    Buffer.BlockCopy(pcmAudio, num3, array3, 0, splitOffset);
                    list.Add(new AudioChunk
                    {
                        PcmData = array3,
                        Length = splitOffset,
                        HasLeadingOverlap = hasLeadingOverlap,
                        IsPooled = true
                    });
                    num3 += splitOffset;
                    // A cut at silence needs no overlap, because no word is split in half.
                    hasLeadingOverlap = false;
                    continue;
                }

                int splitOffset2 = splitResult.SplitOffset;
                byte[] array4 = ArrayPool<byte>.Shared.Rent(splitOffset2);
                Buffer.BlockCopy(pcmAudio, num3, array4, 0, splitOffset2);
                list.Add(new AudioChunk
                {
                    PcmData = array4,
                    Length = splitOffset2,
                    HasLeadingOverlap = hasLeadingOverlap,
                    IsPooled = true
                });
                // With no silence found, the next chunk steps back 0.5 s (16000 bytes) to overlap,
                // but always moves forward at least 2 s so the loop ends.
                num3 += Math.Max(splitOffset2 - 16000, 64000);
                hasLeadingOverlap = true;
            }
        }

        return list;
    }

    public static List<AudioChunkWithOffset> SplitWithOffsets(byte[] pcmAudio, int maxAudioSeconds = 30)
    {
        List<AudioChunk> chunks = Split(pcmAudio, maxAudioSeconds);
        List<AudioChunkWithOffset> list = new List<AudioChunkWithOffset>(chunks.Count);
        long num = 0L;
        int num2 = 0;
        for (int i = 0; i < chunks.Count; i++)
        {
            AudioChunk audioChunk = chunks[i];
            if (i > 0)
            {
                // The absolute start is the previous start plus the previous length, less the
                // 16000-byte overlap when this chunk has one.
                num += num2 - (audioChunk.HasLeadingOverlap ? 16000 : 0);
            }

            num2 = audioChunk.Length;
            list.Add(new AudioChunkWithOffset(num, audioChunk));
        }

        return list;
    }

    public static string MergeTranscriptions(IReadOnlyList<string> texts, IReadOnlyList<bool> hasOverlap)
    {
        if (texts.Count == 0)
        {
            return string.Empty;
        }

        if (texts.Count == 1)
        {
            return texts[0];
        }

        // Empty pieces are skipped; each new piece has the words it repeats from the running text
        // removed before it is added.
        string text = texts[0].Trim();
        for (int i = 1; i < texts.Count; i++)
        {
            string text2 = texts[i].Trim();
            if (!string.IsNullOrEmpty(text2))
            {
                text2 = StripOverlap(text, text2);
                if (!string.IsNullOrEmpty(text2))
                {
                    text = text.TrimEnd() + " " + text2.TrimStart();
                }
            }
        }

        return text.Trim();
    }

    private static string StripOverlap(string accumulated, string newText)
    {
        string[] accumWords = accumulated.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        string[] array = newText.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        int num = FindExactSuffixPrefixOverlap(accumWords, array);
        if (num > 0)
        {
            return string.Join(' ', array.Skip(num));
        }

        int num2 = FindFuzzyNgramOverlap(accumWords, array);
        if (num2 > 0)
        {
            return string.Join(' ', array.Skip(num2));
        }

        return newText;
    }

    private static int FindExactSuffixPrefixOverlap(string[] accumWords, string[] newWords)
    {
        // Keeps the longest run of words where the end of the running text equals the start of the
        // new text, ignoring case.
        int num = Math.Min(accumWords.Length, newWords.Length);
        int result = 0;
        for (int i = 1; i <= num; i++)
        {
            bool flag = true;
            for (int j = 0; j < i; j++)
            {
                if (!string.Equals(accumWords[accumWords.Length - i + j], newWords[j], StringComparison.OrdinalIgnoreCase))
                {
                    flag = false;
                    break;
                }
            }

            if (flag)
            {
                result = i;
            }
        }

        return result;
    }

    /// <summary>
    /// Finds a repeated run of at least 4 words beginning within the first 3 words of the new text,
    /// matched against the last 40 accumulated words. Returns how many leading words of the new
    /// text to drop.
    /// </summary>
    private static int FindFuzzyNgramOverlap(string[] accumWords, string[] newWords)
    {
        if (accumWords.Length < 4 || newWords.Length < 4)
        {
            return 0;
        }

        int num = Math.Max(0, accumWords.Length - 40);
        int num2 = Math.Min(newWords.Length, 40);
        int result = 0;
        for (int i = 0; i <= num2 - 4; i++)
        {
            for (int j = num; j < accumWords.Length; j++)
            {
                if (!string.Equals(accumWords[j], newWords[i], StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                int num3 = 0;
                int num4 = j;
                int num5 = i;
                while (num4 < accumWords.Length && num5 < newWords.Length && string.Equals(accumWords[num4], newWords[num5], StringComparison.OrdinalIgnoreCase))
                {
                    num3++;
                    num4++;
                    num5++;
                }

                if (num3 >= 4 && i <= 2)
                {
                    int val = i + num3;
                    if (val > result)
                    {
                        result = val;
                    }
                }
            }
        }

        return result;
    }

    /// <summary>
    /// Keeps at most two sentences in a row that match; further repeats are dropped. Fewer than
    /// three sentences are returned unchanged.
    /// </summary>
    public static string CollapseHallucinationLoops(string text)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            return text;
        }

        List<SentenceSpan> list = SplitIntoSentences(text);
        if (list.Count < 3)
        {
            return text;
        }

        List<SentenceSpan> list2 = new List<SentenceSpan>(list.Count);
        SentenceSpan? left = null;
        int num = 0;
        int num2 = 0;
        foreach (SentenceSpan item in list)
        {
            if (left.HasValue && string.Equals(item.Normalized, left.Value.Normalized, StringComparison.OrdinalIgnoreCase))
            {
                num++;
                if (num >= 3)
                {
                    num2++;
                    continue;
                }
            }
            else
            {
                num = 1;
                left = item;
            }

            list2.Add(item);
        }

        if (num2 == 0)
        {
            return text;
        }

        // Original spans keep their trailing spaces, so joining them with nothing between restores
        // the spacing.
        return string.Join("", list2.Select((SentenceSpan s) => s.Original)).Trim();
    }

    /// <summary>
    /// True when the same normalized sentence appears three times in a row, the same rule that
    /// makes the collapse method drop a sentence.
    /// </summary>
    public static bool HasHallucinationLoops(string? text)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            return false;
        }

        int num = 0;
        string text2 = null;
        foreach (SentenceSpan item in SplitIntoSentences(text))
        {
            if (text2 != null && string.Equals(item.Normalized, text2, StringComparison.OrdinalIgnoreCase))
            {
                num++;
                if (num >= 3)
                {
                    return true;
                }
            }
            else
            {
                num = 1;
                text2 = item.Normalized;
            }
        }

        return false;
    }

    /// <summary>
    /// A sentence ends at '。' or at ". "; a period with no space after it, as in "3.5", does not
    /// end one.
    /// </summary>
    private static List<SentenceSpan> SplitIntoSentences(string text)
    {
        List<SentenceSpan> list = new List<SentenceSpan>();
        int num = 0;
        for (int i = 0; i < text.Length; i++)
        {
            bool flag = false;
            int num2 = i;
            if (text[i] == '。')
            {
                num2 = i + 1;
                while (num2 < text.Length && text[num2] == ' ')
                {
                    num2++;
                }

                flag = true;
            }
            else if (text[i] == '.' && i + 1 < text.Length && text[i + 1] == ' ')
            {
                num2 = i + 2;
                while (num2 < text.Length && text[num2] == ' ')
                {
                    num2++;
                }

                flag = true;
            }

            if (flag)
            {
                string text2 = text;
                int num3 = num;
                string text3 = text2.Substring(num3, num2 - num3);
                string item = text3.Trim().TrimEnd('.', '。').Trim();
                // Pieces shorter than three words are joined onto the previous sentence, so short
                // fragments never count as a repeat.
                if (item.Split(' ', StringSplitOptions.RemoveEmptyEntries).Length >= 3)
                {
                    list.Add(new SentenceSpan
                    {
                        Original = text3,
                        Normalized = item
                    });
                }
                else if (list.Count > 0)
                {
                    SentenceSpan sentenceSpan = list[^1];
                    list[^1] = new SentenceSpan
                    {
                        Original = sentenceSpan.Original + text3,
                        Normalized = sentenceSpan.Normalized + " " + item
                    };
                }
                else
                {
                    list.Add(new SentenceSpan
                    {
                        Original = text3,
                        Normalized = item
                    });
                }

                num = num2;
            }
        }

        if (num < text.Length)
        {
            string text2 = text.Substring(num);
            string text4 = text2.Trim().TrimEnd('.', '。').Trim();
            if (text4.Length > 0)
            {
                list.Add(new SentenceSpan
                {
                    Original = text2,
                    Normalized = text4
                });
            }
        }

        return list;
    }

    /// <summary>
    /// Walks 0.1 s windows from the start of the zone to the hard limit. It cuts mid-window at the
    /// first window below the silence level, otherwise at the quietest window found.
    /// </summary>
    private static SplitResult FindEagerlySplitPoint(byte[] pcm, int baseOffset, int splitZoneStartBytes, int hardLimitBytes)
    {
        int num = pcm.Length - baseOffset;
        int val = Math.Min(hardLimitBytes, num);
        // If the zone is shorter than one window, the cut falls at the start of the zone.
        int num2 = splitZoneStartBytes;
        float num3 = float.MaxValue;
        for (int i = splitZoneStartBytes; i + 3200 <= val; i += 3200)
        {
            float num4 = ComputeWindowRms(pcm, baseOffset + i, 3200);
            if (num4 < num3)
            {
                num3 = num4;
                num2 = i + 1600;
            }

            if (num4 < 0.005f)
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
            SplitOffset = num2,
            FoundSilence = false
        };
    }

    private static float ComputeWindowRms(byte[] pcm, int offset, int length)
    {
        double num = 0.0;
        int num2 = length / 2;
        for (int i = 0; i < num2; i++)
        {
            int num3 = offset + i * 2;
            if (num3 + 1 >= pcm.Length)
            {
                break;
            }

            short num4 = (short)(pcm[num3] | (pcm[num3 + 1] << 8));
            num += (double)num4 * (double)num4;
        }

        if (num2 <= 0)
        {
            return 0f;
        }

        // The result is scaled to 0..1 of full scale, to compare with the 0.005 silence level.
        return (float)Math.Sqrt(num / (double)num2) / 32768f;
    }
}
