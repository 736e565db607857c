/*
 * Exposes the log directory path to other components.
 */
namespace BrasaVik.Core.Diagnostics;

public interface ILogPathProvider
{
    string LogDirectory { get; }
}
