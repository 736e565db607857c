namespace BrasaVik.Abstractions.SystemIntegration;

/// <summary>
/// Process names of Windows system images. Treat them as unstoppable instead of reporting a
/// failure every time an attempt to close them leaves them running.
/// </summary>
public static class WindowsCriticalProcesses
{
    /// <summary>
    /// Case-insensitive set, so "Svchost" and "SVCHOST" match too. Both spellings of memory
    /// compression are listed because either may be reported.
    /// </summary>
    private static readonly HashSet<string> Names = new(StringComparer.OrdinalIgnoreCase)
    {
        "system",
        "idle",
        "registry",
        "memory compression",
        "memcompression",
        "smss",
        "csrss",
        "wininit",
        "winlogon",
        "services",
        "lsass",
        "lsaiso",
        "svchost",
    };

    /// <summary>
    /// Accepts "winlogon" and "winlogon.exe" — surrounding whitespace and quotes and the
    /// extension are stripped before the comparison, so call sites can pass either shape.
    /// </summary>
    public static bool IsCritical(string? processName)
    {
        if (string.IsNullOrWhiteSpace(processName))
        {
            return false;
        }
        // Whitespace is trimmed before quotes, so a quoted name with whitespace inside the quotes
        // is not matched.
        string name = processName.Trim().Trim('"');
        if (name.EndsWith(".exe", StringComparison.OrdinalIgnoreCase))
        {
            // Only a final ".exe" is removed; "smss.exe.exe" becomes "smss.exe" and does not
            // match.
            name = name[..^4];
        }
        return Names.Contains(name);
    }
}
