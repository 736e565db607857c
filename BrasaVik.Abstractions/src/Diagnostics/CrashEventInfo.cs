namespace BrasaVik.Abstractions.Diagnostics;

/// <summary>
/// A single crash event (typically an Application Error raised by the OS)
/// detected by the diagnostics collector.
/// </summary>
public sealed record CrashEventInfo
{
    /// <summary>
    /// UTC timestamp the event was raised.
    /// </summary>
    public string TimeUtc { get; init; } = string.Empty;

    /// <summary>
    /// Event source — for example <c>Application Error</c> (1000) or
    /// <c>Application Hang</c> (1002) from the Windows Event Log.
    /// </summary>
    public string Source { get; init; } = string.Empty;

    /// <summary>Raw event ID for the row (1000, 1001 WER, 1002 Hang, ...).</summary>
    public int? EventId { get; init; }

    /// <summary>The faulting module name (e.g. <c>ntdll.dll</c>).</summary>
    public string? FaultingModule { get; init; }

    /// <summary>The faulting module version string, when present.</summary>
    public string? FaultingModuleVersion { get; init; }

    /// <summary>NTSTATUS / HRESULT exception code (e.g. <c>0xc0000005</c>).</summary>
    public string? ExceptionCode { get; init; }

    /// <summary>Faulting instruction offset inside the module, hex encoded.</summary>
    public string? FaultOffset { get; init; }

    /// <summary>Managed exception type pulled from a paired WER 1001 row.</summary>
    public string? ManagedExceptionType { get; init; }

    /// <summary>Termination reason — for example <c>Not Responding</c> on hangs.</summary>
    public string? TerminationReason { get; init; }
}
