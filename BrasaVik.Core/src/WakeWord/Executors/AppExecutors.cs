using System.Text.Json;
using BrasaVik.Abstractions.SystemIntegration;
using BrasaVik.Abstractions.WakeWord;
using Microsoft.Extensions.Logging;

namespace BrasaVik.Core.WakeWord.Executors;

/// <summary>
/// Shared body of the app executors: reads the target (named or focused) and refuses
/// system-critical processes before handing the action to <see cref="IAppManagementService"/>.
/// </summary>
public abstract class AppActionExecutor(IAppManagementService apps, ILogger logger) : ICommandActionExecutor
{
    /// <summary>
    /// Also used by the other executors. Property names bind regardless of case, so "key" and "Key"
    /// both fill Key.
    /// </summary>
    internal static readonly JsonSerializerOptions JsonOptions = new() { PropertyNameCaseInsensitive = true };

    protected IAppManagementService Apps { get; } = apps;
    public abstract CommandActionType ActionType { get; }
    protected abstract Task RunAsync(string appIdentifier);

    public async Task ExecuteAsync(string actionParamsJson, ExecutionOverrides? overrides = null, CancellationToken cancellationToken = default)
    {
        // Every app action shares the CloseAppParams shape; OpenAppParams lacks only UseFocusedApp.
        var p = JsonSerializer.Deserialize<CloseAppParams>(actionParamsJson, JsonOptions) ?? new CloseAppParams();
        // UseFocusedApp wins over AppIdentifier when both are set.
        var target = p.UseFocusedApp ? Apps.GetFocusedAppIdentifier() : p.AppIdentifier;
        if (string.IsNullOrWhiteSpace(target))
            throw new InvalidOperationException($"{ActionType}: no target application");
        // Opening an app skips the critical-process check. Others compare by file name without
        // extension, so "C:\\x\\name.exe" and "name" are checked alike.
        if (ActionType != CommandActionType.OpenApp && WindowsCriticalProcesses.IsCritical(Path.GetFileNameWithoutExtension(target)))
        {
            logger.LogWarning("{Action} refused for critical process {Target}", ActionType, target);
            throw new InvalidOperationException($"'{target}' is a system process and cannot be targeted");
        }
        // Cancellation is checked once, after validation. The app service call itself gets no
        // token.
        cancellationToken.ThrowIfCancellationRequested();
        logger.LogInformation("{Action} → {Target}", ActionType, target);
        await RunAsync(target);
    }
}

/// <summary>
/// Each subclass only names its action type and the service call; target resolution and refusal
/// stay in the base.
/// </summary>
public sealed class OpenAppExecutor(IAppManagementService apps, ILogger<OpenAppExecutor> logger) : AppActionExecutor(apps, logger)
{
    public override CommandActionType ActionType => CommandActionType.OpenApp;
    protected override Task RunAsync(string appIdentifier) => Apps.OpenAsync(appIdentifier);
}

public sealed class CloseAppExecutor(IAppManagementService apps, ILogger<CloseAppExecutor> logger) : AppActionExecutor(apps, logger)
{
    public override CommandActionType ActionType => CommandActionType.CloseApp;
    protected override Task RunAsync(string appIdentifier) => Apps.CloseAsync(appIdentifier);
}

public sealed class ForceCloseAppExecutor(IAppManagementService apps, ILogger<ForceCloseAppExecutor> logger) : AppActionExecutor(apps, logger)
{
    public override CommandActionType ActionType => CommandActionType.ForceCloseApp;
    protected override Task RunAsync(string appIdentifier) => Apps.ForceCloseAsync(appIdentifier);
}

public sealed class BringToFrontExecutor(IAppManagementService apps, ILogger<BringToFrontExecutor> logger) : AppActionExecutor(apps, logger)
{
    public override CommandActionType ActionType => CommandActionType.BringToFront;
    protected override Task RunAsync(string appIdentifier) => Apps.BringToFrontAsync(appIdentifier);
}

public sealed class SendToBackExecutor(IAppManagementService apps, ILogger<SendToBackExecutor> logger) : AppActionExecutor(apps, logger)
{
    public override CommandActionType ActionType => CommandActionType.SendToBack;
    protected override Task RunAsync(string appIdentifier) => Apps.SendToBackAsync(appIdentifier);
}

public sealed class HideAppExecutor(IAppManagementService apps, ILogger<HideAppExecutor> logger) : AppActionExecutor(apps, logger)
{
    public override CommandActionType ActionType => CommandActionType.HideApp;
    protected override Task RunAsync(string appIdentifier) => Apps.HideAsync(appIdentifier);
}
