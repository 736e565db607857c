/*
 * Extracts text from a file path; CanHandle checks whether a file extension is handled.
 */
using System.Threading.Tasks;

namespace BrasaVik.Abstractions.Workspaces;

public interface IWorkspaceContentExtractor
{
    Task<string> ExtractTextAsync(string filePath);
    bool CanHandle(string fileExtension);
}
