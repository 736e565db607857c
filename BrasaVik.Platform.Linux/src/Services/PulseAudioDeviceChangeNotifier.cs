using System.Diagnostics;
using BrasaVik.Abstractions.Audio;
using Microsoft.Extensions.Logging;

namespace BrasaVik.Platform.Linux.Services;

/// <summary>
/// Audio devices coming and going, from <c>pactl subscribe</c> (PulseAudio or PipeWire) or, without a sound server,
/// from /dev/snd. A plug makes a burst of events (card, source, sink); they are raised as one after 500 ms of quiet.
/// </summary>
public sealed class PulseAudioDeviceChangeNotifier : IAudioDeviceChangeNotifier, IDisposable
{
    private readonly ILogger<PulseAudioDeviceChangeNotifier> _logger;
    private readonly Timer _debounce;
    private Process? _pactl;
    private FileSystemWatcher? _watcher;
    private int _changeCount;
    private long _lastChangeTicks;

    public event EventHandler? DevicesChanged;
    public int ChangeCount => Volatile.Read(ref _changeCount);
    public DateTime? LastChangeUtc => Interlocked.Read(ref _lastChangeTicks) is var t and > 0 ? new DateTime(t, DateTimeKind.Utc) : null;

    public PulseAudioDeviceChangeNotifier(ILogger<PulseAudioDeviceChangeNotifier> logger)
    {
        _logger = logger;
        _debounce = new Timer(_ => Raise());
        try
        {
            _pactl = Process.Start(new ProcessStartInfo("pactl", "subscribe") { RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false });
            _pactl!.OutputDataReceived += (_, e) => OnLine(e.Data);
            _pactl.BeginOutputReadLine();
            _pactl.EnableRaisingEvents = true;
            _pactl.Exited += (_, _) => WatchDevNodes();
        }
        catch (System.ComponentModel.Win32Exception) { WatchDevNodes(); }
    }

    /// <summary>"Event 'new' on source #5": new or removed cards, sources and sinks; volume changes are ignored.</summary>
    internal void OnLine(string? line)
    {
        if (line is not null && (line.Contains("'new'") || line.Contains("'remove'")) &&
            (line.Contains(" on card") || line.Contains(" on source") || line.Contains(" on sink")))
            _debounce.Change(500, Timeout.Infinite);
    }

    private void WatchDevNodes()
    {
        if (_watcher is not null || !Directory.Exists("/dev/snd")) return;
        _logger.LogDebug("No sound server events; watching /dev/snd");
        _watcher = new FileSystemWatcher("/dev/snd") { EnableRaisingEvents = true };
        _watcher.Created += (_, _) => _debounce.Change(500, Timeout.Infinite);
        _watcher.Deleted += (_, _) => _debounce.Change(500, Timeout.Infinite);
    }

    private void Raise()
    {
        Interlocked.Increment(ref _changeCount);
        Interlocked.Exchange(ref _lastChangeTicks, DateTime.UtcNow.Ticks);
        DevicesChanged?.Invoke(this, EventArgs.Empty);
    }

    public void Dispose()
    {
        _debounce.Dispose();
        _watcher?.Dispose();
        try { _pactl?.Kill(); } catch (InvalidOperationException) { }
        _pactl?.Dispose();
    }
}
