using Avalonia;
using Velopack;

namespace BrasaVik.UI;

public static class Program
{
    /// <summary>The single-instance guard of this (first) instance; null in a forwarder.</summary>
    public static SingleInstanceGuard? InstanceGuard { get; private set; }

    /// <summary>
    /// True when another instance runs and this one only waits for a protocol URI to hand over
    /// (macOS delivers it through an Apple event after start, not on the command line).
    /// </summary>
    public static bool IsSecondInstanceForwarder { get; private set; }

    [STAThread]
    public static int Main(string[] args)
    {
        VelopackApp.Build().Run();
        InstanceGuard = SingleInstanceGuard.TryAcquire();
        if (InstanceGuard is null)
        {
            var uri = args.FirstOrDefault(a => a.StartsWith("brasavik://", StringComparison.OrdinalIgnoreCase));
            if (uri is not null) SingleInstanceGuard.SendProtocolUriToExistingInstance(uri);
            else if (OperatingSystem.IsMacOS()) IsSecondInstanceForwarder = true;
            else SingleInstanceGuard.SendActivationToExistingInstance();
            if (!IsSecondInstanceForwarder) return 0;
        }
        try
        {
            return BuildAvaloniaApp().StartWithClassicDesktopLifetime(args);
        }
        finally
        {
            InstanceGuard?.Dispose();
        }
    }

    public static AppBuilder BuildAvaloniaApp() =>
        AppBuilder.Configure<App>().UsePlatformDetect().WithInterFont().LogToTrace();
}
