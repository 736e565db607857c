using WakeWordScheduleType = BrasaVik.Abstractions.WakeWord.WakeWordSchedule;

namespace BrasaVik.Abstractions.Settings;

/// <summary>
/// Wake word / always-on standby settings.
/// </summary>
public class WakeWordSettings
{
    /// <summary>Whether wake word detection is enabled.</summary>
    public bool Enabled { get; set; }

    /// <summary>Wake phrase that triggers recording (e.g., "Hey Annika").</summary>
    public string WakeKeyword { get; set; } = "hey annika";

    /// <summary>Phrase that finishes a dictation and sends it (e.g., "Thank you Annika").</summary>
    public string FinishKeyword { get; set; } = "thank you annika";

    /// <summary>Phrase that cancels a dictation without sending (e.g., "Cancel Annika").</summary>
    public string CancelKeyword { get; set; } = "cancel annika";

    /// <summary>
    /// Phrase that stops an in-progress continuous-commands recording. If blank,
    /// <see cref="GetEffectiveStopKeyword"/> falls back to "over " plus the wake keyword.
    /// </summary>
    public string? StopKeyword { get; set; } = "over annika";

    /// <summary>
    /// Wake-word detection sensitivity, 0.0–1.0. Default 0.9.
    /// </summary>
    public float Sensitivity { get; set; } = 0.9f;

    /// <summary>Weekly schedule for wake word availability.</summary>
    public WakeWordScheduleType Schedule { get; set; } = new();

    /// <summary>Idle timeout before standby mic closes and returns to Connected (minutes).</summary>
    public int IdleTimeoutMinutes { get; set; } = 10;

    /// <summary>Whether to auto-disable detection after the idle timeout.</summary>
    public bool IdleAutoDisableEnabled { get; set; }

    /// <summary>Whether to auto-disable detection when system sleeps.</summary>
    public bool SleepAutoDisableEnabled { get; set; } = true;

    /// <summary>Whether voice command mode (a spoken command after the wake word, e.g. "open Microsoft Word")
    /// is available at all. Off by default.</summary>
    public bool VoiceCommandsEnabled { get; set; }

    /// <summary>Name of the custom wake phrase. Null when none is configured.</summary>
    public string? CustomWakeWordName { get; set; }

    /// <summary>On-device path of the custom wake word's KWS graph. Null when none is placed.</summary>
    public string? CustomGraphPath { get; set; }

    /// <summary>Which build the graph file at <see cref="CustomGraphPath"/> corresponds to.</summary>
    public string? CustomGraphBuildId { get; set; }

    /// <summary>The built-in KWS model version this device's custom graph was compiled against.</summary>
    public string? CustomGraphBaseModelVersion { get; set; }

    /// <summary>
    /// How a finished command dictation is handled.
    /// </summary>
    public CommandInjectionMode CommandInjectionMode { get; set; }

    /// <summary>
    /// Keep the mic open after a wake-word command is injected, so the user can speak the next command
    /// in the same session without re-triggering the wake word. Off by default.
    /// </summary>
    public bool ContinuousRecordingAfterWake { get; set; }

    /// <summary>
    /// Whether dictation "Continuous commands" mode is on. Default on.
    /// </summary>
    public bool ContinuousCommandsEnabled { get; set; } = true;

    /// <summary>
    /// Whether to show the "recording continuously, say 'X' to finish" balloon while
    /// a continuous-commands dictation is recording.
    /// </summary>
    public bool ShowContinuousCommandBalloon { get; set; } = true;

    /// <summary>Whether the quick-confirm reroute flow is active. On by default.</summary>
    public bool QuickConfirmEnabled { get; set; } = true;

    /// <summary>Spoken phrase that triggers the reroute. Defaults to "ok confirm".</summary>
    public string? QuickConfirmPhrase { get; set; } = "ok confirm";

    /// <summary>Seconds after a Q&amp;A wake fires during which the next user utterance is
    /// checked for the quick-confirm phrase.</summary>
    public int QuickConfirmWindowSeconds { get; set; } = 60;

    /// <summary>When on, pause detection while music/other audio is playing (so the wake word isn't
    /// triggered by song lyrics or a playing video) and resume when it stops. On by default.</summary>
    public bool PauseOnMusicPlayback { get; set; } = true;

    /// <summary>Returns <see cref="StopKeyword"/>, defaulting to "over " plus <see cref="WakeKeyword"/>
    /// when unset. Use this rather than reading <see cref="StopKeyword"/> directly.</summary>
    public string GetEffectiveStopKeyword() =>
        !string.IsNullOrWhiteSpace(StopKeyword) ? StopKeyword!
        : "over " + WakeKeyword;

    /// <summary>The wake-detection score threshold to apply: <see cref="Sensitivity"/> clamped to 0–1.</summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public float EffectiveSensitivity => Math.Clamp(Sensitivity, 0f, 1f);
}

/// <summary>
/// Connection to the BrasaVik Platform account, its tier, and device registration.
/// </summary>
public class PlatformAccountSettings
{
    // User identification
    /// <summary>
    /// The user's ID on the BrasaVik Platform.
    /// </summary>
    public string UserId { get; set; } = string.Empty;

    /// <summary>
    /// User's email address.
    /// </summary>
    public string? Email { get; set; }

    /// <summary>
    /// User's display name.
    /// </summary>
    public string? DisplayName { get; set; }

    /// <summary>
    /// The Key Version the platform reports the user is currently on.
    /// </summary>
    public int? SyncKeyVersion { get; set; }

    /// <summary>
    /// The UserId that SyncKeyVersion was recorded for.
    /// </summary>
    public string? SyncKeyVersionUserId { get; set; }

    // Tier information
    /// <summary>
    /// The highest tier currently active for this user: <c>"free"</c> or <c>"member"</c>.
    /// </summary>
    public string Tier { get; set; } = "free";

    /// <summary>Whether the user has an active Member subscription.</summary>
    public bool HasActiveSubscription { get; set; }

    /// <summary>
    /// Provenance of the cached tier.
    /// </summary>
    public string TierSource { get; set; } = "free";

    // Device registration
    /// <summary>
    /// API environment this account's device registration (<see cref="RegisteredDeviceId"/>)
    /// belongs to — <c>Production</c> or <c>Staging</c>.
    /// </summary>
    public string? ApiEnvironment { get; set; }

    /// <summary>
    /// Fingerprint of this machine's identity, sent to the platform when registering the device.
    /// </summary>
    public string? DeviceFingerprint { get; set; }

    /// <summary>
    /// Platform-issued device ID.
    /// </summary>
    public string? RegisteredDeviceId { get; set; }

    /// <summary>
    /// Whether device registration with the BrasaVik Platform has been done.
    /// </summary>
    public bool IsDeviceRegistered { get; set; }

    /// <summary>
    /// True once an authenticated BrasaVik.Platform session has been established, false while signed out.
    /// </summary>
    public bool IsAuthenticated { get; set; }

    /// <summary>
    /// Per-device API key paired with <see cref="RegisteredDeviceId"/>.
    /// </summary>
    public string? DeviceApiKey { get; set; }

    /// <summary>
    /// Which environment the cached <see cref="DeviceApiKey"/> is bound to (<c>"Production"</c>
    /// or <c>"Staging"</c>).
    /// </summary>
    public string? DeviceCredentialEnvironment { get; set; }

    /// <summary>
    /// Device key from a registration the platform rejected; kept apart from
    /// <see cref="DeviceApiKey"/> so it is not used as an active credential.
    /// </summary>
    public string? PendingRejectedDeviceApiKey { get; set; }

    /// <summary>
    /// Environment of <see cref="PendingRejectedDeviceApiKey"/> — same role as
    /// <see cref="DeviceCredentialEnvironment"/> is to <see cref="DeviceApiKey"/>.
    /// </summary>
    public string? PendingRejectedDeviceCredentialEnvironment { get; set; }

    /// <summary>
    /// Permanent per-install random salt.
    /// </summary>
    public string? InstallSalt { get; set; }

    // Recovery-grace state, set when the platform no longer recognizes a stored registration.
    public DateTime? RecoveryPendingSince { get; set; }
    /// <summary>
    /// These three are nullable with no default, so a fresh or signed-out account starts with no
    /// recovery in progress.
    /// </summary>
    public string? PendingRecoveryDeviceId { get; set; }
    /// <summary>
    /// Keyed by device ID, so a later registration that also fails recovery gets its own notice
    /// rather than being silenced by an earlier one.
    /// </summary>
    public string? RecoveryNoticeShownForDeviceId { get; set; }

    /// <summary>How long a registration that the platform no longer recognizes may still be recovered.</summary>
    public static readonly TimeSpan RecoveryGraceWindow = TimeSpan.FromDays(7);

    /// <summary>
    /// API key tied to the user's account. Pair with <see cref="AccountCredentialEnvironment"/>.
    /// </summary>
    public string? AccountApiKey { get; set; }

    /// <summary>
    /// Environment this account key is bound to (<c>"Production"</c> or <c>"Staging"</c>).
    /// </summary>
    public string? AccountCredentialEnvironment { get; set; }

    /// <summary>
    /// Cached role tier for this device.
    /// </summary>
    public string? DeviceTier { get; set; }

    /// <summary>
    /// Whether the platform reports an active arrangement for the user's account.
    /// </summary>
    public bool DeviceTierActive { get; set; }

    /// <summary>
    /// Short prefix of the active claimed license key — NOT the full key.
    /// </summary>
    public string? ActiveLicenseKeyPrefix { get; set; }

    /// <summary>
    /// Running tally (in seconds) of trial audio processed on the platform.
    /// </summary>
    public double TrialAudioSecondsUsed { get; set; }

    /// <summary>
    /// Local time the oldest still-unsynced captured dictation began, or null when every captured
    /// dictation has synced.
    /// </summary>
    public DateTime? OldestUnsyncedAt { get; set; }
}
