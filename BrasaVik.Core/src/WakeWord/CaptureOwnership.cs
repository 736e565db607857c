using BrasaVik.Abstractions.WakeWord;

namespace BrasaVik.Core.WakeWord
{
    /// <summary>
    /// Everything the pure decision table needs to know about the present world. The
    /// boolean "holder" fields report whether a subscription or an instantiated
    /// recognizer/capture currently exists.
    /// </summary>
    public readonly record struct CaptureContext(
        WakeWordState State,
        bool Recovering = false,
        bool HasPipelineSubscription = false,
        bool HasRecognizer = false,
        bool HasAudioCapture = false);

    /// <summary>
    /// Single ownership of the wake-word capture/listening lifecycle.
    /// <para>
    /// This type is pure: no platform code, no I/O, no logging. It is directly
    /// unit-testable.
    /// </para>
    /// </summary>
    public static class CaptureOwnership
    {
        /// <summary>True only while a lifecycle operation is mid-flight.</summary>
        public static bool IsTransitional(WakeWordState state) =>
            state is WakeWordState.Starting
                  or WakeWordState.Pausing
                  or WakeWordState.Resuming
                  or WakeWordState.Stopping;

        /// <summary>
        /// Any value outside the four operations throws rather than mapping to a state.
        /// </summary>
        public static WakeWordState InFlightState(CaptureOperation operation) => operation switch
        {
            CaptureOperation.Start => WakeWordState.Starting,
            CaptureOperation.Stop => WakeWordState.Stopping,
            CaptureOperation.Pause => WakeWordState.Pausing,
            CaptureOperation.Resume => WakeWordState.Resuming,
            _ => throw new ArgumentOutOfRangeException(nameof(operation))
        };

        /// <summary>
        /// The state a completed operation transitions to. Start and Resume settle in
        /// <see cref="WakeWordState.Listening"/>, Stop in <see cref="WakeWordState.Stopped"/>
        /// and Pause in <see cref="WakeWordState.Paused"/>.
        /// </summary>
        public static WakeWordState SettledState(CaptureOperation operation) => operation switch
        {
            CaptureOperation.Start => WakeWordState.Listening,
            CaptureOperation.Stop => WakeWordState.Stopped,
            CaptureOperation.Pause => WakeWordState.Paused,
            CaptureOperation.Resume => WakeWordState.Listening,
            _ => throw new ArgumentOutOfRangeException(nameof(operation))
        };

        /// <summary>
        /// The single deterministic decision table. Rows, evaluated in order (the first
        /// matching rule wins — one row wins one decision):
        /// <list type="bullet">
        ///   <item>Start: transitional → Conflict; Idle → Proceed; otherwise → NoOp.</item>
        ///   <item>Stop: already Stopping → NoOp; transitional → Conflict; Idle with no
        ///     live ownership → NoOp; otherwise → Proceed.</item>
        ///   <item>Pause: transitional → Conflict; not Listening → NoOp; Listening but
        ///     already Recovering or holding a live subscription → NoOp; otherwise →
        ///     Proceed.</item>
        ///   <item>Resume: transitional → Conflict; no recognizer → NoOp (there is nothing
        ///     to resume); Idle or Paused with a recognizer → Proceed; anything else → NoOp.</item>
        /// </list>
        /// </summary>
        public static CaptureDecision Decide(CaptureContext context, CaptureOperation operation) => operation switch
        {
            CaptureOperation.Start => DecideStart(context),
            CaptureOperation.Stop => DecideStop(context),
            CaptureOperation.Pause => DecidePause(context),
            CaptureOperation.Resume => DecideResume(context),
            _ => throw new ArgumentOutOfRangeException(nameof(operation))
        };

        /// <summary>
        /// Starting from Listening or Paused is a NoOp, not a Conflict. Only an operation already
        /// in flight conflicts.
        /// </summary>
        private static CaptureDecision DecideStart(CaptureContext c)
        {
            if (IsTransitional(c.State))
                return CaptureDecision.Conflict;
            if (c.State == WakeWordState.Stopped)
                return CaptureDecision.Proceed;
            return CaptureDecision.NoOp;
        }

        private static CaptureDecision DecideStop(CaptureContext c)
        {
            // This is checked before IsTransitional, so a repeated Stop during Stopping is
            // silently ignored instead of being reported as a Conflict.
            if (c.State == WakeWordState.Stopping)
                return CaptureDecision.NoOp;
            if (IsTransitional(c.State))
                return CaptureDecision.Conflict;
            // Idle still proceeds to Stop if a recognizer or audio capture is held, so leftover
            // resources get torn down. HasPipelineSubscription is not considered here.
            if (c.State == WakeWordState.Stopped && !c.HasAudioCapture && !c.HasRecognizer)
                return CaptureDecision.NoOp;
            return CaptureDecision.Proceed;
        }

        private static CaptureDecision DecidePause(CaptureContext c)
        {
            if (IsTransitional(c.State))
                return CaptureDecision.Conflict;
            if (c.State != WakeWordState.Listening)
                return CaptureDecision.NoOp;
            // While recovering, or while a pipeline subscription is held, Pause is ignored even
            // though the state is Listening.
            if (c.Recovering || c.HasPipelineSubscription)
                return CaptureDecision.NoOp;
            return CaptureDecision.Proceed;
        }

        private static CaptureDecision DecideResume(CaptureContext c)
        {
            if (IsTransitional(c.State))
                return CaptureDecision.Conflict;
            // This is checked before state, so Idle or Paused without a recognizer is a NoOp
            // rather than Proceed.
            if (!c.HasRecognizer)
                return CaptureDecision.NoOp;
            // Resume from Listening is a NoOp, so calling it twice is harmless.
            if (c.State is not (WakeWordState.Stopped or WakeWordState.Paused))
                return CaptureDecision.NoOp;
            return CaptureDecision.Proceed;
        }
    }
}
