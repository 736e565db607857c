namespace BrasaVik.Core.Sync;

/// <summary>A signal nobody listens to: changes are recorded, no one is notified.</summary>
public sealed class NullLocalChangeSignal : ILocalChangeSignal
{
    public static readonly NullLocalChangeSignal Instance = new();

    private NullLocalChangeSignal() { }

    public event EventHandler? Changed { add { } remove { } }

    public void Raise() { }
}
