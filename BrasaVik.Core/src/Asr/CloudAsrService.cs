using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;
using Concentus;
using Concentus.Enums;
using Concentus.Oggfile;
using BrasaVik.Abstractions.Asr;
using BrasaVik.Abstractions.Settings;
using BrasaVik.Shared.Asr;
using Microsoft.Extensions.Logging;

namespace BrasaVik.Core.Asr;

/// <summary>
/// ASR service that sends audio to an OpenAI-compatible cloud /audio/transcriptions endpoint.
/// </summary>
public class CloudAsrService : ICloudAsrService
{
    private readonly HttpClient _httpClient;
    private readonly AsrProviderSettings _settings;
    private readonly string _apiKey;
    private readonly string? _upstreamProvider;
    private readonly ILogger<CloudAsrService> _logger;
    /// <summary>
    /// This is the total number of tries including the first, so there is at most one retry.
    /// </summary>
    private const int MaxAttempts = 2;

    /// <summary>
    /// Shared handler reused across all CloudAsrService instances.
    /// Keeps TCP connections warm for 30 seconds between dictation chunks.
    /// </summary>
    internal static readonly SocketsHttpHandler SharedHttpHandler = new()
    {
        PooledConnectionIdleTimeout = TimeSpan.FromSeconds(30),
        PooledConnectionLifetime = TimeSpan.FromMinutes(2),
        ConnectTimeout = TimeSpan.FromSeconds(10),
    };

    public string? TransactionId { get; set; }
    public bool IsInitialized { get; private set; } = true; // Cloud doesn't need init

    public CloudAsrService(
        AsrProviderSettings settings,
        string apiKey,
        ILogger<CloudAsrService> logger,
        HttpClient? httpClient = null,
        string? upstreamProvider = null)
    {
        _settings = settings ?? throw new ArgumentNullException(nameof(settings));
        _apiKey = apiKey ?? throw new ArgumentNullException(nameof(apiKey));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        _upstreamProvider = upstreamProvider;

        // An injected client is used as-is, but its Timeout is still overwritten below. The owned
        // client is built with disposeHandler: false so that Dispose leaves SharedHttpHandler
        // usable by other instances.
        _httpClient = httpClient ?? new HttpClient(SharedHttpHandler, disposeHandler: false);
        // Timeouts are applied per request through cancellation tokens
        _httpClient.Timeout = Timeout.InfiniteTimeSpan;
    }

    public Task InitializeAsync(string modelPath, CancellationToken cancellationToken = default)
    {
        IsInitialized = true;
        return Task.CompletedTask;
    }

    public virtual async Task<TranscriptionResult> TranscribeAsync(ReadOnlyMemory<byte> pcmAudio, string? prompt = null, string? language = null, IReadOnlyList<string>? keywords = null, IReadOnlyList<string>? languages = null, CancellationToken cancellationToken = default)
    {
        var startTime = DateTime.UtcNow;

        // Convert PCM 16-bit 16kHz mono to OGG/Opus, which is much smaller than WAV.
        var oggData = CreateOggOpusFile(pcmAudio.Span);
        var endpoint = _settings.ApiBaseUrl.TrimEnd('/');
        // A base URL that already contains the path is used unchanged, which avoids doubling the
        // suffix.
        if (!endpoint.Contains("/audio/transcriptions", StringComparison.OrdinalIgnoreCase))
            endpoint += "/audio/transcriptions";
        _logger.LogInformation("Sending {CompressedBytes} bytes of Opus audio to cloud ASR (compressed from {RawBytes} bytes PCM, ratio={Ratio:F1}x): {Endpoint}",
            oggData.Length, pcmAudio.Length, (double)pcmAudio.Length / oggData.Length, endpoint);

        var modelName = _settings.ModelName ?? string.Empty;
        // Azure endpoints and models without verbose_json support get plain json. That format
        // carries no duration, so the wall-clock fallback applies then.
        var responseFormat = endpoint.Contains(".azure.", StringComparison.OrdinalIgnoreCase)
                             || !AsrModelCapabilities.SupportsVerboseJson(modelName)
            ? "json"
            : "verbose_json";

        // Resolve effective language: per-invocation param > profile settings > null
        var effectiveLanguage = language ?? _settings.Language;

        if (!string.IsNullOrEmpty(prompt))
        {
            // Only log length, never the prompt content (may contain PHI)
            _logger.LogInformation("Cloud ASR vocabulary prompt injected ({Length} chars)", prompt.Length);
        }

        // Keywords and language lists are only sent when the request goes through an
        // upstream provider or the model is known to support them.
        var hasUpstreamProvider = !string.IsNullOrEmpty(_upstreamProvider);
        bool sendKeywords = keywords != null && keywords.Count > 0 &&
                            (hasUpstreamProvider || AsrModelCapabilities.SupportsKeywords(modelName));
        bool sendLanguages = languages != null && languages.Count > 0 &&
                             (hasUpstreamProvider || AsrModelCapabilities.SupportsLanguageList(modelName));

        // When languages[] is sent to a model that supports it, the scalar
        // `language=` field is left out.
        bool scalarLanguageReplaced = sendLanguages &&
                                      AsrModelCapabilities.SupportsLanguageList(modelName);

        // Adaptive per-request timeout: scales with audio duration, with the
        // configured timeout as the floor.
        double audioDurationSec = pcmAudio.Length / 32_000.0;
        int effectiveTimeout = AdaptiveTimeout.Compute(audioDurationSec, _settings.TimeoutSeconds);
        _logger.LogDebug("Cloud ASR adaptive timeout: {Effective}s (audioDuration={Duration:F1}s, providerFloor={Floor}s)",
            effectiveTimeout, audioDurationSec, _settings.TimeoutSeconds);

        // Bounded retry: transient network errors get one 500ms backoff, HTTP 429/503/504
        // get one backoff that honors the Retry-After header (capped at 60s). All other
        // errors propagate immediately.
        var response = await SendWithRetryAsync(() =>
        {
            // The builder is invoked once per attempt, so each request gets new content objects.
            // The same oggData bytes are reused across them.
            var content = new MultipartFormDataContent();
            var audioContent = new ByteArrayContent(oggData);
            audioContent.Headers.ContentType = new MediaTypeHeaderValue("audio/ogg");
            content.Add(audioContent, "file", "audio.ogg");
            content.Add(new StringContent(modelName), "model");

            // Name the upstream provider when the request is routed through a relay.
            if (!string.IsNullOrEmpty(_upstreamProvider))
                content.Add(new StringContent(_upstreamProvider), "provider");

            content.Add(new StringContent(responseFormat), "response_format");

            if (!string.IsNullOrEmpty(prompt))
                content.Add(new StringContent(prompt), "prompt");

            if (sendKeywords)
            {
                // The null-forgiving operator holds because sendKeywords already requires keywords
                // to be non-null.
                foreach (var kw in keywords!)
                    content.Add(new StringContent(kw), "keywords[]");
            }

            if (sendLanguages)
            {
                foreach (var lang in languages!)
                    content.Add(new StringContent(lang), "languages[]");
            }

            // Suppress scalar `language=` only when both languages[] AND a model
            // that supports it are in play.
            if (!string.IsNullOrEmpty(effectiveLanguage) && !scalarLanguageReplaced)
                content.Add(new StringContent(effectiveLanguage), "language");

            // Authenticate with a bearer token.
            var request = new HttpRequestMessage(HttpMethod.Post, endpoint)
            {
                Content = content,
            };
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", _apiKey);
            // The header is sent only when a transaction id has been set, and it is read at build
            // time, so each retry picks up the current value.
            if (!string.IsNullOrEmpty(TransactionId))
                request.Headers.Add("X-BrasaVik-Transaction-Id", TransactionId);
            return request;
        }, effectiveTimeout, cancellationToken);

        // Parse JSON response
        var responseJson = await response.Content.ReadAsStringAsync(cancellationToken);

        if (!response.IsSuccessStatusCode)
        {
            // Only the key length is logged, never its characters.
            var keyPrefix = string.IsNullOrEmpty(_apiKey) ? "<empty>" : $"<{_apiKey.Length} chars>";
            _logger.LogError("Cloud ASR request failed with status {StatusCode} (apiKeyPrefix={KeyPrefix}, baseUrl={BaseUrl}): {Body}", response.StatusCode, keyPrefix, _settings.ApiBaseUrl, responseJson);
            // A 429 reaches this point only after the single retry has also returned 429.
            if (response.StatusCode == HttpStatusCode.TooManyRequests)
            {
                var code = PlatformQuotaExceededException.ParseErrorCode(responseJson);
                var retryAfter = PlatformQuotaExceededException.ParseRetryAfter(response);
                throw new PlatformQuotaExceededException(code, retryAfter,
                    $"Cloud ASR quota exceeded ({code}): {responseJson}");
            }
            // Map 404/410 responses with a recognised body to typed exceptions.
            if (response.StatusCode == HttpStatusCode.NotFound && TryParseNotFound(responseJson, out var notFoundMessage))
            {
                throw new ModelNotFoundException(_settings.ModelName ?? string.Empty, _upstreamProvider, notFoundMessage);
            }
            // TryParseRetired accepts any valid JSON body, so a 410 with a JSON body always
            // becomes ModelRetiredException.
            if (response.StatusCode == HttpStatusCode.Gone && TryParseRetired(responseJson, out var retiredMessage, out var replacementId, out var replacementName))
            {
                throw new ModelRetiredException(
                    _settings.ModelName ?? string.Empty,
                    replacementId,
                    replacementName,
                    retiredMessage);
            }
            throw new HttpRequestException(
                $"Cloud ASR request failed with status {(int)response.StatusCode} {response.StatusCode}: {responseJson}",
                null,
                response.StatusCode);
        }

        using var document = JsonDocument.Parse(responseJson);
        var root = document.RootElement;

        // GetProperty throws KeyNotFoundException when a success body lacks "text". A JSON null
        // text becomes an empty string.
        var text = root.GetProperty("text").GetString() ?? string.Empty;
        text = text.Trim();

        // Extract language if the response reports one.
        var language2 = AsrLanguageExtraction.FromResponse(root);

        // Use provider-reported duration when available, otherwise the local
        // wall-clock measurement.
        var providerDurationSec = AsrLanguageExtraction.DurationSecondsFromResponse(root);
        // Without a provider value, duration is the request's wall-clock time, not the audio
        // length.
        var duration = providerDurationSec.HasValue
            ? TimeSpan.FromSeconds(providerDurationSec.Value)
            : DateTime.UtcNow - startTime;
        var elapsed = DateTime.UtcNow - startTime;

        // The logged duration is the elapsed request time, which may differ from the returned
        // duration.
        _logger.LogInformation("Cloud ASR transcription complete: {Length} chars, language={Language}, duration={Duration}ms",
            text.Length, language2, elapsed.TotalMilliseconds);

        return new TranscriptionResult(text, language2, duration);
    }

    public void Dispose()
    {
        _httpClient.Dispose();
    }

    /// <summary>
    /// Retries on transient network failures and non-terminal HTTP errors. Returns the
    /// final response (including 4xx/5xx — caller parses status) when retries are
    /// exhausted or the response is a terminal status. Throws only on sustained network
    /// failure (where the caller expects an exception). Each attempt gets a fresh
    /// <see cref="HttpRequestMessage"/> because a request message cannot be sent twice.
    /// </summary>
    private async Task<HttpResponseMessage> SendWithRetryAsync(Func<HttpRequestMessage> buildRequest, int effectiveTimeoutSeconds, CancellationToken cancellationToken)
    {
        for (var attempt = 1; ; attempt++)
        {
            using var request = buildRequest();
            // The timeout is created fresh for each attempt, so a retry gets the full window again
            // instead of sharing one budget.
            using var timeoutCts = new CancellationTokenSource(TimeSpan.FromSeconds(effectiveTimeoutSeconds));
            using var linkedCts = CancellationTokenSource.CreateLinkedTokenSource(
                cancellationToken, timeoutCts.Token);

            try
            {
                var response = await _httpClient.SendAsync(request, linkedCts.Token);

                // On the last attempt, even a retryable status is returned as-is, and
                // TranscribeAsync maps it to a typed exception.
                if (!IsRetryableStatus(response.StatusCode) || attempt >= MaxAttempts)
                    return response;

                var delay = ComputeBackoff(attempt, response);
                _logger.LogWarning(
                    "Cloud ASR attempt {Attempt}/{Max} got {Status}; retrying in {Delay}ms",
                    attempt, MaxAttempts, response.StatusCode, delay.TotalMilliseconds);
                // The retried response is disposed here because only the returned response is
                // handed to the caller.
                response.Dispose();
                // The backoff waits on the caller's token only, so the per-attempt timeout does
                // not cut the delay short.
                await Task.Delay(delay, cancellationToken);
            }
            catch (HttpRequestException ex) when (attempt < MaxAttempts && !cancellationToken.IsCancellationRequested)
            {
                var delay = TimeSpan.FromMilliseconds(500);
                _logger.LogWarning(ex,
                    "Cloud ASR transient error attempt {Attempt}/{Max}; retrying in {Delay}ms",
                    attempt, MaxAttempts, delay.TotalMilliseconds);
                await Task.Delay(delay, cancellationToken);
            }
        }

        static bool IsRetryableStatus(HttpStatusCode status) =>
            status is HttpStatusCode.TooManyRequests          // 429
                  or HttpStatusCode.ServiceUnavailable        // 503
            or HttpStatusCode.GatewayTimeout;                 // 504

        static TimeSpan ComputeBackoff(int attempt, HttpResponseMessage response)
        {
            if (response.Headers.RetryAfter?.Delta is TimeSpan delta)
            {
                // Retry-After is capped at 60 s. Only the delta form is honoured; a date-form
                // header falls through to the jittered backoff.
                var ms = (int)Math.Min(delta.TotalMilliseconds, 60_000);
                return TimeSpan.FromMilliseconds(ms);
            }

            // Jittered backoff: 500ms base per attempt plus random jitter, capped at 2s
            var baseMs = 500 * (attempt - 1) + 500;
            var jitter = Random.Shared.Next(0, baseMs);
            return TimeSpan.FromMilliseconds(Math.Min(baseMs + jitter, 2_000));
        }
    }

    private static bool TryParseNotFound(string body, out string message)
    {
        try
        {
            using var document = JsonDocument.Parse(body);
            // A non-JSON body returns false via the catch. A non-object root, or a non-string
            // code, throws InvalidOperationException, which is not caught.
            if (document.RootElement.TryGetProperty("code", out var code)
                && code.GetString() == "model_not_found")
            {
                message = document.RootElement.TryGetProperty("message", out var msg)
                    ? msg.GetString() ?? "Model not found"
                    : "Model not found";
                return true;
            }
        }
        catch (JsonException)
        {
        }
        message = string.Empty;
        return false;
    }

    /// <summary>
    /// Parses a 410 retired-model response: the human-readable `message` and the
    /// optional replacement model id and display name. Returns true whenever the
    /// body is valid JSON.
    /// </summary>
    private static bool TryParseRetired(string body, out string message, out string? replacementId, out string? replacementName)
    {
        message = string.Empty;
        replacementId = null;
        replacementName = null;
        try
        {
            using var document = JsonDocument.Parse(body);
            var root = document.RootElement;
            // Each field is optional. A missing message gives an empty string, and missing
            // replacement fields give null.
            message = root.TryGetProperty("message", out var msg) ? msg.GetString() ?? string.Empty : string.Empty;
            replacementId = root.TryGetProperty("replacementModelId", out var id) ? id.GetString() : null;
            replacementName = root.TryGetProperty("replacementDisplayName", out var name) ? name.GetString() : null;
            return true;
        }
        catch (JsonException)
        {
            return false;
        }
    }

    private static byte[] CreateOggOpusFile(ReadOnlySpan<byte> pcmData)
    {
        // Input is read as 16-bit little-endian PCM, two bytes per sample. An odd trailing byte is
        // dropped, and empty input yields zero samples.
        int sampleCount = pcmData.Length / 2;
        var samples = new short[sampleCount];
        for (int i = 0; i < sampleCount; i++)
            samples[i] = (short)(pcmData[i * 2] | (pcmData[i * 2 + 1] << 8));

        var encoder = OpusCodecFactory.CreateEncoder(16000, 1, OpusApplication.OPUS_APPLICATION_VOIP);
        encoder.Bitrate = 24000;
        encoder.SignalType = OpusSignal.OPUS_SIGNAL_VOICE;
        encoder.Complexity = 5;
        encoder.UseVBR = true;

        using var outputStream = new MemoryStream();
        // The 16000 here must match both the encoder rate and the rate assumed by the 32,000
        // bytes-per-second duration math in TranscribeAsync.
        var oggStream = new OpusOggWriteStream(encoder, outputStream, new OpusTags(), 16000, 0);
        oggStream.WriteSamples(samples, 0, samples.Length);
        // Finish flushes the final partial page. Without it, ToArray returns a truncated Ogg
        // stream.
        oggStream.Finish();

        return outputStream.ToArray();
    }

}
