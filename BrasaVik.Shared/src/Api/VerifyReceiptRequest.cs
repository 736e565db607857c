/*
 * Immutable request pairing a receipt string with a platform string, both non-nullable.
 */
namespace BrasaVik.Shared.Api;

public sealed record VerifyReceiptRequest(string Receipt, string Platform);
