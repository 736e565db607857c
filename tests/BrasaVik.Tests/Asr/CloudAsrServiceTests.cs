using System.Net;
using System.Text;
using BrasaVik.Abstractions.Settings;
using BrasaVik.Core.Asr;
using Concentus;
using Concentus.Oggfile;
using Microsoft.Extensions.Logging.Abstractions;

namespace BrasaVik.Tests.Asr;

public class CloudAsrServiceTests
{
    private sealed class Handler(params HttpResponseMessage[] replies) : HttpMessageHandler
    {
        // The form is read here because the service disposes each request after sending it.
        public List<(HttpRequestMessage Request, Dictionary<string, byte[]> Form)> Requests { get; } = new();
        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
        {
            var form = new Dictionary<string, byte[]>();
            foreach (var part in (MultipartFormDataContent)request.Content!)
                form[part.Headers.ContentDisposition!.Name!.Trim('"')] = await part.ReadAsByteArrayAsync(ct);
            Requests.Add((request, form));
            return replies[Requests.Count - 1];
        }
    }

    private static HttpResponseMessage Json(HttpStatusCode status, string body) => new(status) { Content = new StringContent(body, Encoding.UTF8, "application/json") };

    private static CloudAsrService Service(Handler handler) => new(
        new AsrProviderSettings { Mode = AsrProviderMode.CloudApi, ApiBaseUrl = "http://127.0.0.1:9/v1", ModelName = "whisper-1", Language = "de" },
        "secret", NullLogger<CloudAsrService>.Instance, new HttpClient(handler)) { TransactionId = "tx-1" };

    // One second of a 440 Hz tone as 16 kHz PCM-16.
    private static byte[] Tone() => Enumerable.Range(0, 16000)
        .SelectMany(i => BitConverter.GetBytes((short)(8000 * Math.Sin(2 * Math.PI * 440 * i / 16000.0)))).ToArray();

    [Fact]
    public async Task Encodes_Ogg_Opus_posts_the_form_and_parses_the_reply()
    {
        var handler = new Handler(Json(HttpStatusCode.OK, """{"text":"  Hallo Welt ","language":"german","duration":1.25}"""));
        var result = await Service(handler).TranscribeAsync(Tone(), prompt: "Vokabular");

        var (request, form) = Assert.Single(handler.Requests);
        Assert.Equal("http://127.0.0.1:9/v1/audio/transcriptions", request.RequestUri!.ToString());
        Assert.Equal("Bearer secret", request.Headers.Authorization!.ToString());
        Assert.Equal("tx-1", request.Headers.GetValues("X-BrasaVik-Transaction-Id").Single());
        var fields = form.ToDictionary(f => f.Key, f => Encoding.UTF8.GetString(f.Value));
        Assert.Equal("whisper-1", fields["model"]);
        Assert.Equal("verbose_json", fields["response_format"]);
        Assert.Equal("Vokabular", fields["prompt"]);
        Assert.Equal("de", fields["language"]);

        var ogg = form["file"];
        Assert.Equal("OggS", Encoding.ASCII.GetString(ogg, 0, 4));
        var reader = new OpusOggReadStream(OpusCodecFactory.CreateDecoder(16000, 1), new MemoryStream(ogg));
        int samples = 0;
        while (reader.HasNextPacket) samples += reader.DecodeNextPacket()?.Length ?? 0;
        Assert.InRange(samples, 15000, 17000);

        Assert.Equal("Hallo Welt", result.Text);
        Assert.Equal("german", result.Language);
        Assert.Equal(TimeSpan.FromSeconds(1.25), result.Duration);
    }

    [Fact]
    public async Task Retries_once_after_503_and_maps_model_not_found()
    {
        var busy = Json(HttpStatusCode.ServiceUnavailable, "{}");
        busy.Headers.RetryAfter = new System.Net.Http.Headers.RetryConditionHeaderValue(TimeSpan.Zero);
        var handler = new Handler(busy, Json(HttpStatusCode.OK, """{"text":"ok"}"""));
        Assert.Equal("ok", (await Service(handler).TranscribeAsync(Tone())).Text);
        Assert.Equal(2, handler.Requests.Count);

        var missing = new Handler(Json(HttpStatusCode.NotFound, """{"code":"model_not_found","message":"gone"}"""));
        var ex = await Assert.ThrowsAsync<ModelNotFoundException>(() => Service(missing).TranscribeAsync(Tone()));
        Assert.Equal("whisper-1", ex.ModelId);
    }
}
