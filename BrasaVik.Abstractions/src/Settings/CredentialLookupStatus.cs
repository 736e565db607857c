/*
 * Result of a credential lookup: not found, found, or unavailable.
 */
namespace BrasaVik.Abstractions.Settings;

public enum CredentialLookupStatus
{
    NotFound,
    Found,
    Unavailable
}
