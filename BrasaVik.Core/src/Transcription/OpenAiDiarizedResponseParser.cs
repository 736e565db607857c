using System.Text.Json;
using BrasaVik.Abstractions.Recording;

namespace BrasaVik.Core.Transcription;

/// <summary>
/// Reads an OpenAI transcription response ("diarized_json" or plain "json"): segments with
/// speaker, start and end in seconds, and text. Without segments the whole text becomes one
/// unattributed segment and <see cref="Result.SegmentsFromPayload"/> is false.
/// </summary>
public static class OpenAiDiarizedResponseParser
{
    public sealed record Result(IReadOnlyList<TranscriptSegment> Segments, IReadOnlyList<Speaker> Speakers,
        string Language, bool SegmentsFromPayload);

    /// <summary>
    /// Throws a JsonException on malformed JSON. A missing or non-string "language" gives "auto".
    /// </summary>
    public static Result Parse(string json)
    {
        using var doc = JsonDocument.Parse(json);
        var root = doc.RootElement;
        string language = root.TryGetProperty("language", out var lang) && lang.ValueKind == JsonValueKind.String
            ? lang.GetString()! : "auto";
        var segments = new List<TranscriptSegment>();
        var speakers = new List<Speaker>();
        // Speaker keys get ids in order of first appearance, so an id is also its index in
        // speakers. For example "A", "B", "A" gives ids 0, 1, 0 with labels "Speaker 1" and
        // "Speaker 2". A segment without "speaker" uses the key "", which counts as one more
        // speaker.
        var ids = new Dictionary<string, int>();
        if (root.TryGetProperty("segments", out var items) && items.ValueKind == JsonValueKind.Array)
        {
            foreach (var item in items.EnumerateArray())
            {
                string text = Str(item, "text").Trim();
                // Blank segments are dropped before a speaker is registered, so a speaker whose
                // segments are all blank never appears.
                if (text.Length == 0) continue;
                string key = Str(item, "speaker");
                if (!ids.TryGetValue(key, out int id))
                {
                    ids[key] = id = ids.Count;
                    speakers.Add(new Speaker(id, $"Speaker {id + 1}", SpeakerOrigin.Clustered));
                }
                // Seconds become milliseconds (1.25 → 1250). A missing or non-numeric time reads
                // as 0.
                segments.Add(new TranscriptSegment(id, speakers[id].Label, Num(item, "start") * 1000d, Num(item, "end") * 1000d, text));
            }
        }
        if (segments.Count > 0) return new Result(segments, speakers, language, true);

        // The fallback segment spans 0 to "duration". Blank text yields empty segment and speaker
        // lists.
        string whole = Str(root, "text").Trim();
        var single = new Speaker(0, "Speaker 1", SpeakerOrigin.Assumed);
        return new Result(
            whole.Length == 0 ? [] : [new TranscriptSegment(0, single.Label, 0, Num(root, "duration") * 1000d, whole)],
            whole.Length == 0 ? [] : [single], language, false);
    }

    private static string Str(JsonElement e, string name)
        => e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString()! : "";

    private static double Num(JsonElement e, string name)
        => e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.Number ? v.GetDouble() : 0;
}
