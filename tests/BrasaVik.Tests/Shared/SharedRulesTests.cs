using System.Text.Json;
using BrasaVik.Abstractions.Audio;
using BrasaVik.Abstractions.Llm;
using BrasaVik.Abstractions.Statistics;
using BrasaVik.Abstractions.Workspaces;
using BrasaVik.Core.Workspaces;
using BrasaVik.Shared.Asr;
using BrasaVik.Shared.Sync;

namespace BrasaVik.Tests.Shared;

public class SharedRulesTests
{
    /// <summary>
    /// A non-empty singular "language" wins. An empty one falls through to the first plural entry
    /// that has a code. A non-object root or no field gives NotReturned.
    /// </summary>
    [Theory]
    [InlineData("""{"language":"de","languages":[{"code":"fr"}]}""", "de")]
    [InlineData("""{"language":"","languages":[{"name":"x"},{"code":"fr"}]}""", "fr")]
    [InlineData("""{"text":"hi"}""", AsrLanguageExtraction.NotReturned)]
    [InlineData("""[1]""", AsrLanguageExtraction.NotReturned)]
    public void Language_comes_from_singular_then_plural_field(string json, string expected)
        => Assert.Equal(expected, AsrLanguageExtraction.FromResponse(JsonDocument.Parse(json).RootElement));

    [Fact]
    public void Duration_falls_back_to_usage_seconds()
    {
        Assert.Equal(2.5, AsrLanguageExtraction.DurationSecondsFromResponse(JsonDocument.Parse("""{"usage":{"seconds":2.5}}""").RootElement));
        // A duration given as a JSON string is not parsed, and there is no usage fallback here, so
        // the result is null.
        Assert.Null(AsrLanguageExtraction.DurationSecondsFromResponse(JsonDocument.Parse("""{"duration":"3"}""").RootElement));
    }

    [Fact]
    public void Secret_scanner_matches_key_markers()
    {
        Assert.False(SyncSecretScanner.LooksLikeSecret("meeting notes"));
        Assert.True(SyncSecretScanner.LooksLikeSecret("my API_KEY is sk-123"));
    }

    [Fact]
    public void Natural_keys_ignore_ascii_case_but_not_type_or_framing()
    {
        // Keys ignore ASCII case, have a fixed length and carry a prefix. The same text under
        // another entity type gives a different key.
        var key = SyncNaturalKey.ForCommandMapping("Open Mail");
        Assert.Equal(key, SyncNaturalKey.ForCommandMapping("open mail"));
        Assert.Equal(SyncNaturalKey.IdLength, key.Length);
        Assert.StartsWith(SyncNaturalKey.Prefix, key);
        Assert.NotEqual(key, SyncNaturalKey.ForRecognitionWord("open mail"));
        // "ab"+"c" and "a"+"bc" must differ, so the fields are not joined by plain concatenation.
        Assert.NotEqual(SyncNaturalKey.ForAiModel("ab", "c"), SyncNaturalKey.ForAiModel("a", "bc"));
        // App favourite keys keep case, unlike command mapping keys.
        Assert.NotEqual(SyncNaturalKey.ForAppFavorite("App"), SyncNaturalKey.ForAppFavorite("app"));
        // Whitespace-only names are rejected instead of producing a key.
        Assert.Throws<ArgumentException>(() => SyncNaturalKey.ForCommandMappingGroup(" "));
    }

    [Fact]
    public void Workspace_vocabulary_on_forces_global_terms_unless_cloud_forbids_them()
    {
        // The workspace flag "on" forces global terms even with GlobalLayerMaster off. With cloud
        // ASR, CustomVocabularyCloud = false still removes them.
        var workspace = new Workspace { Metadata = new() { ["globalLayer.vocabulary"] = "on" } };
        Assert.Equal(VocabularyComposition.ForcedGlobalPlusWorkspace,
            workspace.ResolveVocabularyComposition(new SyncedSettingsData { GlobalLayerMaster = false }, isCloudAsr: false));
        Assert.Equal(VocabularyComposition.WorkspaceOnly,
            workspace.ResolveVocabularyComposition(new SyncedSettingsData { GlobalLayerMaster = true, CustomVocabularyCloud = false }, isCloudAsr: true));
    }

    /// <summary>
    /// Mute wins over any volume. Zero or very low volume is too low even when the mute state is
    /// unknown. A negative volume, or unknown mute with normal volume, gives Unknown.
    /// </summary>
    [Theory]
    [InlineData(true, 0.9f, MicrophoneAvailability.Muted)]
    [InlineData(false, 0.02f, MicrophoneAvailability.VolumeTooLow)]
    [InlineData(null, 0.0f, MicrophoneAvailability.VolumeTooLow)]
    [InlineData(null, 0.5f, MicrophoneAvailability.Unknown)]
    [InlineData(false, -1f, MicrophoneAvailability.Unknown)]
    [InlineData(false, 0.5f, MicrophoneAvailability.Ok)]
    public void Microphone_state_classification(bool? muted, float volume, MicrophoneAvailability expected)
        => Assert.Equal(expected, MicrophoneStateClassifier.Classify(muted, volume));

    [Fact]
    public void Statistics_ranges_snap_to_days()
    {
        // With now at 10 March 15:30, preset 1 spans 4 to 10 March: seven calendar days including
        // today, with times dropped.
        var now = new DateTime(2026, 3, 10, 15, 30, 0, DateTimeKind.Utc);
        var week = UsageStatisticsRangeCalculator.CreatePresetRange(1, now);
        Assert.Equal(new DateTime(2026, 3, 4), week.FromUtc);
        Assert.Equal(new DateTime(2026, 3, 10), week.ToUtc);
        Assert.Equal(DateTime.MinValue, UsageStatisticsRangeCalculator.CreatePresetRange(4, now).FromUtc);
        // An unrecognised preset falls back to 30 days inclusive: 10 March back to 9 February.
        Assert.Equal(new DateTime(2026, 2, 9), UsageStatisticsRangeCalculator.CreatePresetRange(99, now).FromUtc);
        // Ends given in reverse order are swapped, giving 8 to 10 March.
        var custom = UsageStatisticsRangeCalculator.CreateCustomRange(now, now.AddDays(-2));
        Assert.Equal((new DateTime(2026, 3, 8), new DateTime(2026, 3, 10)), (custom.FromUtc, custom.ToUtc));
    }

    [Fact]
    public void Every_required_prompt_is_embedded()
    {
        // VerifyAll lists the required prompts that are missing, so an empty result means all are
        // embedded.
        Assert.Empty(PromptLoader.VerifyAll());
        Assert.Contains("text", PromptLoader.Load("refinement-system"), StringComparison.OrdinalIgnoreCase);
    }
}
