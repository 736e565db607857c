// Stands in for the PortAudioSharp package: a thin P/Invoke binding over the system PortAudio library
// (Debian's libportaudio2), with only the members the tree calls. Layouts assume LP64 (C long = 8 bytes).
using System.Runtime.InteropServices;
using System.Runtime.Loader;

namespace PortAudioSharp;

public enum SampleFormat : ulong { Float32 = 1, Int16 = 8 }
[Flags] public enum StreamFlags : ulong { NoFlag = 0 }
[Flags] public enum StreamCallbackFlags : ulong { InputUnderflow = 1, InputOverflow = 2, OutputUnderflow = 4, OutputOverflow = 8, PrimingOutput = 16 }
public enum StreamCallbackResult { Continue = 0, Complete = 1, Abort = 2 }

[StructLayout(LayoutKind.Sequential)]
public struct StreamParameters
{
    public int device;
    public int channelCount;
    public SampleFormat sampleFormat;
    public double suggestedLatency;
    public IntPtr hostApiSpecificStreamInfo;
}

[StructLayout(LayoutKind.Sequential)]
public struct StreamCallbackTimeInfo { public double inputBufferAdcTime, currentTime, outputBufferDacTime; }

/// <summary>Mirrors PaDeviceInfo.</summary>
[StructLayout(LayoutKind.Sequential)]
public struct DeviceInfo
{
    public int structVersion;
    [MarshalAs(UnmanagedType.LPUTF8Str)] public string name;
    public int hostApi, maxInputChannels, maxOutputChannels;
    public double defaultLowInputLatency, defaultLowOutputLatency, defaultHighInputLatency, defaultHighOutputLatency;
    public double defaultSampleRate;
}

/// <summary>Mirrors PaVersionInfo.</summary>
[StructLayout(LayoutKind.Sequential)]
public struct VersionInfo
{
    public int versionMajor, versionMinor, versionSubMinor;
    [MarshalAs(UnmanagedType.LPUTF8Str)] public string versionControlRevision;
    [MarshalAs(UnmanagedType.LPUTF8Str)] public string versionText;
}

public class PortAudioException : Exception
{
    public PortAudioException(string message) : base(message) { }
}

public static class PortAudio
{
    const string Lib = "portaudio";

    static PortAudio()
    {
        // Debian ships only libportaudio.so.2 (the unversioned name comes with portaudio19-dev). This fallback
        // runs after every per-assembly resolver and the default probe, so it also serves other [DllImport("portaudio")].
        AssemblyLoadContext.Default.ResolvingUnmanagedDll += (_, name) =>
            name == Lib && NativeLibrary.TryLoad("libportaudio.so.2", out var h) ? h : IntPtr.Zero;
    }

    public static void Initialize() => Check(Pa_Initialize());
    public static void Terminate() => Check(Pa_Terminate());
    public static int DeviceCount => Check(Pa_GetDeviceCount());
    public static int DefaultInputDevice => Pa_GetDefaultInputDevice();
    public static int DefaultOutputDevice => Pa_GetDefaultOutputDevice();
    public static VersionInfo VersionInfo => Marshal.PtrToStructure<VersionInfo>(Pa_GetVersionInfo());

    public static DeviceInfo GetDeviceInfo(int device)
    {
        var p = Pa_GetDeviceInfo(device);
        if (p == IntPtr.Zero) throw new PortAudioException($"No device info for device {device}");
        return Marshal.PtrToStructure<DeviceInfo>(p);
    }

    internal static int Check(int err) =>
        err >= 0 ? err : throw new PortAudioException(Marshal.PtrToStringUTF8(Pa_GetErrorText(err)) ?? $"PortAudio error {err}");

    [DllImport(Lib)] static extern int Pa_Initialize();
    [DllImport(Lib)] static extern int Pa_Terminate();
    [DllImport(Lib)] static extern int Pa_GetDeviceCount();
    [DllImport(Lib)] static extern int Pa_GetDefaultInputDevice();
    [DllImport(Lib)] static extern int Pa_GetDefaultOutputDevice();
    [DllImport(Lib)] static extern IntPtr Pa_GetDeviceInfo(int device);
    [DllImport(Lib)] static extern IntPtr Pa_GetVersionInfo();
    [DllImport(Lib)] static extern IntPtr Pa_GetErrorText(int err);
    [DllImport(Lib)] internal static extern unsafe int Pa_OpenStream(out IntPtr stream, StreamParameters* inParams, StreamParameters* outParams,
        double sampleRate, nuint framesPerBuffer, StreamFlags flags, IntPtr callback, IntPtr userData);
    [DllImport(Lib)] internal static extern int Pa_StartStream(IntPtr stream);
    [DllImport(Lib)] internal static extern int Pa_StopStream(IntPtr stream);
    [DllImport(Lib)] internal static extern int Pa_CloseStream(IntPtr stream);
    [DllImport(Lib)] internal static extern int Pa_IsStreamActive(IntPtr stream);
    [DllImport(Lib)] internal static extern int Pa_SetStreamFinishedCallback(IntPtr stream, IntPtr callback);
}
