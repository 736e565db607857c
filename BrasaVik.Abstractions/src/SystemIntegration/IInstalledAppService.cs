namespace BrasaVik.Abstractions.SystemIntegration;

/// <summary>
/// Installed and running app listings, cached; InvalidateCache forces a fresh scan.
/// </summary>
public interface IInstalledAppService
{
    Task<IReadOnlyList<AppInfo>> GetInstalledAppsAsync();
    Task<IReadOnlyList<AppInfo>> GetRunningAppsAsync();
    bool HasCachedInstalledApps { get; }
    void InvalidateCache();

    /// <summary>
    /// Fast path suitable for immediate UI rendering; the full
    /// <see cref="GetInstalledAppsAsync"/> may return a more complete list later.
    /// </summary>
    Task<IReadOnlyList<AppInfo>> GetInstalledAppsQuickAsync();

    /// <summary>
    /// Best-effort icon bytes for the given bundle-id / process-name.
    /// Returns null if no icon is available.
    /// </summary>
    Task<byte[]?> GetAppIconAsync(string bundleIdOrProcessName);
}
