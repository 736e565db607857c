/*
 * Defines a stored device credential and a lookup result that pairs a status with a chosen record
 * and, when found, the list of all matching records.
 */
namespace BrasaVik.Abstractions.Settings;

public sealed record DeviceCredentialRecord(
    string Environment,
    string DeviceApiKey,
    string RegisteredDeviceId,
    string DeviceFingerprint,
    string InstallSalt,
    DateTimeOffset IssuedAt,
    DeviceCredentialState State);

public sealed record DeviceCredentialLookup(
    DeviceCredentialLookupStatus Status,
    DeviceCredentialRecord? Record,
    IReadOnlyList<DeviceCredentialRecord>? Records = null)
{
    public static readonly DeviceCredentialLookup NotFound = new(DeviceCredentialLookupStatus.NotFound, null);
    public static readonly DeviceCredentialLookup Unavailable = new(DeviceCredentialLookupStatus.Unavailable, null);

    public static DeviceCredentialLookup Found(
        DeviceCredentialRecord record,
        IReadOnlyList<DeviceCredentialRecord>? records = null)
    {
        // With no list passed, Records becomes a one-element list holding Record, so a Found
        // result built here always has a non-null Records.
        return new DeviceCredentialLookup(
            DeviceCredentialLookupStatus.Found,
            record,
            records ?? [record]);
    }
}
