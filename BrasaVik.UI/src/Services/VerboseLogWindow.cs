using Serilog;
using Serilog.Core;
using Serilog.Events;
using BrasaVik.Abstractions.Diagnostics;

namespace BrasaVik.UI.Services;

/// <summary>
/// Implements <see cref="IVerboseLogWindow"/>.
/// Lets a diagnostic window temporarily de-filter the global Serilog
/// minimum level (down to <see cref="LogEventLevel.Debug"/>) and
/// subscribe to a side-channel sink that streams formatted log lines
/// to whatever consumer is currently holding the subscription.
///
/// <para>
/// Implementation: a single static <see cref="ForwardingSink"/> is
/// registered in <see cref="App"/>'s root logger configuration. That
/// sink keeps a swappable C# delegate; <c>Open()</c> sets it and
/// lowers <see cref="App.LogLevelSwitch"/>; the returned
/// <see cref="IDisposable"/> un-sets it and restores the level.
/// Only one de-filter consumer at a time is intended — the diagnostic
/// window is the canonical owner.
/// </para>
/// </summary>
public sealed class VerboseLogWindow : IVerboseLogWindow
{
    /// <summary>
    /// Receives all post-de-filter log events. Static so the global
    /// Serilog configuration (wired in App.cs) can reference it
    /// without holding a DI handle. <see cref="ForwardingSink.Subscribe"/>
    /// / <see cref="ForwardingSink.Unsubscribe"/> are the only mutators.
    /// </summary>
    public static readonly ForwardingSink Sink = new();

    /// <summary>
    /// The prior level is captured before lowering so the handle can restore it; a second Open
    /// while one is live replaces the subscriber and captures Debug as its "prior".
    /// </summary>
    public IDisposable Open(Action<string> onLine)
    {
        var prior = App.LogLevelSwitch.MinimumLevel;
        App.LogLevelSwitch.MinimumLevel = LogEventLevel.Debug;
        Sink.Subscribe(onLine);
        return new Handle(prior);
    }

    private sealed class Handle : IDisposable
    {
        private readonly LogEventLevel _previous;
        private bool _disposed;

        public Handle(LogEventLevel previous) => _previous = previous;

        public void Dispose()
        {
            // Dispose is idempotent; a second call must not unsubscribe a newer consumer or reset
            // the level twice.
            if (_disposed) return;
            _disposed = true;
            // Unsubscribe clears whichever handler is current, not necessarily the one this handle
            // installed.
            Sink.Unsubscribe();
            App.LogLevelSwitch.MinimumLevel = _previous;
        }
    }

    /// <summary>
    /// Serilog sink that forwards each event to a single swappable
    /// <see cref="Action{String}"/> when subscribed, no-ops otherwise.
    /// One instance per process; lives for the process lifetime.
    /// </summary>
    public sealed class ForwardingSink : ILogEventSink
    {
        /// <summary>
        /// Volatile so Emit on a logging thread sees Subscribe/Unsubscribe from the UI thread
        /// without a lock.
        /// </summary>
        private volatile Action<string>? _onLine;

        internal void Subscribe(Action<string> onLine) => _onLine = onLine;
        internal void Unsubscribe() => _onLine = null;

        public void Emit(LogEvent logEvent)
        {
            // Read once into a local so a concurrent Unsubscribe between the null check and the
            // call cannot cause a null invoke.
            var handler = _onLine;
            if (handler is null) return;

            // Pre-formatted single-line string — the window consumer
            // doesn't need Serilog's structured encoding, just a
            // readable line for the viewer.
            var sb = new System.Text.StringBuilder(128)
                .Append('[').Append(logEvent.Timestamp.ToString("HH:mm:ss.fff")).Append(' ')
                .Append(logEvent.Level.ToString()[..3].ToUpperInvariant()).Append("] ")
                .Append(logEvent.RenderMessage());

            // Only type and message are appended, keeping each entry on one line; the stack trace
            // is dropped.
            if (logEvent.Exception is { } ex)
                sb.Append(" | ").Append(ex.GetType().Name).Append(": ").Append(ex.Message);

            try { handler(sb.ToString()); }
            catch { /* sink consumers can't be allowed to crash the logger */ }
        }
    }
}
