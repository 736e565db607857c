using SharpHook;
using SharpHook.Native;

namespace BrasaVik.Platform.Windows.Services;

/// <summary>
/// Keyboard hook that decides on the hook thread, before handlers run, whether a key press is
/// swallowed (kept from the focused app). A throwing decision or handler goes to <c>onError</c>
/// instead of killing the hook thread.
/// </summary>
public sealed class SuppressingKeyboardHook : SimpleGlobalHook
{
    private readonly Func<UioHookEvent, bool> _shouldSuppress;
    private readonly Action<Exception> _onError;

    public new event EventHandler<KeyboardHookEventArgs>? KeyPressed;

    public SuppressingKeyboardHook(Func<UioHookEvent, bool> shouldSuppress, Action<Exception> onError)
    {
        _shouldSuppress = shouldSuppress;
        _onError = onError;
        base.KeyPressed += OnKeyPressed;
    }

    private void OnKeyPressed(object? sender, KeyboardHookEventArgs e)
    {
        try
        {
            e.SuppressEvent = _shouldSuppress(e.RawEvent);
            KeyPressed?.Invoke(this, e);
        }
        catch (Exception ex)
        {
            _onError(ex);
        }
    }
}
