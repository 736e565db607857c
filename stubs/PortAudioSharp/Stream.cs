// Stands in for the PortAudioSharp package's Stream: a callback stream opened with Pa_OpenStream.
// The delegates handed to native code are held in fields for the life of the stream.
using System.Runtime.InteropServices;

namespace PortAudioSharp;

public class Stream : IDisposable
{
    public delegate StreamCallbackResult Callback(IntPtr input, IntPtr output, uint frameCount,
        ref StreamCallbackTimeInfo timeInfo, StreamCallbackFlags statusFlags, IntPtr userData);
    public delegate void FinishedCallback(IntPtr userData);

    // Native PaStreamCallback: frameCount and statusFlags are C unsigned long.
    delegate int NativeCallback(IntPtr input, IntPtr output, nuint frameCount,
        ref StreamCallbackTimeInfo timeInfo, nuint statusFlags, IntPtr userData);

    IntPtr _handle;
    readonly NativeCallback _native;
    FinishedCallback? _finished;

    public unsafe Stream(StreamParameters? inParams, StreamParameters? outParams, double sampleRate,
        uint framesPerBuffer, StreamFlags streamFlags, Callback callback, IntPtr userData)
    {
        _native = (IntPtr i, IntPtr o, nuint n, ref StreamCallbackTimeInfo t, nuint f, IntPtr u) =>
            (int)callback(i, o, (uint)n, ref t, (StreamCallbackFlags)f, u);
        var inp = inParams.GetValueOrDefault();
        var outp = outParams.GetValueOrDefault();
        PortAudio.Check(PortAudio.Pa_OpenStream(out _handle, inParams.HasValue ? &inp : null, outParams.HasValue ? &outp : null,
            sampleRate, framesPerBuffer, streamFlags, Marshal.GetFunctionPointerForDelegate(_native), userData));
    }

    public bool IsActive => PortAudio.Check(PortAudio.Pa_IsStreamActive(_handle)) == 1;
    public void Start() => PortAudio.Check(PortAudio.Pa_StartStream(_handle));
    public void Stop() => PortAudio.Check(PortAudio.Pa_StopStream(_handle));

    public void SetFinishedCallback(FinishedCallback cb)
    {
        _finished = cb;
        PortAudio.Check(PortAudio.Pa_SetStreamFinishedCallback(_handle, Marshal.GetFunctionPointerForDelegate(_finished)));
    }

    public void Dispose()
    {
        var h = _handle;
        _handle = IntPtr.Zero;
        if (h != IntPtr.Zero) PortAudio.Check(PortAudio.Pa_CloseStream(h));
    }
}
