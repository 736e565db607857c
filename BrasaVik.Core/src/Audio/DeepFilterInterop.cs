using System.Runtime.InteropServices;

namespace BrasaVik.Core.Audio;

/// <summary>
/// Native P/Invoke bindings to the DeepFilter C API.
/// Wraps the native library produced by libDF from the DeepFilterNet project
/// (loaded as deep_filter on Windows).
/// All functions use cdecl calling convention and operate on float pointers.
/// </summary>
internal static class DeepFilterInterop
{
    /// <summary>
    /// Logical name used by every DllImport below; the resolver maps it to the real file name.
    /// </summary>
    private const string LibName = "df";

    static DeepFilterInterop()
    {
        NativeLibrary.SetDllImportResolver(typeof(DeepFilterInterop).Assembly, (libraryName, assembly, searchPath) =>
        {
            // Returning zero lets the runtime fall back to its default search for this name and
            // for other libraries.
            if (libraryName != LibName)
                return IntPtr.Zero;

            if (OperatingSystem.IsWindows())
            {
                // On Windows the binary is named deep_filter, so the "df" name would not be found
                // by default probing.
                if (NativeLibrary.TryLoad("deep_filter", assembly, searchPath, out var handle))
                    return handle;
            }

            return IntPtr.Zero;
        });
    }

    /// <summary>
    /// Load a DeepFilterNet model and create a DeepFilter state.
    /// </summary>
    /// <param name="path">Path to the model directory or tar.gz archive.</param>
    /// <param name="attenLim">Attenuation limit in dB. Use 100f for maximum suppression.</param>
    /// <param name="logLevel">Optional log level: null, "off", "error", "warn", "info", "debug", "trace".</param>
    /// <returns>State pointer, or IntPtr.Zero on failure.</returns>
    [DllImport(LibName, EntryPoint = "df_create", CallingConvention = CallingConvention.Cdecl)]
    public static extern nint Create(
        [MarshalAs(UnmanagedType.LPUTF8Str)] string path,
        float attenLim,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string? logLevel);

    /// <summary>
    /// Get the required frame length in samples for the loaded model.
    /// </summary>
    [DllImport(LibName, EntryPoint = "df_get_frame_length", CallingConvention = CallingConvention.Cdecl)]
    public static extern nint GetFrameLength(nint state);

    /// <summary>
    /// Process a single audio frame. Input and output must both point to
    /// buffers of at least GetFrameLength() floats.
    /// </summary>
    /// <returns>Local SNR in dB, or -100.0 on error.</returns>
    [DllImport(LibName, EntryPoint = "df_process_frame", CallingConvention = CallingConvention.Cdecl)]
    public static extern float ProcessFrame(nint state, float[] input, float[] output);

    /// <summary>
    /// Set a new attenuation limit in dB. Use 100f for maximum suppression.
    /// </summary>
    [DllImport(LibName, EntryPoint = "df_set_atten_lim", CallingConvention = CallingConvention.Cdecl)]
    public static extern void SetAttenLim(nint state, float limDb);

    /// <summary>
    /// Set the post filter beta strength. 0 = disabled.
    /// </summary>
    [DllImport(LibName, EntryPoint = "df_set_post_filter_beta", CallingConvention = CallingConvention.Cdecl)]
    public static extern void SetPostFilterBeta(nint state, float beta);

    /// <summary>
    /// Free a DeepFilter state and all associated model resources.
    /// </summary>
    [DllImport(LibName, EntryPoint = "df_free", CallingConvention = CallingConvention.Cdecl)]
    public static extern void Free(nint state);
}
