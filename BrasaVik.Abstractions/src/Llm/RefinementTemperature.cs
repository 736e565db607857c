/*
 * Caps a configured temperature at 0.2 for rewrites, passing null through.
 */
namespace BrasaVik.Abstractions.Llm;

public static class RefinementTemperature
{
    public const double RewriteCeiling = 0.2;

    /// <summary>
    /// For example, 0.7 becomes 0.2 and 0.1 stays 0.1.
    /// </summary>
    public static double? ClampForRewrite(double? configured)
        => configured is null
            ? null
            : configured.Value <= RewriteCeiling ? configured.Value : RewriteCeiling;
}
