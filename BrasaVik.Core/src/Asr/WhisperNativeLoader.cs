using BrasaVik.Core.Audio;
using Microsoft.Extensions.Logging;
using System.Runtime.InteropServices;

namespace BrasaVik.Core.Asr;

/// <summary>
/// Pre-loads Whisper.cpp native libraries in the correct dependency order.
/// Must be called before the Whisper runtime tries to load libwhisper.dylib.
///
/// On macOS: CoreML natives are bundled in runtimes/coreml/macos-{arch}/
///   and are pre-loaded via dlopen() with RTLD_GLOBAL so libwhisper.dylib
///   can find libwhisper.coreml.dylib when it's loaded later.
/// On Windows (x64): CUDA runtime DLLs from the CUDA Toolkit are pre-loaded
///   so the CUDA backend initializes on systems where the driver (nvcuda.dll)
///   is present but the toolkit was installed after the driver.
/// On Linux: provisioned CUDA runtime libraries are pre-loaded.
/// </summary>
public static class WhisperNativeLoader
{
    #region DLL imports (macOS only)

    /// <summary>
    /// Resolved from libdl; the process only calls this on macOS, where the CoreML preload runs.
    /// </summary>
    [DllImport("libdl.dylib", CharSet = CharSet.Ansi)]
    private static extern nint dlopen(string path, int flags);

    [DllImport("libdl.dylib")]
    private static extern nint dlerror();

    #endregion

    /// <summary>
    /// Set once the macOS CoreML preload has run; never reset, so it runs once per process.
    /// </summary>
    private static bool _preloaded;
    private static string? _cudaPreloadSource;
    private static readonly object NativePreloadGate = new();

    /// <summary>
    /// Pre-loads Whisper native backend libraries in the correct dependency order.
    /// Safe to call multiple times — subsequent calls are no-ops within a single process.
    /// provisionedNativeDir (Windows / Linux only) overrides the system CUDA lookup;
    /// pass a different directory on a later call to force the CUDA preload to rerun.
    /// </summary>
    internal static void EnsureLoaded(ILogger logger, string? provisionedNativeDir = null)
    {
        // On Windows and Linux the CUDA preload is keyed by its source directory, not by a
        // one-shot flag.
        if (OperatingSystem.IsWindows() || OperatingSystem.IsLinux())
        {
            lock (NativePreloadGate)
            {
                // A null directory maps to a fixed key so repeated calls without a directory are
                // no-ops.
                var sourceKey = provisionedNativeDir ?? "<none>";
                if (_cudaPreloadSource == sourceKey) return;

                if (OperatingSystem.IsWindows())
                    EnsureCudaLoaded(logger, provisionedNativeDir);
                else
                    EnsureLinuxCudaLoaded(logger, provisionedNativeDir);
                // Recorded even when the preload logged a failure, so a failed source is not
                // retried with the same directory.
                _cudaPreloadSource = sourceKey;
            }
            return;
        }

        // Other platforms have nothing to pre-load.
        if (!OperatingSystem.IsMacOS()) return;

        lock (NativePreloadGate)
        {
            // The gate plus this flag keep concurrent first calls from loading the libraries
            // twice.
            if (_preloaded) return;

            LoadCoreMlNatives(logger);

            _preloaded = true;
        }
    }

    /// <summary>
    /// Pre-load CoreML-enabled Whisper natives from the bundled runtime directory
    /// for the current macOS process architecture.
    /// </summary>
    private static void LoadCoreMlNatives(ILogger logger)
    {
        // Any architecture other than Arm64 uses the x64 bundle.
        var arch = RuntimeInformation.ProcessArchitecture == Architecture.Arm64
            ? "arm64"
            : "x64";

        // Probe both the AppDomain and AppContext base directories. They are usually identical.
        var candidates = new[]
        {
            AppDomain.CurrentDomain.BaseDirectory,
            AppContext.BaseDirectory,
        }
        .Where(p => !string.IsNullOrEmpty(p))
        .Distinct();

        // The first existing runtime directory wins; later candidates are not probed.
        foreach (var baseDir in candidates)
        {
            var runtimeDir = Path.Combine(
                baseDir, "runtimes", "coreml", $"macos-{arch}");

            // A missing directory is not an error here; only the absence of every candidate is
            // logged.
            if (!Directory.Exists(runtimeDir)) continue;

            logger.LogInformation(
                "Pre-loading Whisper CoreML natives from {Dir}", runtimeDir);
            LoadFromDirectory(runtimeDir, logger);
            return;
        }

        logger.LogWarning("Whisper CoreML runtime directory not found for macos-{Arch}", arch);
    }

    /// <summary>
    /// Pre-load provisioned CUDA runtime libraries on Linux:
    /// libcublasLt.so.12, libcudart.so.12, libcublas.so.12.
    /// </summary>
    private static void EnsureLinuxCudaLoaded(ILogger logger, string? provisionedNativeDir)
    {
        // Without a provisioned directory nothing is pre-loaded.
        if (provisionedNativeDir is null)
            return;

        // Any exception is logged as a warning, so a preload failure never stops dictation from
        // starting.
        try
        {
            // Loaded in this order; missing files are skipped and a failed load does not stop the
            // rest.
            string[] libOrder = ["libcublasLt.so.12", "libcudart.so.12", "libcublas.so.12"];

            int loaded = 0;
            foreach (var lib in libOrder)
            {
                var libPath = Path.Combine(provisionedNativeDir, lib);
                if (!File.Exists(libPath)) continue;

                if (NativeLibrary.TryLoad(libPath, out _))
                {
                    loaded++;
                    logger.LogDebug("Pre-loaded {Lib} from {Dir}", lib, provisionedNativeDir);
                }
                else
                {
                    logger.LogWarning(
                        "Failed to pre-load {Lib} from {Dir} — GPU dictation may fall back to CPU",
                        lib, provisionedNativeDir);
                }
            }

            // Nothing is logged at information level when no library was found in the directory.
            if (loaded > 0)
                logger.LogInformation(
                    "Pre-loaded {Count} provisioned CUDA libraries from {Dir}", loaded, provisionedNativeDir);
        }
        catch (Exception ex)
        {
            logger.LogWarning(ex,
                "Linux CUDA preload failed — GPU dictation will use CPU");
        }
    }

    /// <summary>
    /// Pre-loads the Windows CUDA runtime and cuBLAS from a provisioned directory or a toolkit
    /// install.
    /// </summary>
    private static void EnsureCudaLoaded(ILogger logger, string? provisionedNativeDir = null)
    {
        // cudart loads first, then the cuBLAS libraries. Paths are located via the provisioned
        // directory, the CUDA_PATH env vars or the default installer layout rather than
        // hardcoded versions.
        try
        {
            // The provisioned directory is used only when it holds cudart64_12.dll; otherwise the
            // toolkit search runs.
            var cudaBin = provisionedNativeDir is not null
                          && File.Exists(Path.Combine(provisionedNativeDir, "cudart64_12.dll"))
                ? provisionedNativeDir
                : FindCudaBinDirectory();

            if (cudaBin is null)
            {
                logger.LogInformation(
                    "No CUDA runtime libraries found (neither provisioned nor CUDA Toolkit) — GPU dictation will use CPU");
                return;
            }

            // cudart loads before the cuBLAS libraries that depend on it.
            string[] libOrder = ["cudart64_12.dll", "cublasLt64_12.dll", "cublas64_12.dll"];

            foreach (var lib in libOrder)
            {
                var libPath = Path.Combine(cudaBin, lib);
                if (!File.Exists(libPath))
                {
                    // A missing cuBLASLt is skipped; a missing cudart or cuBLAS ends the preload
                    // with a warning.
                    if (lib == "cublasLt64_12.dll") continue; // cuBLASLt is optional, cudart and cuBLAS are required
                    logger.LogWarning(
                        "CUDA Toolkit at {Dir} is missing {Lib} — GPU dictation will use CPU",
                        cudaBin, lib);
                    return;
                }

                // A failed cuBLASLt load is ignored, while a failed cudart or cuBLAS load stops
                // the rest.
                if (NativeLibrary.TryLoad(libPath, out _))
                {
                    logger.LogDebug("Pre-loaded {Lib} from {Dir}", lib, cudaBin);
                }
                else if (lib != "cublasLt64_12.dll")
                {
                    logger.LogWarning(
                        "Failed to pre-load {Lib} from {Dir} — GPU dictation will use CPU",
                        lib, cudaBin);
                    return;
                }
            }

            logger.LogInformation("Pre-loaded CUDA runtime from {Dir}", cudaBin);
        }
        catch (Exception ex)
        {
            logger.LogWarning(ex,
                "CUDA runtime preload failed — GPU dictation will use CPU");
        }
    }

    /// <summary>
    /// Checks whether the NVIDIA driver is present and whisper.cpp's CUDA backend can be used.
    /// Returns false if the driver is absent, which means there's no point attempting CUDA.
    /// Always false outside Windows.
    /// </summary>
    public static bool HasNvidiaDriver()
    {
        // nvcuda.dll is a Windows library, so every other OS reports no driver.
        if (!OperatingSystem.IsWindows())
            return false;

        try
        {
            // Loading nvcuda.dll is the probe; success means the driver is installed.
            return NativeLibrary.TryLoad("nvcuda.dll", out _);
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Probes whether the dynamic loader can resolve the CUDA runtime and cuBLAS libs without any
    /// explicit path — i.e. they're already on LD_LIBRARY_PATH or in a standard system location.
    /// </summary>
    internal static bool CanLoadSystemCudaLibraries()
    {
        if (!OperatingSystem.IsLinux()) return false;
        try
        {
            // Resolved by name only, so the loader's own search path decides; both libraries must
            // load.
            return NativeLibrary.TryLoad("libcudart.so.12", out _)
                && NativeLibrary.TryLoad("libcublas.so.12", out _);
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Windows-only file-existence check for all three CUDA 12 DLLs; unlike the preload, cuBLASLt
    /// is required here.
    /// </summary>
    public static bool CanLoadCudaRuntime()
    {
        if (!OperatingSystem.IsWindows()) return false;
        try
        {
            var cudaBin = FindCudaBinDirectory();
            return cudaBin is not null
                   && File.Exists(Path.Combine(cudaBin, "cudart64_12.dll"))
                   && File.Exists(Path.Combine(cudaBin, "cublas64_12.dll"))
                   && File.Exists(Path.Combine(cudaBin, "cublasLt64_12.dll"));
        }
        catch { return false; }
    }

    /// <summary>
    /// Locates the CUDA Toolkit bin directory. Tries CUDA_PATH_V12_6 and CUDA_PATH first, then
    /// falls back to Program Files\NVIDIA GPU Computing Toolkit\CUDA so the loader works without
    /// the env var being set.
    /// </summary>
    private static string? FindCudaBinDirectory()
    {
        // CUDA_PATH_V12_6 is tried before the generic CUDA_PATH; a root counts only if its bin
        // holds cudart64_12.dll.
        foreach (var envVar in new[] { "CUDA_PATH_V12_6", "CUDA_PATH" })
        {
            var root = Environment.GetEnvironmentVariable(envVar);
            if (!string.IsNullOrEmpty(root))
            {
                var candidate = Path.Combine(root, "bin");
                if (File.Exists(Path.Combine(candidate, "cudart64_12.dll")))
                    return candidate;
            }
        }

        var defaultRoot = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
            "NVIDIA GPU Computing Toolkit",
            "CUDA");

        // No toolkit install under Program Files means no CUDA directory.
        if (!Directory.Exists(defaultRoot))
            return null;

        // Pick the last v12.* install in descending name order — multiple minor versions can coexist.
        return Directory.EnumerateDirectories(defaultRoot, "v12.*")
            .OrderDescending(StringComparer.OrdinalIgnoreCase)
            .Select(dir => Path.Combine(dir, "bin"))
            .FirstOrDefault(bin => File.Exists(Path.Combine(bin, "cudart64_12.dll")));
    }

    /// <summary>
    /// Pre-load whisper.cpp native libraries in dependency order using dlopen(RTLD_LAZY|RTLD_GLOBAL).
    /// Only libs actually present in the runtime dir are loaded.
    /// </summary>
    private static void LoadFromDirectory(string runtimeDir, ILogger logger)
    {
        // Each library is opened with RTLD_GLOBAL so its symbols are visible to libraries loaded
        // after it.
        string[] order =
        [
            // Dependencies load before the libraries that need them.
            "libggml-base-whisper.dylib",
            "libggml-cpu-whisper.dylib",
            "libggml-blas-whisper.dylib",
            "libggml-metal-whisper.dylib",
            "libggml-whisper.dylib",
            "libwhisper.coreml.dylib",
            "libwhisper.dylib",
        ];

        foreach (var lib in order)
        {
            var libPath = Path.Combine(runtimeDir, lib);
            // Libraries absent from the bundle are skipped, so a partial bundle still loads what
            // it has.
            if (!File.Exists(libPath)) continue;

            // RTLD_LAZY (0x1) | RTLD_GLOBAL (0x8) = 0x9
            var handle = dlopen(libPath, 0x9);
            if (handle == IntPtr.Zero)
            {
                // dlerror can return null, hence the "unknown" fallback.
                var err = Marshal.PtrToStringAnsi(dlerror()) ?? "unknown";
                logger.LogWarning("Failed to pre-load {Lib}: {Error}", lib, err);
            }
            else
            {
                logger.LogDebug("Pre-loaded {Lib}", lib);
            }
        }
    }
}
