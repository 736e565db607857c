/*
 * Declares a disposable hook whose whole run is one awaitable RunAsync task.
 */
namespace BrasaVik.Abstractions.SystemIntegration;

public interface ISupervisedHook : IDisposable
{
    Task RunAsync();
}
