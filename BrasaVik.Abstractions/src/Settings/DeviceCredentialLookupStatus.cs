/*
 * Device key lookup result. Unavailable is kept separate from a confirmed NotFound.
 */
namespace BrasaVik.Abstractions.Settings;

public enum DeviceCredentialLookupStatus
{
    NotFound,
    Found,
    Unavailable,
}
