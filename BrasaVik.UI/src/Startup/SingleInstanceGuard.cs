using System.Net.Sockets;
using System.Text;

namespace BrasaVik.UI;

/// <summary>
/// One running instance per user: the first instance holds a lock file and listens on a local socket
/// (both under the user's runtime directory); later instances hand it "activate" or a protocol URI and exit.
/// </summary>
public sealed class SingleInstanceGuard : IDisposable
{
    private static readonly string Dir = Environment.GetEnvironmentVariable("XDG_RUNTIME_DIR") is { Length: > 0 } d && Directory.Exists(d)
        ? d : Path.Combine(Path.GetTempPath(), "brasavik-" + Environment.UserName);
    private static readonly string LockPath = Path.Combine(Dir, "brasavik.lock");
    private static readonly string SocketPath = Path.Combine(Dir, "brasavik.sock");

    private FileStream? _lock;
    private readonly Socket _listener = new(AddressFamily.Unix, SocketType.Stream, ProtocolType.Unspecified);

    public event Action? ActivationRequested;
    public event Action<Uri>? ProtocolUriReceived;

    private SingleInstanceGuard(FileStream lockFile)
    {
        _lock = lockFile;
        File.Delete(SocketPath);
        _listener.Bind(new UnixDomainSocketEndPoint(SocketPath));
        _listener.Listen(8);
        _ = Task.Run(AcceptLoopAsync);
    }

    /// <summary>The guard of the first instance, or null when another instance already runs.</summary>
    public static SingleInstanceGuard? TryAcquire()
    {
        Directory.CreateDirectory(Dir);
        return TryLock() is { } lockFile ? new SingleInstanceGuard(lockFile) : null;
    }

    public static void SendProtocolUriToExistingInstance(string uri) => Send("uri " + uri);

    public static void SendActivationToExistingInstance() => Send("activate");

    /// <summary>Lets a relaunched (elevated) copy become the first instance.</summary>
    public void ReleaseMutexForHandoff()
    {
        _lock?.Dispose();
        _lock = null;
    }

    /// <summary>Takes the lock back after a handoff that did not happen; false if another instance has it.</summary>
    public bool TryReacquireMutex() => (_lock ??= TryLock()) is not null;

    public void Dispose()
    {
        ReleaseMutexForHandoff();
        _listener.Dispose();
    }

    private static FileStream? TryLock()
    {
        try { return new FileStream(LockPath, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None); }
        catch (IOException) { return null; }
    }

    private static void Send(string message)
    {
        try
        {
            using var socket = new Socket(AddressFamily.Unix, SocketType.Stream, ProtocolType.Unspecified);
            socket.Connect(new UnixDomainSocketEndPoint(SocketPath));
            socket.Send(Encoding.UTF8.GetBytes(message));
            socket.Shutdown(SocketShutdown.Send);
        }
        catch (SocketException ex)
        {
            Serilog.Log.Warning(ex, "No running instance took the message");
        }
    }

    private async Task AcceptLoopAsync()
    {
        while (true)
        {
            Socket client;
            try { client = await _listener.AcceptAsync(); }
            catch (Exception) { return; } // disposed
            using (client)
            using (var reader = new StreamReader(new NetworkStream(client), Encoding.UTF8))
            {
                var message = await reader.ReadToEndAsync();
                if (message == "activate") ActivationRequested?.Invoke();
                else if (message.StartsWith("uri ", StringComparison.Ordinal) && Uri.TryCreate(message[4..], UriKind.Absolute, out var uri))
                    ProtocolUriReceived?.Invoke(uri);
            }
        }
    }
}
