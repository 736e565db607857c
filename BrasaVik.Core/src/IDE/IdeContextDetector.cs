using BrasaVik.Abstractions.IDE;
using AppContext = BrasaVik.Abstractions.Context.AppContext;

namespace BrasaVik.Core.IDE;

/// <summary>
/// Recognises editors and terminals from the process/bundle name, and the active file and its
/// language from the window title ("file.ext — project — Editor"). A chat panel focused inside an
/// IDE switches the output to IdeChat.
/// </summary>
public sealed class IdeContextDetector : IIdeContextDetector
{
    private static readonly string[] IdeMarkers =
    {
        "code", "vscodium", "cursor", "windsurf", "zed", "devenv", "rider", "idea", "pycharm", "webstorm", "goland",
        "clion", "phpstorm", "rubymine", "android studio", "studio64", "xcode", "sublime", "fleet", "eclipse", "neovide"
    };

    private static readonly string[] TerminalMarkers =
    {
        "terminal", "iterm", "warp", "alacritty", "kitty", "wezterm", "hyper", "konsole", "xterm", "tilix",
        "windowsterminal", "wt.exe", "cmd.exe", "powershell", "pwsh", "conhost", "ghostty", "foot"
    };

    private static readonly Dictionary<string, string> Languages = new(StringComparer.OrdinalIgnoreCase)
    {
        [".cs"] = "C#", [".py"] = "Python", [".js"] = "JavaScript", [".jsx"] = "JavaScript", [".ts"] = "TypeScript",
        [".tsx"] = "TypeScript", [".java"] = "Java", [".kt"] = "Kotlin", [".go"] = "Go", [".rs"] = "Rust",
        [".cpp"] = "C++", [".cc"] = "C++", [".h"] = "C/C++", [".c"] = "C", [".swift"] = "Swift", [".rb"] = "Ruby",
        [".php"] = "PHP", [".sql"] = "SQL", [".sh"] = "Shell", [".ps1"] = "PowerShell", [".md"] = "Markdown",
        [".html"] = "HTML", [".css"] = "CSS", [".json"] = "JSON", [".yaml"] = "YAML", [".yml"] = "YAML",
        [".xml"] = "XML", [".axaml"] = "XAML", [".xaml"] = "XAML", [".dart"] = "Dart", [".scala"] = "Scala"
    };

    public IdeContext DetectContext(AppContext app)
    {
        // Both names are lowercased together because all markers are lowercase.
        string process = (app.BundleIdOrProcessName + " " + app.ActiveAppName).ToLowerInvariant();
        // Terminals use plain substring matching and take precedence: a terminal is never also an
        // IDE.
        bool isTerminal = TerminalMarkers.Any(process.Contains);
        // IDE markers need letter boundaries, so "code" does not match inside a longer word such
        // as "barcode".
        bool isIde = !isTerminal && IdeMarkers.Any(m => ContainsWord(process, m));
        string? fileName = isIde ? FileNameFromTitle(app.WindowTitle) : null;
        // GetExtension includes the dot, which matches the keys; the lookup ignores case.
        string? language = fileName != null && Languages.TryGetValue(Path.GetExtension(fileName), out var lang) ? lang : null;
        // && binds tighter than ||. Chat mode applies when the focused role says chat, or when the
        // title says chat and no file was found.
        bool chat = isIde && (app.FocusedElementRole ?? "").Contains("chat", StringComparison.OrdinalIgnoreCase)
            || isIde && (app.WindowTitle ?? "").Contains("chat", StringComparison.OrdinalIgnoreCase) && fileName == null;
        return new IdeContext(isIde, isTerminal, language, fileName, chat ? OutputMode.IdeChat : OutputMode.Standard);
    }

    private static bool ContainsWord(string haystack, string word)
    {
        int i = haystack.IndexOf(word, StringComparison.Ordinal);
        return i >= 0 && (i == 0 || !char.IsLetter(haystack[i - 1])) && (i + word.Length == haystack.Length || !char.IsLetter(haystack[i + word.Length]));
    }

    private static string? FileNameFromTitle(string? title)
    {
        if (string.IsNullOrWhiteSpace(title))
        {
            return null;
        }
        // The title is split on space-padded em dash, en dash or hyphen. For "●Program.cs — App —
        // Editor" this gives "Program.cs".
        string first = title.Split(new[] { " — ", " – ", " - " }, StringSplitOptions.None)[0].Trim().TrimStart('●', '*', ' ');
        // A candidate without an extension or with invalid file name characters is not taken as a
        // file.
        return Path.HasExtension(first) && first.IndexOfAny(Path.GetInvalidFileNameChars()) < 0 ? first : null;
    }
}
