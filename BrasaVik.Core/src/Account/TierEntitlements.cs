/*
 * Case-insensitive tier checks that read null as free: perpetual grants Pro, while pro grants it
 * only when its source is not trial.
 */
namespace BrasaVik.Core.Account;

public static class TierEntitlements
{
    public static bool IsProEntitled(string? tier, string? tierSource) =>
        (tier ?? "free").ToLowerInvariant() == "perpetual" ||
        ((tier ?? "free").ToLowerInvariant() == "pro" &&
         (tierSource ?? "free").ToLowerInvariant() != "trial");

    public static bool IsTrialPro(string? tierSource) =>
        (tierSource ?? "free").ToLowerInvariant() == "trial";
}
