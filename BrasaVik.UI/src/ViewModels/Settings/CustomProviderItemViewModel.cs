/*
 * Backs one editable entry in a settings list of custom AI providers. It holds the provider
 * fields, a list of model lines and the inputs for a model line not yet added. LoadFrom fills it
 * from stored provider and model records, the commands edit it, and ToProvider turns the fields
 * back into a provider record. Save and the connection test both run Validate first, which can
 * move a pending model entry into Models. Save, Delete and Cancel only raise events, so
 * subscribers do the persisting and removing; TestResult and TestSuccess carry both test outcomes
 * and validation errors.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using BrasaVik.Abstractions.Settings;
using BrasaVik.Core.Pipeline;

namespace BrasaVik.UI.ViewModels.Settings;

public partial class CustomProviderItemViewModel : ObservableObject
{
    [ObservableProperty]
    private string _name = string.Empty;

    [ObservableProperty]
    private string _apiBaseUrl = string.Empty;

    [ObservableProperty]
    private string _apiKey = string.Empty;

    /// <summary>
    /// Also used as the HTTP timeout of the connection test.
    /// </summary>
    [ObservableProperty]
    private int _timeoutSeconds = 30;

    /// <summary>
    /// Kept as text; GetTemperature parses it, and blank or unparsable text means no temperature.
    /// </summary>
    [ObservableProperty]
    private string _temperatureText = string.Empty;

    [ObservableProperty]
    private bool _isEditing;

    [ObservableProperty]
    private bool _isTesting;

    [ObservableProperty]
    private string? _testResult;

    [ObservableProperty]
    private bool _testSuccess;

    [ObservableProperty]
    private ObservableCollection<ProviderModelLineItem> _models = new();

    [ObservableProperty]
    private string _newModelId = string.Empty;

    /// <summary>
    /// A value of -1 means no type is chosen; AddModel then adds nothing, and Validate rejects a
    /// pending model ID.
    /// </summary>
    [ObservableProperty]
    private int _newModelCapabilityIndex = -1;

    [ObservableProperty]
    private string _newModelTemperatureText = string.Empty;

    [ObservableProperty]
    private int _newModelMaxContextTokens = 50000;

    /// <summary>
    /// NewModelType is computed from this index and has no backing field, so its change
    /// notification must be raised by hand.
    /// </summary>
    partial void OnNewModelCapabilityIndexChanged(int value)
    {
        OnPropertyChanged(nameof(NewModelType));
    }

    /// <summary>
    /// Index 0, 1 and 2 map to the entries of ModelTypeOptions; setting an unknown or null string
    /// yields index -1, which clears the choice.
    /// </summary>
    public string? NewModelType
    {
        get => NewModelCapabilityIndex >= 0 && NewModelCapabilityIndex < ModelTypeOptions.Count
            ? ModelTypeOptions[NewModelCapabilityIndex]
            : null;
        set
        {
            var index = value is not null ? ModelTypeOptions.IndexOf(value) : -1;
            NewModelCapabilityIndex = index;
        }
    }

    [ObservableProperty]
    private int _selectedPresetIndex;

    partial void OnSelectedPresetIndexChanged(int value)
    {
        OnPropertyChanged(nameof(SelectedPreset));
    }

    public string? SelectedPreset
    {
        get => SelectedPresetIndex >= 0 && SelectedPresetIndex < PresetOptions.Count
            ? PresetOptions[SelectedPresetIndex]
            : null;
        set
        {
            var index = value is not null ? PresetOptions.IndexOf(value) : -1;
            // Unlike NewModelType, an unknown or null preset falls back to index 0, and
            // ApplyPreset leaves the fields alone for that index.
            SelectedPresetIndex = index >= 0 ? index : 0;
        }
    }

    /// <summary>
    /// Filled by the caller; its order must match the case numbers in ApplyPreset.
    /// </summary>
    public List<string> PresetOptions { get; set; } = new();
    public static List<string> ModelTypeOptions { get; } = new() { "Text", "Audio", "Both" };

    public event EventHandler? SaveRequested;
    public event EventHandler? DeleteRequested;
    public event EventHandler? CancelRequested;

    /// <summary>
    /// Each new instance gets a fresh ID, which LoadFrom replaces with the stored provider's ID.
    /// </summary>
    public Guid Id { get; set; } = Guid.NewGuid();
    public bool IsNew { get; set; }

    public ModelCapability DefaultCapability { get; set; }

    public CustomProviderItemViewModel()
    {
    }

    [RelayCommand]
    private void AddModel()
    {
        // The method adds nothing when the ID is blank, when no type is chosen, or when the ID
        // matches an existing line ignoring case, so "Model-A" is skipped if "model-a" is present.
        var modelId = NewModelId.Trim();
        if (string.IsNullOrWhiteSpace(modelId))
            return;

        if (NewModelCapabilityIndex < 0)
            return;

        if (Models.Any(m => string.Equals(m.ModelId, modelId, StringComparison.OrdinalIgnoreCase)))
            return;

        // Index 0, and any index not listed, gives TextProcessing.
        var capabilities = NewModelCapabilityIndex switch
        {
            1 => ModelCapability.SpeechRecognition,
            2 => ModelCapability.Both,
            _ => ModelCapability.TextProcessing
        };

        Models.Add(new ProviderModelLineItem
        {
            ModelId = modelId,
            DisplayName = modelId,
            Capabilities = capabilities,
            TemperatureText = NewModelTemperatureText.Trim(),
            MaxAudioSeconds = capabilities.HasFlag(ModelCapability.SpeechRecognition)
                ? BatchAudioChunker.GetDefaultMaxAudioSeconds(modelId)
                : 30,
            MaxContextTokens = Math.Clamp(NewModelMaxContextTokens, 50_000, 1_000_000),
            IsNew = true
        });

        // Clearing the inputs stops Validate from treating the same entry as pending and adding it
        // again.
        NewModelId = string.Empty;
        NewModelCapabilityIndex = -1;
        NewModelTemperatureText = string.Empty;
        NewModelMaxContextTokens = 50_000;
    }

    [RelayCommand]
    private void RemoveModel(ProviderModelLineItem item)
    {
        Models.Remove(item);
    }

    [RelayCommand]
    private void ApplyPreset()
    {
        // Index 0 and any index above 5 change nothing.
        switch (SelectedPresetIndex)
        {
            case 1: // OpenAI
                Name = "OpenAI";
                ApiBaseUrl = "https://api.openai.com/v1";
                break;
            case 2: // Groq
                Name = "Groq";
                ApiBaseUrl = "https://api.groq.com/openai/v1";
                break;
            case 3: // Anthropic
                Name = "Anthropic";
                ApiBaseUrl = "https://api.anthropic.com/v1";
                break;
            case 4: // Azure OpenAI
                Name = "Azure OpenAI";
                ApiBaseUrl = "https://<unique_id>.openai.azure.com/openai/v1";
                break;
            case 5: // Custom
                // The base URL is emptied, so Validate rejects Save until the user enters one.
                Name = "Custom";
                ApiBaseUrl = string.Empty;
                break;
        }
    }

    [RelayCommand]
    private void Save()
    {
        if (!Validate())
            return;

        // Nothing is stored here; the subscriber reads this view model and persists it.
        SaveRequested?.Invoke(this, EventArgs.Empty);
    }

    [RelayCommand]
    private async Task TestConnectionAsync()
    {
        // Validate can add the pending model line, so a test can also change Models.
        if (!Validate())
            return;

        IsTesting = true;
        TestResult = "Testing...";
        TestSuccess = false;

        try
        {
            using var httpClient = new HttpClient();
            // A zero or negative value makes this setter throw, and the general catch below
            // reports that as an error.
            httpClient.Timeout = TimeSpan.FromSeconds(TimeoutSeconds);

            httpClient.DefaultRequestHeaders.Add("Authorization", $"Bearer {ApiKey}");

            // Dropping a trailing slash keeps a base URL ending in "/v1/" from becoming
            // ".../v1//models".
            var baseUrl = ApiBaseUrl.TrimEnd('/');
            var modelsUrl = $"{baseUrl}/models";

            var response = await httpClient.GetAsync(modelsUrl);

            // Any 2xx status counts as success; the response body is not read.
            if (response.IsSuccessStatusCode)
            {
                TestResult = "Connection successful";
                TestSuccess = true;
            }
            else
            {
                TestResult = $"HTTP {(int)response.StatusCode}: {response.ReasonPhrase}";
            }
        }
        catch (TaskCanceledException)
        {
            // HttpClient reports its timeout as a TaskCanceledException, which is caught before
            // the more general handlers.
            TestResult = "Connection timed out";
        }
        catch (HttpRequestException ex)
        {
            TestResult = $"Connection failed: {ex.Message}";
        }
        catch (Exception ex)
        {
            TestResult = $"Error: {ex.Message}";
        }
        finally
        {
            // Runs on every path, so the testing flag never stays set after a failure.
            IsTesting = false;
        }
    }

    /// <summary>
    /// Checks run in order and the first failure wins; its message goes into TestResult, so Save
    /// errors show where test results show.
    /// </summary>
    private bool Validate()
    {
        if (string.IsNullOrWhiteSpace(Name))
        {
            TestResult = "Name is required";
            TestSuccess = false;
            return false;
        }

        if (string.IsNullOrWhiteSpace(ApiBaseUrl))
        {
            TestResult = "API Base URL is required";
            TestSuccess = false;
            return false;
        }

        if (string.IsNullOrWhiteSpace(ApiKey))
        {
            TestResult = "API Key is required";
            TestSuccess = false;
            return false;
        }

        // Auto-flush pending model input into Models list before validating
        if (!string.IsNullOrWhiteSpace(NewModelId))
        {
            if (NewModelCapabilityIndex < 0)
            {
                TestResult = "Please select a type for the pending model, then click Add";
                TestSuccess = false;
                return false;
            }
            // If the pending ID duplicates an existing line, AddModel adds nothing and leaves the
            // inputs filled.
            AddModel();
        }

        if (Models.Count == 0)
        {
            TestResult = "At least one model is required. Enter a model ID, select a type, and click Add.";
            TestSuccess = false;
            return false;
        }

        return true;
    }

    [RelayCommand]
    private void Delete()
    {
        DeleteRequested?.Invoke(this, EventArgs.Empty);
    }

    [RelayCommand]
    private void Cancel()
    {
        CancelRequested?.Invoke(this, EventArgs.Empty);
    }

    [RelayCommand]
    private void Edit()
    {
        IsEditing = true;
    }

    public void LoadFrom(AiProvider provider, IReadOnlyList<AiModel> models)
    {
        Id = provider.Id;
        Name = provider.Name;
        ApiBaseUrl = provider.ApiBaseUrl;
        TimeoutSeconds = provider.TimeoutSeconds;
        // Invariant culture matches the parse in GetTemperature, so a value such as 0.7
        // round-trips without a comma decimal separator.
        TemperatureText = provider.Temperature?.ToString(CultureInfo.InvariantCulture) ?? string.Empty;
        IsNew = false;

        // Replacing the whole collection raises a change notification for Models; a missing audio
        // limit becomes 30, and a missing context size becomes 50000 within the same range
        // AddModel uses.
        Models = new ObservableCollection<ProviderModelLineItem>(
            models.Select(m => new ProviderModelLineItem
            {
                Id = m.Id,
                ModelId = m.ModelId,
                DisplayName = m.DisplayName,
                Capabilities = m.Capabilities,
                TemperatureText = m.Temperature?.ToString(CultureInfo.InvariantCulture) ?? string.Empty,
                MaxAudioSeconds = m.MaxAudioSeconds ?? 30,
                MaxContextTokens = Math.Clamp(m.MaxContextTokens ?? 50_000, 50_000, 1_000_000),
                IsNew = false
            }));
    }

    public double? GetTemperature()
    {
        if (string.IsNullOrWhiteSpace(TemperatureText))
            return null;

        // Only an invariant-format number parses: "0.7" gives 0.7, while "0,7" gives null because
        // NumberStyles.Float does not allow group separators.
        return double.TryParse(TemperatureText, NumberStyles.Float, CultureInfo.InvariantCulture, out var value)
            ? value
            : null;
    }

    public AiProvider ToProvider()
    {
        // Only provider-level fields are copied; model lines stay in Models for the caller to read
        // separately.
        return new AiProvider
        {
            Id = Id,
            Name = Name,
            ApiBaseUrl = ApiBaseUrl,
            TimeoutSeconds = TimeoutSeconds,
            Temperature = GetTemperature()
        };
    }
}
