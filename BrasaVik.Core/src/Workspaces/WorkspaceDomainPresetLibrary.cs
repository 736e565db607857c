/*
 * Holds the fixed list of domain presets the wizard offers and finds one by its key. Each preset
 * is four strings: an identifier and three localization keys. All is built once when the class is
 * first used and is shared by every caller, and GetByKey searches that same list in order.
 */
using BrasaVik.Abstractions.Workspaces;

namespace BrasaVik.Core.Workspaces;

/// <summary>
/// Fixed library of named domain presets the workspace wizard lists.
/// The set is a hand-curated 18 presets defined in code; each preset
/// refers to localization keys for its display name, content and
/// vocabulary.
/// </summary>
public static class WorkspaceDomainPresetLibrary
{
    /// <summary>
    /// Callers get the presets in the order written here, which is the order a list built from All
    /// shows them.
    /// </summary>
    public static IReadOnlyList<WorkspaceDomainPreset> All { get; } =
    [
        new()
        {
            // Every entry follows one pattern: for a Key of "domain.X", the display name is
            // "wizard.domain.X", and ".content" and ".vocab" are appended for the other two keys.
            // For example, X = legal gives "wizard.domain.legal.vocab". The strings are typed out
            // by hand rather than built from X, so nothing here detects a key that breaks the
            // pattern.
            Key = "domain.softwareEngineering",
            DisplayNameKey = "wizard.domain.softwareEngineering",
            ContentKey = "wizard.domain.softwareEngineering.content",
            VocabulariesKey = "wizard.domain.softwareEngineering.vocab",
        },
        new()
        {
            Key = "domain.projectManagement",
            DisplayNameKey = "wizard.domain.projectManagement",
            ContentKey = "wizard.domain.projectManagement.content",
            VocabulariesKey = "wizard.domain.projectManagement.vocab",
        },
        new()
        {
            Key = "domain.legal",
            DisplayNameKey = "wizard.domain.legal",
            ContentKey = "wizard.domain.legal.content",
            VocabulariesKey = "wizard.domain.legal.vocab",
        },
        new()
        {
            Key = "domain.healthcare",
            DisplayNameKey = "wizard.domain.healthcare",
            ContentKey = "wizard.domain.healthcare.content",
            VocabulariesKey = "wizard.domain.healthcare.vocab",
        },
        new()
        {
            Key = "domain.finance",
            DisplayNameKey = "wizard.domain.finance",
            ContentKey = "wizard.domain.finance.content",
            VocabulariesKey = "wizard.domain.finance.vocab",
        },
        new()
        {
            Key = "domain.marketing",
            DisplayNameKey = "wizard.domain.marketing",
            ContentKey = "wizard.domain.marketing.content",
            VocabulariesKey = "wizard.domain.marketing.vocab",
        },
        new()
        {
            Key = "domain.customerSupport",
            DisplayNameKey = "wizard.domain.customerSupport",
            ContentKey = "wizard.domain.customerSupport.content",
            VocabulariesKey = "wizard.domain.customerSupport.vocab",
        },
        new()
        {
            Key = "domain.academicResearch",
            DisplayNameKey = "wizard.domain.academicResearch",
            ContentKey = "wizard.domain.academicResearch.content",
            VocabulariesKey = "wizard.domain.academicResearch.vocab",
        },
        new()
        {
            Key = "domain.humanResources",
            DisplayNameKey = "wizard.domain.humanResources",
            ContentKey = "wizard.domain.humanResources.content",
            VocabulariesKey = "wizard.domain.humanResources.vocab",
        },
        new()
        {
            Key = "domain.dataScience",
            DisplayNameKey = "wizard.domain.dataScience",
            ContentKey = "wizard.domain.dataScience.content",
            VocabulariesKey = "wizard.domain.dataScience.vocab",
        },
        new()
        {
            Key = "domain.productManagement",
            DisplayNameKey = "wizard.domain.productManagement",
            ContentKey = "wizard.domain.productManagement.content",
            VocabulariesKey = "wizard.domain.productManagement.vocab",
        },
        new()
        {
            Key = "domain.sales",
            DisplayNameKey = "wizard.domain.sales",
            ContentKey = "wizard.domain.sales.content",
            VocabulariesKey = "wizard.domain.sales.vocab",
        },
        new()
        {
            Key = "domain.realEstate",
            DisplayNameKey = "wizard.domain.realEstate",
            ContentKey = "wizard.domain.realEstate.content",
            VocabulariesKey = "wizard.domain.realEstate.vocab",
        },
        new()
        {
            Key = "domain.journalism",
            DisplayNameKey = "wizard.domain.journalism",
            ContentKey = "wizard.domain.journalism.content",
            VocabulariesKey = "wizard.domain.journalism.vocab",
        },
        new()
        {
            Key = "domain.education",
            DisplayNameKey = "wizard.domain.education",
            ContentKey = "wizard.domain.education.content",
            VocabulariesKey = "wizard.domain.education.vocab",
        },
        new()
        {
            Key = "domain.cybersecurity",
            DisplayNameKey = "wizard.domain.cybersecurity",
            ContentKey = "wizard.domain.cybersecurity.content",
            VocabulariesKey = "wizard.domain.cybersecurity.vocab",
        },
        new()
        {
            Key = "domain.devops",
            DisplayNameKey = "wizard.domain.devops",
            ContentKey = "wizard.domain.devops.content",
            VocabulariesKey = "wizard.domain.devops.vocab",
        },
        new()
        {
            Key = "domain.accounting",
            DisplayNameKey = "wizard.domain.accounting",
            ContentKey = "wizard.domain.accounting.content",
            VocabulariesKey = "wizard.domain.accounting.vocab",
        },
    ];

    /// <summary>
    /// Compares with ==, which is ordinal and case-sensitive, so "Domain.legal" returns null. An
    /// unknown key also returns null. If two presets shared a key, the earlier one would win.
    /// </summary>
    public static WorkspaceDomainPreset? GetByKey(string key) =>
        All.FirstOrDefault(p => p.Key == key);
}
