using Microsoft.Extensions.Logging;
using BrasaVik.Abstractions.Settings;

namespace BrasaVik.Core.Settings;

/// <summary>
/// Applies step-wise settings migrations at boot, before any consumer reads
/// <see cref="AppSettings"/>. Each migration descriptor advances the schema
/// by one version; the migrator walks them in order and stamps the metadata
/// struct with the final version.
/// </summary>
public static class SettingsMigrator
{
    /// <summary>
    /// FromVersion is the schema version a step starts from; applying it moves the settings to
    /// FromVersion + 1.
    /// </summary>
    private sealed record Migration(
        int FromVersion,
        string Description,
        Action<AppSettings> Apply);

    // whisper-1 was removed from the BrasaVik catalogue on 2026-09-05 and
    // OpenAI removes it upstream on 2027-02-26. Installs that still hold it
    // would fail at the vendor with no catalogue signal to explain why.
    private const string LegacyByoAsrModel = "whisper-1";
    private const string CurrentByoAsrModel = "gpt-transcribe";

    // Workspace refinement is no longer a switch the user flips: the global
    // text-model picker owns that state. Fold the retired toggle into that
    // picker as its `BuiltInRefinement` item: a user who had refinement
    // disabled keeps it disabled, one who had it enabled keeps their chosen
    // model, so neither behaviour changes on upgrade.
    private static void FoldWorkspaceDefaultRefinementIntoTextModel(AppSettings settings)
    {
        // A user who had workspace refinement OFF is pointed at the BuiltInRefinement sentinel, the picker's
        // Off item, so they stay off. A user who had it ON keeps their chosen model.
        if (!settings.WorkspaceDefaultRefinementEnabled)
        {
            settings.ActiveTextProcessingModelId = BuiltInRefinement.ModelId;
        }

        // Reset the retired flag last, so a re-run cannot clobber a model the user picked in between.
        // RefinementGate no longer reads it.
        settings.WorkspaceDefaultRefinementEnabled = true;
    }

    /// <summary>
    /// Ordinal comparison: a differently cased value is left untouched.
    /// </summary>
    private static void RepointLegacyByoAsrModel(AppSettings settings)
    {
        // Only the EXACT old default is rewritten, never a deliberately chosen model.
        if (string.Equals(settings.AsrProvider.ModelName, LegacyByoAsrModel, StringComparison.Ordinal))
        {
            settings.AsrProvider.ModelName = CurrentByoAsrModel;
        }
    }

    // Plan 075: the per-app injection table moves out of hardcoded
    // SendKeysTargets sets and into AppSettings.TextInjectionRules.
    //
    // The migrator runs once, keyed off the schema version, so it is never
    // re-run: a deleted built-in is not resurrected, and a rule the user
    // edited is not clobbered.
    //
    // The per-identifier check is the safety net if the version write ever
    // fails to reach disk but the rule array did: re-running then only fills
    // in identifiers that are absent. What it cannot do is tell "deleted" from
    // "never seeded", which is why this leans on (app, title) being unique.
    private static void SeedBuiltInInjectionRules(AppSettings settings)
    {
        // Settings from older files may deserialize this list as null.
        settings.TextInjectionRules ??= [];

        var present = settings.TextInjectionRules
            .Select(RuleKey)
            .ToHashSet();

        // HashSet.Add returns false for a key already present, so a built-in matching an existing
        // rule is skipped, and two built-ins with the same key are added only once.
        foreach (var builtIn in AppSettings.DefaultInjectionRules())
        {
            if (present.Add(RuleKey(builtIn)))
            {
                settings.TextInjectionRules.Add(builtIn);
            }
        }
    }

    // Case-insensitive and whitespace-insensitive, so a rule the user retyped
    // with different casing isn't mistaken for a missing built-in and
    // duplicated.
    private static (string, string) RuleKey(InjectionRule rule) => (
        rule.AppIdentifier?.Trim().ToLowerInvariant() ?? "",
        rule.WindowTitleContains?.Trim().ToLowerInvariant() ?? "");

    /// <summary>
    /// Must be one past the highest FromVersion in Migrations; the migrator stops at a step whose
    /// FromVersion is at or above this value.
    /// </summary>
    public const int CurrentSchemaVersion = 9;

    // Keep in ascending FromVersion order and make each Apply idempotent so
    // a re-run over already-migrated settings is a no-op.
    private static readonly Migration[] Migrations =
    [
        new(
            FromVersion: 1,
            Description: "Flip WakeWord.PauseOnMusicPlayback default true → false. " +
                         "Original CoreAudio-based detection couldn't tell paused-but-stream-open " +
                         "from actively-playing, which made the listener feel unresponsive after a " +
                         "browser pause. New default is off; users can opt-in from Hands-Free settings.",
            Apply: settings => settings.WakeWord.PauseOnMusicPlayback = false),

        new(
            FromVersion: 2,
            Description: "Split AI refinement into a master (AiRefinementEnabled, General tab) " +
                         "and a workspace-level default (WorkspaceDefaultRefinementEnabled, " +
                         "AI Models → Default tab). Seed the new workspace-default from the " +
                         "legacy single flag so existing behavior is preserved and no toggle " +
                         "visibly flips.",
            Apply: settings => settings.WorkspaceDefaultRefinementEnabled = settings.AiRefinementEnabled),

        new(
            FromVersion: 3,
            Description: "Default the continuous-commands follow-up window to on. Existing installs " +
                         "had it serialized as false (the original opt-in default); flip it true so " +
                         "the feature is on by default for everyone who hasn't deliberately " +
                         "configured it.",
            Apply: settings => settings.WakeWord.ContinuousCommandsEnabled = true),

        new(
            FromVersion: 4,
            Description: "Re-enable WakeWord.PauseOnMusicPlayback by default. The v1→v2 migration turned it " +
                         "off because the OS-only trigger paused on any 'now playing' signal (even over " +
                         "headphones) and felt unresponsive. The new mic-aware gate only pauses on " +
                         "sustained speaker bleed into the mic — headphone playback leaves the mic " +
                         "silent and is never paused — so the original objection is resolved and the " +
                         "CPU-saver is safe to default on.",
            Apply: settings => settings.WakeWord.PauseOnMusicPlayback = true),

        new(
            FromVersion: 5,
            Description: "Wake word now requires the 'hey' greeting prefix — the 'none'/'hi' prefix " +
                         "options were removed from Hands-Free settings. Normalize any existing WakeKeyword " +
                         "that lacks 'hey ' by stripping a leading 'hi ' (if present) and prepending 'hey '.",
            Apply: settings =>
            {
                // A null, empty or blank keyword is left as it is.
                var keyword = settings.WakeWord.WakeKeyword?.Trim() ?? "";
                if (keyword.Length == 0 ||
                    keyword.StartsWith("hey ", StringComparison.OrdinalIgnoreCase))
                    return;

                // Leading "hi " is dropped before prefixing: "hi annika" becomes "hey annika", and
                // a bare "hi x" becomes "hey x".
                if (keyword.StartsWith("hi ", StringComparison.OrdinalIgnoreCase))
                    keyword = keyword[3..].TrimStart();

                // A keyword that was only "hi " has nothing left after stripping, so it falls back
                // to "hey annika".
                if (keyword.Length == 0)
                    keyword = "hey annika";
                else
                    keyword = "hey " + keyword;

                settings.WakeWord.WakeKeyword = keyword;
            }),

        new(
            FromVersion: 6,
            Description: "Seed AppSettings.TextInjectionRules with the built-in per-app rules (plan 075). " +
                         "These replace the hardcoded SendKeysTargets sets that used to live in each " +
                         "platform injection service, so an existing install keeps the same terminal/editor " +
                         "behaviour while the list becomes user-editable. Additive: only identifiers not " +
                         "already present are added, so a rule the user edited or disabled keeps its " +
                         "settings. Note the limit of that — this cannot tell 'the user deleted this " +
                         "built-in' from 'never seeded', so a DELETED built-in would come back if the " +
                         "migration ran again. It only runs again when the schema bump failed to reach " +
                         "disk, which is why keying on (app, title) is enough in practice.",
            Apply: SeedBuiltInInjectionRules),

        new(
            FromVersion: 7,
            Description: "Repoint the BYO cloud-ASR model off whisper-1 (plan 076 A4). whisper-1 was removed " +
                         "from the BrasaVik catalogue on 2026-09-05 and OpenAI removes it upstream on " +
                         "2027-02-26. A4 changed the DEFAULT, which only helps profiles created afterwards; " +
                         "every existing install kept the dead id and would fail at the vendor with no " +
                         "catalogue signal to explain it. Only rewrites the value when it is still exactly " +
                         "the old default, so a deliberately chosen model is never overwritten.",
            Apply: RepointLegacyByoAsrModel),

        new(
            FromVersion: 8,
            Description: "Fold the retired 'Refine text in workspaces without their own model' toggle into the " +
                         "global text-model picker's new 'Off' item. The toggle and the picker expressed the same " +
                         "state two ways; the picker now owns it, and RefinementGate no longer reads the flag. An " +
                         "install with the toggle OFF would otherwise start refining on upgrade, so point the text " +
                         "slot at the BuiltInRefinement sentinel — the same no-LLM path — and reset the flag so a " +
                         "re-run cannot clobber a model the user picked in between.",
            Apply: FoldWorkspaceDefaultRefinementIntoTextModel),
    ];

    /// <summary>
    /// Walk the migration registry from the current schema version and apply
    /// each step. Stamps the metadata struct at the end. Returns true if any
    /// migration ran so the caller knows whether to persist the result.
    /// </summary>
    public static bool TryMigrate(AppSettings settings, ILogger logger)
    {
        // Settings saved before metadata existed have none; a new struct starts at its default
        // version, which the check below treats as below 1.
        settings.Metadata ??= new SettingsMetadata();

        var currentVersion = settings.Metadata.SchemaVersion;
        if (currentVersion >= CurrentSchemaVersion)
            return false;

        // A version of 0 or negative cannot be matched to any step, so it is clamped to 1 and the
        // full chain runs.
        if (currentVersion < 1)
        {
            logger.LogWarning("Settings SchemaVersion was {Bad}, resetting to 1 before migration",
                currentVersion);
            currentVersion = 1;
        }

        var target = currentVersion;
        foreach (var migration in Migrations)
        {
            // Skips steps the settings have already passed. Because target advances by one per
            // step, a gap in FromVersion values would be jumped over rather than stopping the
            // walk.
            if (migration.FromVersion < target)
                continue;
            if (migration.FromVersion >= CurrentSchemaVersion)
                break;

            try
            {
                migration.Apply(settings);
                // Advances only after Apply returns, so target always names the last version
                // actually reached.
                target = migration.FromVersion + 1;
                logger.LogInformation(
                    "Settings migration v{From} → v{To} applied: {Description}",
                    migration.FromVersion, target, migration.Description);
            }
            catch (Exception ex)
            {
                logger.LogError(ex,
                    "Settings migration v{From} → v{To} failed; leaving schema at v{Current}",
                    migration.FromVersion, migration.FromVersion + 1, target);
                // Later steps assume earlier ones ran, so the first failure stops the walk; the
                // version stays at the failing step, which is tried again next start.
                break;
            }
        }

        // Written even after a failure, recording the partial progress so steps that succeeded are
        // not repeated.
        settings.Metadata.SchemaVersion = target;
        // When currentVersion was clamped up from below 1 and the first step then fails, this
        // returns false even though SchemaVersion was just changed to 1.
        return target > currentVersion;
    }
}
