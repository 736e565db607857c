using System.Text.RegularExpressions;

namespace BrasaVik.Core.Diagnostics;

/// <summary>
/// Masks personal data in log lines and report text: e-mail addresses, API keys and tokens,
/// home-directory paths and the current user name.
/// </summary>
public static class DiagnosticTextSanitizer
{
    static readonly Regex Email = new(@"[\w.+-]+@[\w-]+(\.[\w-]+)+", RegexOptions.Compiled);
    static readonly Regex Bearer = new(@"(?i)\bBearer\s+[\w\-.~+/=]+", RegexOptions.Compiled);
    static readonly Regex KeyValue = new(@"(?i)\b(api[_-]?key|access[_-]?token|refresh[_-]?token|token|secret|password|license[_-]?key)(\s*[""']?\s*[:=]\s*[""']?)[^\s""',;&]+", RegexOptions.Compiled);
    static readonly Regex KeyLike = new(@"\b(sk|pk|rk)-[A-Za-z0-9_\-]{16,}|\beyJ[\w-]{10,}\.[\w-]{10,}\.[\w-]+", RegexOptions.Compiled);
    static readonly Regex HomePath = new(@"(?i)([A-Z]:\\Users\\|/Users/|/home/)[^\\/\s""']+", RegexOptions.Compiled);

    public static string Scrub(string text)
    {
        if (string.IsNullOrEmpty(text)) return text;
        text = Email.Replace(text, "<email>");
        text = Bearer.Replace(text, "Bearer <redacted>");
        text = KeyValue.Replace(text, m => m.Groups[1].Value + m.Groups[2].Value + "<redacted>");
        text = KeyLike.Replace(text, "<redacted>");
        var user = Environment.UserName;
        // Very short names would mask ordinary words, so only names of three or more letters are replaced.
        if (user.Length >= 3)
            text = Regex.Replace(text, $@"\b{Regex.Escape(user)}\b", "<user>", RegexOptions.IgnoreCase);
        text = HomePath.Replace(text, m => m.Groups[1].Value + "<user>");
        return text;
    }
}
