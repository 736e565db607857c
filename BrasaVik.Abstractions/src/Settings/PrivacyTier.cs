/*
 * Three privacy tiers, whose numeric values follow declaration order starting at zero.
 */
namespace BrasaVik.Abstractions.Settings;

public enum PrivacyTier
{
    LocalShield,
    HybridIntelligence,
    PrivacyCloud
}
