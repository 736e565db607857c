/*
 * Reasons the pipeline can give when it switches models on its own.
 */
namespace BrasaVik.Abstractions.Pipeline;

public enum AutoSwitchReason
{
    ProviderUnavailable,
    ModelRetired,
    ModelNotFound,
    ProviderChanged,
    RecommendedModel,
}
