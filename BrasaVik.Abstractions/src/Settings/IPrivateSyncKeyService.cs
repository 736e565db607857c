namespace BrasaVik.Abstractions.Settings;

/// <summary>
/// Key lifecycle contract for Private cloud sync. Key material is never
/// formatted, logged, or telemetered here or by any caller of this contract.
/// </summary>
public interface IPrivateSyncKeyService
{
    /// <summary>Server-reported account key state.</summary>
    Task<SyncAccountKeyState> GetAccountKeyStateAsync(CancellationToken ct = default);

    /// <summary>Local USK version, null in Standard mode / missing key.</summary>
    Task<int?> GetLocalKeyVersionAsync();

    /// <summary>
    /// Starts Standard→Private enable and returns the recovery key to display.
    /// After the caller displays the key, it MUST call
    /// <see cref="CommitEnableAsync"/> before treating Private as active.
    /// </summary>
    Task<string> BeginEnableAsync(CancellationToken ct = default);

    /// <summary>
    /// Activates Private after a successful enable. Returns false when the activation
    /// could not be confirmed.
    /// </summary>
    Task<bool> CommitEnableAsync(CancellationToken ct = default);

    /// <summary>
    /// Recovery-key unlock; returns the failure outcome (wrong key, malformed key,
    /// no escrowed key, legacy password-wrapped key, unavailable) otherwise.
    /// </summary>
    Task<UnlockResult> UnlockAsync(string recoveryKey, CancellationToken ct = default);

    /// <summary>
    /// Begins Private→Standard disable. False when the server refuses, leaving Private active.
    /// </summary>
    Task<bool> BeginToStandardAsync(CancellationToken ct = default);

    /// <summary>Clears a pending disable that was not performed.</summary>
    Task CancelToStandardAsync(CancellationToken ct = default);

    /// <summary>
    /// Finishes Private→Standard disable: clears the remote account envelopes and the local key material.
    /// </summary>
    Task<bool> CommitDisableAsync(CancellationToken ct = default);

    /// <summary>Removes the local USK wrap + credential entries only.</summary>
    Task ClearLocalKeyAsync();
}
