using System.Linq;

namespace BrasaVik.Abstractions.Audio;

/// <summary>
/// Process-independent checks for Linux GPU availability used to steer
/// Silero-VAD / ONNX Runtime toward CUDA / Vulkan (Linux)
/// instead of defaulting to CPU.
/// </summary>
public static class LinuxGpuCapabilities
{
    /// <summary>
    /// Checked in order; the first existing path wins, and the WSL location is tried first.
    /// </summary>
    private static readonly string[] LibCudaPaths =
    [
        "/usr/lib/wsl/lib/libcuda.so.1",
        "/usr/lib/x86_64-linux-gnu/libcuda.so.1",
        "/usr/lib/libcuda.so.1",
        "/usr/lib64/libcuda.so.1",
    ];

    /// <summary>
    /// True when the NVIDIA driver user-mode library is visible to Microsoft.ML.OnnxRuntime's native
    /// CUDA provider init probe (same purpose as LoadLibrary("libcuda.so.1")).
    /// </summary>
    public static bool HasNvidiaCudaRuntime()
    {
        // Non-Linux always reports false, so callers can invoke this on any platform.
        if (!OperatingSystem.IsLinux())
            return false;

        try
        {
            // Only file presence is checked; the library is not loaded.
            foreach (var path in LibCudaPaths)
            {
                if (File.Exists(path))
                    return true;
            }

            // Primary minor device node; on typical desktops this exists alongside driver libraries.
            return File.Exists("/dev/nvidiactl");
        }
        catch
        {
            // Any I/O or permission failure is treated as no GPU rather than propagated.
            return false;
        }
    }

    /// <summary>
    /// True when DRM render nodes exist — indicates a GPU with a (likely) Vulkan-capable driver.
    /// </summary>
    public static bool HasHardwareVulkanDevice()
    {
        if (!OperatingSystem.IsLinux())
            return false;

        try
        {
            if (!Directory.Exists("/dev/dri"))
                return false;

            // Any entry starting with renderD counts, whatever its number, so one render node is
            // enough.
            return Directory.EnumerateFileSystemEntries("/dev/dri")
                .Any(p => Path.GetFileName(p).StartsWith("renderD", StringComparison.Ordinal));
        }
        catch
        {
            // Failure to read /dev/dri reports false instead of throwing.
            return false;
        }
    }

    /// <summary>
    /// NVIDIA (+ CUDA EP native libs) or a visible DRM render node — we wait for provider init before Silero.
    /// </summary>
    public static bool CanGpuAccelerate()
        => HasNvidiaCudaRuntime() || HasHardwareVulkanDevice();
}
