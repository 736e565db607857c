using System.Reflection;

namespace BrasaVik.Core.Diagnostics;

/// <summary>
/// Reads the build's display version and git short hash (up to 7 hex chars) from the running assembly.
/// The hash is taken from the part of InformationalVersion after '+'.
/// Returns ("0.0.0", null) when nothing is stamped — never throws.
/// </summary>
public static class BuildInfo
{
    public static string? ParseShortHash(string? informationalVersion)
    {
        if (string.IsNullOrEmpty(informationalVersion))
            return null;

        var plus = informationalVersion.IndexOf('+');
        // A missing '+' or a trailing '+' gives no hash.
        if (plus < 0 || plus == informationalVersion.Length - 1)
            return null;

        var hash = informationalVersion.Substring(plus + 1);
        var len = 0;
        // Only the leading hex run is taken, up to 7 characters. For example "1.2.0+abc1234def"
        // gives "abc1234", and "+xyz" gives null.
        while (len < hash.Length && len < 7 && Uri.IsHexDigit(hash[len]))
            len++;

        return len > 0 ? hash.Substring(0, len) : null;
    }

    public static (string Version, string? Hash) GetAppVersionAndHash()
    {
        var asm = Assembly.GetEntryAssembly() ?? Assembly.GetExecutingAssembly();
        // ToString(3) keeps major.minor.build and drops the revision.
        var version = asm.GetName().Version?.ToString(3) ?? "0.0.0";
        var informational = asm.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion;
        return (version, ParseShortHash(informational));
    }
}
