using BrasaVik.Abstractions.Settings;

namespace BrasaVik.Core.Account;

/// <summary>
/// Resolved plan state for UI display.
///
/// A free tier with trial usage > 0 means the trial ended, even before the
/// next trial status fetch.
/// </summary>
public readonly record struct PlanState(
    string EffectiveTier,
    bool IsTrialActive,
    bool IsTrialEnded,
    int TrialMinutesLeft);

/// <summary>Pure resolver — no I/O, takes only inputs. Tests call this directly.</summary>
public static class PlanDisplayResolver
{
    /// <summary>
    /// Produces a PlanState from account settings and the cached trial status. No mutation
    /// happens here.
    /// </summary>
    public static PlanState Resolve(PlatformAccountSettings? account, TrialStatusResult? trial)
    {
        // A null or empty tier means "free"; any other tier is compared in lower case.
        var tier = string.IsNullOrEmpty(account?.Tier) ? "free" : account!.Tier!.ToLowerInvariant();
        var paid = account?.HasActiveSubscription ?? false;
        var trialActive = trial?.IsActive ?? false;

        var minutesLeft = 0;
        if (trialActive && trial is not null)
        {
            // Clamped at zero so overuse cannot give a negative count; 150 seconds left gives 2
            // minutes, rounded down.
            var remainingSec = System.Math.Max(0m, trial.AudioSecondsLimit - trial.AudioSecondsUsed);
            minutesLeft = (int)(remainingSec / 60m);
        }

        // An inactive trial counts as ended when it has an end reason or its usage is
        // at/over the limit. An active paid subscription clears the ended state.
        bool trialEnded = false;
        // A limit of zero never counts as reached, so only a positive limit can end the trial by
        // usage.
        if (trial is not null && !trial.IsActive)
        {
            trialEnded = !string.IsNullOrEmpty(trial.TrialEndReason)
                || (trial.AudioSecondsLimit > 0m && trial.AudioSecondsUsed >= trial.AudioSecondsLimit);
        }

        if (!trialEnded && !trialActive)
        {
            // Local usage marks the trial ended before a fetch reports it, provided the tier came
            // from "free".
            if (account?.TierSource == "free"
                && account.TrialAudioSecondsUsed > 0.0)
            {
                trialEnded = true;
            }
        }

        // A paid subscription wins over every trial-ended signal.
        if (paid)
        {
            trialEnded = false;
        }

        // An ended trial is shown as free whatever the stored tier says.
        return new PlanState(
            EffectiveTier: trialEnded ? "free" : tier,
            IsTrialActive: trialActive,
            IsTrialEnded: trialEnded,
            TrialMinutesLeft: minutesLeft);
    }

    /// <summary>
    /// Title-cases the lowercase internal tier for UI display. Single canonical mapping.
    /// </summary>
    public static string TitleCaseTier(string? effectiveTier) => effectiveTier?.ToLowerInvariant() switch
    {
        "pro" => "Pro",
        "perpetual" => "Perpetual",
        _ => "Free",
    };
}
