using CommunityToolkit.Mvvm.ComponentModel;
using BrasaVik.Abstractions.Recording;

namespace BrasaVik.Core.ViewModels.Recording;

/// <summary>ViewModel for one row of the meeting "Speakers" view — an editable display label.</summary>
public sealed partial class SpeakerEditViewModel : ObservableObject
{
    public SpeakerEditViewModel(int speakerId, string label, SpeakerOrigin origin)
    {
        SpeakerId = speakerId;
        // Assigns the backing field directly so construction raises no property-changed
        // notification.
        _label = label;
        Origin = origin;
    }

    /// <summary>The per-session sequential speaker id (0-based).</summary>
    public int SpeakerId { get; }

    /// <summary>The display label shown on rows/headers (a Person's assigned name, else "Speaker N").</summary>
    [ObservableProperty] private string _label;

    /// <summary>How the speaker was derived (from live diarization or file processing).</summary>
    public SpeakerOrigin Origin { get; }
}
