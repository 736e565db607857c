namespace BrasaVik.Core.Diarization;

/// <summary>
/// Average-linkage agglomerative clustering of speaker embeddings on cosine distance. Each vector
/// carries a duration weight, so long nodes count for more in the cluster-to-cluster distance.
/// Merging stops at the speaker-count hint when given, otherwise once the closest pair is farther
/// apart than the distance threshold.
/// </summary>
public static class AgglomerativeClusterer
{
    public static int[] Cluster(List<float[]> vectors, double distanceThreshold, int? speakerCount, List<double> minutes,
        CancellationToken cancellationToken = default)
    {
        int n = vectors.Count;
        var weight = new double[n];
        var members = new List<int>?[n];
        var d = new double[n, n];
        for (int i = 0; i < n; i++)
        {
            weight[i] = i < minutes.Count && minutes[i] > 0 ? minutes[i] : 1e-6;
            members[i] = [i];
            for (int j = 0; j < i; j++)
            {
                d[i, j] = d[j, i] = CosineDistance(vectors[i], vectors[j]);
            }
        }

        for (int clusters = n; clusters > Math.Max(1, speakerCount ?? 1); clusters--)
        {
            cancellationToken.ThrowIfCancellationRequested();
            int a = -1, b = -1;
            double best = double.MaxValue;
            for (int i = 0; i < n; i++)
            {
                if (members[i] == null) continue;
                for (int j = i + 1; j < n; j++)
                {
                    if (members[j] != null && d[i, j] < best) (best, a, b) = (d[i, j], i, j);
                }
            }
            if (speakerCount is null && best > distanceThreshold) break;

            // Weighted average linkage (Lance-Williams): the merged cluster's distance to k is the
            // weight-averaged distance of its two parts.
            for (int k = 0; k < n; k++)
            {
                if (members[k] == null || k == a || k == b) continue;
                d[a, k] = d[k, a] = (weight[a] * d[a, k] + weight[b] * d[b, k]) / (weight[a] + weight[b]);
            }
            weight[a] += weight[b];
            members[a]!.AddRange(members[b]!);
            members[b] = null;
        }

        var labels = new int[n];
        int next = 0;
        foreach (var cluster in members.Where(m => m != null).OrderBy(m => m!.Min()))
        {
            foreach (var i in cluster!) labels[i] = next;
            next++;
        }
        return labels;
    }

    private static double CosineDistance(float[] x, float[] y)
    {
        double dot = 0, nx = 0, ny = 0;
        for (int i = 0; i < Math.Min(x.Length, y.Length); i++)
        {
            dot += x[i] * y[i];
            nx += x[i] * x[i];
            ny += y[i] * y[i];
        }
        return nx == 0 || ny == 0 ? 1 : 1 - dot / Math.Sqrt(nx * ny);
    }
}
