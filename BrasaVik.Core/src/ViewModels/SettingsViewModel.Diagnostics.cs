/*
 * Diagnostic dialog states: checks, voice and wake-word tests, confirmation, sending, then success
 * or error.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using BrasaVik.Abstractions.Diagnostics;
using BrasaVik.Core.Diagnostics;

namespace BrasaVik.Core.ViewModels;

public enum DiagnosticDialogState
{
    RunningChecks,
    VoiceTest,
    WakeWordTest,
    Confirmation,
    Sending,
    Success,
    Error,
}
