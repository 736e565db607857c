using System.Diagnostics.CodeAnalysis;
using BrasaVik.Abstractions.SystemIntegration;
using Microsoft.Extensions.Logging;

namespace BrasaVik.Platform.macOS.Services;

/// <summary>
/// macOS app management implementation using the open, osascript, kill and pkill tools.
/// </summary>
public sealed class MacOSAppManagementService : IAppManagementService
{
    private readonly ILogger<MacOSAppManagementService> _logger;

    public MacOSAppManagementService(ILogger<MacOSAppManagementService> logger)
    {
        _logger = logger;
    }

    /// <summary>
    /// Throws InvalidOperationException when open exits non-zero. The other actions only log a
    /// failed tool run and return normally.
    /// </summary>
    public async Task OpenAsync(string appIdentifier)
    {
        _logger.LogInformation("Opening app: {App}", appIdentifier);
        // appIdentifier can be a bundle ID (com.x.y) or an app name (TextEdit).
        // `open -a` parses its argument as a path/name, so a reverse-DNS bundle
        // ID fails with "Unable to find application named ...". Route names
        // through -a and bundle IDs through -b.
        string flag = IsBundleId(appIdentifier) ? "-b" : "-a";
        // ArgumentList passes each value as a separate argument, so spaces in an app name need no
        // quoting.
        var psi = new System.Diagnostics.ProcessStartInfo("open")
        {
            ArgumentList = { flag, appIdentifier },
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
            CreateNoWindow = true,
        };
        var (exitCode, stderr, _) = await RunProcessInternalAsync(psi, "open");
        if (exitCode != 0)
        {
            throw new InvalidOperationException($"Failed to open app '{appIdentifier}' (open exited {exitCode}): {stderr}");
        }
    }

    /// <summary>
    /// Heuristic for deciding whether <paramref name="identifier"/> is a macOS
    /// bundle ID (which needs `-b`) or an app name (which takes `-a`). Bundle
    /// IDs are reverse-DNS tokens with one or more '.' and no path/space
    /// separators.
    /// </summary>
    private static bool IsBundleId(string identifier)
    {
        // Examples: "com.apple.TextEdit" is a bundle ID, while "TextEdit", "Visual Studio Code"
        // and "/Applications/X.app" are not. A name with a dot and no space or slash, such as
        // "X.app", is also routed as a bundle ID.
        return identifier.Contains('.') && !identifier.Contains('/') && !identifier.Contains(' ');
    }

    /// <summary>
    /// Escapes a value for use inside an AppleScript string literal.
    /// </summary>
    private static string EscapeAppleScriptString(string value)
    {
        // Backslashes are doubled before quotes are escaped. In the other order, the backslash
        // added for each quote would be doubled too. Example: a"b becomes a\"b.
        return value.Replace("\\", "\\\\").Replace("\"", "\\\"");
    }

    /// <summary>
    /// Build the AppleScript target reference for an identifier. AppleScript's
    /// `tell application "X"` only accepts names ("TextEdit", "Visual Studio
    /// Code"); reverse-DNS bundle IDs must be expressed as
    /// `application id "com.x.y"`.
    /// </summary>
    private static string AppleScriptAppRef(string appIdentifier)
    {
        return IsBundleId(appIdentifier)
            ? "application id \"" + EscapeAppleScriptString(appIdentifier) + "\""
            : "application \"" + EscapeAppleScriptString(appIdentifier) + "\"";
    }

    /// <summary>
    /// AppleScript reference suitable for `tell application "System
    /// Events" to set ... of process X`. Bundle IDs require the
    /// `(first application process whose bundle identifier is "...")`
    /// query form; names take the bare `process "Name"` shortcut.
    /// </summary>
    private static string SystemEventsProcessRef(string appIdentifier)
    {
        return IsBundleId(appIdentifier)
            ? $"(first application process whose bundle identifier is \"{EscapeAppleScriptString(appIdentifier)}\")"
            : $"process \"{EscapeAppleScriptString(appIdentifier)}\"";
    }

    public async Task CloseAsync(string appIdentifier)
    {
        _logger.LogInformation("Closing app: {App}", appIdentifier);
        // The quit command is a request sent to the app. ForceCloseAsync is the path that kills
        // the process.
        await RunOsascriptAsync($"tell {AppleScriptAppRef(appIdentifier)} to quit");
    }

    /// <summary>
    /// Build the AppleScript that returns the running process's unix
    /// id. Bundle IDs use the
    /// `(first application process whose bundle identifier is "...")`
    /// query form; names take the bare `process "Name"` shortcut.
    /// </summary>
    internal static string BuildPidLookupScript(string appIdentifier)
    {
        return $"tell application \"System Events\" to get unix id of {SystemEventsProcessRef(appIdentifier)}";
    }

    /// <summary>
    /// Parse the osascript output of <see cref="BuildPidLookupScript"/>.
    /// Returns <c>null</c> when the script errored internally (an empty
    /// or non-numeric string) so the caller can take a fallback path
    /// instead of dispatching `kill -9 0`, which would terminate the
    /// caller's own process group.
    /// </summary>
    internal static int? ParsePid(string? osascriptOutput)
    {
        // Examples: " 1234\n" gives 1234, while "", "abc", "0" and "-5" give null. Only positive
        // values pass.
        return int.TryParse(osascriptOutput?.Trim(), out int pid) && pid > 0 ? pid : null;
    }

    /// <summary>
    /// Whether the caller should fall back to <c>pkill -9
    /// &lt;name&gt;</c> when the PID lookup fails. Bundle IDs have no
    /// sensible <c>pkill</c> analogue (the binary's name is not the
    /// bundle ID), so for those identifiers the fallback is skipped and
    /// the missing process is treated as graceful.
    /// </summary>
    internal static bool ShouldFallBackToPkill(string appIdentifier)
    {
        return !IsBundleId(appIdentifier);
    }

    public async Task ForceCloseAsync(string appIdentifier)
    {
        _logger.LogInformation("Force closing app: {App}", appIdentifier);
        // Look up the PID through System Events, then kill -9. Bundle-ID branching
        // is inside BuildPidLookupScript so we don't accidentally fall
        // back to a pkill on a bundle ID (which would either match the
        // wrong process or none at all).
        string script = BuildPidLookupScript(appIdentifier);
        // The osascript exit code is not checked. A failed lookup leaves stdout empty, and
        // ParsePid turns that into null.
        var (_, _, output) = await RunOsascriptAsync(script);
        int? pid = ParsePid(output);
        if (pid is int p)
        {
            await RunProcessAsync("kill", $"-9 {p}");
            return;
        }

        if (!ShouldFallBackToPkill(appIdentifier))
        {
            // Bundle ID with no running process. The plugin already
            // closed itself, or the bundle ID doesn't match anything
            // running. Logging at Warning level keeps the silent
            // gracefulness visible.
            _logger.LogWarning(
                "ForceCloseApp: no running process for bundle id {App}",
                appIdentifier);
            return;
        }

        // pkill -x requires the whole process name to match, so it only reaches processes whose
        // name is exactly the identifier. Its exit status is not checked.
        var psi = new System.Diagnostics.ProcessStartInfo("pkill")
        {
            ArgumentList = { "-9", "-x", appIdentifier },
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
            CreateNoWindow = true,
        };
        await RunProcessInternalAsync(psi, "pkill");
    }

    public async Task BringToFrontAsync(string appIdentifier)
    {
        _logger.LogInformation("Bringing to front: {App}", appIdentifier);
        await RunOsascriptAsync($"tell {AppleScriptAppRef(appIdentifier)} to activate");
    }

    public async Task SendToBackAsync(string appIdentifier)
    {
        _logger.LogInformation("Sending to back: {App}", appIdentifier);
        // macOS doesn't have a simple "send to back" for other apps, so we clear
        // the process's frontmost flag instead.
        await RunOsascriptAsync($"tell application \"System Events\" to set frontmost of {SystemEventsProcessRef(appIdentifier)} to false");
    }

    public async Task HideAsync(string appIdentifier)
    {
        _logger.LogInformation("Hiding app: {App}", appIdentifier);
        await RunOsascriptAsync($"tell application \"System Events\" to set visible of {SystemEventsProcessRef(appIdentifier)} to false");
    }

    /// <summary>
    /// Synchronous. Returns the frontmost process name from System Events, not a bundle ID. Returns
    /// null when starting or reading osascript throws.
    /// </summary>
    public string? GetFocusedAppIdentifier()
    {
        try
        {
            var psi = new System.Diagnostics.ProcessStartInfo("osascript")
            {
                ArgumentList = { "-e", "tell application \"System Events\" to get name of first process whose frontmost is true" },
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
                CreateNoWindow = true,
            };
            using var proc = System.Diagnostics.Process.Start(psi);
            string? output = proc?.StandardOutput.ReadToEnd();
            // Stdout has already been read to the end, so this only bounds the wait for exit to 5
            // seconds.
            proc?.WaitForExit(5000);
            return output?.Trim();
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to get focused app");
            return null;
        }
    }

    private async Task<(int ExitCode, string StdErr, string StdOut)> RunOsascriptAsync(string script)
    {
        var psi = new System.Diagnostics.ProcessStartInfo("osascript")
        {
            ArgumentList = { "-e", script },
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
            CreateNoWindow = true,
        };
        return await RunProcessInternalAsync(psi, "osascript");
    }

    private async Task<(int ExitCode, string StdErr, string StdOut)> RunProcessAsync(string command, string arguments)
    {
        var psi = new System.Diagnostics.ProcessStartInfo(command, arguments)
        {
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
            CreateNoWindow = true,
        };
        return await RunProcessInternalAsync(psi, command);
    }

    /// <summary>
    /// Run a process, wait for it to exit and capture its exit code,
    /// stderr and stdout, so callers can tell whether the action
    /// actually succeeded.
    /// </summary>
    private async Task<(int ExitCode, string StdErr, string StdOut)> RunProcessInternalAsync(System.Diagnostics.ProcessStartInfo psi, string cmdName)
    {
        using var proc = System.Diagnostics.Process.Start(psi);
        if (proc is null)
        {
            _logger.LogWarning("Failed to start process: {Cmd}", cmdName);
            // A process that fails to start yields exit code -1 with the message as stderr, the
            // same shape as a failed run.
            return (-1, $"Failed to start process: {cmdName}", string.Empty);
        }

        // Both pipes are drained concurrently before waiting for exit. A child blocked on a full,
        // unread pipe would never exit.
        var stdoutTask = proc.StandardOutput.ReadToEndAsync();
        var stderrTask = proc.StandardError.ReadToEndAsync();
        await Task.WhenAll(stdoutTask, stderrTask);
        await proc.WaitForExitAsync();

        string stdout = stdoutTask.Result.Trim();
        string stderr = stderrTask.Result.Trim();
        // Only non-zero exits with stderr text are logged. Callers check the exit code themselves.
        if (proc.ExitCode != 0 && !string.IsNullOrWhiteSpace(stderr))
        {
            _logger.LogWarning(
                "{Cmd} exited {Code}: {Stderr}",
                cmdName, proc.ExitCode, stderr);
        }
        return (proc.ExitCode, stderr, stdout);
    }
}
