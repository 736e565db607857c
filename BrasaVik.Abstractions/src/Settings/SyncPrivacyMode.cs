namespace BrasaVik.Abstractions.Settings;

/// <summary>The value a server <c>sync_privacy_mode</c> JSON value parses into:
/// <see cref="Standard"/> means the server explicitly reported <c>"standard"</c>.
/// </summary>
public enum SyncPrivacyMode
{
    Unknown,
    Standard,
    Private,
}
