using System.Security.Cryptography;
using BrasaVik.Abstractions.Settings;
using BrasaVik.Core.Localization;
using BrasaVik.Core.Settings;
using Microsoft.Extensions.Logging.Abstractions;

namespace BrasaVik.Tests.Settings;

public class SettingsTests : IDisposable
{
    /// <summary>
    /// Each test instance gets its own temporary directory, so no two tests share a settings file.
    /// Dispose deletes it.
    /// </summary>
    private readonly string _dir = Directory.CreateTempSubdirectory("brasavik-settings-").FullName;
    private string SettingsPath => Path.Combine(_dir, "settings.json");

    public void Dispose() => Directory.Delete(_dir, recursive: true);

    /// <summary>
    /// A new service over the same path sees only what reached the file, so tests built on it check
    /// persistence rather than in-memory state.
    /// </summary>
    private JsonSettingsService NewSettings() => new(NullLogger<JsonSettingsService>.Instance, SettingsPath);

    [Fact]
    public async Task Saved_settings_load_back_in_a_new_instance_and_raise_changed()
    {
        var service = NewSettings();
        SettingsChangedEventArgs? raised = null;
        service.SettingsChanged += (_, e) => raised = e;
        var settings = await service.LoadAsync();
        settings.UiLanguage = "de";
        settings.Storage.HistoryRetention = HistoryRetention.SixMonths;

        await service.SaveAsync(settings, "Test", SettingsChangeKind.UiLanguage | SettingsChangeKind.Storage);

        Assert.Equal(SettingsChangeKind.UiLanguage | SettingsChangeKind.Storage, raised!.ChangeKind);
        Assert.Equal("Test", raised.SavedBy);
        // A fresh instance shows the values were written to disk. Saving also stamps the current
        // schema version into the metadata.
        var reloaded = NewSettings().LoadSync();
        Assert.Equal("de", reloaded.UiLanguage);
        Assert.Equal(HistoryRetention.SixMonths, reloaded.Storage.HistoryRetention);
        Assert.Equal(SettingsMigrator.CurrentSchemaVersion, reloaded.Metadata.SchemaVersion);
    }

    [Fact]
    public void Hotkeys_never_recorded_register_as_their_defaults_unless_switched_off()
    {
        var settings = NewSettings().LoadSync();
        settings.HandsFreeToggleHotkey.Enabled = false;

        // Only the hands-free toggle is switched off, so the plan holds the other four defaults in
        // this order.
        var plan = HotkeyRegistrationPlanner.Build(settings);

        Assert.Equal(["Ctrl+Shift+Space", "Ctrl+Alt+Space", "Ctrl+Shift+K", "Ctrl+Shift+R"], plan.Registrations.Select(r => r.DisplayName));
        // Key codes are character codes: ' ' is 32, 'K' is 75 and 'R' is 82.
        Assert.Equal([(int)' ', ' ', 'K', 'R'], plan.Registrations.Select(r => r.KeyCode));
    }

    [Fact]
    public void Loaded_copies_are_independent_until_saved()
    {
        var service = NewSettings();
        // Changing a loaded object must not leak into the next load; each LoadSync hands out a
        // separate copy.
        service.LoadSync().UiLanguage = "fr";
        Assert.Null(service.LoadSync().UiLanguage);
    }

    [Fact]
    public void Corrupt_file_gives_defaults_and_is_left_in_place()
    {
        // Unparseable JSON yields defaults, and the file must be neither rewritten nor deleted, so
        // its content stays recoverable.
        File.WriteAllText(SettingsPath, "{ not json");
        var settings = NewSettings().LoadSync();
        Assert.Null(settings.UiLanguage);
        Assert.Equal("{ not json", File.ReadAllText(SettingsPath));
    }

    [Fact]
    public void Lookup_falls_back_to_english_then_to_the_key_and_formats_arguments()
    {
        var loc = new JsonLocalizationService();
        // An unknown code switches to English rather than being kept as the current language.
        loc.SetLanguage("xx");
        Assert.Equal("en", loc.CurrentLanguage);
        Assert.Equal("Settings saved", loc.GetString("common.settingsSaved"));
        Assert.Equal("no.such.key", loc.GetString("no.such.key"));
        Assert.Equal("Page 2 of 5", loc.GetString("settings.history.pageDisplay", 2, 5));
        Assert.Contains(loc.AvailableLanguages, l => l.Code == "en" && l.EnglishName == "English");
    }

    [Fact]
    public async Task Encrypted_key_round_trips_and_a_wrong_nonce_fails()
    {
        var store = new MemoryCredentialStore();
        var service = new ApiKeyEncryptionService(store, NullLogger<ApiKeyEncryptionService>.Instance);

        var (encrypted, nonce) = await service.EncryptAsync("sk-secret");

        Assert.DoesNotContain("sk-secret", encrypted);
        // A second service over the same store must find the stored master key to decrypt.
        var fresh = new ApiKeyEncryptionService(store, NullLogger<ApiKeyEncryptionService>.Instance);
        Assert.Equal("sk-secret", await fresh.DecryptAsync(encrypted, nonce));
        // A random 12-byte nonce must make decryption return null rather than throw.
        Assert.Null(await fresh.DecryptAsync(encrypted, Convert.ToBase64String(RandomNumberGenerator.GetBytes(12))));
    }

    [Fact]
    public async Task Unavailable_store_never_mints_a_new_master_key()
    {
        // An unavailable store must not be read as "no key yet", because that would mint and write
        // a new master key.
        var store = new MemoryCredentialStore { Unavailable = true };
        var service = new ApiKeyEncryptionService(store, NullLogger<ApiKeyEncryptionService>.Instance);

        await Assert.ThrowsAsync<CredentialStoreUnavailableException>(() => service.EncryptAsync("x"));
        // Decrypting while the store is unavailable returns null instead of throwing.
        Assert.Null(await service.DecryptAsync("AAAA", "AAAA"));
        Assert.Empty(store.Values);
    }

    private sealed class MemoryCredentialStore : ISecureCredentialStore
    {
        public Dictionary<string, string> Values { get; } = [];
        public bool Unavailable { get; init; }
        public Task<string?> GetCredentialAsync(string key) => Task.FromResult(Values.GetValueOrDefault(key));
        public Task SetCredentialAsync(string key, string value) { Values[key] = value; return Task.CompletedTask; }
        public Task DeleteCredentialAsync(string key) { Values.Remove(key); return Task.CompletedTask; }
        /// <summary>
        /// Only the lookup honours Unavailable, and it keeps that apart from NotFound. Get, set and
        /// delete ignore the flag.
        /// </summary>
        public Task<CredentialLookup> TryGetCredentialAsync(string key) => Task.FromResult(
            Unavailable ? CredentialLookup.Unavailable
            : Values.TryGetValue(key, out var v) ? CredentialLookup.Found(v) : CredentialLookup.NotFound);
    }
}
