using CommunityToolkit.Mvvm.ComponentModel;
using BrasaVik.Abstractions.Localization;
using BrasaVik.Core.Asr;

namespace BrasaVik.Core.ViewModels;

public sealed partial class AddVocabularyDialogViewModel : ObservableObject
{
    /// <summary>
    /// Optional; when absent, TermTooLongMessage always falls back to the built-in English text.
    /// </summary>
    private readonly ILocalizationService? _localizationService;

    public AddVocabularyDialogViewModel(ILocalizationService? localizationService = null)
    {
        _localizationService = localizationService;
    }

    [ObservableProperty]
    private string _text = string.Empty;

    public string ValidationMessage { get; private set; }
        = string.Empty;

    public bool HasValidationMessage => ValidationMessage.Length > 0;

    /// <summary>
    /// Parses and validates the bulk text. Returns <c>null</c> when the text cannot be accepted
    /// yet (e.g. a term exceeds the length cap); in that case <see cref="ValidationMessage"/> is set.
    /// </summary>
    public VocabularyAddSubmission? TryBuildSubmission()
    {
        // Terms over the cap are split out and do not block the rest. Mixed input still yields a
        // submission, and the rejected terms travel with it in the second argument.
        var (keep, tooLong) = VocabularyTermValidation.Split(GlobalVocabularyViewModel.ParseBulkText(Text));
        // Only an input where every parsed term is too long is refused. Empty text gives two empty
        // lists and falls through to an empty submission.
        if (keep.Count == 0 && tooLong.Count > 0)
        {
            SetValidationMessage(TermTooLongMessage());
            return null;
        }

        // A successful build clears any earlier message so the dialog does not keep showing a
        // stale error.
        SetValidationMessage(string.Empty);
        return new VocabularyAddSubmission(
            string.Join(Environment.NewLine, keep.Select(GlobalVocabularyViewModel.FormatBulkLine)),
            tooLong.Select(entry => entry.Term).ToList());
    }

    private string TermTooLongMessage()
    {
        var localized = _localizationService?.GetString(
            "settings.vocabulary.termTooLong",
            50);
        // A missing or blank localization result falls back to the English text, so the message
        // shown is never empty.
        if (!string.IsNullOrWhiteSpace(localized))
            return localized;

        return $"Vocabulary terms are limited to {50} characters.";
    }

    private void SetValidationMessage(string message)
    {
        // The equality check skips the notifications when nothing changed, so typing does not
        // raise redundant change events on every keystroke.
        if (string.Equals(ValidationMessage, message, StringComparison.Ordinal))
            return;

        ValidationMessage = message;
        OnPropertyChanged(nameof(ValidationMessage));
        // HasValidationMessage is computed from ValidationMessage and has no setter, so it must be
        // raised by hand alongside it.
        OnPropertyChanged(nameof(HasValidationMessage));
    }

    partial void OnTextChanged(string value)
    {
        // Clear stale validation as soon as the user edits, without waiting for a save attempt.
        SetValidationMessage(string.Empty);
    }
}
