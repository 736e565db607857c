namespace BrasaVik.Core.Configuration;

/// <summary>
/// Provides environment-specific configuration constants (API URLs).
/// </summary>
public static class ApiEnvironmentConfig
{
    /// <summary>
    /// Unknown enum values fall through to the production address.
    /// </summary>
    public static string GetApiBaseUrl(ApiEnvironment env) => env switch
    {
        ApiEnvironment.Local => "http://localhost:41951",
        ApiEnvironment.Development => "https://dev-graph.notes.example",
        ApiEnvironment.Staging => "https://staging-graph.notes.example",
        ApiEnvironment.Production => "https://graph.notes.example",
        _ => "https://graph.notes.example"
    };

    public static string GetWebBaseUrl(ApiEnvironment env) => env switch
    {
        ApiEnvironment.Local => "http://localhost:41952",
        ApiEnvironment.Development => "https://dev.notes.example",
        ApiEnvironment.Staging => "https://staging.notes.example",
        ApiEnvironment.Production => "https://notes.example",
        _ => "https://notes.example"
    };

    public static ApiEnvironment Default => ApiEnvironment.Production;

    /// <summary>
    /// Whether a saved environment value may override the production environment.
    /// <see cref="Resolve"/> reads it at call time, so any saved value is ignored while
    /// this is false. It is true only while the environment variable <see cref="OverrideVariable"/> is "1"
    /// (stubs/run-here.sh sets it to reach the local platform stand-in).
    /// </summary>
    public static bool AllowEnvironmentOverride => Environment.GetEnvironmentVariable(OverrideVariable) == "1";

    public const string OverrideVariable = "BRASAVIK_ALLOW_API_ENVIRONMENT";

    /// <summary>
    /// Resolves a saved environment string to an <see cref="ApiEnvironment"/>,
    /// falling back to the default if parsing fails, and to production
    /// unconditionally while <see cref="AllowEnvironmentOverride"/> is false.
    /// </summary>
    public static ApiEnvironment Resolve(string? savedValue)
    {
        // While the override is disallowed, this returns production even though Default has the
        // same value, and the saved string is never parsed.
        if (!AllowEnvironmentOverride) return ApiEnvironment.Production;
        // Parsing ignores case, so "staging" and "Staging" give the same result.
        return savedValue is not null && Enum.TryParse<ApiEnvironment>(savedValue, ignoreCase: true, out var parsed)
            ? parsed
            : Default;
    }
}
