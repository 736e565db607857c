/*
 * Moves a file or directory into the current platform's trash so the deletion can be undone.
 * TryMoveToTrash checks the path first, then hands it to one helper per OS: Finder through
 * osascript on macOS, shell32's SHFileOperation with undo allowed on Windows, and the home Trash
 * folder's files and info directories on Linux. Any exception becomes a logged warning and a false
 * result, and unsupported platforms also return false.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using BrasaVik.Abstractions.SystemIntegration;
using Microsoft.Extensions.Logging;

namespace BrasaVik.Core.Audio;

/// <summary>
/// Moves files to the operating system trash if available. Keeps deletion actions reversible, which is important for meeting
/// recordings and other user-owned audio assets.
/// </summary>
public sealed class FileTrashService : IFileTrashService
{
    private readonly ILogger<FileTrashService> _logger;

    public FileTrashService(ILogger<FileTrashService> logger)
    {
        _logger = logger;
    }

    public bool TryMoveToTrash(string fullPath)
    {
        // A blank path, or one that names neither an existing file nor an existing directory,
        // returns false before any platform helper runs.
        if (string.IsNullOrWhiteSpace(fullPath)) return false;
        if (!File.Exists(fullPath) && !Directory.Exists(fullPath)) return false;
        try
        {
            if (OperatingSystem.IsMacOS())
                return MacTrash(fullPath);
            if (OperatingSystem.IsWindows())
                return WindowsTrash(fullPath);
            if (OperatingSystem.IsLinux())
                return LinuxTrash(fullPath);
            return false;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to move to trash: {Path}", fullPath);
            return false;
        }
    }

    private bool MacTrash(string fullPath)
    {
        // Backslashes are doubled before quotes are escaped, so the backslashes added for quotes
        // are not doubled again. The result sits inside an AppleScript string literal.
        var escaped = fullPath.Replace("\\", "\\\\").Replace("\"", "\\\"");
        var script = $"tell application \"Finder\" to delete (POSIX file \"{escaped}\" as alias)";
        var startInfo = new ProcessStartInfo
        {
            FileName = "/usr/bin/osascript",
            ArgumentList = { "-e", script },
            RedirectStandardError = true,
            RedirectStandardOutput = true,
            UseShellExecute = false,
            CreateNoWindow = true,
        };
        using var proc = Process.Start(startInfo);
        if (proc == null) return false;
        // A Finder call still running after 5000 ms counts as a failure. Otherwise only exit code
        // 0 counts as success.
        if (!proc.WaitForExit(5000)) return false;
        return proc.ExitCode == 0;
    }

    private const uint FO_DELETE = 0x0003;
    private const ushort FOF_ALLOWUNDO = 0x0040;
    private const ushort FOF_NOCONFIRMATION = 0x0010;
    private const ushort FOF_SILENT = 0x0004;
    private const ushort FOF_NOERRORUI = 0x0400;

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct SHFILEOPSTRUCT
    {
        public IntPtr hwnd;
        public uint wFunc;
        public string pFrom;
        public string pTo;
        public ushort fFlags;
        [MarshalAs(UnmanagedType.Bool)] public bool fAnyOperationsAborted;
        public IntPtr hNameMappings;
        public string lpszProgressTitle;
    }

    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    private static extern int SHFileOperation(ref SHFILEOPSTRUCT lpFileOp);

    private bool WindowsTrash(string fullPath)
    {
        // Double-null terminated string per the SHFileOperation contract.
        var from = fullPath + "\0\0";
        // ALLOWUNDO sends the item to the Recycle Bin instead of deleting it. The other flags
        // suppress confirmation, progress and error dialogs, so the call never blocks on UI.
        var op = new SHFILEOPSTRUCT
        {
            wFunc = FO_DELETE,
            pFrom = from,
            fFlags = (ushort)(FOF_ALLOWUNDO | FOF_NOCONFIRMATION | FOF_SILENT | FOF_NOERRORUI),
        };
        var rc = SHFileOperation(ref op);
        // Success needs both a zero return code and no aborted operation reported back through the
        // struct.
        return rc == 0 && !op.fAnyOperationsAborted;
    }

    private bool LinuxTrash(string fullPath)
    {
        var homeDir = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        var trashBase = Path.Combine(homeDir, ".local", "share", "Trash");
        var filesDir = Path.Combine(trashBase, "files");
        var infoDir = Path.Combine(trashBase, "info");
        Directory.CreateDirectory(filesDir);
        Directory.CreateDirectory(infoDir);

        var name = Path.GetFileName(fullPath);
        var target = name;
        var counter = 1;
        // Picks a name that is free in files and has no matching info record. For example, if
        // clip.wav is taken, it tries clip (1).wav, then clip (2).wav.
        while (File.Exists(Path.Combine(filesDir, target)) || Directory.Exists(Path.Combine(filesDir, target)) || File.Exists(Path.Combine(infoDir, target + ".trashinfo")))
        {
            target = $"{Path.GetFileNameWithoutExtension(name)} ({counter}){Path.GetExtension(name)}";
            counter++;
        }

        var destFile = Path.Combine(filesDir, target);
        // The path was already checked to exist, so anything that is not a file is moved as a
        // directory.
        if (File.Exists(fullPath))
            File.Move(fullPath, destFile);
        else
            Directory.Move(fullPath, destFile);

        var infoFile = Path.Combine(infoDir, target + ".trashinfo");
        var deletionDate = DateTime.Now.ToString("yyyy-MM-ddTHH:mm:ss");
        // The original path is percent-encoded with slashes restored, and the deletion time is
        // local time without a zone. This record lets the item be restored to where it came from.
        File.WriteAllText(infoFile, $"[Trash Info]\nPath={Uri.EscapeDataString(fullPath).Replace("%2F", "/")}\nDeletionDate={deletionDate}\n");
        return true;
    }
}
