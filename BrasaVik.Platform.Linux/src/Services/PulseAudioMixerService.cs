using System.Text.RegularExpressions;
using BrasaVik.Abstractions.Audio;
using BrasaVik.Platform.Linux.Interop;
using Microsoft.Extensions.Logging;

namespace BrasaVik.Platform.Linux.Services;

/// <summary>
/// Microphone mute and level, output ducking and source resets through <c>pactl</c> (PulseAudio, or PipeWire's pulse
/// server). A PortAudio device name is matched to a source by name or description; "default", "pulse" and names that
/// match nothing mean the default source.
/// </summary>
public sealed class PulseAudioMixerService : IMicrophoneStateService, IAudioInputVolumeService, IAudioDuckingService, IAudioDeviceResetter
{
    private readonly ILogger<PulseAudioMixerService> _logger;
    private readonly object _duckLock = new();
    private string? _duckedFrom;

    public DateTime? LastResetUtc { get; private set; }
    public string? LastResetDeviceId { get; private set; }
    public bool? LastResetSuccess { get; private set; }

    public PulseAudioMixerService(ILogger<PulseAudioMixerService> logger) => _logger = logger;

    public MicrophoneState Probe(string deviceName)
    {
        var source = Source(deviceName);
        if (source is null) return new MicrophoneState(MicrophoneAvailability.DeviceMissingOrUnresolvable, -1f, false);
        var muted = Mute(source);
        var volume = Volume("source", source);
        var availability = MicrophoneStateClassifier.Classify(muted, volume);
        return new MicrophoneState(availability, volume, availability is MicrophoneAvailability.Muted or MicrophoneAvailability.VolumeTooLow);
    }

    /// <summary>Unmutes the source and raises a level below the usable minimum to full; true when something was changed.</summary>
    public bool TryRestore(string deviceName)
    {
        var source = Source(deviceName);
        if (source is null) return false;
        var changed = Mute(source) == true && Pactl("set-source-mute", source, "0").ExitCode == 0;
        var volume = Volume("source", source);
        if (volume >= 0 && volume < MicrophoneStateClassifier.MinUsableVolume) changed |= TrySetInputVolume(deviceName, 1f);
        if (changed) _logger.LogInformation("Microphone '{Device}' unmuted / level raised", deviceName);
        return changed;
    }

    public bool TrySetInputVolume(string deviceName, float volume) =>
        Source(deviceName) is { } source && Pactl("set-source-volume", source, $"{(int)Math.Round(Math.Clamp(volume, 0f, 1f) * 100)}%").ExitCode == 0;

    public void Duck(float factor = 0.3f)
    {
        lock (_duckLock)
        {
            if (_duckedFrom is not null) return;
            var volume = Volume("sink", "@DEFAULT_SINK@");
            if (volume < 0) return;
            _duckedFrom = $"{(int)Math.Round(volume * 100)}%";
            Pactl("set-sink-volume", "@DEFAULT_SINK@", $"{(int)Math.Round(volume * factor * 100)}%");
        }
    }

    public void Unduck()
    {
        lock (_duckLock)
        {
            if (_duckedFrom is null) return;
            Pactl("set-sink-volume", "@DEFAULT_SINK@", _duckedFrom);
            _duckedFrom = null;
        }
    }

    /// <summary>Suspends and resumes the source, which makes the server reopen the device.</summary>
    public bool TryResetDevice(string deviceName)
    {
        var source = Source(deviceName);
        var ok = source is not null && Pactl("suspend-source", source, "1").ExitCode == 0 && Pactl("suspend-source", source, "0").ExitCode == 0;
        (LastResetUtc, LastResetDeviceId, LastResetSuccess) = (DateTime.UtcNow, source ?? deviceName, ok);
        return ok;
    }

    /// <summary>The pactl source for a device name; null when there is no sound server.</summary>
    private static string? Source(string deviceName)
    {
        var list = Pactl("list", "sources");
        if (list.ExitCode != 0) return null;
        foreach (Match m in Regex.Matches(list.Text, @"^\s*Name: (\S+)\s*\n\s*Description: (.+?)\s*$", RegexOptions.Multiline))
            if (deviceName.Length > 0 && !m.Groups[1].Value.EndsWith(".monitor") &&
                (m.Groups[1].Value == deviceName || deviceName.Contains(m.Groups[2].Value) || m.Groups[2].Value.Contains(deviceName)))
                return m.Groups[1].Value;
        return "@DEFAULT_SOURCE@";
    }

    private static bool? Mute(string source) => Pactl("get-source-mute", source) is { ExitCode: 0 } r ? r.Text.Contains("yes") : null;

    /// <summary>The first channel's level as 0..1 ("Volume: front-left: 65536 /  100% / ..."), -1 when unreadable.</summary>
    internal static float Volume(string kind, string name) =>
        Pactl($"get-{kind}-volume", name) is { ExitCode: 0 } r && Regex.Match(r.Text, @"(\d+)%") is { Success: true } m
            ? int.Parse(m.Groups[1].Value) / 100f : -1f;

    private static Cli.Result Pactl(params string[] args) => Cli.Run("pactl", args);
}
