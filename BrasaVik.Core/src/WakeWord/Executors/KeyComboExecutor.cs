using System.Text.Json;
using BrasaVik.Abstractions.SystemIntegration;
using BrasaVik.Abstractions.WakeWord;
using Microsoft.Extensions.Logging;

namespace BrasaVik.Core.WakeWord.Executors;

/// <summary>Presses a key with modifiers; a spoken key ("page up", "f five") is parsed too.</summary>
public sealed class KeyComboExecutor(IKeystrokeService keystrokes, ILogger<KeyComboExecutor> logger) : ICommandActionExecutor
{
    public CommandActionType ActionType => CommandActionType.KeyCombo;

    public async Task ExecuteAsync(string actionParamsJson, ExecutionOverrides? overrides = null, CancellationToken cancellationToken = default)
    {
        var p = JsonSerializer.Deserialize<KeyComboParams>(actionParamsJson, AppActionExecutor.JsonOptions) ?? new KeyComboParams();
        // Modifier names are matched ignoring case. An unknown name adds nothing instead of
        // failing.
        var modifiers = p.Modifiers.Aggregate(VoiceModifiers.None, (m, name) => m | name.ToLowerInvariant() switch
        {
            "ctrl" or "control" => VoiceModifiers.Control,
            "shift" => VoiceModifiers.Shift,
            "alt" or "option" => VoiceModifiers.Alt,
            "cmd" or "command" or "meta" or "super" => VoiceModifiers.Command,
            _ => VoiceModifiers.None,
        });
        var key = p.Key.Trim();
        // A single character is taken literally. Longer keys are tried as spoken forms ("page
        // up"). If that parse yields null, the lowercased key is pressed once.
        var spoken = key.Length > 1 ? VoiceKeyCombination.TryParse(key.ToLowerInvariant()) : null;
        if (string.IsNullOrEmpty(key)) throw new InvalidOperationException("Key combo has no key");
        var combo = new VoiceKeyCombination
        {
            Modifiers = modifiers | (spoken?.Modifiers ?? VoiceModifiers.None),
            Key = spoken?.Key ?? key.ToLowerInvariant(),
            RepeatCount = spoken?.RepeatCount ?? 1,
            RepeatDelayMs = spoken?.RepeatDelayMs ?? 300,
        };
        cancellationToken.ThrowIfCancellationRequested();
        logger.LogInformation("Sending key combo {Combo}", combo);
        await keystrokes.SendKeyCombinationAsync(combo);
    }
}
