/*
 * Lowers the macOS system output volume by a factor and later puts it back, reading and writing
 * the level through osascript child processes. Duck saves the current level in _originalVolume,
 * ramps down to the lowered level and then sets _isDucked. Unduck writes the saved level back and
 * resets both fields even if that write throws. The two calls pair up: Duck does nothing while
 * ducked, and Unduck does nothing otherwise.
 */
using System.Diagnostics;
using BrasaVik.Abstractions.Audio;
using Microsoft.Extensions.Logging;

namespace BrasaVik.Platform.macOS.Services;

/// <summary>
/// macOS implementation of <see cref="IAudioDuckingService"/> using
/// <c>osascript</c> volume settings to lower the system output
/// volume during capture and restore it on stop.
/// </summary>
public sealed class MacOSAudioDuckingService : IAudioDuckingService
{
    private readonly ILogger<MacOSAudioDuckingService> _logger;
    private volatile bool _isDucked;
    private const int RampDurationMs = 100;
    private const int RampSteps = 4;

    // The user's output volume before ducking, or -1 when unknown. Duck() returns early while
    // already ducked, so it never re-snapshots its own ducked level; Unduck() resets it.
    private volatile int _originalVolume = -1;

    public MacOSAudioDuckingService(ILogger<MacOSAudioDuckingService> logger)
    {
        _logger = logger;
    }

    public void Duck(float factor = 0.3f)
    {
        if (_isDucked) return;

        try
        {
            _originalVolume = GetOutputVolume();
            // A failed read or unparsable output yields -1; _isDucked stays false, so a later
            // Unduck is a no-op.
            if (_originalVolume < 0)
            {
                _logger.LogWarning("Could not read output volume; skipping audio ducking");
                return;
            }

            // Truncates toward zero, e.g. volume 50 with factor 0.3 gives 15.
            var ducked = (int)(_originalVolume * factor);

            // Soft-ramp over ~100ms
            SoftRamp(_originalVolume, ducked);

            _isDucked = true;
            _logger.LogDebug("Audio ducked: {Original} → {Ducked} ({Factor:P0})",
                _originalVolume, ducked, factor);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Audio ducking failed");
        }
    }

    public void Unduck()
    {
        if (!_isDucked) return;

        try
        {
            if (_originalVolume >= 0)
            {
                SetOutputVolume(_originalVolume);
                _logger.LogDebug("Audio unducked: restored to {Volume}", _originalVolume);
            }
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Audio unduck failed");
        }
        finally
        {
            // Reset in finally so a failed restore cannot leave the service stuck in the ducked
            // state.
            _isDucked = false;
            _originalVolume = -1;
        }
    }

    /// <summary>
    /// Steps linearly in four writes 25ms apart; for 50→15 it sets 41, 32, 23, then 15, sleeping
    /// only between writes (~75ms in total).
    /// </summary>
    private void SoftRamp(int from, int to)
    {
        var stepMs = RampDurationMs / RampSteps;
        for (var i = 1; i <= RampSteps; i++)
        {
            var t = i / (float)RampSteps;
            var value = (int)(from + (to - from) * t);
            SetOutputVolume(value);
            if (i < RampSteps) Thread.Sleep(stepMs);
        }
    }

    private static int GetOutputVolume()
    {
        var output = RunOsascript("output volume of (get volume settings)");
        return int.TryParse(output.Trim(), out var vol) ? vol : -1;
    }

    private static void SetOutputVolume(int volume)
    {
        RunOsascript($"set volume output volume {Math.Clamp(volume, 0, RampDurationMs)}");
    }

    private static string RunOsascript(string script)
    {
        using var process = new Process
        {
            StartInfo = new ProcessStartInfo
            {
                FileName = "/usr/bin/osascript",
                Arguments = $"-e \"{script}\"",
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
                CreateNoWindow = true
            }
        };
        process.Start();
        // Standard output is read to its end before waiting, so a full pipe cannot block the child
        // process.
        var output = process.StandardOutput.ReadToEnd();
        process.WaitForExit(2000);
        return output;
    }
}
