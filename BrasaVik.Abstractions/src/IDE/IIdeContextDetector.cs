using AppContext = BrasaVik.Abstractions.Context.AppContext;

namespace BrasaVik.Abstractions.IDE;

/// <summary>
/// Classifies the focused app as IDE, terminal or neither.
/// </summary>
public interface IIdeContextDetector
{
    IdeContext DetectContext(AppContext app);
}
