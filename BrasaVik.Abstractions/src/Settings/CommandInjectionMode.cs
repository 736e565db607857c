/*
 * Commands are delivered as injected text or as simulated keystrokes.
 */
namespace BrasaVik.Abstractions.Settings;

public enum CommandInjectionMode
{
    TextInjection,
    KeystrokeSimulation
}
