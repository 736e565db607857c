using System.Runtime.InteropServices;
using System.Text;
using BrasaVik.Abstractions.Settings;
using Microsoft.Extensions.Logging;

namespace BrasaVik.Platform.Windows.Services;

/// <summary>
/// Windows implementation of <see cref="ISecureCredentialStore"/> over Credential Manager: one generic
/// credential per key, named <c>BrasaVik:&lt;key&gt;</c>, stored per user and protected by DPAPI.
/// A read that fails for any reason but "not found" is <see cref="CredentialLookupStatus.Unavailable"/>.
/// </summary>
public class WindowsSecureCredentialStore : ISecureCredentialStore
{
    private const string ServiceName = "BrasaVik";
    private const int CRED_TYPE_GENERIC = 1, CRED_PERSIST_LOCAL_MACHINE = 2, ERROR_NOT_FOUND = 1168;

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct CREDENTIAL
    {
        public int Flags;
        public int Type;
        public string TargetName;
        public string? Comment;
        public long LastWritten;
        public int CredentialBlobSize;
        public nint CredentialBlob;
        public int Persist;
        public int AttributeCount;
        public nint Attributes;
        public string? TargetAlias;
        public string UserName;
    }

    [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool CredRead(string target, int type, int reservedFlag, out nint credential);

    [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool CredWrite(ref CREDENTIAL credential, int flags);

    [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool CredDelete(string target, int type, int flags);

    [DllImport("advapi32.dll")]
    private static extern void CredFree(nint buffer);

    private readonly ILogger<WindowsSecureCredentialStore> _logger;

    public WindowsSecureCredentialStore(ILogger<WindowsSecureCredentialStore> logger)
    {
        _logger = logger;
    }

    public async Task<string?> GetCredentialAsync(string key) => (await TryGetCredentialAsync(key)).Value;

    public Task<CredentialLookup> TryGetCredentialAsync(string key)
    {
        if (!CredRead(Target(key), CRED_TYPE_GENERIC, 0, out var ptr))
        {
            // Read right after the failed call, before anything else can overwrite the last error.
            var error = Marshal.GetLastWin32Error();
            // A missing key is a normal NotFound, not a failure.
            if (error == ERROR_NOT_FOUND) return Task.FromResult(CredentialLookup.NotFound);
            _logger.LogWarning("Credential Manager read failed for {Key} (error {Error})", key, error);
            return Task.FromResult(CredentialLookup.Unavailable);
        }
        try
        {
            var cred = Marshal.PtrToStructure<CREDENTIAL>(ptr);
            // The blob is raw bytes with no terminator. A value stored as empty has size 0 and
            // comes back as "".
            var bytes = new byte[cred.CredentialBlobSize];
            Marshal.Copy(cred.CredentialBlob, bytes, 0, bytes.Length);
            // Values are stored as UTF-8, matching SetCredentialAsync.
            return Task.FromResult(CredentialLookup.Found(Encoding.UTF8.GetString(bytes)));
        }
        finally
        {
            // CredFree releases the whole block, blob included, so the bytes are copied out before
            // this runs.
            CredFree(ptr);
        }
    }

    public Task SetCredentialAsync(string key, string value)
    {
        var bytes = Encoding.UTF8.GetBytes(value);
        // At least 1 byte is allocated so an empty value still has a valid buffer. The size
        // recorded stays 0.
        var blob = Marshal.AllocHGlobal(Math.Max(bytes.Length, 1));
        try
        {
            Marshal.Copy(bytes, 0, blob, bytes.Length);
            // UserName is the bare key, while TargetName carries the "BrasaVik:" prefix that reads
            // and deletes look up.
            var cred = new CREDENTIAL
            {
                Type = CRED_TYPE_GENERIC, TargetName = Target(key), UserName = key,
                CredentialBlob = blob, CredentialBlobSize = bytes.Length, Persist = CRED_PERSIST_LOCAL_MACHINE,
            };
            if (!CredWrite(ref cred, 0))
                throw new InvalidOperationException($"Credential Manager write failed for '{key}' (error {Marshal.GetLastWin32Error()})");
        }
        finally
        {
            // The blob held the secret in clear text.
            Marshal.Copy(new byte[bytes.Length], 0, blob, bytes.Length);
            Marshal.FreeHGlobal(blob);
        }
        return Task.CompletedTask;
    }

    public Task DeleteCredentialAsync(string key)
    {
        // Deleting a key that does not exist is not reported.
        if (!CredDelete(Target(key), CRED_TYPE_GENERIC, 0) && Marshal.GetLastWin32Error() != ERROR_NOT_FOUND)
            _logger.LogWarning("Credential Manager delete failed for {Key}", key);
        return Task.CompletedTask;
    }

    private static string Target(string key) => $"{ServiceName}:{key}";
}
