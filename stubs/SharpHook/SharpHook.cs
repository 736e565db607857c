// Stands in for the SharpHook package's hook and simulator classes. A global input hook belongs to the OS
// (libuiohook on Windows/macOS); these folders never run here, so nothing is hooked or posted.
using SharpHook.Native;

namespace SharpHook;

public class KeyboardHookEventArgs(UioHookEvent rawEvent) : EventArgs
{
    public UioHookEvent RawEvent { get; } = rawEvent;
    public KeyboardEventData Data => RawEvent.Keyboard;
    public bool SuppressEvent { get; set; }
}

/// <summary>Stand-in hook: installs nothing, so KeyPressed/KeyReleased never fire; RunAsync stays pending until Dispose.</summary>
public class SimpleGlobalHook : IDisposable
{
    private readonly TaskCompletionSource _stopped = new(TaskCreationOptions.RunContinuationsAsynchronously);

    public event EventHandler<KeyboardHookEventArgs>? KeyPressed;
    public event EventHandler<KeyboardHookEventArgs>? KeyReleased;

    public Task RunAsync() => _stopped.Task;

    public void Dispose() => _stopped.TrySetResult();
}

/// <summary>Stand-in simulator: posts no input event, so it reports failure.</summary>
public class EventSimulator
{
    public UioHookResult SimulateKeyRelease(KeyCode keyCode) => UioHookResult.Failure;
}
