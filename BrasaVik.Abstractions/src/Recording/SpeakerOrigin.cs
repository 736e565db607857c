/*
 * Where a speaker label came from: mic, system audio, clustering, or assumption.
 */
namespace BrasaVik.Abstractions.Recording;

public enum SpeakerOrigin
{
    Mic,
    System,
    Clustered,
    Assumed
}
