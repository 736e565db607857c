using Microsoft.ML.OnnxRuntime;

namespace BrasaVik.Core.Onnx;

/// <summary>
/// Builds ONNX Runtime session options whose worker threads block instead of spin-waiting.
/// </summary>
internal static class OnnxThreadingOptions
{
    /// <summary>
    /// Creates session options with spinning disabled. When a thread count is given, it is used
    /// for both intra- and inter-op pools and execution runs sequentially.
    /// </summary>
    public static SessionOptions CreateNonSpinning(int? intraOpThreads = null)
    {
        var options = new SessionOptions();
        try
        {
            // Spinning is turned off for both pools, so idle workers block instead of burning CPU.
            options.AddSessionConfigEntry("session.intra_op.allow_spinning", "0");
            options.AddSessionConfigEntry("session.inter_op.allow_spinning", "0");
            if (intraOpThreads.HasValue)
            {
                // Both pools get the same count. ORT_SEQUENTIAL means the inter-op pool mostly
                // goes unused.
                int threads = intraOpThreads.GetValueOrDefault();
                options.IntraOpNumThreads = threads;
                options.InterOpNumThreads = threads;
                options.ExecutionMode = ExecutionMode.ORT_SEQUENTIAL;
            }
            return options;
        }
        catch
        {
            // The native options handle is released if configuration throws, and is then rethrown.
            options.Dispose();
            throw;
        }
    }
}
