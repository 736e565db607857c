namespace BrasaVik.Core.Asr;

/// <summary>
/// Pure-arithmetic formula for ASR inference timeout scaling.
/// Lives in Core/Asr/ so worker and test code can call it without PipelineState.
///
/// Formula: effective = max(clamp(30 + 2 * durationSeconds, 30, 300), providerFloor)
///
/// CUDA provider floor: 300s — covers cold-start JIT for large FP32 models.
/// Without this floor the cold-start would always exceed timeout.
/// CPU providers retain the baseline 30s floor.
/// </summary>
public static class AdaptiveTimeout
{
    public const int BaseSeconds = 30;
    public const double Multiplier = 2.0;
    public const int FloorSeconds = 30;
    public const int CeilingSeconds = 300;

    public static int Compute(double durationSeconds, int providerFloorSeconds)
    {
        // The cast to int truncates. Example: 12.7 s gives 30 + 25 = 55 s, and 135 s or longer
        // reaches the 300 s ceiling.
        var scaled = BaseSeconds + (int)(durationSeconds * Multiplier);
        var clamped = Math.Clamp(scaled, FloorSeconds, CeilingSeconds);
        // The provider floor is applied after the ceiling, so a floor above 300 still wins.
        return Math.Max(clamped, providerFloorSeconds);
    }
}
