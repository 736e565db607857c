/*
 * Turns a LongFormProgress into a status line chosen by its Phase string. A whole-number
 * percentage is appended only for the model download, speaker-model download, transcribe and
 * diarize phases, and unknown phases read "Working…".
 */
using System.Globalization;
using BrasaVik.Abstractions.Recording;

namespace BrasaVik.Core.Transcription;

public static class LongFormStatus
{
    public static string Describe(LongFormProgress progress) => progress.Phase switch
    {
        "download" => $"Downloading model… {Percent(progress.Fraction)}",
        "download-speaker-models" => $"Downloading speaker models… {Percent(progress.Fraction)}",
        "prompt" => "Preparing…",
        "compress" => "Preparing audio…",
        "upload" => "Uploading to cloud…",
        "transcribe" => $"Transcribing… {Percent(progress.Fraction)}",
        "diarize" => $"Identifying speakers… {Percent(progress.Fraction)}",
        "done" => "Finishing…",
        _ => "Working…"
    };

    /// <summary>
    /// For example, 0.425 × 100 = 42.5 rounds away from zero to "43%", and invariant culture keeps
    /// the digits independent of the user's locale.
    /// </summary>
    private static string Percent(double fraction)
        => ((int)Math.Round(fraction * 100, MidpointRounding.AwayFromZero))
            .ToString(CultureInfo.InvariantCulture) + "%";
}
