using System.Text.Json;
using BrasaVik.Abstractions.Context;
using BrasaVik.Abstractions.Settings;
using BrasaVik.Abstractions.SystemIntegration;
using BrasaVik.Abstractions.WakeWord;
using BrasaVik.Core.Settings;
using Microsoft.Extensions.Logging;

namespace BrasaVik.Core.WakeWord.Executors;

/// <summary>
/// Types a mapping's text into the focused application. Secret text is stored encrypted and is
/// decrypted only here, and never goes through the clipboard. Elevated targets are refused.
/// </summary>
public sealed class SendKeysExecutor(
    IKeystrokeService keystrokes,
    ITextInjectionService injection,
    ISettingsService settings,
    ILogger<SendKeysExecutor> logger,
    ApiKeyEncryptionService encryption,
    IContextHarvester? contextHarvester = null,
    IForegroundElevationProbe? elevationProbe = null) : ICommandActionExecutor
{
    public CommandActionType ActionType => CommandActionType.SendKeys;

    public async Task ExecuteAsync(string actionParamsJson, ExecutionOverrides? overrides = null, CancellationToken cancellationToken = default)
    {
        var p = JsonSerializer.Deserialize<SendKeysParams>(actionParamsJson, AppActionExecutor.JsonOptions) ?? new SendKeysParams();
        var text = p.Text;
        // Decryption runs only for secret text that carries a nonce. A null result aborts before
        // anything is typed.
        if (p.IsSecret && !string.IsNullOrEmpty(p.Nonce))
            text = await encryption.DecryptAsync(p.Text, p.Nonce)
                   ?? throw new InvalidOperationException("Secret text could not be decrypted");
        // With nothing to type and no Enter, the method returns before probing elevation or
        // touching settings.
        if (string.IsNullOrEmpty(text) && !p.SendEnterAfter) return;

        // An elevated foreground window is refused before any keystroke is sent.
        if (elevationProbe?.Classify() is { Level: ForegroundElevation.Elevated } target)
            throw new ElevatedTargetInjectionException(target);

        var process = contextHarvester is null ? null : (await contextHarvester.GetCurrentContextAsync()).BundleIdOrProcessName;
        // The override forces the SendKeys path whatever the saved setting says.
        var mode = overrides?.ForceTextInjectionPath == true ? TextInjectionMode.SendKeys : settings.LoadSync().TextInjectionMode;
        cancellationToken.ThrowIfCancellationRequested();
        // Secret text always bypasses the clipboard. A failed injection throws, so Enter is not
        // pressed after partial text.
        if (!string.IsNullOrEmpty(text)
            && !await injection.InjectTextAsync(text, targetProcessName: process,
                avoidClipboard: p.IsSecret || overrides?.ForceAvoidClipboard == true, resolvedMode: mode,
                cancellationToken: cancellationToken))
            throw new InvalidOperationException("Text injection failed");
        // Enter follows the text, or is sent alone when the text is empty.
        if (p.SendEnterAfter)
            await keystrokes.SendKeyCombinationAsync(new VoiceKeyCombination { Key = "enter" });
        logger.LogInformation("Sent {Count} characters{Enter}", text.Length, p.SendEnterAfter ? " + Enter" : "");
    }
}
