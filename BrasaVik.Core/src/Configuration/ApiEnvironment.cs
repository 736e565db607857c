/*
 * The API environments the client can target, from local through production.
 */
namespace BrasaVik.Core.Configuration;

public enum ApiEnvironment
{
    Local,
    Development,
    Staging,
    Production
}
