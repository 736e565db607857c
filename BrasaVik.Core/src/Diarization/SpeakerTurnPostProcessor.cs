using BrasaVik.Abstractions.Recording;

namespace BrasaVik.Core.Diarization;

/// <summary>Cheap, deterministic cleanup of finished diarization turns — no model, no threshold sweep:
/// merges clusters too small to be a real speaker into their nearest surviving neighbor in time.</summary>
public static class SpeakerTurnPostProcessor
{
    /// <summary>Drops clusters whose total speaking time is below <paramref name="minTotalMs"/> AND whose
    /// segment count is below <paramref name="minSegments"/>, remapping each dropped turn to the surviving
    /// cluster whose turn is temporally closest. IDs compact to 0..N-1 in first-appearance order, labels
    /// regenerate as "Speaker {id+1}". If every cluster would be dropped, the single largest survives and
    /// everything maps to it.</summary>
    public static IReadOnlyList<SpeakerTurn> MergeTinyClusters(IReadOnlyList<SpeakerTurn> turns, double minTotalMs, int minSegments)
    {
        if (turns is null || turns.Count == 0)
            return Array.Empty<SpeakerTurn>();

        // Sorting by time gives both the first-appearance order for compact IDs and the tie-break
        // favoring the earlier turn in the nearest search.
        var ordered = turns.OrderBy(t => t.StartMs).ThenBy(t => t.EndMs).ToList();

        var stats = ordered
            .GroupBy(t => t.SpeakerId)
            .Select(g => (Id: g.Key, TotalMs: g.Sum(t => Math.Max(0, t.EndMs - t.StartMs)), Segments: g.Count()))
            .ToList();

        // A cluster survives if either limit is met, so it is dropped only when both are below
        // threshold.
        var survivors = stats
            .Where(s => s.TotalMs >= minTotalMs || s.Segments >= minSegments)
            .Select(s => s.Id)
            .ToHashSet();

        if (survivors.Count == 0)
        {
            // Ties on total time go to the lower ID, so the fallback is deterministic.
            var largest = stats.OrderByDescending(s => s.TotalMs).ThenBy(s => s.Id).First();
            survivors.Add(largest.Id);
        }

        // After the fallback above this list is never empty, which NearestSurvivingSpeaker relies
        // on.
        var survivingTurns = ordered.Where(t => survivors.Contains(t.SpeakerId)).ToList();

        var remapped = ordered.Select(t => survivors.Contains(t.SpeakerId)
            ? t
            : t with { SpeakerId = NearestSurvivingSpeaker(t, survivingTurns) }).ToList();

        // IDs are compacted after remapping, so numbering follows first appearance among surviving
        // speakers only; for example, surviving IDs 4 then 1 become 0 then 1.
        var remap = new Dictionary<int, int>();
        foreach (var turn in remapped)
        {
            if (!remap.ContainsKey(turn.SpeakerId))
                remap[turn.SpeakerId] = remap.Count;
        }

        return remapped.Select(t => {
            int compact = remap[t.SpeakerId];
            return t with { SpeakerId = compact, Label = $"Speaker {compact + 1}" };
        }).ToList();
    }

    /// <summary>SpeakerId of the surviving turn closest in time to <paramref name="turn"/>
    /// (distance 0 when they overlap); on ties the earlier surviving turn wins.</summary>
    private static int NearestSurvivingSpeaker(SpeakerTurn turn, List<SpeakerTurn> survivingTurns)
    {
        var best = survivingTurns[0];
        var bestDistance = Distance(turn, best);
        for (int i = 1; i < survivingTurns.Count; i++)
        {
            var d = Distance(turn, survivingTurns[i]);
            // The strict less-than keeps the earliest turn on equal distance.
            if (d < bestDistance)
            {
                bestDistance = d;
                best = survivingTurns[i];
            }
        }
        return best.SpeakerId;
    }

    private static double Distance(SpeakerTurn a, SpeakerTurn b)
    {
        if (a.EndMs < b.StartMs)
            return b.StartMs - a.EndMs;
        if (b.EndMs < a.StartMs)
            return a.StartMs - b.EndMs;
        return 0;
    }
}
