namespace BrasaVik.Abstractions.SystemIntegration;

/// <summary>The application a window belongs to: its display name, its identifier (a bundle id on macOS, the executable name on Windows), and its icon as PNG bytes.</summary>
public record AppInfo(string Name, string BundleIdOrProcessName, byte[] IconData);
