/*
 * Immutable record naming one audio device by id and display name, flagging whether it is the
 * default.
 */
namespace BrasaVik.Abstractions.Audio;

public record AudioDevice(
    string Id,
    string Name,
    bool IsDefault
);
