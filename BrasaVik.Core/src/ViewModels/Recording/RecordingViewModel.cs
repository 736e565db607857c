using System;
using BrasaVik.Abstractions.Asr;

namespace BrasaVik.Core.ViewModels.Recording;

/// <summary>
/// One selectable workspace.
/// </summary>
public sealed record WorkspaceOption(Guid? Id, string Name);

/// <summary>
/// One selectable transcription language; <see cref="Auto"/> has no code.
/// </summary>
public sealed record LanguageOption(string Code, string DisplayName)
{
    /// <summary>
    /// Each access builds a new instance, but record equality still makes two Auto values compare
    /// equal.
    /// </summary>
    public static LanguageOption Auto => new(Code: null!, DisplayName: "Auto");
}

// SizeBytes is a byte count (`int` would cap at ~2GB).
/// <summary>
/// One selectable speech model, local or cloud.
/// </summary>
public sealed record ModelOption(WhisperModelSize Size, string DisplayName, Guid Id, bool IsDownloaded, bool IsCloud = false, long SizeBytes = 0)
{
    /// <summary>
    /// DisplayName, annotated for a local model that is not downloaded yet.
    /// </summary>
    public string Label => IsCloud
        ? DisplayName
        : !IsDownloaded ? $"{DisplayName} · downloads on first use" : DisplayName;

    /// <summary>
    /// Cloud models count as downloaded, so Label never adds the download note, and Size is left at
    /// its default value.
    /// </summary>
    public static ModelOption Cloud(Guid id, string displayName) => new(default, displayName, id, IsDownloaded: true, IsCloud: true);
}

/// <summary>
/// One selectable speaker count; a null Count means "not specified".
/// </summary>
public sealed record SpeakerCountOption(int? Count, string Label);
