using System.IO.Compression;
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using BrasaVik.Abstractions.Diagnostics;
using BrasaVik.Abstractions.Settings;
using BrasaVik.Core.Configuration;
using BrasaVik.Shared.Api;
using Microsoft.Extensions.Logging;

namespace BrasaVik.Core.Diagnostics;

/// <summary>
/// Uploads a diagnostic report to the platform as gzipped JSON and returns its reference id.
/// </summary>
public sealed class DiagnosticReportSender : IDiagnosticReportSender
{
    public const string Endpoint = "v1/platform/diagnostics";

    static readonly JsonSerializerOptions JsonOpts = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull
    };

    private readonly IHttpClientFactory _httpClientFactory;
    private readonly ISettingsService _settings;
    private readonly ILogger<DiagnosticReportSender> _logger;

    public DiagnosticReportSender(IHttpClientFactory httpClientFactory, ISettingsService settings, ILogger<DiagnosticReportSender> logger)
    {
        _httpClientFactory = httpClientFactory;
        _settings = settings;
        _logger = logger;
    }

    public async Task<DiagnosticSendResult> SendAsync(DiagnosticReportPayload payload, CancellationToken ct = default)
    {
        try
        {
            var env = ApiEnvironmentConfig.Resolve(_settings.LoadSync().PlatformAccount?.ApiEnvironment);
            var client = _httpClientFactory.CreateClient("BrasaVikPlatform");
            var url = new Uri(new Uri(ApiEnvironmentConfig.GetApiBaseUrl(env).TrimEnd('/') + "/"), Endpoint);

            using var body = new MemoryStream();
            // The gzip stream has to be disposed before ToArray so its final block is flushed into
            // body; leaveOpen keeps body readable after that.
            await using (var gzip = new GZipStream(body, CompressionLevel.Optimal, leaveOpen: true))
                await JsonSerializer.SerializeAsync(gzip, payload, JsonOpts, ct).ConfigureAwait(false);
            var content = new ByteArrayContent(body.ToArray());
            content.Headers.ContentType = new MediaTypeHeaderValue("application/json");
            content.Headers.ContentEncoding.Add("gzip");

            using var response = await client.PostAsync(url, content, ct).ConfigureAwait(false);
            if (response.IsSuccessStatusCode)
            {
                var ok = await response.Content.ReadFromJsonAsync<DiagnosticReportResponse>(JsonOpts, ct).ConfigureAwait(false);
                return new DiagnosticSendResult(true, ok?.ReferenceId);
            }

            PlatformErrorResponse? error = null;
            // An error body that is not JSON is ignored, so the message falls back to the status
            // code.
            try { error = await response.Content.ReadFromJsonAsync<PlatformErrorResponse>(JsonOpts, ct).ConfigureAwait(false); }
            catch (Exception ex) when (ex is JsonException or NotSupportedException) { }
            // A 429 status and the platform's rate-limit code both produce the same retry message.
            var message = response.StatusCode == HttpStatusCode.TooManyRequests || error?.Code == PlatformErrorCodes.DiagnosticsRateLimited
                ? "Too many reports were sent recently. Please try again later."
                : error?.Message ?? $"The server answered {(int)response.StatusCode}.";
            _logger.LogWarning("Diagnostic report upload failed: {Status} {Code}", (int)response.StatusCode, error?.Code);
            return new DiagnosticSendResult(false, null, message);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or JsonException or IOException)
        {
            // TaskCanceledException covers both an HTTP timeout and cancellation through ct; both
            // are reported as a failed send, not rethrown.
            _logger.LogWarning(ex, "Diagnostic report upload failed");
            return new DiagnosticSendResult(false, null, "The report could not be sent. Check your connection and try again.");
        }
    }
}
