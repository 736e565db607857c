using BrasaVik.Abstractions.Recording;
using BrasaVik.Abstractions.Settings;
using BrasaVik.Abstractions.Transcription;
using BrasaVik.Core.Asr;
using BrasaVik.Core.Audio;
using BrasaVik.Core.Diarization;
using BrasaVik.Core.Recording;
using BrasaVik.Core.Transcription;
using BrasaVik.Tests.Asr;
using BrasaVik.Tests.Audio;
using Microsoft.Extensions.Logging.Abstractions;

namespace BrasaVik.Tests.Recording;

/// <summary>
/// Meeting recording and file import end to end: the local Whisper engine (tiny random-weight model),
/// channel-attribution diarization, the SQLite recording history; the meeting runs on the ALSA stand-in.
/// Language stays "auto": with a fixed language the random model reports an infinite no-speech
/// probability and the hallucination filter drops every segment.
/// </summary>
[Collection("AlsaMic")]
public sealed class RecordingSessionTests : IDisposable
{
    /// <summary>
    /// Tests share the ALSA microphone fixture; the collection keeps them from running in parallel
    /// with one another.
    /// </summary>
    private readonly AlsaMicFixture _mic;
    private readonly TempPaths _paths = new();
    private readonly AppSettings _settings = new() { SelectedAsrModelId = "small", SelectedAudioDeviceId = "default" };
    private readonly RecordingHistoryService _history;
    private readonly LongFormWhisperProvider _asr;
    private readonly LongFormTranscriptionServiceFactory _engines;
    private readonly FfmpegMediaDecoder _decoder = new(new FfmpegPathResolver(), NullLogger<FfmpegMediaDecoder>.Instance);

    public RecordingSessionTests(AlsaMicFixture mic)
    {
        _mic = mic;
        // The file name matches the selected model id "small".
        AsrFixtures.WriteTinyWhisperModel(Path.Combine(_paths.ModelsDirectory, "ggml-small.bin"));
        var settings = new FakeSettings(_settings);
        _asr = new LongFormWhisperProvider(new WhisperEngine(NullLogger<WhisperEngine>.Instance, new CpuPlatform()),
            new WhisperModelManager(_paths, NullLogger<WhisperModelManager>.Instance), settings, NullLogger<LongFormWhisperProvider>.Instance);
        _engines = new LongFormTranscriptionServiceFactory(new LocalLongFormTranscriptionService(_asr, new RecordingVocabularyPipeline(settings),
            new HybridSpeakerDiarizationService(new ChannelAttributionDiarizer(), NullLogger<HybridSpeakerDiarizationService>.Instance),
            NullLogger<LocalLongFormTranscriptionService>.Instance));
        _history = new RecordingHistoryService(new SqliteRecordingRepository(Path.Combine(_paths.AppDataDirectory, "recordings.db"),
            NullLogger<SqliteRecordingRepository>.Instance), NullLogger<RecordingHistoryService>.Instance);
    }

    public void Dispose()
    {
        _asr.Dispose();
        _paths.Dispose();
    }

    private FileImportTranscriptionService Import() => new(_decoder, _engines, _history, new FakeSettings(_settings), NullLogger<FileImportTranscriptionService>.Instance);

    /// <summary>
    /// Cancels the token when the named phase is reported, aborting the import at that point.
    /// </summary>
    private sealed class CancelOn(string phase, CancellationTokenSource cts) : IProgress<LongFormProgress>
    {
        public void Report(LongFormProgress value) { if (value.Phase == phase) cts.Cancel(); }
    }

    [Fact]
    public async Task Imported_mp3_is_transcribed_and_stored_with_segments()
    {
        var wav = Path.Combine(_paths.AppDataDirectory, "x.wav");
        var mp3 = Path.Combine(_paths.AppDataDirectory, "x.mp3");
        AsrFixtures.Run("espeak-ng", $"-w \"{wav}\" \"The quarterly report is due on Friday, please send the numbers.\"");
        AsrFixtures.Run("ffmpeg", $"-loglevel error -i \"{wav}\" \"{mp3}\"");
        var phases = new List<string>();

        var import = Import();
        // SyncProgress reports inline; Progress<T> would post through a captured context and could
        // report after the assertions.
        var id = await import.ImportAsync(mp3, new FileImportOptions(), new SyncProgress(p => phases.Add(p.Phase)));

        var detail = await _history.GetDetailAsync(id);
        Assert.Equal(RecordingStatus.Completed, detail!.Session.Status);
        Assert.Equal(RecordingType.FileImport, detail.Session.Type);
        Assert.Equal("x", detail.Session.Title);
        Assert.Equal(mp3, detail.Session.SourceFilePath);
        Assert.InRange(detail.Session.DurationSec, 2, 8);
        Assert.NotEmpty(detail.Segments);
        Assert.All(detail.Segments, s => Assert.InRange(s.StartMs, 0, detail.Session.DurationSec * 1000));
        Assert.Single(detail.Speakers);
        // Distinct keeps first-report order, so this checks the phase sequence; "download" is left
        // out of it.
        Assert.Equal(["decode", "prompt", "transcribe", "diarize", "done"], phases.Distinct().Where(p => p != "download"));
        Assert.False(import.IsTranscribing);
    }

    [Fact]
    public async Task Import_is_not_diarized_when_telling_speakers_apart_is_off_in_settings()
    {
        var wav = Path.Combine(_paths.AppDataDirectory, "z.wav");
        AsrFixtures.Run("espeak-ng", $"-w \"{wav}\" \"Hello there.\"");
        // The settings switch overrides the per-import option below, so the single speaker is
        // Assumed rather than attributed.
        _settings.Recording.DiarizationEnabled = false;

        var id = await Import().ImportAsync(wav, new FileImportOptions(DiarizationEnabled: true));

        Assert.Equal(SpeakerOrigin.Assumed, Assert.Single((await _history.GetDetailAsync(id))!.Speakers).Origin);
    }

    private sealed class SyncProgress(Action<LongFormProgress> report) : IProgress<LongFormProgress>
    {
        public void Report(LongFormProgress value) => report(value);
    }

    [Fact]
    public async Task Import_rejects_unsupported_files_and_marks_a_canceled_import()
    {
        var txt = Path.Combine(_paths.AppDataDirectory, "notes.txt");
        File.WriteAllText(txt, "not audio");
        // An unsupported file is rejected before any history row is written.
        await Assert.ThrowsAsync<NotSupportedException>(() => Import().ImportAsync(txt, new FileImportOptions()));
        Assert.Equal(0, await _history.GetTotalCountAsync());

        var wav = Path.Combine(_paths.AppDataDirectory, "y.wav");
        AsrFixtures.Run("espeak-ng", $"-w \"{wav}\" \"Hello there.\"");
        using var cts = new CancellationTokenSource();
        // Canceling at "decode" still leaves a stored session, marked Canceled.
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() =>
            Import().ImportAsync(wav, new FileImportOptions(), new CancelOn("decode", cts), cts.Token));
        var stored = Assert.Single(await _history.GetRecentAsync());
        Assert.Equal(RecordingStatus.Canceled, stored.Status);
    }

    [Fact]
    public async Task File_transcription_writes_a_timestamped_text_file_next_to_the_source()
    {
        var wav = Path.Combine(_paths.AppDataDirectory, "memo.wav");
        AsrFixtures.Run("espeak-ng", $"-w \"{wav}\" \"Remember to call the supplier tomorrow morning.\"");
        var service = new FileTranscriptionService(_decoder, _engines, NullLogger<FileTranscriptionService>.Instance);

        var result = await service.TranscribeFileAsync(wav, new FileTranscriptionOptions(SaveToFile: true, TimestampSegments: true));

        // With TimestampSegments each segment starts with an [hh:mm:ss] prefix.
        Assert.StartsWith("[00:00:00] ", result.TranscribedText);
        // The text file goes to a "Transcribed" folder beside the source, named after it with
        // ".txt".
        Assert.Equal(result.TranscribedText, File.ReadAllText(Path.Combine(_paths.AppDataDirectory, "Transcribed", "memo.txt")));
        // The word count excludes the timestamp token, one less than the space-split text; this
        // holds while the memo yields a single segment.
        Assert.Equal(result.TranscribedText.Split(' ', StringSplitOptions.RemoveEmptyEntries).Length - 1, result.WordCount);
        Assert.InRange(result.Duration.TotalSeconds, 1, 6);
    }

    /// <summary>
    /// NullSystemAudioCaptureService leaves only the microphone, so SystemAudioAvailable is false
    /// and every speaker has Mic origin.
    /// </summary>
    private RecordingSessionManager Manager(MicCaptureHub hub) => new(hub, new NullSystemAudioCaptureService(), _engines, _history,
        new FakeSettings(_settings), _paths, NullLogger<RecordingSessionManager>.Instance, partialAsr: _asr);

    private static MicCaptureHub Hub() => new(new AudioCaptureService(NullLogger<AudioCaptureService>.Instance,
        new PortAudioCaptureDriver(NullLogger<PortAudioCaptureDriver>.Instance)), NullLogger<MicCaptureHub>.Instance);

    [Fact]
    public async Task Meeting_on_the_microphone_records_stops_and_is_stored()
    {
        using var hub = Hub();
        using var manager = Manager(hub);
        var states = new List<MeetingState>();
        float peak = 0;
        manager.StateChanged += (_, e) => states.Add(e.State);
        manager.MicLevel += (_, l) => peak = Math.Max(peak, l);
        // At 16 kHz 16-bit mono, speech.Length / 32000 is its duration in seconds.
        var speech = AlsaMicFixture.Speech("Let us start the meeting with the budget review.");

        await manager.StartMeetingAsync(new MeetingStartOptions());
        Assert.Equal(MeetingState.Recording, manager.State);
        Assert.False(manager.SystemAudioAvailable);
        var id = manager.CurrentSessionId!.Value;
        _mic.Speak(speech);
        // Waits for the speech to play out plus 1.5 s so its tail is captured before stopping.
        await Task.Delay(TimeSpan.FromSeconds(speech.Length / 32000.0 + 1.5));
        await manager.StopMeetingAsync();

        Assert.Equal([MeetingState.Recording, MeetingState.Stopping, MeetingState.Processing, MeetingState.Completed], states);
        Assert.False(hub.IsActive);
        Assert.Null(manager.CurrentSessionId);
        // A peak above 0.05 shows the level meter saw the spoken audio, not just silence.
        Assert.True(peak > 0.05f, $"mic level peaked at {peak}");
        var detail = await _history.GetDetailAsync(id);
        Assert.Equal(RecordingStatus.Completed, detail!.Session.Status);
        Assert.Equal(RecordingType.Meeting, detail.Session.Type);
        // The recording may run up to 4 s longer than the speech.
        Assert.InRange(detail.Session.DurationSec, speech.Length / 32000.0, speech.Length / 32000.0 + 4);
        Assert.NotEmpty(detail.Segments);
        Assert.All(detail.Speakers, s => Assert.Equal(SpeakerOrigin.Mic, s.Origin));
        // The kept audio is the mixed 16 kHz WAV, which the decoder reads back at the recorded length.
        var audio = await _decoder.DecodeToPcm16kMonoAsync(_paths.ResolveRecordingPath(detail.Session.AudioFilePath!));
        Assert.InRange(audio.Length / 32000.0, detail.Session.DurationSec - 0.2, detail.Session.DurationSec + 0.2);
        // History's re-transcription reads that WAV back through the long-form engine.
        await new RecordingReprocessor(_engines, _decoder, _history, _paths, NullLogger<RecordingReprocessor>.Instance)
            .ReprocessAsync(id, TranscriptionMode.Local);
        Assert.NotEmpty((await _history.GetDetailAsync(id))!.Segments);
    }

    [Fact]
    public async Task Canceled_meeting_releases_the_microphone_and_stores_nothing()
    {
        using var hub = Hub();
        using var manager = Manager(hub);
        await manager.StartMeetingAsync(new MeetingStartOptions());
        // Only one meeting may run at a time; a second start throws.
        await Assert.ThrowsAsync<InvalidOperationException>(() => manager.StartMeetingAsync(new MeetingStartOptions()));
        // Records half a second so there is captured audio to discard.
        await Task.Delay(500);
        await manager.CancelMeetingAsync();

        Assert.Equal(MeetingState.Canceled, manager.State);
        Assert.False(hub.IsActive);
        Assert.Equal(0, await _history.GetTotalCountAsync());
    }
}
