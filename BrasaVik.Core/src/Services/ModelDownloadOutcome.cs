namespace BrasaVik.Core.Services;

/// <summary>
/// Builds the summary shown for the outcome of a batch of model downloads.
/// </summary>
public static class ModelDownloadOutcome
{
    /// <summary>
    /// Translates a batch's tallies into the title and message the setup
    /// window leaves on display.
    /// </summary>
    /// <remarks>
    /// A cancelled batch is deliberately not an error.
    /// </remarks>
    /// <param name="planned">How many models the batch was told to fetch.</param>
    /// <param name="succeeded">How many downloaded and passed verification.</param>
    /// <param name="failed">The models that could not be downloaded.</param>
    /// <param name="cancelled">Whether the batch stopped because the user cancelled.</param>
    public static ModelDownloadSummary Summarize(
        int planned,
        int succeeded,
        IReadOnlyList<string> failed,
        bool cancelled)
    {
        ArgumentNullException.ThrowIfNull(failed);
        ArgumentOutOfRangeException.ThrowIfNegative(planned);
        ArgumentOutOfRangeException.ThrowIfNegative(succeeded);

        // Every model is either planned or accounted for once — more than
        // planned means a caller is double-counting, and the summary below
        // would then invent downloads that never happened.
        if (succeeded + failed.Count > planned)
        {
            throw new ArgumentOutOfRangeException(nameof(planned), planned,
                $"Accounted for more models ({succeeded} succeeded + {failed.Count} failed) than were planned ({planned}).");
        }

        // Joined once for all branches; an empty list yields "".
        var names = string.Join(", ", failed);

        // Cancellation is checked first, so a cancelled batch with failures still reports IsError
        // false.
        if (cancelled)
        {
            var progress = succeeded > 0
                ? $"Cancelled after downloading {succeeded} of {planned}."
                : "No models were downloaded.";
            if (failed.Count > 0)
            {
                progress = progress + " Could not download: " + names + ".";
            }
            return new ModelDownloadSummary(
                Title: "Download Cancelled",
                Message: progress + " BrasaVik will offer the remaining downloads again next time you start it.",
                IsFailure: false);
        }

        if (failed.Count == 0)
        {
            // Plural wording keys off planned, not succeeded, so planned 0 with no failures reads
            // "All models".
            var many = planned != 1;
            return new ModelDownloadSummary(
                Title: "Setup Complete",
                Message: many
                    ? "All models were downloaded successfully."
                    : "The model was downloaded successfully.",
                IsFailure: false);
        }

        // Some succeeded and some did not. Neither "Setup Failed" nor
        // "Setup Complete" would tell the user the truth.
        if (succeeded > 0)
        {
            return new ModelDownloadSummary(
                Title: "Setup Incomplete",
                Message: $"Downloaded {succeeded} of {planned}. Could not download: {names}. BrasaVik will offer the missing download again next time you start it.",
                IsFailure: true);
        }

        return new ModelDownloadSummary(
            Title: "Download Failed",
            Message: "Could not download: " + names + ". Check your internet connection — BrasaVik will offer the download again next time you start it.",
            IsFailure: true);
    }
}
