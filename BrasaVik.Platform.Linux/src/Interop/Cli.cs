using System.Diagnostics;

namespace BrasaVik.Platform.Linux.Interop;

/// <summary>Runs the Debian command-line tools the Linux services hand work to (xdotool, xclip, ...).</summary>
internal static class Cli
{
    public sealed record Result(int ExitCode, byte[] Output)
    {
        public string Text => System.Text.Encoding.UTF8.GetString(Output);
    }

    /// <summary>
    /// Runs a tool to its end (continuations off the caller's context), feeding <paramref name="input"/> to stdin. With readOutput false, stdout and stderr go to
    /// /dev/null so a tool that forks a daemon (xclip -i keeps serving the selection) cannot hold our pipe open.
    /// </summary>
    public static async Task<Result> RunAsync(string file, IEnumerable<string> args, byte[]? input = null, bool readOutput = true, CancellationToken ct = default)
    {
        var psi = readOutput
            ? new ProcessStartInfo(file)
            : new ProcessStartInfo("/bin/sh") { ArgumentList = { "-c", "exec \"$0\" \"$@\" >/dev/null 2>&1", file } };
        foreach (var a in args) psi.ArgumentList.Add(a);
        psi.RedirectStandardInput = true;
        psi.RedirectStandardOutput = readOutput;
        psi.RedirectStandardError = readOutput;
        psi.UseShellExecute = false;
        Process p;
        // A tool that is not installed fails like a command shells cannot find.
        try { p = Process.Start(psi)!; }
        catch (System.ComponentModel.Win32Exception) { return new Result(127, []); }
        using var _ = p;
        if (input is not null) await p.StandardInput.BaseStream.WriteAsync(input, ct).ConfigureAwait(false);
        p.StandardInput.Close();
        var output = Array.Empty<byte>();
        if (readOutput)
        {
            using var ms = new MemoryStream();
            var err = p.StandardError.ReadToEndAsync(ct);
            await p.StandardOutput.BaseStream.CopyToAsync(ms, ct).ConfigureAwait(false);
            await err.ConfigureAwait(false);
            output = ms.ToArray();
        }
        await p.WaitForExitAsync(ct).ConfigureAwait(false);
        return new Result(p.ExitCode, output);
    }

    public static Task<Result> RunAsync(string file, params string[] args) => RunAsync(file, args, null, true);

    /// <summary>Blocking form for synchronous members; safe on the UI thread since RunAsync never resumes on its context.</summary>
    public static Result Run(string file, params string[] args) => RunAsync(file, args).GetAwaiter().GetResult();

    /// <summary>Whether a tool is on PATH.</summary>
    public static bool Exists(string tool) =>
        (Environment.GetEnvironmentVariable("PATH") ?? "").Split(':').Any(d => File.Exists(Path.Combine(d, tool)));
}
