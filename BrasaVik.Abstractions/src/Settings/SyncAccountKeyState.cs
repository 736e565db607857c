namespace BrasaVik.Abstractions.Settings;

/// <summary>
/// The account's sync privacy mode and user key version.
/// </summary>
public readonly record struct SyncAccountKeyState(SyncPrivacyMode Mode, int UskVersion)
{
    /// <summary>
    /// Version 0 with Unknown mode stands for "not yet read", distinct from any real key state.
    /// </summary>
    public static readonly SyncAccountKeyState Unknown = new(SyncPrivacyMode.Unknown, 0);
}
