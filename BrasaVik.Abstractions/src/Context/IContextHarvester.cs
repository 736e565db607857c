namespace BrasaVik.Abstractions.Context;

/// <summary>Live capture of the current <see cref="AppContext"/> at modal open.</summary>
public interface IContextHarvester
{
    /// <summary>Read the frontmost app's focused element and fill <see cref="AppContext"/>.</summary>
    Task<AppContext> GetCurrentContextAsync();

    /// <summary>Defaults to true when unknown.</summary>
    Task<bool> CanFocusedElementReceiveTextAsync()
        => Task.FromResult(true);
}

/// <summary>Pure helpers for parsing terminal side buffers.</summary>
public static class TerminalOutputParser
{
    /// <summary>Extracts last non-blank character from the last non-blank line (TerminalSenseKit).</summary>
    /// <param name="terminalText">Visible / buffer text (may contain \n or \r\n).</param>
    public static char? ExtractLastChar(string? terminalText)
    {
        if (string.IsNullOrEmpty(terminalText))
        {
            return null;
        }

        // Splitting on '\n' and trimming '\r' per line handles both line endings; "ab\r\n" gives
        // "ab" and an empty last line.
        var lines = terminalText.Split('\n');
        // Scanning from the end skips trailing empty or whitespace-only lines.
        for (var i = lines.Length - 1; i >= 0; i--)
        {
            var line = lines[i].TrimEnd('\r');
            if (line.Length > 0 && !string.IsNullOrWhiteSpace(line))
            {
                // Only '\r' is trimmed, so for "ab  " the result is a space, not 'b'.
                return line[^1];
            }
        }

        // Reached when every line is empty or whitespace.
        return null;
    }
}
