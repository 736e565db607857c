// Stands in for cloud speech recognition (/v1/audio/transcriptions and /openai/v1/audio/transcriptions): the
// upload (Ogg Opus, WebM, WAV...) is decoded by ffmpeg to 16 kHz mono PCM and recognised by Debian's pocketsphinx
// 0.8 (libpocketsphinx3) with its US English language model (pocketsphinx-en-us; POCKETSPHINX_MODEL moves it).
using System.Diagnostics;
using System.Runtime.InteropServices;

namespace PlatformStandIn;

static class Asr
{
    static readonly Lock Gate = new();
    static IntPtr _decoder;

    public static void Map(WebApplication app)
    {
        var s = app.Services.GetRequiredService<Store>();
        foreach (var prefix in new[] { "/v1", "/openai/v1" })
            app.MapPost(prefix + "/audio/transcriptions", async (HttpContext ctx, IFormFile file, [Microsoft.AspNetCore.Mvc.FromForm] string? response_format) =>
            {
                // The platform's own path takes only its keys; a custom provider's takes any.
                if (prefix == "/v1" && s.Owner(ctx) is null) return Store.Error(401, BrasaVik.Shared.Api.PlatformErrorCodes.TokenInvalid, "Unknown or missing key.");
                var path = Path.GetTempFileName();
                try
                {
                    await using (var f = File.Create(path)) await file.CopyToAsync(f);
                    var pcm = await DecodeAsync(path);
                    if (pcm is null) return Store.Error(400, "invalid_audio", "The upload could not be decoded.");
                    var text = Recognise(pcm);
                    // Every format except text gets this JSON. The OpenAI API adds language and
                    // duration only for verbose_json, and srt and vtt are never produced here.
                    return response_format == "text" ? Results.Text(text) : Results.Ok(new { text, language = "en", duration = pcm.Length / 16000.0 });
                }
                finally { File.Delete(path); }
            }).DisableAntiforgery();
    }

    static async Task<short[]?> DecodeAsync(string path)
    {
        using var ffmpeg = Process.Start(new ProcessStartInfo("ffmpeg", ["-v", "error", "-i", path, "-f", "s16le", "-ar", "16000", "-ac", "1", "pipe:1"])
            { RedirectStandardOutput = true, RedirectStandardError = true })!;
        var stderr = ffmpeg.StandardError.ReadToEndAsync();
        using var pcm = new MemoryStream();
        await ffmpeg.StandardOutput.BaseStream.CopyToAsync(pcm);
        await ffmpeg.WaitForExitAsync();
        await stderr;
        if (ffmpeg.ExitCode != 0) return null;
        var samples = new short[pcm.Length / 2];
        Buffer.BlockCopy(pcm.GetBuffer(), 0, samples, 0, samples.Length * 2);
        return samples;
    }

    static string Recognise(short[] samples)
    {
        lock (Gate)
        {
            if (_decoder == IntPtr.Zero)
            {
                var model = Environment.GetEnvironmentVariable("POCKETSPHINX_MODEL") ?? "/usr/share/pocketsphinx/model/en-us";
                string[] args = ["-hmm", Path.Combine(model, "en-us"), "-lm", Path.Combine(model, "en-us.lm.bin"),
                    "-dict", Path.Combine(model, "cmudict-en-us.dict"), "-samprate", "16000", "-logfn", "/dev/null"];
                var config = Native.cmd_ln_parse_r(IntPtr.Zero, Native.ps_args(), args.Length, args, 1);
                _decoder = Native.ps_init(config);
                if (_decoder == IntPtr.Zero) throw new InvalidOperationException("pocketsphinx could not load " + model);
            }
            Native.ps_start_utt(_decoder);
            Native.ps_process_raw(_decoder, samples, (UIntPtr)samples.Length, 0, 1);
            Native.ps_end_utt(_decoder);
            return Marshal.PtrToStringUTF8(Native.ps_get_hyp(_decoder, out _)) ?? "";
        }
    }

    static class Native
    {
        const string Ps = "libpocketsphinx.so.3";
        [DllImport("libsphinxbase.so.3")] public static extern IntPtr cmd_ln_parse_r(IntPtr inout, IntPtr defn, int argc, string[] argv, int strict);
        [DllImport(Ps)] public static extern IntPtr ps_args();
        [DllImport(Ps)] public static extern IntPtr ps_init(IntPtr config);
        [DllImport(Ps)] public static extern int ps_start_utt(IntPtr ps);
        [DllImport(Ps)] public static extern int ps_process_raw(IntPtr ps, short[] data, UIntPtr nSamples, int noSearch, int fullUtt);
        [DllImport(Ps)] public static extern int ps_end_utt(IntPtr ps);
        [DllImport(Ps)] public static extern IntPtr ps_get_hyp(IntPtr ps, out int score);
    }
}
