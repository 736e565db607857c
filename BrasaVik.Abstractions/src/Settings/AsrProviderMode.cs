/*
 * Speech recognition runs locally or through a cloud API.
 */
namespace BrasaVik.Abstractions.Settings;

public enum AsrProviderMode
{
    Local,
    CloudApi
}
