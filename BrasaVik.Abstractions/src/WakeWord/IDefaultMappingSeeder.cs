/*
 * Declares a single cancellable, asynchronous seeding step for default mappings.
 */
namespace BrasaVik.Abstractions.WakeWord;

public interface IDefaultMappingSeeder
{
    Task SeedAsync(CancellationToken cancellationToken = default);
}
