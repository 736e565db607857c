namespace BrasaVik.Abstractions.Storage;

/// <summary>
/// <see cref="File.Move(string, string, bool)"/> with the overwrite flag set, retried over a
/// transient block. A scanner or watcher holding the file open can make the replace fail with a
/// sharing violation until it closes its handle; this primitive retries with exponential
/// backoff and throws once the attempts are exhausted.
/// </summary>
public static class AtomicRename
{
    /// <summary>
    /// Number of attempts; the delay doubles per attempt, starting at 20 ms.
    /// </summary>
    public const int Attempts = 5;

    private static readonly TimeSpan BaseDelay = TimeSpan.FromMilliseconds(20);

    /// <summary>
    /// attempt 1 → 20 ms, 2 → 40, 3 → 80, 4 → 160; at most 300 ms of sleep over five attempts.
    /// </summary>
    private static TimeSpan Backoff(int attempt) => BaseDelay * (1 << (attempt - 1));

    /// <summary>
    /// <paramref name="onRetry"/> receives every retried block as (exception, attempt number,
    /// <see cref="Attempts"/>). The block on the last attempt is not reported; it propagates.
    /// </summary>
    public static void Replace(string source, string destination, Action<Exception, int, int>? onRetry = null)
    {
        // The filter fails once attempt reaches Attempts, so the fifth failure escapes;
        // non-transient errors escape on the first try.
        for (int attempt = 1; ; attempt++)
        {
            try
            {
                File.Move(source, destination, overwrite: true);
                return;
            }
            catch (Exception ex) when (IsTransientBlock(ex) && attempt < Attempts)
            {
                // onRetry runs before the wait; an exception it throws escapes and ends the
                // retries.
                onRetry?.Invoke(ex, attempt, Attempts);
                Thread.Sleep(Backoff(attempt));
            }
        }
    }

    /// <summary>Awaited sibling of <see cref="Replace"/>; waits without parking the calling thread.</summary>
    public static async Task ReplaceAsync(
        string source,
        string destination,
        Action<Exception, int, int>? onRetry = null,
        CancellationToken cancellationToken = default)
    {
        for (int attempt = 1; ; attempt++)
        {
            try
            {
                File.Move(source, destination, overwrite: true);
                return;
            }
            catch (Exception ex) when (IsTransientBlock(ex) && attempt < Attempts)
            {
                onRetry?.Invoke(ex, attempt, Attempts);
                // Cancellation during the wait throws OperationCanceledException and the move is
                // not attempted again.
                await Task.Delay(Backoff(attempt), cancellationToken).ConfigureAwait(false);
            }
        }
    }

    /// <summary>
    /// True for access denial and for I/O errors other than a missing file or directory, which
    /// are permanent and must propagate immediately.
    /// </summary>
    public static bool IsTransientBlock(Exception ex) =>
        ex is UnauthorizedAccessException
            or (IOException and not (FileNotFoundException or DirectoryNotFoundException));
}
