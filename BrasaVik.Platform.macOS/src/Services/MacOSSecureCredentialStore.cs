using BrasaVik.Abstractions.Settings;
using Microsoft.Extensions.Logging;
using System.Diagnostics;
using System.Text;
using System.Text.Json;

namespace BrasaVik.Platform.macOS.Services;

/// <summary>
/// macOS implementation of <see cref="ISecureCredentialStore"/>.
/// Primary storage: macOS Keychain via the 'security' CLI. Fallback: file under the user's
/// application data folder for environments without keychain access.
///
/// A keychain lookup that fails with anything other than "item not found" is reported as
/// <see cref="CredentialLookupStatus.Unavailable"/>, not as absent: the value may exist but be
/// unreachable right now, so callers must not mint a replacement secret in that case.
/// </summary>
public class MacOSSecureCredentialStore : ISecureCredentialStore
{
    private static readonly string DefaultFallbackPath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "BrasaVik", ".credentials");

    private const string ServiceName = "BrasaVik";

    // 'security find-generic-password' exit code 44 (errSecItemNotFound) — the only
    // outcome on which callers are safe to mint a replacement secret. Any other failure
    // is reported as Unavailable.
    private const int SecurityItemNotFoundExitCode = 44;

    private readonly ILogger<MacOSSecureCredentialStore> _logger;
    private readonly string _fallbackPath;
    /// <summary>
    /// Serialises read-modify-write of the fallback file within this instance only. It does not
    /// guard other instances or processes, and reads take no lock.
    /// </summary>
    private readonly SemaphoreSlim _fallbackLock = new(1, 1);
    private readonly Func<string, CredentialLookup> _keychainLookup;
    private readonly Func<string, string, bool> _keychainWrite;
    private readonly Action<string> _keychainDelete;

    /// <summary>
    /// <paramref name="keychainLookup"/>, <paramref name="keychainWrite"/>, and
    /// <paramref name="keychainDelete"/> override the <c>security</c> CLI calls and exist only
    /// for unit tests.
    /// </summary>
    public MacOSSecureCredentialStore(
        ILogger<MacOSSecureCredentialStore> logger,
        string? fallbackPath = null,
        Func<string, CredentialLookup>? keychainLookup = null,
        Func<string, string, bool>? keychainWrite = null,
        Action<string>? keychainDelete = null)
    {
        _logger = logger;
        _fallbackPath = fallbackPath ?? DefaultFallbackPath;
        _keychainLookup = keychainLookup ?? LookupFromKeychain;
        _keychainWrite = keychainWrite ?? WriteToKeychain;
        _keychainDelete = keychainDelete ?? DeleteFromKeychain;
    }

    /// <inheritdoc/>
    public async Task<string?> GetCredentialAsync(string key)
    {
        return (await TryGetCredentialAsync(key)).Value;
    }

    /// <inheritdoc/>
    public async Task<CredentialLookup> TryGetCredentialAsync(string key)
    {
        // The keychain is consulted first, and a value found there wins over the file.
        var fromKeychain = _keychainLookup(key);
        if (fromKeychain.Status == CredentialLookupStatus.Found)
        {
            // The file copy is removed only when it equals the keychain value, so a differing copy
            // survives.
            await DeleteFromFallbackFileIfValueMatchesAsync(key, fromKeychain.Value);
            return fromKeychain;
        }

        var fromFile = await ReadFromFallbackFileAsync(key);
        if (fromFile.Status is CredentialLookupStatus.Found or CredentialLookupStatus.Unavailable)
            return fromFile;

        // Reached only when the file reports NotFound. If the keychain was Unavailable the result
        // stays Unavailable, and only NotFound from both stores yields NotFound.
        return fromKeychain.Status == CredentialLookupStatus.Unavailable
            ? CredentialLookup.Unavailable
            : CredentialLookup.NotFound;
    }

    /// <inheritdoc/>
    public async Task<CredentialCandidates> GetCredentialCandidatesAsync(string key)
    {
        // One slot per store. The same value appears twice if both stores hold it.
        var candidates = new List<string>(capacity: 2);

        // Collect the values of both stores. If either store is unavailable, the value may exist
        // and is merely unreachable right now, so no absence verdict is given.
        var fromKeychain = _keychainLookup(key);
        if (fromKeychain.Status == CredentialLookupStatus.Found && fromKeychain.Value is not null)
            candidates.Add(fromKeychain.Value);

        var fromFile = await ReadFromFallbackFileAsync(key).ConfigureAwait(false);
        if (fromFile.Status == CredentialLookupStatus.Found && fromFile.Value is not null)
            candidates.Add(fromFile.Value);

        // Unavailable overrides collected values: even with a value from one store, no verdict is
        // given.
        if (fromKeychain.Status == CredentialLookupStatus.Unavailable ||
            fromFile.Status == CredentialLookupStatus.Unavailable)
        {
            return CredentialCandidates.Unavailable;
        }

        return candidates.Count == 0
            ? CredentialCandidates.NotFound
            : CredentialCandidates.Found(candidates);
    }

    /// <inheritdoc/>
    public async Task SetCredentialAsync(string key, string value)
    {
        // The file copy is removed only after a verified keychain write.
        if (_keychainWrite(key, value))
        {
            await DeleteFromFallbackFileAsync(key);
            _logger.LogInformation("Credential stored in keychain for key: {Key}", key);
            return;
        }

        _logger.LogWarning("Keychain write unavailable for key: {Key} — storing in file fallback", key);
        if (!await WriteToFallbackFileAsync(key, value))
        {
            // Both stores failed: the secret now exists only in memory.
            _logger.LogError(
                "Credential NOT persisted for key: {Key} — both the Keychain and the file fallback at {Path} failed to store it. Anything encrypted under this secret may become unreadable.",
                key,
                _fallbackPath);
        }
    }

    /// <inheritdoc/>
    public async Task DeleteCredentialAsync(string key)
    {
        // Keychain delete errors are swallowed, so the file delete is always attempted.
        _keychainDelete(key);
        await DeleteFromFallbackFileAsync(key);
        _logger.LogInformation("Credential deleted for key: {Key}", key);
    }

    // --- Keychain via 'security' CLI ---
    // Generic-password items in the user's login keychain.

    /// <summary>
    /// Looks up the item. Failures other than "item not found" are reported as <c>Unavailable</c>
    /// instead of being treated as absent, so an existing value is never replaced.
    /// </summary>
    private CredentialLookup LookupFromKeychain(string key)
    {
        try
        {
            var psi = new ProcessStartInfo
            {
                FileName = "security",
                ArgumentList = { "find-generic-password", "-s", ServiceName, "-a", key, "-w" },
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
                CreateNoWindow = true
            };
            var process = Process.Start(psi);
            if (process == null) return CredentialLookup.Unavailable;

            // Output is trimmed, so a value with surrounding whitespace reads back changed. That
            // makes the verification in WriteToKeychain fail and sends the value to the file.
            var outputTask = process.StandardOutput.ReadToEndAsync();
            // Waits at most 5000 ms. On timeout the process is killed and the lookup reports
            // Unavailable.
            if (!process.WaitForExit(5000))
            {
                try { process.Kill(); } catch { }
                return CredentialLookup.Unavailable;
            }
            var output = outputTask.Result.Trim();

            // Exit 0 with empty output is neither Found nor 44, so it falls through to
            // Unavailable.
            if (process.ExitCode == 0 && !string.IsNullOrEmpty(output))
                return CredentialLookup.Found(output);

            // Exit 44 is errSecItemNotFound, the one confirmed-absent outcome. Any other
            // exit stays Unavailable so an existing value is never replaced.
            return process.ExitCode == SecurityItemNotFoundExitCode
                ? CredentialLookup.NotFound
                : CredentialLookup.Unavailable;
        }
        catch
        {
            return CredentialLookup.Unavailable;
        }
    }

    private string? ReadFromKeychain(string key) => LookupFromKeychain(key).Value;

    /// <summary>
    /// Writes via stdin (<c>security -i</c>) so the secret is <b>never</b> a command-line
    /// argument and therefore never readable via <c>ps</c>.
    /// </summary>
    /// <returns>
    /// <c>true</c> only when the write is verified by reading the secret back. A failed
    /// write must route to the file fallback.
    /// </returns>
    private bool WriteToKeychain(string key, string value)
    {
        try
        {
            // An existing item is removed first so the add below does not collide with it.
            DeleteFromKeychain(key);

            // 'security -i' runs an interactive session over stdin. The command is typed as a
            // single line, with both operands quoted and escaped as complete arguments:
            //   add-generic-password -s "BrasaVik" -a "<key>" -w "<value>"
            var psi = new ProcessStartInfo
            {
                FileName = "security",
                Arguments = "-i",
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
                CreateNoWindow = true
            };
            var process = Process.Start(psi);
            if (process == null) return false;

            // Each operand is quoted by SecurityQuote. For example, a"b\c becomes "a\"b\\c".
            process.StandardInput.WriteLine(
                $"add-generic-password -s {SecurityQuote(ServiceName)} " +
                $"-a {SecurityQuote(key)} -w {SecurityQuote(value)}");
            // Closing stdin ends the interactive session so the process can exit.
            process.StandardInput.Close();
            process.WaitForExit(5000);

            // A mismatch on read-back removes whatever was written and returns false.
            if (ReadFromKeychain(key) == value) return true;

            DeleteFromKeychain(key);
            return false;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>Quotes a complete argument for the <c>security</c> shell; escapes backslash and double quote.</summary>
    private static string SecurityQuote(string value) =>
        "\"" + value.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"";

    private void DeleteFromKeychain(string key)
    {
        try
        {
            // No '-w' for this form — the removal command only accepts -s and -a.
            RunSecurity("delete-generic-password", "-s", ServiceName, "-a", key);
        }
        catch
        {
        }
    }

    /// <summary>
    /// Arguments go through ArgumentList without quoting. The exit code is ignored.
    /// </summary>
    private static void RunSecurity(params string[] arguments)
    {
        var psi = new ProcessStartInfo
        {
            FileName = "security",
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
            CreateNoWindow = true
        };
        foreach (var argument in arguments)
            psi.ArgumentList.Add(argument);
        Process.Start(psi)?.WaitForExit(5000);
    }

    // --- File fallback ---

    private async Task<CredentialLookup> ReadFromFallbackFileAsync(string key)
    {
        try
        {
            // A missing file is the file store's only confirmed absence.
            if (!File.Exists(_fallbackPath)) return CredentialLookup.NotFound;

            var json = await File.ReadAllTextAsync(_fallbackPath);
            // JSON "null" deserialises to null and is handled below.
            var dict = JsonSerializer.Deserialize<Dictionary<string, string>>(json);
            if (dict == null)
            {
                // Unreadable dictionary — the value may exist. Mirrors keychain Unavailable:
                // never the same status as a confirmed absent, or the settings service mints replacements.
                _logger.LogWarning(
                    "Credential fallback file at {Path} deserialized to null — treating credential '{Key}' as unavailable rather than absent so no replacement secret is minted",
                    _fallbackPath, key);
                return CredentialLookup.Unavailable;
            }

            return dict.TryGetValue(key, out var value)
                ? CredentialLookup.Found(value)
                : CredentialLookup.NotFound;
        }
        catch (Exception ex) when (
            ex is IOException or UnauthorizedAccessException or JsonException or NotSupportedException)
        {
            // The file exists but cannot be read or trusted: the prior value may be intact but
            // access is unavailable right now. Callers must not mint new secrets.
            _logger.LogWarning(
                ex,
                "Failed to read credential fallback file at {Path} for key '{Key}' — reporting the store as unavailable so callers do not mint a replacement secret",
                _fallbackPath,
                key);
            return CredentialLookup.Unavailable;
        }
    }

    private async Task<bool> WriteToFallbackFileAsync(string key, string value)
    {
        await _fallbackLock.WaitAsync();
        try
        {
            // The directory is created before the file, because FileStream does not create parent
            // folders.
            Directory.CreateDirectory(Path.GetDirectoryName(_fallbackPath)!);

            Dictionary<string, string> dict = new();
            if (File.Exists(_fallbackPath))
            {
                try
                {
                    var json = await File.ReadAllTextAsync(_fallbackPath);
                    // An existing file that cannot be parsed is replaced by a dictionary
                    // holding only this key, so its other entries are dropped.
                    dict = JsonSerializer.Deserialize<Dictionary<string, string>>(json) ?? new();
                }
                catch (JsonException) { }
            }

            dict[key] = value;
            WriteFileOwnerOnly(_fallbackPath, JsonSerializer.Serialize(dict));
            return true;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to write credential fallback file at {Path} for key: {Key}", _fallbackPath, key);
            return false;
        }
        finally { _fallbackLock.Release(); }
    }

    /// <summary>
    /// Writes the file restricted to owner-only access so other accounts cannot read the secret.
    /// On Windows there is no POSIX mode to tighten, so the file is written plainly.
    /// </summary>
    private static void WriteFileOwnerOnly(string filePath, string contents)
    {
        if (OperatingSystem.IsWindows())
        {
            File.WriteAllText(filePath, contents);
            return;
        }

        // Pre-tighten an existing credential file, and request owner-only on create so the secret is
        // never briefly readable via the default mode.
        if (File.Exists(filePath))
            File.SetUnixFileMode(filePath, UnixFileMode.UserRead | UnixFileMode.UserWrite);

        // FileMode.Create truncates an existing file. UnixCreateMode applies only when the file is
        // newly created, which is why an existing file's mode is tightened first.
        var options = new FileStreamOptions
        {
            Mode = FileMode.Create,
            Access = FileAccess.Write,
            Share = FileShare.None,
            UnixCreateMode = UnixFileMode.UserRead | UnixFileMode.UserWrite
        };
        using var stream = new FileStream(filePath, options);
        stream.Write(Encoding.UTF8.GetBytes(contents));
    }

    private async Task DeleteFromFallbackFileAsync(string key)
    {
        await _fallbackLock.WaitAsync();
        try { DeleteFromFallbackFileCore(key); }
        finally { _fallbackLock.Release(); }
    }

    /// <summary>
    /// Erases the file-fallback copy only when it still holds <paramref name="keychainValue"/>.
    /// A file copy holding a different value is left untouched.
    /// </summary>
    private async Task DeleteFromFallbackFileIfValueMatchesAsync(string key, string? keychainValue)
    {
        await _fallbackLock.WaitAsync();
        try { DeleteFromFallbackFileCore(key, keychainValue); }
        finally { _fallbackLock.Release(); }
    }

    /// <summary>
    /// A null requiredValue removes the entry unconditionally. Otherwise the entry is removed only
    /// if it matches. The file is rewritten only when the key was present.
    /// </summary>
    private void DeleteFromFallbackFileCore(string key, string? requiredValue = null)
    {
        try
        {
            if (!File.Exists(_fallbackPath)) return;

            var json = File.ReadAllText(_fallbackPath);
            var dict = JsonSerializer.Deserialize<Dictionary<string, string>>(json);
            // An unparsable or null file is left untouched.
            if (dict == null) return;

            if (requiredValue is not null &&
                dict.GetValueOrDefault(key) != requiredValue)
            {
                return;
            }

            if (dict.Remove(key))
                WriteFileOwnerOnly(_fallbackPath, JsonSerializer.Serialize(dict));
        }
        catch { /* Best effort — key may not exist in fallback */ }
    }
}
