/*
 * Turns a multi-track recording into a transcript by sending it to a configured cloud speech
 * model. TranscribeAsync picks the model, mixes the tracks, has the compressor write a temporary
 * upload file, and then posts it with PostTranscriptionAsync. It parses the JSON reply and reports
 * whether speaker labels can be trusted. The temporary file is owned by this class from
 * compression onward and is deleted in a finally block. Error bodies from failed requests are
 * shortened or reduced to the provider's error message before they are logged or rethrown.
 */
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using BrasaVik.Abstractions.Recording;
using BrasaVik.Abstractions.Settings;
using BrasaVik.Abstractions.Transcription;
using Microsoft.Extensions.Logging;

namespace BrasaVik.Core.Transcription;

/// <summary>
/// Long-form transcription (and speaker diarization) of a recording against a
/// configured cloud provider. Mixes the per-participant tracks into
/// one mono 16 kHz buffer, compresses it, and POSTs it to the provider's
/// OpenAI-compatible <c>/audio/transcriptions</c> endpoint.
/// </summary>
/// <remarks>
/// Long recordings can exceed the provider's ~25 MB request cap and take a long
/// time to process, hence the compression step and the extended request timeout.
/// </remarks>
public sealed class CloudLongFormTranscriptionService : ILongFormTranscriptionService
{
    /// <summary>Most upload providers reject request bodies larger than ~25 MB.</summary>
    private const long MaxUploadBytes = 25_000_000;
    /// <summary>
    /// The mixed buffer is taken to be 16-bit mono at this rate. The same value is handed to the
    /// compressor as the input rate and is used to compute the audio duration.
    /// </summary>
    private const int UploadSampleRate = 16_000;
    /// <summary>
    /// This ceiling covers both sending the request and reading the response body. The caller's
    /// token can still cancel sooner.
    /// </summary>
    private static readonly TimeSpan RequestBackstop = TimeSpan.FromHours(2);

    private readonly IAiProviderService _providers;
    /// <summary>
    /// The constructor sets this client's Timeout to infinite, which affects every request made
    /// through this instance.
    /// </summary>
    private readonly HttpClient _http;
    private readonly IMediaCompressor _compressor;
    private readonly ILogger<CloudLongFormTranscriptionService> _logger;

    public CloudLongFormTranscriptionService(
        IAiProviderService providers,
        HttpClient http,
        IMediaCompressor compressor,
        ILogger<CloudLongFormTranscriptionService> logger)
    {
        _providers = providers;
        _http = http;
        _compressor = compressor;
        _logger = logger;

        // Diarized transcription of a long recording legitimately takes a while;
        // disable the client-level timeout and apply per-request backstops.
        _http.Timeout = System.Threading.Timeout.InfiniteTimeSpan;
    }

    public async Task<LongFormResult> TranscribeAsync(
        LongFormRequest request,
        IProgress<LongFormProgress>? progress = null,
        CancellationToken cancellationToken = default)
    {
        var startedUtc = DateTime.UtcNow;

        // An explicit model id takes precedence over the active speech-recognition model. If
        // either lookup returns null, the method throws below before any audio work starts.
        ResolvedModelConfig? config = request.OverrideModelId is { } modelId
            ? await _providers.ResolveModelAsync(modelId).ConfigureAwait(false)
            : await _providers.ResolveActiveModelAsync(ModelCapability.SpeechRecognition).ConfigureAwait(false);

        if (config is null)
        {
            throw new InvalidOperationException(
                "No cloud transcription model is configured. Add or enable one in AI Models settings.");
        }

        var mixed = AudioMixer.Mix(request.Tracks.Select(t => t.Pcm).ToList());
        if (mixed.Length == 0)
        {
            throw new InvalidOperationException("No audio to transcribe.");
        }

        // Each sample is two bytes. For example, 3,200,000 bytes / 2 = 1,600,000 samples, and
        // 1,600,000 / 16,000 = 100 seconds.
        var audioDuration = TimeSpan.FromSeconds(
            mixed.Length / 2.0 / UploadSampleRate);

        // Progress uses fixed milestones (0, 0.1, 0.95, 1.0). Nothing is reported while the upload
        // and server processing are under way.
        progress?.Report(new LongFormProgress(0.0, "compress"));
        // MaxUploadBytes goes to the compressor, which is where the size limit is enforced. The
        // returned path points to a temporary file that the finally block below deletes.
        var uploadPath = await _compressor
            .CompressPcmForUploadAsync(mixed, UploadSampleRate, MaxUploadBytes, cancellationToken)
            .ConfigureAwait(false);

        try
        {
            progress?.Report(new LongFormProgress(0.1, "upload"));
            var responseJson = await PostTranscriptionAsync(
                config, uploadPath, request.Language, request.DiarizationEnabled, cancellationToken)
                .ConfigureAwait(false);

            progress?.Report(new LongFormProgress(0.95, "transcribe"));
            var parsed = OpenAiDiarizedResponseParser.Parse(responseJson);

            progress?.Report(new LongFormProgress(1.0, "done"));

            // Labels count as attributed only when the segments came from the payload and there
            // are at least two distinct speakers. A reply with a single speaker is reported as
            // unlabelled.
            var attributed = parsed.SegmentsFromPayload && parsed.Speakers.Count > 1;
            if (attributed)
            {
                _logger.LogInformation(
                    "Cloud diarized transcription complete: {Segments} segments, {Speakers} speakers ({Model} via {Provider})",
                    parsed.Segments.Count, parsed.Speakers.Count, config.ModelApiId, config.ProviderName);
            }
            else
            {
                // diarization was requested but the provider returned no usable
                // speaker attribution — we report the transcript WITHOUT labels
                // rather than fabricating an "Unknown speaker" block.
                _logger.LogWarning(
                    "Cloud transcription returned no speaker attribution ({Model} via {Provider}): " +
                    "diarization was requested but the response carried {Segments} segment(s) and " +
                    "{Speakers} speaker(s). Reporting the transcript WITHOUT speaker labels.",
                    config.ModelApiId, config.ProviderName, parsed.Segments.Count, parsed.Speakers.Count);
            }

            // The processing time is measured from startedUtc, so it includes model resolution,
            // compression and upload as well as server time.
            return new LongFormResult(
                parsed.Segments,
                parsed.Speakers,
                parsed.Language,
                audioDuration,
                DateTime.UtcNow - startedUtc,
                attributed,
                attributed ? $"Cloud diarization ({config.ModelApiId})" : $"Cloud transcription without speaker labels ({config.ModelApiId})");
        }
        finally
        {
            TryDelete(uploadPath);
        }
    }

    private async Task<string> PostTranscriptionAsync(
        ResolvedModelConfig config, string filePath, string language,
        bool diarizationEnabled, CancellationToken cancellationToken)
    {
        // If the configured base already ends in the endpoint path, it is used as-is. Otherwise
        // the path is appended. For example, a base ending in "/v1/" is trimmed to "/v1" and
        // becomes "/v1/audio/transcriptions".
        var baseUrl = config.ApiBaseUrl.TrimEnd('/');
        var url = baseUrl.Contains("/audio/transcriptions", StringComparison.OrdinalIgnoreCase)
            ? baseUrl
            : baseUrl + "/audio/transcriptions";

        using var form = new MultipartFormDataContent();
        await using var fileStream = File.OpenRead(filePath);
        using var fileContent = new StreamContent(fileStream);
        // The declared type and file name match the Opus-in-WebM file the compressor writes.
        fileContent.Headers.ContentType = new MediaTypeHeaderValue("audio/webm");
        form.Add(fileContent, "file", "audio.webm");
        form.Add(new StringContent(config.ModelApiId), "model");
        if (!string.IsNullOrEmpty(config.UpstreamProvider))
        {
            // The provider field is sent only when the model configuration names an upstream
            // provider.
            form.Add(new StringContent(config.UpstreamProvider), "provider");
        }
        // The diarized format is requested only when diarization is enabled. Otherwise plain JSON
        // is requested, and the parser is expected to find no speakers.
        form.Add(new StringContent(diarizationEnabled ? "diarized_json" : "json"), "response_format");
        form.Add(new StringContent("auto"), "chunking_strategy");
        // A blank language or "auto" leaves the field out, so the provider detects the language
        // itself.
        if (!string.IsNullOrWhiteSpace(language) && !string.Equals(language, "auto", StringComparison.OrdinalIgnoreCase))
        {
            form.Add(new StringContent(language), "language");
        }

        using var requestMessage = new HttpRequestMessage(HttpMethod.Post, url) { Content = form };
        requestMessage.Headers.Authorization = new AuthenticationHeaderValue("Bearer", config.ApiKey);

        // The linked source cancels when either the caller cancels or two hours pass, whichever
        // happens first.
        using var backstop = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        backstop.CancelAfter(RequestBackstop);

        using var response = await _http.SendAsync(
            requestMessage, HttpCompletionOption.ResponseHeadersRead, backstop.Token).ConfigureAwait(false);
        // Headers-read mode means the body is read here, under the linked backstop token so the
        // per-request ceiling also covers the body.
        var body = await response.Content.ReadAsStringAsync(backstop.Token).ConfigureAwait(false);

        // The log keeps up to 500 characters of the body, while the exception carries the shorter
        // ExtractErrorMessage text.
        if (!response.IsSuccessStatusCode)
        {
            _logger.LogError(
                "Cloud diarized transcription failed {Status} ({Provider}/{Model}): {Body}",
                (int)response.StatusCode, config.ProviderName, config.ModelApiId,
                Truncate(body, 500));
            throw new HttpRequestException(
                $"Cloud transcription failed ({(int)response.StatusCode}). {ExtractErrorMessage(body)}");
        }

        return body;
    }

    /// <summary>
    /// A JSON body such as {"error":{"message":"File too large"}} yields "File too large". A body
    /// that is not JSON, or that lacks a string message, falls back to its first 200 characters.
    /// </summary>
    private static string ExtractErrorMessage(string body)
    {
        if (string.IsNullOrWhiteSpace(body))
        {
            return "No response body.";
        }

        try
        {
            using var doc = JsonDocument.Parse(body);
            if (doc.RootElement.TryGetProperty("error", out var error) &&
                error.TryGetProperty("message", out var message) &&
                message.ValueKind == JsonValueKind.String)
            {
                return message.GetString() ?? "Unknown error.";
            }
        }
        catch (JsonException)
        {
            // Not JSON (e.g. an HTML 413/502 from a proxy) — fall through.
        }

        return Truncate(body, 200);
    }

    /// <summary>
    /// For example, Truncate of a 600-character string with max 500 returns the first 500
    /// characters plus "…". A string at or under max is returned unchanged.
    /// </summary>
    private static string Truncate(string s, int max) =>
        s.Length > max ? s[..max] + "…" : s;

    /// <summary>
    /// This is best-effort cleanup. A failure is only logged at debug level, so it never replaces
    /// the exception coming out of the try block.
    /// </summary>
    private void TryDelete(string path)
    {
        try
        {
            if (File.Exists(path)) File.Delete(path);
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "Failed to delete temp upload file {Path}", path);
        }
    }
}
