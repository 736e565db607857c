/*
 * Seeds a starter command mapping for each template flagged SeedByDefault that the registry has
 * not yet recorded. A template is marked seeded only after its mapping is added. If adding throws
 * ArgumentException, which the catch treats as a duplicate phrase, the template is marked seeded
 * anyway so it is not retried. Any other failure is logged and left unmarked so the next launch
 * retries it. Cancellation is not caught here and ends the run.
 */
using BrasaVik.Abstractions.WakeWord;
using Microsoft.Extensions.Logging;

namespace BrasaVik.Core.WakeWord;

/// <summary>
/// Creates a starter <see cref="CommandMapping"/> for each
/// <see cref="CommandTemplate.SeedByDefault"/> template the first time we see
/// that template. Subsequent launches check the registry and skip.
/// </summary>
public sealed class DefaultMappingSeeder : IDefaultMappingSeeder
{
    private readonly ICommandTemplateService _templates;
    private readonly ICommandMappingService _mappings;
    private readonly ISeededTemplateRegistry _registry;
    private readonly ILogger<DefaultMappingSeeder> _logger;

    public DefaultMappingSeeder(
        ICommandTemplateService templates,
        ICommandMappingService mappings,
        ISeededTemplateRegistry registry,
        ILogger<DefaultMappingSeeder> logger)
    {
        _templates = templates;
        _mappings = mappings;
        _registry = registry;
        _logger = logger;
    }

    public async Task SeedAsync(CancellationToken cancellationToken = default)
    {
        // Read once before the loop; each template below is checked against this snapshot.
        var seeded = await _registry.GetSeededIdsAsync(cancellationToken);

        foreach (var template in _templates.GetAll())
        {
            if (!template.SeedByDefault)
            {
                continue;
            }
            if (seeded.Contains(template.Id))
            {
                continue;
            }

            try
            {
                var mapping = _templates.Instantiate(template);
                await _mappings.AddMappingAsync(mapping);
                // Marking after AddMappingAsync means a failed add leaves the template unmarked
                // and retryable.
                await _registry.MarkSeededAsync(template.Id, cancellationToken);
                _logger.LogInformation("Seeded template '{Id}' as new mapping", template.Id);
            }
            catch (ArgumentException ex)
            {
                // Phrase already exists in the user's list. Record as seeded so we
                // don't keep retrying - the user already has something equivalent.
                _logger.LogInformation(ex, "Template '{Id}' phrase already exists; recording as seeded", template.Id);
                // Nested so that a failed mark is only logged and the loop still moves on to the
                // remaining templates.
                try
                {
                    await _registry.MarkSeededAsync(template.Id, cancellationToken);
                }
                catch (Exception markEx)
                {
                    _logger.LogWarning(markEx, "Failed to mark template '{Id}' as seeded after duplicate-phrase skip", template.Id);
                }
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                // OperationCanceledException is excluded by the filter, so cancellation stops all
                // seeding rather than being logged per template.
                _logger.LogWarning(ex, "Failed to seed template '{Id}' — will retry on next launch", template.Id);
            }
        }
    }
}
