using System.Diagnostics;
using System.Runtime.InteropServices;
using BrasaVik.Abstractions.SystemIntegration;

namespace BrasaVik.Platform.Windows.Services;

/// <summary>
/// Windows implementation of <see cref="IForegroundElevationProbe"/>: compares the mandatory integrity
/// level of the foreground window's process with this process's. Input into a higher-integrity
/// window is blocked by UIPI.
/// </summary>
public class WindowsForegroundElevationProbe : IForegroundElevationProbe
{
    private const uint PROCESS_QUERY_LIMITED_INFORMATION = 0x1000, TOKEN_QUERY = 0x0008;
    private const int TokenIntegrityLevel = 25;

    [DllImport("user32.dll")]
    private static extern nint GetForegroundWindow();

    [DllImport("user32.dll")]
    private static extern uint GetWindowThreadProcessId(nint hWnd, out int lpdwProcessId);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern nint OpenProcess(uint dwDesiredAccess, bool bInheritHandle, int dwProcessId);

    [DllImport("kernel32.dll")]
    private static extern nint GetCurrentProcess();

    [DllImport("kernel32.dll")]
    private static extern bool CloseHandle(nint hObject);

    [DllImport("advapi32.dll", SetLastError = true)]
    private static extern bool OpenProcessToken(nint processHandle, uint desiredAccess, out nint tokenHandle);

    [DllImport("advapi32.dll", SetLastError = true)]
    private static extern bool GetTokenInformation(nint tokenHandle, int tokenInformationClass, byte[]? tokenInformation, int tokenInformationLength, out int returnLength);

    [DllImport("advapi32.dll")]
    private static extern nint GetSidSubAuthorityCount(nint pSid);

    [DllImport("advapi32.dll")]
    private static extern nint GetSidSubAuthority(nint pSid, uint nSubAuthority);

    /// <summary>
    /// Read once at construction, so later changes to this process's token are not seen by
    /// Classify.
    /// </summary>
    private readonly int _ownRid = ProcessRid(GetCurrentProcess());

    public ForegroundInfo Classify()
    {
        var hwnd = GetForegroundWindow();
        // With no foreground window, or none whose owning process can be found, the result is
        // Unknown with no app label.
        if (hwnd == 0 || GetWindowThreadProcessId(hwnd, out var pid) == 0)
            return new ForegroundInfo(ForegroundElevation.Unknown, null);

        var process = OpenProcess(PROCESS_QUERY_LIMITED_INFORMATION, false, pid);
        // -1 marks an unreadable level. The handle is closed before classifying, and the label is
        // looked up by pid on its own.
        var rid = process == 0 ? -1 : ProcessRid(process);
        if (process != 0) CloseHandle(process);
        return new ForegroundInfo(IntegrityClassifier.Classify(rid, _ownRid), AppLabel(pid), pid);
    }

    /// <summary>The integrity RID (last sub-authority of the token's integrity SID), or -1.</summary>
    private static int ProcessRid(nint process)
    {
        if (!OpenProcessToken(process, TOKEN_QUERY, out var token)) return -1;
        try
        {
            // This call only asks for the required size. It fails with an insufficient-buffer
            // error by design, so its result is ignored.
            GetTokenInformation(token, TokenIntegrityLevel, null, 0, out var length);
            var buffer = new byte[length];
            if (length == 0 || !GetTokenInformation(token, TokenIntegrityLevel, buffer, length, out _)) return -1;
            // Pinned because the SID pointer at the start of the buffer points back into this same
            // buffer and must stay valid while the SID functions read it.
            var pinned = GCHandle.Alloc(buffer, GCHandleType.Pinned);
            try
            {
                // TOKEN_MANDATORY_LABEL starts with the SID pointer.
                var sid = Marshal.ReadIntPtr(pinned.AddrOfPinnedObject());
                var count = Marshal.ReadByte(GetSidSubAuthorityCount(sid));
                // The level is the last sub-authority, so a count of 1 reads index 0.
                return Marshal.ReadInt32(GetSidSubAuthority(sid, (uint)(count - 1)));
            }
            finally { pinned.Free(); }
        }
        finally { CloseHandle(token); }
    }

    /// <summary>
    /// Returns the window title when there is one, else the process name. Returns null when the
    /// process has exited or cannot be queried.
    /// </summary>
    private static string? AppLabel(int pid)
    {
        try
        {
            using var p = Process.GetProcessById(pid);
            return string.IsNullOrWhiteSpace(p.MainWindowTitle) ? p.ProcessName : p.MainWindowTitle;
        }
        catch
        {
            return null;
        }
    }
}
