using BrasaVik.Abstractions.Audio;
using BrasaVik.Abstractions.Recording;
using BrasaVik.Abstractions.Settings;
using BrasaVik.Abstractions.Transcription;
using BrasaVik.Abstractions.Workspaces;
using BrasaVik.Core.Transcription;
using Microsoft.Extensions.Logging;

namespace BrasaVik.Core.Recording;

/// <summary>
/// One meeting at a time: the microphone (through the shared hub) and, where the platform gives it,
/// the system audio are spooled into a <see cref="MeetingTrackBuffer"/>; every few seconds the newest
/// audio is transcribed for the partial text. Stop hands both tracks to the long-form engine and
/// stores the result through the recording history (with a mixed WAV when the user keeps audio).
/// </summary>
public sealed class RecordingSessionManager : IRecordingSessionManager
{
    /// <summary>
    /// 16 kHz, 16-bit, mono: 16000 samples × 2 bytes = 32000 bytes per second. Durations and the
    /// WAV header use this value.
    /// </summary>
    private const int BytesPerSecond = 32000;
    private static readonly TimeSpan PartialInterval = TimeSpan.FromSeconds(5);

    private readonly IMicCaptureHub _mic;
    private readonly ISystemAudioCaptureService _system;
    private readonly ILongFormTranscriptionServiceFactory _engines;
    private readonly IRecordingHistoryService _history;
    private readonly ISettingsService _settings;
    private readonly IStoragePathResolver _paths;
    private readonly ILogger<RecordingSessionManager> _logger;
    private readonly IWorkspaceService? _workspaces;
    private readonly ILongFormAsrProvider? _partialAsr;
    private readonly SemaphoreSlim _gate = new(1, 1);

    private MeetingTrackBuffer? _buffer;
    private MeetingStartOptions? _options;
    private DateTime _startedUtc;
    private bool _startedMic, _systemRunning;
    private CancellationTokenSource? _cts, _partialCts;
    private Task? _partialLoop;

    public RecordingSessionManager(IMicCaptureHub mic, ISystemAudioCaptureService system,
        ILongFormTranscriptionServiceFactory engines, IRecordingHistoryService history, ISettingsService settings,
        IStoragePathResolver paths, ILogger<RecordingSessionManager> logger,
        IWorkspaceService? workspaces = null, ILongFormAsrProvider? partialAsr = null)
    {
        _mic = mic;
        _system = system;
        _engines = engines;
        _history = history;
        _settings = settings;
        _paths = paths;
        _logger = logger;
        _workspaces = workspaces;
        _partialAsr = partialAsr;
    }

    public MeetingState State { get; private set; } = MeetingState.Idle;
    public Guid? CurrentSessionId { get; private set; }
    public bool SystemAudioAvailable { get; private set; }

    public event EventHandler<MeetingStateChangedEventArgs>? StateChanged;
    public event EventHandler<float>? MicLevel;
    public event EventHandler<float>? SystemLevel;
    public event EventHandler<string>? PartialTextUpdated;

    public async Task StartMeetingAsync(MeetingStartOptions options, CancellationToken cancellationToken = default)
    {
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // Idle and the finished states (Completed, Failed, Canceled) all allow a new meeting.
            if (State is MeetingState.Recording or MeetingState.Stopping or MeetingState.Processing)
                throw new InvalidOperationException("A meeting recording is already running.");
            var settings = await _settings.LoadAsync().ConfigureAwait(false);
            _options = options;
            _buffer = new MeetingTrackBuffer();
            _cts = new CancellationTokenSource();
            CurrentSessionId = Guid.NewGuid();
            // Handlers are attached before capture starts so the first buffers reach the new
            // buffer. If start fails, StopCaptureAsync detaches them again.
            _mic.MicDataAvailable += OnMic;
            _mic.MicLevelChanged += OnMicLevel;
            try
            {
                // A hub already running (e.g. for the wake word) is shared and left running afterwards.
                _startedMic = !_mic.IsActive;
                if (_startedMic) await _mic.StartAsync(settings.SelectedAudioDeviceId, cancellationToken).ConfigureAwait(false);
                _system.AudioDataAvailable += OnSystem;
                // StartAsync is called only when the platform reports system audio. If it returns
                // false, the meeting records the microphone alone.
                _systemRunning = _system.IsAvailable && await _system.StartAsync(cancellationToken).ConfigureAwait(false);
                SystemAudioAvailable = _systemRunning;
            }
            catch
            {
                await StopCaptureAsync().ConfigureAwait(false);
                ResetSession();
                throw;
            }
            _startedUtc = DateTime.UtcNow;
            _partialCts = new CancellationTokenSource();
            if (_partialAsr is not null) _partialLoop = Task.Run(() => PartialLoopAsync(_partialCts.Token));
            _logger.LogInformation("Meeting {Id} recording (system audio {System})", CurrentSessionId, _systemRunning);
            SetState(MeetingState.Recording);
        }
        finally
        {
            _gate.Release();
        }
    }

    public async Task StopMeetingAsync()
    {
        byte[] mic, sys;
        CancellationToken ct;
        await _gate.WaitAsync().ConfigureAwait(false);
        try
        {
            if (State != MeetingState.Recording || _buffer is null) return;
            SetState(MeetingState.Stopping);
            await StopCaptureAsync().ConfigureAwait(false);
            mic = await _buffer.SnapshotMicAsync().ConfigureAwait(false);
            sys = await _buffer.SnapshotSystemAsync().ConfigureAwait(false);
            _buffer.Dispose();
            _buffer = null;
            // The token is kept past the gate so a later cancel reaches the transcription.
            ct = _cts!.Token;
            SetState(MeetingState.Processing);
        }
        finally
        {
            _gate.Release();
        }
        // Processing runs after the gate is released. A Start during this time fails the
        // Processing state check instead of waiting for the engine.
        await ProcessAsync(mic, sys, ct).ConfigureAwait(false);
    }

    public async Task CancelMeetingAsync()
    {
        // Cancel fires before waiting for the gate because a meeting in Processing is handled
        // outside the gate. The state check below skips it, and only this token reaches its engine
        // call.
        _cts?.Cancel();
        await _gate.WaitAsync().ConfigureAwait(false);
        try
        {
            // A meeting being processed notices the cancellation itself and records it.
            if (State != MeetingState.Recording) return;
            await StopCaptureAsync().ConfigureAwait(false);
            var id = CurrentSessionId;
            ResetSession();
            // The id is captured before ResetSession clears it, so the event names the canceled
            // meeting.
            SetState(MeetingState.Canceled, id);
        }
        finally
        {
            _gate.Release();
        }
    }

    private async Task ProcessAsync(byte[] mic, byte[] sys, CancellationToken ct)
    {
        var settings = await _settings.LoadAsync().ConfigureAwait(false);
        var options = _options!;
        var session = new RecordingSession
        {
            Id = CurrentSessionId!.Value,
            Title = $"Meeting {_startedUtc.ToLocalTime():yyyy-MM-dd HH:mm}",
            Type = RecordingType.Meeting,
            CreatedUtc = _startedUtc,
            DurationSec = Math.Max(mic.Length, sys.Length) / (double)BytesPerSecond,
            Language = options.Language,
            ProcessingMode = TranscriptionMode.Local,
        };
        // The microphone track is always sent, even if empty. The system track is added only when
        // it holds data.
        var tracks = new List<AudioTrack> { new(mic, SpeakerOrigin.Mic, "Microphone") };
        if (sys.Length > 0) tracks.Add(new AudioTrack(sys, SpeakerOrigin.System, "System audio"));
        try
        {
            // The WAV is written before the first save, so the Processing record already carries
            // its relative path.
            if (settings.Recording.KeepAudio)
                session.AudioFilePath = SaveWav(session, AudioMixer.Mix(tracks.Select(t => t.Pcm).ToList()));
            await _history.SaveSessionAsync(session, [], [], CancellationToken.None).ConfigureAwait(false);
            var workspace = options.WorkspaceId is Guid wid && _workspaces is not null
                ? await _workspaces.GetWorkspaceAsync(wid).ConfigureAwait(false) : null;
            var request = new LongFormRequest(tracks, options.Language, options.OverrideModelId, workspace,
                options.DiarizationEnabled && settings.Recording.DiarizationEnabled);
            var engine = await _engines.GetServiceAsync(TranscriptionMode.Local).ConfigureAwait(false);
            var result = await engine.TranscribeAsync(request, null, ct).ConfigureAwait(false);
            session.Language = result.DetectedLanguage;
            session.SpeakerCount = result.Speakers.Count;
            session.Status = RecordingStatus.Completed;
            await _history.SaveSessionAsync(session, result.Segments, result.Speakers, CancellationToken.None).ConfigureAwait(false);
            _logger.LogInformation("Meeting {Id} stored: {Segments} segments", session.Id, result.Segments.Count);
            Finish(MeetingState.Completed, session.Id);
        }
        catch (Exception ex)
        {
            var canceled = ex is OperationCanceledException;
            if (!canceled) _logger.LogWarning(ex, "Meeting {Id} processing failed", session.Id);
            try
            {
                await _history.UpdateStatusAsync(session.Id, canceled ? RecordingStatus.Canceled : RecordingStatus.Failed,
                    canceled ? null : ex.Message, CancellationToken.None).ConfigureAwait(false);
            }
            catch (Exception saveEx)
            {
                _logger.LogWarning(saveEx, "Could not mark meeting {Id} as failed", session.Id);
            }
            Finish(canceled ? MeetingState.Canceled : MeetingState.Failed, session.Id, canceled ? null : ex.Message);
        }
    }

    private void Finish(MeetingState state, Guid id, string? error = null)
    {
        _cts?.Dispose();
        _cts = null;
        CurrentSessionId = null;
        SetState(state, id, error);
    }

    private string SaveWav(RecordingSession session, byte[] pcm)
    {
        // The file goes under yyyy-MM/dd/{id}.wav from the creation time. Only the relative path
        // is returned and stored.
        var relative = Path.Combine(session.CreatedUtc.ToString("yyyy-MM"), session.CreatedUtc.ToString("dd"), $"{session.Id}.wav");
        var path = _paths.ResolveRecordingPath(relative);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        using var w = new BinaryWriter(File.Create(path));
        // This writes a 44-byte PCM WAV header. The RIFF size is 36 + data length. The fmt chunk
        // is 16 bytes: format 1, one channel, 16000 Hz, 32000 bytes/s, block align 2, 16 bits.
        w.Write("RIFF"u8); w.Write(36 + pcm.Length);
        w.Write("WAVEfmt "u8); w.Write(16); w.Write((short)1); w.Write((short)1);
        w.Write(16000); w.Write(BytesPerSecond); w.Write((short)2); w.Write((short)16);
        w.Write("data"u8); w.Write(pcm.Length); w.Write(pcm);
        return relative;
    }

    /// <summary>Transcribes the audio recorded since the last partial and raises the text.</summary>
    private async Task PartialLoopAsync(CancellationToken ct)
    {
        var from = 0;
        try
        {
            while (true)
            {
                await Task.Delay(PartialInterval, ct).ConfigureAwait(false);
                // After stop or cancel the buffer is null, which ends the loop.
                if (_buffer is not { } buffer) return;
                var mic = await buffer.SnapshotMicAsync().ConfigureAwait(false);
                var sys = await buffer.SnapshotSystemAsync().ConfigureAwait(false);
                // The length is rounded down to an even byte count so each window holds whole
                // 16-bit samples, e.g. 32001 becomes 32000.
                var end = Math.Max(mic.Length, sys.Length) & ~1;
                // With less than one second (32000 bytes) of new audio, the tick is skipped
                // without moving from. That audio joins the next window.
                if (end - from < BytesPerSecond) continue;
                // Math.Min keeps the slice start inside a track that is shorter than the other.
                // Each window holds only bytes added since the previous partial.
                var window = AudioMixer.Mix([mic[Math.Min(from, mic.Length)..], sys[Math.Min(from, sys.Length)..]]);
                from = end;
                var asr = await _partialAsr!.GetAsync(_options?.OverrideModelId, null, ct).ConfigureAwait(false);
                // "auto" is passed as null so the recognizer picks the language.
                var language = _options?.Language is { } l && l != "auto" ? l : null;
                var segments = await asr.TranscribeTimedAsync(window, null, language, ct).ConfigureAwait(false);
                var text = string.Join(" ", segments.Select(s => s.Text.Trim())).Trim();
                if (text.Length > 0) PartialTextUpdated?.Invoke(this, text);
            }
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Partial meeting transcription stopped");
        }
    }

    private async Task StopCaptureAsync()
    {
        _mic.MicDataAvailable -= OnMic;
        _mic.MicLevelChanged -= OnMicLevel;
        _system.AudioDataAvailable -= OnSystem;
        // The partial loop reads the buffer, so it ends before the buffer is read back or disposed.
        _partialCts?.Cancel();
        // The loop swallows its own cancellation, so this await returns once it has finished.
        if (_partialLoop is { } loop) await loop.ConfigureAwait(false);
        _partialLoop = null;
        _partialCts?.Dispose();
        _partialCts = null;
        try
        {
            // The hub is stopped only if this manager started it. A shared hub keeps running.
            if (_startedMic) await _mic.StopAsync().ConfigureAwait(false);
            if (_systemRunning) await _system.StopAsync().ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Stopping meeting capture failed");
        }
        // The flags are cleared even if stopping threw, so a retry never stops capture twice.
        _startedMic = _systemRunning = false;
    }

    private void ResetSession()
    {
        _buffer?.Dispose();
        _buffer = null;
        _cts?.Dispose();
        _cts = null;
        CurrentSessionId = null;
    }

    private void OnMic(object? sender, AudioDataEventArgs e) => _buffer?.AppendMic(e.PcmData.Span);
    private void OnMicLevel(object? sender, AudioLevelEventArgs e) => MicLevel?.Invoke(this, e.Level);

    private void OnSystem(object? sender, SystemAudioDataEventArgs e)
    {
        _buffer?.AppendSystem(e.Pcm.Span);
        // Cast reads the bytes as 16-bit samples and drops an odd trailing byte.
        var samples = System.Runtime.InteropServices.MemoryMarshal.Cast<byte, short>(e.Pcm.Span);
        double sum = 0;
        foreach (var s in samples) sum += (double)s * s;
        // RMS divided by 32768 gives a level from 0 to 1, e.g. a constant 16384 gives 0.5.
        if (samples.Length > 0) SystemLevel?.Invoke(this, (float)(Math.Sqrt(sum / samples.Length) / 32768));
    }

    private void SetState(MeetingState state, Guid? id = null, string? error = null)
    {
        State = state;
        StateChanged?.Invoke(this, new MeetingStateChangedEventArgs { State = state, SessionId = id ?? CurrentSessionId, Error = error });
    }

    public void Dispose()
    {
        _cts?.Cancel();
        _partialCts?.Cancel();
        // Dispose blocks on the async stop because it cannot await.
        if (State == MeetingState.Recording) StopCaptureAsync().GetAwaiter().GetResult();
        _buffer?.Dispose();
        _buffer = null;
    }
}
