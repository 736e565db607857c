using System.Text.Json;
using BrasaVik.Abstractions.Settings;
using Microsoft.Extensions.Logging;

namespace BrasaVik.Platform.Linux.Services;

/// <summary>
/// Credentials in a JSON file only the user can read (mode 0600) under the application data folder. A file that exists
/// but cannot be read is reported as <see cref="CredentialLookupStatus.Unavailable"/>, never as absent.
/// </summary>
public class LinuxSecureCredentialStore : ISecureCredentialStore
{
    private static readonly string DefaultPath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "BrasaVik", ".credentials");

    private readonly ILogger<LinuxSecureCredentialStore> _logger;
    private readonly string _path;
    private readonly SemaphoreSlim _lock = new(1, 1);

    public LinuxSecureCredentialStore(ILogger<LinuxSecureCredentialStore> logger, string? path = null)
    {
        _logger = logger;
        _path = path ?? DefaultPath;
    }

    public async Task<string?> GetCredentialAsync(string key) => (await TryGetCredentialAsync(key)).Value;

    public async Task<CredentialLookup> TryGetCredentialAsync(string key)
    {
        var dict = await ReadAsync();
        if (dict is null) return CredentialLookup.Unavailable;
        return dict.TryGetValue(key, out var v) ? CredentialLookup.Found(v) : CredentialLookup.NotFound;
    }

    public Task SetCredentialAsync(string key, string value) => UpdateAsync(d => d[key] = value);

    public Task DeleteCredentialAsync(string key) => UpdateAsync(d => d.Remove(key));

    /// <summary>The stored entries; empty when there is no file yet, null when it cannot be read.</summary>
    private async Task<Dictionary<string, string>?> ReadAsync()
    {
        if (!File.Exists(_path)) return new();
        try { return JsonSerializer.Deserialize<Dictionary<string, string>>(await File.ReadAllTextAsync(_path)) ?? new(); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            _logger.LogWarning(ex, "Credential file {Path} cannot be read", _path);
            return null;
        }
    }

    private async Task UpdateAsync(Action<Dictionary<string, string>> change)
    {
        await _lock.WaitAsync();
        try
        {
            var dict = await ReadAsync() ?? throw new IOException($"Credential file {_path} cannot be read; not overwriting it");
            change(dict);
            Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
            // Written to a new 0600 file and renamed over the old one, so the secret is never readable by others
            // and a crash mid-write leaves the previous file whole.
            var tmp = _path + ".tmp";
            File.Delete(tmp);
            await using (var fs = new FileStream(tmp, new FileStreamOptions
                { Mode = FileMode.CreateNew, Access = FileAccess.Write, UnixCreateMode = UnixFileMode.UserRead | UnixFileMode.UserWrite }))
                await JsonSerializer.SerializeAsync(fs, dict);
            File.Move(tmp, _path, overwrite: true);
        }
        finally { _lock.Release(); }
    }
}
