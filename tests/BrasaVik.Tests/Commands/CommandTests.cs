using System.Text.Json;
using BrasaVik.Abstractions.History;
using BrasaVik.Abstractions.SystemIntegration;
using BrasaVik.Abstractions.WakeWord;
using BrasaVik.Core.WakeWord;
using BrasaVik.Core.WakeWord.Executors;
using Microsoft.Extensions.Logging.Abstractions;

namespace BrasaVik.Tests.Commands;

public sealed class CommandTests : IDisposable
{
    private readonly string _dir = Path.Combine(Path.GetTempPath(), $"brasavik-commands-{Guid.NewGuid():N}");

    public void Dispose()
    {
        Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
        if (Directory.Exists(_dir)) Directory.Delete(_dir, true);
    }

    private sealed class FakeApps(string focused = "") : IAppManagementService
    {
        public List<string> Calls { get; } = [];
        public Task OpenAsync(string id) { Calls.Add("open " + id); return Task.CompletedTask; }
        public Task CloseAsync(string id) { Calls.Add("close " + id); return Task.CompletedTask; }
        public Task ForceCloseAsync(string id) { Calls.Add("kill " + id); return Task.CompletedTask; }
        public Task BringToFrontAsync(string id) { Calls.Add("front " + id); return Task.CompletedTask; }
        public Task SendToBackAsync(string id) { Calls.Add("back " + id); return Task.CompletedTask; }
        public Task HideAsync(string id) { Calls.Add("hide " + id); return Task.CompletedTask; }
        public string GetFocusedAppIdentifier() => focused;
    }

    private sealed class FakeKeys : IKeystrokeService
    {
        public List<VoiceKeyCombination> Sent { get; } = [];
        public Task SendKeyCombinationAsync(VoiceKeyCombination combo) { Sent.Add(combo); return Task.CompletedTask; }
    }

    private sealed class FakeHistory(TransactionRecord? latest) : IHistoryRepository
    {
        public Task<TransactionRecord?> GetLatestAsync(CancellationToken cancellationToken = default) => Task.FromResult(latest);
    }

    private sealed class CountingSendKeys : ICommandActionExecutor
    {
        public List<string> Runs { get; } = [];
        public CommandActionType ActionType => CommandActionType.SendKeys;
        public Task ExecuteAsync(string json, ExecutionOverrides? overrides = null, CancellationToken ct = default) { Runs.Add(json); return Task.CompletedTask; }
    }

    private (CommandMappingService Mappings, AppFavoritesService Favorites, CustomVocabularyService Vocabulary) Services(string name)
    {
        var dir = Path.Combine(_dir, name);
        var favorites = new AppFavoritesService(dir, NullLogger<AppFavoritesService>.Instance);
        var mappings = new CommandMappingService(dir, null, NullLogger<CommandMappingService>.Instance,
            new AutoAppResolver(favorites, NullLogger<AutoAppResolver>.Instance), new ParameterizedCommandResolver());
        return (mappings, favorites, new CustomVocabularyService(dir, NullLogger<CustomVocabularyService>.Instance));
    }

    private static CommandMapping Mapping(string phrase, CommandActionType type, string json) => new()
    {
        SpokenPhrase = phrase, ActionType = type, ActionParamsJson = json, IsParameterized = phrase.Contains('{'),
    };

    [Fact]
    public async Task Mapped_phrases_resolve_and_dispatch_to_the_executor_for_their_action_type()
    {
        var (mappings, favorites, _) = Services("a");
        await favorites.AddAsync("org.mozilla.firefox", "Firefox");
        await mappings.AddMappingAsync(Mapping("open", CommandActionType.OpenApp, """{"AppIdentifier":"auto"}"""));
        await mappings.AddMappingAsync(Mapping("hit {key}", CommandActionType.KeyCombo, """{"Key":"{key}","Modifiers":["Ctrl"]}"""));
        await mappings.AddMappingAsync(Mapping("hide this", CommandActionType.HideApp, """{"UseFocusedApp":true}"""));
        var apps = new FakeApps("gedit");
        var keys = new FakeKeys();
        var dispatcher = new CommandActionDispatcher(
            [new OpenAppExecutor(apps, NullLogger<OpenAppExecutor>.Instance), new HideAppExecutor(apps, NullLogger<HideAppExecutor>.Instance),
             new KeyComboExecutor(keys, NullLogger<KeyComboExecutor>.Instance)],
            NullLogger<CommandActionDispatcher>.Instance);

        foreach (var spoken in new[] { "open firefox", "hit page up", "Hide  this" })
        {
            var resolved = mappings.ResolveCommand(spoken);
            Assert.NotNull(resolved);
            await dispatcher.ExecuteAsync(resolved.ActionType, resolved.ActionParamsJson);
        }

        Assert.Equal(["open org.mozilla.firefox", "hide gedit"], apps.Calls);
        var combo = Assert.Single(keys.Sent);
        Assert.Equal(("pageup", VoiceModifiers.Control), (combo.Key, combo.Modifiers));
        Assert.Null(mappings.ResolveCommand("close firefox"));
        await Assert.ThrowsAsync<NotSupportedException>(() => dispatcher.ExecuteAsync(CommandActionType.OpenUrl, "{}"));
    }

    [Fact]
    public async Task Parameterized_values_are_normalised_and_encoded_into_the_params()
    {
        var resolver = new ParameterizedCommandResolver();
        var mappings = new[] { Mapping("volume {level}", CommandActionType.SendKeys, """{"Text":"{level}"}"""),
                               Mapping("type {text}", CommandActionType.SendKeys, """{"Text":"{text}"}""") };

        var volume = resolver.TryResolve("Volume twenty five percent.", mappings);
        var typed = resolver.TryResolve("type say \"hi\" one hundred and three point five", mappings);

        Assert.Equal("25%", volume!.ExtractedParams["level"]);
        Assert.Equal("say \"hi\" 103.5", JsonSerializer.Deserialize<SendKeysParams>(typed!.Mapping.ActionParamsJson)!.Text);
        Assert.Null(resolver.TryResolve("volume", mappings));
        Assert.Equal(new HashSet<string> { "volume", "type" }, resolver.GetLiteralWords(mappings));
    }

    [Fact]
    public async Task History_token_is_filled_from_the_latest_transcription_and_skipped_without_one()
    {
        var json = """{"Text":"{last}","SendEnterAfter":true}""";
        var filled = await new HistoryTokenSubstitutor(new FakeHistory(new TransactionRecord { RawTranscription = "raw", FinalContent = "say \"hi\"" }),
            NullLogger<HistoryTokenSubstitutor>.Instance).ResolveAsync(CommandActionType.SendKeys, json);
        Assert.True(filled.Substituted);
        Assert.Equal("say \"hi\"", JsonSerializer.Deserialize<SendKeysParams>(filled.ActionParamsJson)!.Text);

        var sendKeys = new CountingSendKeys();
        var empty = new HistoryTokenSubstitutor(new FakeHistory(null), NullLogger<HistoryTokenSubstitutor>.Instance);
        var dispatcher = new CommandActionDispatcher([sendKeys], NullLogger<CommandActionDispatcher>.Instance, empty);
        await dispatcher.ExecuteAsync(CommandActionType.SendKeys, json);
        await dispatcher.ExecuteAsync(CommandActionType.SendKeys, """{"Text":"plain"}""");
        Assert.Equal(["""{"Text":"plain"}"""], sendKeys.Runs);
    }

    [Fact]
    public async Task Bundle_export_preview_and_import_round_trip()
    {
        var source = Services("src");
        await source.Mappings.AddGroupAsync(new CommandMappingGroup { Id = Guid.NewGuid(), Name = "Editing", IsEnabled = true });
        var group = (await source.Mappings.GetGroupsAsync()).Single();
        await source.Mappings.AddMappingAsync(new CommandMapping { GroupId = group.Id, SpokenPhrase = "undo that", ActionType = CommandActionType.KeyCombo, ActionParamsJson = """{"Key":"z","Modifiers":["Ctrl"]}""" });
        await source.Favorites.AddAsync("org.gnome.gedit", "Gedit");
        await source.Vocabulary.AddAsync("Brasavik", "manual");
        var file = Path.Combine(_dir, "bundle.json");
        await new VoiceCommandBundleService(source.Mappings, source.Favorites, source.Vocabulary, NullLogger<VoiceCommandBundleService>.Instance).ExportAsync(file);

        var target = Services("dst");
        var bundles = new VoiceCommandBundleService(target.Mappings, target.Favorites, target.Vocabulary, NullLogger<VoiceCommandBundleService>.Instance);
        var preview = await bundles.ReadPreviewAsync(file);
        Assert.Equal((true, 1, 1, 1, 1), (preview.Valid, preview.GroupCount, preview.MappingCount, preview.FavoriteCount, preview.VocabularyCount));

        var summary = await bundles.ImportAsync(file, new BundleImportSelection(Commands: true, Favorites: true, Vocabulary: false), BundleConflictMode.Skip);
        Assert.Equal((1, 1, 1, 0), (summary.GroupsAdded, summary.MappingsAdded, summary.FavoritesAdded, summary.VocabularyAdded));
        var imported = (await target.Mappings.GetMappingsAsync()).Single();
        Assert.Equal(("undo that", (await target.Mappings.GetGroupsAsync()).Single().Id), (imported.SpokenPhrase, imported.GroupId!.Value));
        Assert.Empty(await target.Vocabulary.GetAllAsync());
        Assert.Equal(0, (await bundles.ImportAsync(file, new BundleImportSelection(true, false, false), BundleConflictMode.Skip)).MappingsAdded);
        Assert.False((await bundles.ReadPreviewAsync(Path.Combine(_dir, "missing.json"))).Valid);
    }

    [Fact]
    public async Task Default_templates_are_seeded_once()
    {
        var (mappings, _, _) = Services("seed");
        var templates = new CommandTemplateService();
        var seeder = new DefaultMappingSeeder(templates, mappings,
            new SqliteSeededTemplateRegistry(Path.Combine(_dir, "seed"), NullLogger<SqliteSeededTemplateRegistry>.Instance), NullLogger<DefaultMappingSeeder>.Instance);

        await seeder.SeedAsync();
        var seeded = await mappings.GetMappingsAsync();
        Assert.Equal(templates.GetAll().Where(t => t.SeedByDefault).Select(t => t.SpokenPhrase).Order(), seeded.Select(m => m.SpokenPhrase).Order());

        await mappings.DeleteMappingAsync(seeded[0].Id);
        await seeder.SeedAsync();
        Assert.Equal(seeded.Count - 1, (await mappings.GetMappingsAsync()).Count);
    }

    [Fact]
    public async Task Caches_load_when_another_method_opened_the_first_connection()
    {
        var stored = Services("warm");
        await stored.Mappings.AddMappingAsync(Mapping("save it", CommandActionType.SendKeys, """{"Text":"s"}"""));
        await stored.Vocabulary.AddAsync("Brasavik", "manual");
        await stored.Favorites.AddAsync("org.gnome.gedit", "Gedit");

        var (mappings, favorites, vocabulary) = Services("warm");
        await mappings.GetMappingsByGroupAsync(null);
        await vocabulary.TryResolveWordTombstoneUpdatedAtAsync("x");
        await favorites.TryResolveFavoriteTombstoneUpdatedAtAsync("x");

        Assert.NotNull(mappings.ResolveCommand("save it"));
        Assert.Contains("Brasavik", await vocabulary.GetGrammarWordsAsync());
        Assert.Contains("gedit", await favorites.GetGrammarWordsAsync());
    }

    [Fact]
    public async Task App_executors_refuse_system_processes()
    {
        var apps = new FakeApps("csrss.exe");
        var kill = new ForceCloseAppExecutor(apps, NullLogger<ForceCloseAppExecutor>.Instance);

        await Assert.ThrowsAsync<InvalidOperationException>(() => kill.ExecuteAsync("""{"UseFocusedApp":true}"""));
        await kill.ExecuteAsync("""{"AppIdentifier":"gedit"}""");
        Assert.Equal(["kill gedit"], apps.Calls);
    }
}
