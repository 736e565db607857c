namespace BrasaVik.Core.Diagnostics;

/// <summary>The app's log directory: %AppData%/BrasaVik/logs.</summary>
public sealed class LogPathProvider : ILogPathProvider
{
    /// <summary>
    /// The path is computed once per instance; the directory is not created here.
    /// </summary>
    public string LogDirectory { get; } =
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "BrasaVik", "logs");
}
