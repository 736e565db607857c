/*
 * Ways to split speakers: by audio channel, by ML model, or both.
 */
namespace BrasaVik.Abstractions.Recording;

public enum DiarizationStrategy
{
    ChannelOnly,
    MlOnly,
    Hybrid
}
