namespace BrasaVik.Abstractions.SystemIntegration;

/// <summary>
/// Maps a raw integrity value (a Windows integrity-level RID) onto an <see cref="ForegroundElevation"/>,
/// relative to the integrity of the process that owns BrasaVik — the RID that process was granted.
///
/// Windows-specific by nature: the RID is a Windows value, and the named RIDs (Medium/High) are the
/// Windows integrity levels.
/// </summary>
public static class IntegrityClassifier
{
    /// <summary>The RID of the Medium integrity level — a normal (non-elevated) process.</summary>
    public const int MediumRid = 0x2000;

    /// <summary>The RID of the High integrity level — an elevated process.</summary>
    public const int HighRid = 0x3000;

    /// <summary>
    /// The presentational elevation of a target at <paramref name="targetRid"/>, relative to the
    /// integrity this process ran at (<paramref name="ownRid"/>, the RID it was granted): a target at or
    /// below that level presents as <see cref="ForegroundElevation.Normal"/>, above it as
    /// <see cref="ForegroundElevation.Elevated"/>. An invalid target RID (negative) is
    /// <see cref="ForegroundElevation.Unknown"/> (the level could not be read, so no elevation can be
    /// shown); an invalid own RID falls back to Medium for the comparison.
    /// </summary>
    public static ForegroundElevation Classify(int targetRid, int ownRid)
    {
        if (targetRid < 0) // invalid → Unknown
        {
            return ForegroundElevation.Unknown;
        }

        // A negative own RID is compared as Medium, so with ownRid -1 a High target (0x3000) shows
        // as Elevated and a Medium target (0x2000) shows as Normal.
        var own = ownRid < 0 ? MediumRid : ownRid;
        // Equal levels count as Normal: a High process looking at a High window sees no elevation,
        // because only a target above our own level is shown as elevated.
        return targetRid <= own ? ForegroundElevation.Normal : ForegroundElevation.Elevated;
    }
}
