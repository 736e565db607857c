namespace BrasaVik.UI;

/// <summary>Where the log files go; needed before dependency injection exists.</summary>
public static class LogPaths
{
    public static string LogDirectory { get; } =
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData, Environment.SpecialFolderOption.Create), "BrasaVik", "logs");
}
