using System.Diagnostics;
using System.Text.Json;
using BrasaVik.Abstractions.WakeWord;
using Microsoft.Extensions.Logging;

namespace BrasaVik.Core.WakeWord.Executors;

/// <summary>Opens a web address in the default browser (http, https and mailto only).</summary>
public sealed class OpenUrlExecutor(ILogger<OpenUrlExecutor> logger) : ICommandActionExecutor
{
    public CommandActionType ActionType => CommandActionType.OpenUrl;

    public Task ExecuteAsync(string actionParamsJson, ExecutionOverrides? overrides = null, CancellationToken cancellationToken = default)
    {
        var url = JsonSerializer.Deserialize<OpenUrlParams>(actionParamsJson, AppActionExecutor.JsonOptions)?.Url.Trim() ?? "";
        if (!url.Contains("://") && !url.StartsWith("mailto:", StringComparison.OrdinalIgnoreCase)) url = "https://" + url;
        if (!Uri.TryCreate(url, UriKind.Absolute, out var uri) || uri.Scheme is not ("http" or "https" or "mailto"))
            throw new InvalidOperationException($"Not a web address: '{url}'");
        logger.LogInformation("Opening URL {Url}", uri.AbsoluteUri);
        // The shell hands the address to the default handler. The returned process is disposed at
        // once and not waited for.
        Process.Start(new ProcessStartInfo(uri.AbsoluteUri) { UseShellExecute = true })?.Dispose();
        return Task.CompletedTask;
    }
}

/// <summary>Opens a file or folder with its default application.</summary>
public sealed class OpenFileExecutor(ILogger<OpenFileExecutor> logger) : ICommandActionExecutor
{
    public CommandActionType ActionType => CommandActionType.OpenFile;

    public Task ExecuteAsync(string actionParamsJson, ExecutionOverrides? overrides = null, CancellationToken cancellationToken = default)
    {
        // Environment variables are expanded first, then a leading '~' becomes the user profile:
        // "~/Docs" → profile + "/Docs".
        var path = Environment.ExpandEnvironmentVariables(
            JsonSerializer.Deserialize<OpenFileParams>(actionParamsJson, AppActionExecutor.JsonOptions)?.FilePath.Trim() ?? "");
        if (path.StartsWith('~')) path = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile) + path[1..];
        // Either a file or a directory is accepted.
        if (!File.Exists(path) && !Directory.Exists(path))
            throw new FileNotFoundException("File to open not found", path);
        logger.LogInformation("Opening file {Path}", path);
        Process.Start(new ProcessStartInfo(path) { UseShellExecute = true })?.Dispose();
        return Task.CompletedTask;
    }
}
