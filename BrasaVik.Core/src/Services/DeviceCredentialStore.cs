using System.Linq;
using System.Text.Json;
using BrasaVik.Abstractions.Settings;
using Microsoft.Extensions.Logging;

namespace BrasaVik.Core.Services;

/// <summary>
/// Keyring-backed <see cref="IDeviceCredentialStore"/> (AP-7 US-003): one JSON
/// record per environment under a stable credential key in the OS secure store
/// (<see cref="ISecureCredentialStore"/>), verified by read-back before any
/// plaintext fallback is dropped.
/// </summary>
/// <remarks>
/// <para>
/// This service is the only code that interprets the keyring payload's shape;
/// <see cref="ISecureCredentialStore"/> stays a dumb string store. Persistence
/// lives here, not in the view model, so the transition rules stay testable as
/// a contract (AP-7 architecture shape: the side effect lives in a seam).
/// </para>
/// <para>
/// Game-critical timing: nothing here blocks the recording/injection hot path —
/// save/load are settings-screen async seams, off any capture/transcribe/inject
/// pipeline.
/// </para>
/// </remarks>
public sealed class DeviceCredentialStore : IDeviceCredentialStore
{
    private readonly ISecureCredentialStore _store;
    private readonly ILogger<DeviceCredentialStore> _logger;

    public DeviceCredentialStore(ISecureCredentialStore store, ILogger<DeviceCredentialStore> logger)
    {
        _store = store;
        _logger = logger;
    }

    /// <summary>
    /// The environment-scoped secure-store key: one keyring slot stays
    /// resolvable per environment, so an environment switch doesn't destroy
    /// the old credential (AP-7C2 US-007). The environment names are fixed
    /// values ("production", "staging", "dev"), never user input.
    /// </summary>
    /// <param name="environment">The effective environment name.</param>
    public static string StorageKey(string environment) => $"device-credential::{environment.ToLowerInvariant()}";

    /// <summary>
    /// Serializes a record for the secure store. Shape-stable fixed point — see
    /// <see cref="DeviceCredentialJsonContext"/> for why this stays a pure
    /// source-generated serializer.
    /// </summary>
    /// <param name="record">The credential record to serialize.</param>
    public static string Serialize(DeviceCredentialRecord record) =>
        JsonSerializer.Serialize(record, DeviceCredentialJsonContext.Default.DeviceCredentialRecord);

    /// <summary>
    /// Persists the record and reports whether the secure-store backend visibly
    /// accepted the write: a `set` that isn't read back verbatim leaves the
    /// device on its plaintext fallback (AP-7C2 US-007). The read-back also
    /// doubles as a correctness check — a mismatch means the backend truncated
    /// or transformed the payload.
    /// </summary>
    /// <param name="record">The credential record to store.</param>
    public async Task<DeviceCredentialSaveResult> SaveAsync(DeviceCredentialRecord record)
    {
        var key = StorageKey(record.Environment);
        var payload = Serialize(record);
        // The write result is not trusted on its own; only the read-back decides Saved.
        await _store.SetCredentialAsync(key, payload).ConfigureAwait(false);

        var readBack = await _store.TryGetCredentialAsync(key).ConfigureAwait(false);
        // Ordinal compare: any truncation or re-encoding by the backend counts as not persisted.
        if (readBack.Status == CredentialLookupStatus.Found &&
            string.Equals(readBack.Value, payload, StringComparison.Ordinal))
        {
            return DeviceCredentialSaveResult.Saved;
        }

        _logger.LogWarning(
            "Device credential for environment {Environment} could not be confirmed as persisted — keeping the settings copy; the replacement may still retire its predecessor when used",
            record.Environment);
        return DeviceCredentialSaveResult.NotPersisted;
    }

    /// <summary>
    /// Loads the retained record for one environment, classifying what the
    /// secure store actually reported (fail-loud contract: stale or unverified
    /// state must never be promoted into a fresh pairing).
    /// </summary>
    /// <param name="environment">The effective environment name.</param>
    public async Task<DeviceCredentialLookup> LoadAsync(string environment)
    {
        // A store failure maps to Unavailable, never NotFound, so a caller can tell "cannot read"
        // apart from "nothing stored" and never re-pairs needlessly.
        var readResult = await _store.GetCredentialCandidatesAsync(StorageKey(environment)).ConfigureAwait(false);
        if (readResult.Status is CredentialLookupStatus.Unavailable)
        {
            return DeviceCredentialLookup.Unavailable;
        }

        if (readResult.Status is CredentialLookupStatus.NotFound)
        {
            return DeviceCredentialLookup.NotFound;
        }

        // Values is non-null past the two status checks above; each candidate payload is parsed on
        // its own.
        var records = new List<DeviceCredentialRecord>(readResult.Values!.Count);
        foreach (var payload in readResult.Values)
        {
            var parsed = Deserialize(payload, environment);
            // One unparseable candidate fails the whole lookup; a partial set could hide the
            // record that is actually current.
            if (parsed.Status == DeviceCredentialLookupStatus.Unavailable)
            {
                return DeviceCredentialLookup.Unavailable;
            }

            if (parsed.Record is { } record)
            {
                records.Add(record);
            }
        }

        // Candidates existed but none parsed into a record, so the slot is unreadable rather than
        // empty.
        if (records.Count == 0)
        {
            return DeviceCredentialLookup.Unavailable;
        }

        // Collected up front so a key that is retained as both Valid and Invalid is treated as
        // rejected, whichever copy sorts first.
        var invalidKeys = records
            .Where(record => record.State == DeviceCredentialState.RejectedByServer)
            .Select(record => record.DeviceApiKey)
            .ToHashSet(StringComparer.Ordinal);

        var newestIssuedAt = records.Max(record => record.IssuedAt);
        // Take(2) is enough to detect ambiguity. Two different keys sharing the newest IssuedAt
        // leave no way to pick one, so the lookup fails rather than guessing.
        var newestDistinctKeys = records
            .Where(record => record.IssuedAt == newestIssuedAt)
            .Select(record => record.DeviceApiKey)
            .Distinct(StringComparer.Ordinal)
            .Take(2)
            .ToList();
        if (newestDistinctKeys.Count > 1)
        {
            _logger.LogWarning(
                "Retained device credential for {Environment} has ambiguous equally-issued keys",
                environment);
            return DeviceCredentialLookup.Unavailable;
        }

        // The ambiguity check above ensures every record with this IssuedAt carries the same key,
        // so MaxBy's choice among them does not change the key.
        var current = records.MaxBy(record => record.IssuedAt)!;
        if (invalidKeys.Contains(current.DeviceApiKey))
        {
            // Returns the Invalid copy of the current key so the caller sees it as rejected, even
            // if a Valid copy with the same key is also retained.
            return DeviceCredentialLookup.Found(
                records.First(record => string.Equals(record.DeviceApiKey, current.DeviceApiKey, StringComparison.Ordinal) && record.State == DeviceCredentialState.RejectedByServer),
                records);
        }

        return DeviceCredentialLookup.Found(current, records);
    }

    /// <summary>
    /// Marks the retained record for one environment as rejected ONLY when the
    /// caller's key is still the stored key (AP-7C2 US-007), so the normal
    /// classification stops surfacing it for restore. A missing record or a key
    /// mismatch leaves the store untouched and is reported as not persisted.
    /// </summary>
    /// <param name="environment">The environment the rejected device belongs to.</param>
    /// <param name="rejectedKey">The device key the server rejected.</param>
    public async Task<DeviceCredentialSaveResult> MarkRejectedAsync(string environment, string rejectedKey)
    {
        // Goes through LoadAsync so the rejection targets the same record that classification
        // would surface for restore.
        var lookup = await LoadAsync(environment).ConfigureAwait(false);

        if (lookup.Record is not { } current)
        {
            // No retained record — nothing to mark as rejected.
            return DeviceCredentialSaveResult.NotPersisted;
        }

        // MarkRejectedAsync is keyed by the rejected key — only the DeviceApiKey
        // match deserves the state flip.
        if (!string.Equals(current.DeviceApiKey, rejectedKey, StringComparison.Ordinal))
        {
            return DeviceCredentialSaveResult.NotPersisted;
        }

        // Fail loud (AP-7C2 US-007): callers must be able to tell whether the
        // retirement stuck.
        var result = await SaveAsync(current with { State = DeviceCredentialState.RejectedByServer }).ConfigureAwait(false);
        if (result != DeviceCredentialSaveResult.Saved)
        {
            return result;
        }

        _logger.LogWarning(
            "Retained device credential for {Environment} was rejected by the server — it will not be restored again",
            environment);
        return DeviceCredentialSaveResult.Saved;
    }

    private DeviceCredentialLookup Deserialize(string payload, string environment)
    {
        try
        {
            var record = JsonSerializer.Deserialize(
                payload,
                DeviceCredentialJsonContext.Default.DeviceCredentialRecord);
            // Input such as the JSON literal null deserializes to null and is treated as
            // unreadable, not as missing.
            return record is null
                ? DeviceCredentialLookup.Unavailable
                : DeviceCredentialLookup.Found(record, null);
        }
        catch (JsonException ex)
        {
            _logger.LogWarning(ex, "Retained device credential for {Environment} could not be parsed", environment);
            return DeviceCredentialLookup.Unavailable;
        }
    }
}
