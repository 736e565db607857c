using System.Text.Json;
using System.Text.Encodings.Web;
using System.Text.RegularExpressions;
using BrasaVik.Abstractions.History;
using BrasaVik.Abstractions.WakeWord;
using Microsoft.Extensions.Logging;

namespace BrasaVik.Core.WakeWord;

/// <summary>
/// Default <see cref="IActionParamSubstitutor"/>. Resolves the literal
/// <c>{last}</c> token in a mapping's params against the most recent
/// transcription. The dispatcher is the only caller; everything here is
/// pure string work + a single history lookup.
/// </summary>
public sealed partial class HistoryTokenSubstitutor : IActionParamSubstitutor
{
    // Match "{last}" or its synonym "{latest}" (case-insensitive). Literal
    // only — no parameterisation, by design.
    [GeneratedRegex(@"\{(?:last|latest)\}", RegexOptions.IgnoreCase)]
    private static partial Regex TokenPattern();

    private static readonly System.Text.Json.JsonSerializerOptions JsonOptions = new()
    {
        PropertyNameCaseInsensitive = true,
    };

    private readonly IHistoryRepository _history;
    private readonly ILogger<HistoryTokenSubstitutor> _logger;

    public HistoryTokenSubstitutor(
        IHistoryRepository history,
        ILogger<HistoryTokenSubstitutor> logger)
    {
        _history = history;
        _logger = logger;
    }

    /// <inheritdoc />
    public async Task<SubstitutedAction> ResolveAsync(
        CommandActionType actionType,
        string? actionParamsJson,
        CancellationToken cancellationToken = default)
    {
        // Fast path: nothing token-shaped, or nothing JSON at all. Tests on
        // the dispatcher's hot path all hit this branch — keep it allocation-
        // free after the IndexOf('{') check.
        if (string.IsNullOrEmpty(actionParamsJson) || actionParamsJson.IndexOf('{') < 0)
        {
            return SubstitutedAction.Passthrough(actionParamsJson);
        }

        // Catches braces that aren't tokens, such as ordinary JSON objects, before any history
        // lookup.
        if (!TokenPattern().IsMatch(actionParamsJson))
        {
            return SubstitutedAction.Passthrough(actionParamsJson);
        }

        // {last} + IsSecret is incoherent — pass through unchanged BEFORE the
        // history query. Gate on the ACTUAL parsed flag, not the raw
        // "isSecret" substring an unknown field could trip.
        if (actionType == CommandActionType.SendKeys && IsSecretMapping(actionParamsJson))
        {
            _logger.LogDebug("{Token} cannot be combined with IsSecret — passthrough", "{last}");
            return SubstitutedAction.Passthrough(actionParamsJson);
        }

        // The history lookup is the only I/O here, so a read failure ends as NoTranscript rather
        // than throwing to the dispatcher.
        TransactionRecord? latest;
        try
        {
            latest = await _history.GetLatestAsync(cancellationToken);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _logger.LogWarning(ex, "History read failed during {{last}} substitution; treating as empty");
            return new SubstitutedAction(actionParamsJson, Substituted: false, SendSkipped: false, NoTranscript: true);
        }

        // {last}/{latest} resolve to what Enter delivered — final over raw —
        // so navigation keys act on committed (pasted) text, never on a
        // transcript that was never typed. No final → the raw transcription.
        var lastTranscript = string.IsNullOrEmpty(latest?.FinalContent)
            ? latest?.RawTranscription
            : latest!.FinalContent;
        // No history record, or one with both texts empty, leaves the payload untouched and flags
        // NoTranscript.
        if (string.IsNullOrEmpty(lastTranscript))
        {
            return new SubstitutedAction(
                ActionParamsJson: actionParamsJson,
                Substituted: false,
                SendSkipped: false,
                NoTranscript: true);
        }

        // Encode the transcript as a JSON string-literal INNER value (escapes
        // internal quotes/backslashes/control chars) so the substituted JSON
        // remains parseable. Without this, a transcript containing a literal
        // " character would corrupt the params payload.
        var encoded = JsonEncodedText.Encode(lastTranscript, JavaScriptEncoder.Default).ToString();

        // Every token occurrence gets the same transcript. The encoded text is inserted as-is, so
        // the token must sit inside a JSON string literal for the result to stay valid.
        var newJson = TokenPattern().Replace(actionParamsJson, encoded);
        return new SubstitutedAction(
            ActionParamsJson: newJson,
            Substituted: true,
            SendSkipped: false,
            NoTranscript: false);
    }

    /// <summary>
    /// True when the mapping's JSON parses as a <see cref="SendKeysParams"/>
    /// with <see cref="SendKeysParams.IsSecret"/> set. Unparseable JSON is
    /// not secret — the raw payload still passes through untouched.
    /// </summary>
    private static bool IsSecretMapping(string actionParamsJson)
    {
        try
        {
            // Case-insensitive binding, so "issecret" or "IsSecret" in the payload both set the
            // flag.
            return JsonSerializer.Deserialize<SendKeysParams>(actionParamsJson, JsonOptions)?.IsSecret == true;
        }
        catch (JsonException)
        {
            return false;
        }
    }
}
