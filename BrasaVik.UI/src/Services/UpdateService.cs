using Microsoft.Extensions.Logging;
using Velopack;
using Velopack.Sources;

namespace BrasaVik.UI.Services;

/// <summary>
/// Checks for and applies application updates via Velopack.
/// Queries GitHub releases first, falling back to a self-hosted mirror if the GitHub check fails.
/// </summary>
public sealed class UpdateService
{
    private const string GitHubRepoUrl = "https://github.com/example-org/example-app";
    private const string MirrorFeedUrl = "https://dl.updates.example/releases/";

    private readonly UpdateManager _github;
    private readonly UpdateManager _mirror;
    private readonly ILogger<UpdateService> _logger;
    private UpdateManager? _pendingSource;

    public UpdateService(ILogger<UpdateService> logger)
    {
        _logger = logger;
        _github = new UpdateManager(new GithubSource(GitHubRepoUrl, null, false));
        _mirror = new UpdateManager(new SimpleWebSource(MirrorFeedUrl));
    }

    /// <summary>
    /// Returns <see langword="true"/> if the app is installed and ready to update.
    /// </summary>
    public bool IsInstalled => _github.IsInstalled;

    /// <summary>
    /// Checks for updates. Queries GitHub first, then the mirror if needed.
    /// If an update is found, it is downloaded and ready to apply.
    /// </summary>
    /// <param name="autoApply">If <see langword="true"/>, applies the update and restarts the app immediately.</param>
    public async Task<bool> CheckForUpdatesAsync(bool autoApply = false)
    {
        // Installation is checked through the GitHub manager only, and the same answer is assumed
        // for the mirror.
        if (!_github.IsInstalled)
        {
            _logger.LogDebug("Skipping update check — app is not installed via Velopack");
            return false;
        }

        // Try GitHub first, then fall back to the mirror.
        foreach (var (sourceName, manager) in new[] { ("GitHub", _github), ("mirror", _mirror) })
        {
            try
            {
                var newVersion = await manager.CheckForUpdatesAsync();
                // A clean "no update" from a source ends the check without asking the next source.
                if (newVersion is null)
                {
                    _logger.LogDebug("No updates available (source: {Source})", sourceName);
                    return false;
                }

                _logger.LogInformation("Update available: {Version} (source: {Source})", newVersion.TargetFullRelease.Version, sourceName);

                await manager.DownloadUpdatesAsync(newVersion);
                // Remembers which source downloaded the package, so a later ApplyAndRestart uses
                // the manager that holds it.
                _pendingSource = manager;

                _logger.LogInformation("Update downloaded: {Version} (source: {Source})", newVersion.TargetFullRelease.Version, sourceName);

                if (autoApply)
                {
                    _logger.LogInformation("Applying update and restarting...");
                    manager.ApplyUpdatesAndRestart(newVersion);
                    // ApplyUpdatesAndRestart exits the process; we never return.
                }

                return true;
            }
            catch (Exception ex)
            {
                // Failures during download are also caught here and fall through to the next
                // source, re-checking from scratch.
                _logger.LogWarning(ex, "Update check failed (source: {Source})", sourceName);
                // Try the next source.
            }
        }

        // Reached only when every source threw.
        return false;
    }

    /// <summary>
    /// Applies the downloaded update and restarts the app.
    /// Call this after <see cref="CheckForUpdatesAsync"/> returns <see langword="true"/>
    /// and the user confirms they want to restart.
    /// </summary>
    public void ApplyAndRestart()
    {
        (_pendingSource ?? _github).ApplyUpdatesAndRestart(null);
    }
}
