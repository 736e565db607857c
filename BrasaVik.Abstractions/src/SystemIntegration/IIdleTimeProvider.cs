/*
 * Returns the current idle time as a TimeSpan.
 */
namespace BrasaVik.Abstractions.SystemIntegration;

public interface IIdleTimeProvider
{
    TimeSpan GetIdleTime();
}
