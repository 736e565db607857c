namespace BrasaVik.Core.ViewModels;

/// <summary>What the add-vocabulary dialog hands back: the accepted bulk text and the terms refused as too long.</summary>
public sealed record VocabularyAddSubmission(string AcceptedText, IReadOnlyList<string> RejectedTerms);
