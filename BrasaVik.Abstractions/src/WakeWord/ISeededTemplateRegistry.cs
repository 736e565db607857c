/*
 * Tracks seeded template ids as a string set, read through GetSeededIdsAsync and marked one id at
 * a time through MarkSeededAsync.
 */
using System.Threading;
using System.Threading.Tasks;

namespace BrasaVik.Abstractions.WakeWord;

public interface ISeededTemplateRegistry
{
    Task<IReadOnlySet<string>> GetSeededIdsAsync(CancellationToken cancellationToken = default);
    Task MarkSeededAsync(string templateId, CancellationToken cancellationToken = default);
}
