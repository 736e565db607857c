/*
 * Four sensitivity steps, from Low to VeryHigh.
 */
namespace BrasaVik.Abstractions.Settings;

public enum SensitivityLevel
{
    Low,
    Normal,
    High,
    VeryHigh
}
