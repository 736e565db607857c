using System;
using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using BrasaVik.Abstractions.Settings;

namespace BrasaVik.UI.ViewModels.Settings;

/// <summary>
/// Single line in the model editor. Line identity is stable for the editor session;
/// ModelId/DisplayName are edited in place.
/// </summary>
public partial class ProviderModelLineItem : ObservableObject
{
    /// <summary>Stable per-line identity. Not persisted.</summary>
    public Guid Id { get; set; } = Guid.NewGuid();

    /// <summary>Set true for newly added rows.</summary>
    public bool IsNew { get; set; }

    [ObservableProperty]
    private ModelCapability _capabilities;

    /// <summary>True when this line can serve audio transcription.</summary>
    public bool IsAsrCapable => (Capabilities & ModelCapability.SpeechRecognition) != 0;

    /// <summary>
    /// Bindable index into the (Text, Audio, Both) ComboBox. Kept in sync with Capabilities.
    /// </summary>
    public int CapabilityIndex
    {
        // Any capability other than exactly Audio or Both, including combined or unknown flags,
        // reads as index 0 (Text).
        get => Capabilities switch
        {
            ModelCapability.SpeechRecognition => 1,
            ModelCapability.Both => 2,
            _ => 0,
        };
        set
        {
            // Indexes outside 1 and 2, such as -1 from a ComboBox with no selection, fall back to
            // Text.
            Capabilities = value switch
            {
                1 => ModelCapability.SpeechRecognition,
                2 => ModelCapability.Both,
                _ => ModelCapability.TextProcessing,
            };
            // These notifications are raised by hand because CapabilityIndex, ModelType and
            // IsAsrCapable are computed from Capabilities.
            OnPropertyChanged(nameof(CapabilityIndex));
            OnPropertyChanged(nameof(ModelType));
            OnPropertyChanged(nameof(IsAsrCapable));
        }
    }

    /// <summary>
    /// String twin of CapabilityIndex.
    /// </summary>
    public string ModelType
    {
        get => CapabilityIndex switch
        {
            1 => "Audio",
            2 => "Both",
            _ => "Text",
        };
        set
        {
            // Matching is exact and case-sensitive, so "audio" or any unknown string becomes Text.
            CapabilityIndex = value switch
            {
                "Audio" => 1,
                "Both" => 2,
                _ => 0,
            };
        }
    }

    [ObservableProperty]
    private string _modelId = string.Empty;

    [ObservableProperty]
    private string _displayName = string.Empty;

    [ObservableProperty]
    private string _temperatureText = string.Empty;

    [ObservableProperty]
    private int _maxAudioSeconds = 30;

    [ObservableProperty]
    private int _maxContextTokens = 50000;

    /// <summary>
    /// Parses TemperatureText as a double (invariant culture). Returns null for blank or
    /// unparseable input.
    /// </summary>
    public double? GetTemperature()
    {
        if (string.IsNullOrWhiteSpace(TemperatureText))
        {
            return null;
        }

        // Invariant culture means "0.7" parses everywhere, while "0,7" is rejected and yields
        // null.
        if (!double.TryParse(TemperatureText, NumberStyles.Float, CultureInfo.InvariantCulture, out var value))
        {
            return null;
        }

        return value;
    }

    /// <summary>
    /// Clamps MaxContextTokens to [50000, 100000] for built-in providers, [50000, 1000000]
    /// for custom.
    /// </summary>
    public int GetClampedMaxContextTokens(bool isBuiltIn = false)
    {
        var upper = isBuiltIn
            ? 100000
            : 1000000;

        // Values below 50000 are raised to 50000; for example 200000 becomes 100000 for a built-in
        // provider but stays 200000 for a custom one.
        return Math.Clamp(MaxContextTokens, 50000, upper);
    }
}
