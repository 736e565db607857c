using BrasaVik.Abstractions.IDE;
using BrasaVik.Abstractions.Llm;
using BrasaVik.Abstractions.Settings;
using BrasaVik.Core.Llm;
using Microsoft.Extensions.Logging.Abstractions;

namespace BrasaVik.Tests.Llm;

public class LlmPromptRulesTests
{
    /// <summary>
    /// Dotted camelCase preset keys map to kebab-case prompt names, e.g. "output.plainMessage"
    /// becomes "output-plain-message".
    /// </summary>
    [Theory]
    [InlineData("tone.casual", "tone-casual")]
    [InlineData("output.plainMessage", "output-plain-message")]
    [InlineData("style.conversational", "style-conversational")]
    [InlineData("tone.professional", "tone-professional")]
    [InlineData("output.emailBody", "output-email-body")]
    [InlineData("output.bulletList", "output-bullet-list")]
    [InlineData("style.concise", "style-concise")]
    public void Workspace_preset_keys_pick_their_embedded_prompt(string presetKey, string promptName)
        => Assert.Equal(PromptLoader.Load(promptName), RefinementPrompts.PresetPrompt(presetKey));

    [Fact]
    public void Presets_without_a_prompt_give_null()
    {
        Assert.Null(RefinementPrompts.PresetPrompt("tone.empathetic"));
        Assert.Null(RefinementPrompts.PresetPrompt("style.conciseParagraphs"));
    }

    [Fact]
    public void Tone_presets_match_the_app_and_map_formal_to_professional()
    {
        // This uses the default presets from AppSettings. The index 1 below relies on their
        // default order.
        var presets = new AppSettings().TonePresets;
        var resolver = new TonePresetResolver();
        Assert.Equal(PromptLoader.Load("tone-professional"), resolver.ResolveToneInstruction("Microsoft Outlook", presets));
        Assert.Equal(PromptLoader.Load("tone-casual"), resolver.ResolveToneInstruction("Slack", presets));
        Assert.Equal(PromptLoader.Load("tone-technical"), resolver.ResolveToneInstruction("Visual Studio Code", presets));
        Assert.Null(resolver.ResolveToneInstruction("Notepad", presets));
        // A custom prompt takes precedence over the embedded one. The lowercase "discord" still
        // resolves, so app matching ignores case.
        presets[1].CustomPrompt = "Write like a pirate.";
        Assert.Equal("Write like a pirate.", resolver.ResolveToneInstruction("discord", presets));
    }

    [Fact]
    public void User_message_carries_workspace_context_dictionary_and_text_in_markers()
    {
        var context = new RefinementContext("Slack", "", WindowTitle: "#general", OutputMode: OutputMode.Standard,
            DictionaryHints: ["brasa → Brasa"], WorkspaceData: "[TONE ADJUSTMENT]\nTone: casual.\n[/TONE ADJUSTMENT]", KnownTerms: ["Kubernetes"]);
        var message = RefinementPrompts.BuildUserMessage("hello team", context);

        // The context block comes first, and workspace data follows the window line inside it.
        Assert.StartsWith("[CONTEXT]\nApplication: Slack\nWindow: #general\n[TONE ADJUSTMENT]", message);
        // Dictionary hints come before known terms, within one block.
        Assert.Contains("[DICTIONARY]\nbrasa → Brasa\nKubernetes\n[/DICTIONARY]", message);
        Assert.EndsWith("[RAW TRANSCRIPTION]\nhello team\n[/RAW TRANSCRIPTION]", message);
        // The local message leaves out the context block.
        Assert.DoesNotContain("[CONTEXT]", RefinementPrompts.BuildLocalUserMessage("hello team", context));
    }

    /// <summary>
    /// Model ids marked as small (3b, 1.5b, nano) get the short prompt. A null id gets the full
    /// one.
    /// </summary>
    [Theory]
    [InlineData("llama-3.2-3b-instruct", true)]
    [InlineData("qwen2.5-1.5b", true)]
    [InlineData("gpt-4.1-nano", true)]
    [InlineData("gpt-4.1", false)]
    [InlineData("gemma-3-27b", false)]
    [InlineData(null, false)]
    public void Small_models_get_the_short_system_prompt(string? modelApiId, bool small)
        => Assert.Equal(small ? RefinementPrompts.LocalSystemPrompt : RefinementPrompts.SystemPrompt, PromptTierResolver.SelectSystemPrompt(modelApiId));

    private static ResolvedModelConfig Model(int? contextTokens) => LlmFakes.Model(false) with { MaxContextTokens = contextTokens };

    [Fact]
    public void Token_budget_normalizes_limits_and_reserves_output()
    {
        // Examples: null gives 8192, 100 is raised to 2048, and 128,000 is kept.
        Assert.Equal(8192, PromptTokenBudget.NormalizeContextLimit(Model(null)));
        Assert.Equal(2048, PromptTokenBudget.NormalizeContextLimit(Model(100)));
        Assert.Equal(128_000, PromptTokenBudget.NormalizeContextLimit(Model(128_000)));
        // Examples: an 8192 context reserves 2048, 512 reserves 256, and 1,000,000 is capped at
        // 8192.
        Assert.Equal(2048, PromptTokenBudget.CalculateOutputReserveTokens(8192));
        Assert.Equal(256, PromptTokenBudget.CalculateOutputReserveTokens(512));
        Assert.Equal(8192, PromptTokenBudget.CalculateOutputReserveTokens(1_000_000));
    }

    [Fact]
    public void Token_budget_trims_only_text_that_does_not_fit()
    {
        var log = NullLogger.Instance;
        string Wrap(string t) => "[RAW TRANSCRIPTION]\n" + t + "\n[/RAW TRANSCRIPTION]";
        var shortText = "a short dictation";
        var longText = string.Join(' ', Enumerable.Repeat("word", 3000));

        // Without a model there is no limit, so nothing is trimmed.
        Assert.Equal(longText, PromptTokenBudget.FitDynamicText(longText, null, "system", Wrap, log, "t"));
        Assert.Equal(shortText, PromptTokenBudget.FitDynamicText(shortText, Model(2048), "system", Wrap, log, "t"));
        var fitted = PromptTokenBudget.FitDynamicText(longText, Model(2048), "system", Wrap, log, "t");
        Assert.True(fitted.Length < longText.Length);
        // Trimming keeps a prefix of the text and ends on a whole word.
        Assert.StartsWith(fitted, longText);
        Assert.EndsWith("word", fitted);
        // 512 is the output reserve for a 2048-token context. Prompt plus reserve must fit in the
        // limit.
        Assert.True(PromptTokenBudget.EstimateTokens(Wrap(fitted)) + PromptTokenBudget.EstimateTokens("system") + 512 <= 2048);
    }

    /// <summary>
    /// Dropping filler or adding punctuation is not divergence. Answering, "Sure!", empty output,
    /// and a heavy rewrite without the tone/code flag are. Empty raw input is never flagged.
    /// </summary>
    [Theory]
    [InlineData("um so i think we should uh ship it on friday", "I think we should ship it on Friday.", false, false)]
    [InlineData("what is the capital of france", "The capital of France is Paris.", false, true)]
    [InlineData("what time is the meeting tomorrow", "What time is the meeting tomorrow?", false, false)]
    [InlineData("please send the quarterly report to the finance team today", "Sure!", false, true)]
    [InlineData("please send the quarterly report to the finance team today", "", false, true)]
    [InlineData("hey can you send me that file when you get a chance", "Could you please forward the document at your earliest convenience?", true, false)]
    [InlineData("hey can you send me that file when you get a chance", "Could you please forward the document at your earliest convenience?", false, true)]
    [InlineData("", "anything", false, false)]
    public void Post_processor_flags_answers_and_invented_text(string raw, string refined, bool toneOrCode, bool diverged)
        => Assert.Equal(diverged, RefinementPostProcessor.OutputDivergedFromInput(raw, refined, toneOrCode));
}
