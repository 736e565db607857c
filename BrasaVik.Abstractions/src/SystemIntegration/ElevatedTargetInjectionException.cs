namespace BrasaVik.Abstractions.SystemIntegration;

/// <summary>Thrown when input is refused because the foreground window runs elevated.</summary>
public sealed class ElevatedTargetInjectionException(ForegroundInfo target)
    : InvalidOperationException($"Target '{target.AppLabel}' is elevated")
{
    public ForegroundInfo Target { get; } = target;
}
