using BrasaVik.Abstractions.IDE;
using BrasaVik.Core.IDE;
using AppContext = BrasaVik.Abstractions.Context.AppContext;

namespace BrasaVik.Tests.Pipeline;

public class IdeContextDetectorTests
{
    /// <summary>
    /// The process name fills both the first and fourth AppContext arguments; the third stays
    /// empty.
    /// </summary>
    private static IdeContext Detect(string process, string title, string role = "") =>
        new IdeContextDetector().DetectContext(new AppContext(process, title, "", process, role));

    [Fact]
    public void Editor_window_gives_the_active_file_and_its_language()
    {
        // The file name comes from the first " — " segment of the title and the language from its
        // extension.
        var ide = Detect("Code", "Program.cs — BrasaVik — Visual Studio Code");
        Assert.Equal((true, false, "Program.cs", "C#", OutputMode.Standard),
            (ide.IsIde, ide.IsTerminal, ide.ActiveFileName, ide.DetectedLanguage, ide.OutputMode));
    }

    [Fact]
    public void Chat_panel_in_an_editor_switches_to_ide_chat()
    {
        // The role string, not the title, marks the chat input that switches to IdeChat.
        Assert.Equal(OutputMode.IdeChat, Detect("Cursor", "Chat — project", "AXTextArea chat input").OutputMode);
    }

    [Fact]
    public void Terminals_are_not_ides_and_other_apps_are_neither()
    {
        var terminal = Detect("WindowsTerminal", "pwsh");
        Assert.Equal((false, true), (terminal.IsIde, terminal.IsTerminal));
        var mail = Detect("Thunderbird", "Inbox - Mail");
        Assert.Equal((false, false, null), (mail.IsIde, mail.IsTerminal, mail.ActiveFileName));
    }
}
