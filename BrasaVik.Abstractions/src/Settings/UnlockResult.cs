namespace BrasaVik.Abstractions.Settings;

/// <summary>Recovery-key unlock outcomes; no raw key material ever lands in logs.</summary>
public enum UnlockResult
{
    Success,
    WrongKey,
    MalformedKey,
    NoEscrowedKey,
    LegacyPasswordWrapped,
    Unavailable,
    IncompatibleEnvelope,
}
