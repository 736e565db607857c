/*
 * Runs audio samples in place through an ordered chain of filters: a biquad lowpass, a
 * DeepFilterNet filter, then any platform filters supplied by DI. Initialize must run before
 * processing. It loads settings and enables or disables the two built-in filters. It then
 * configures every filter for the sample rate, and only after that does ProcessInPlace start
 * applying the chain.
 */
using System;
using System.Linq;
using BrasaVik.Abstractions.Audio;
using BrasaVik.Abstractions.Settings;
using Microsoft.Extensions.Logging;

namespace BrasaVik.Core.Audio;

/// <summary>
/// 플랫폼별 필터는 DI 로 주입된 IAudioFilter[] 에서 선택한다.
/// </summary>
public sealed class AudioFilterPipeline : IAudioFilterPipeline
{
    private readonly ISettingsService _settingsService;
    private readonly ILogger<AudioFilterPipeline> _logger;

    private readonly IAudioFilter[] _filters;

    // Dispose 대상 수명 관리는 DeepFilterNetFilter 에만 한정한다.
    private readonly DeepFilterNetFilter _deepFilterNetFilter;

    private volatile bool _initialized;

    public AudioFilterPipeline(
        ISettingsService settingsService,
        ILogger<AudioFilterPipeline> logger,
        IDeepFilterModelManager deepFilterModelManager,
        ILogger<DeepFilterNetFilter> deepFilterLogger,
        IEnumerable<IAudioFilter>? platformFilters = null)
    {
        _settingsService = settingsService;
        _logger = logger;

        _deepFilterNetFilter = new DeepFilterNetFilter(deepFilterModelManager, deepFilterLogger);

        // The order is fixed: lowpass first, DeepFilterNet second, then platform filters in
        // injection order. _lowpassFilter is already set here although declared below, because
        // field initializers run before the constructor body.
        var ordered = new List<IAudioFilter> { _lowpassFilter, _deepFilterNetFilter };
        if (platformFilters != null)
            ordered.AddRange(platformFilters);
        _filters = ordered.ToArray();
    }

    public void Initialize(int sampleRate)
    {
        // Cleared first so that ProcessInPlace leaves audio untouched while the filters are being
        // reconfigured.
        _initialized = false;

        var settings = _settingsService.LoadSync();

        // These settings are applied to filter instances held in _filters before they are
        // initialized.
        _lowpassFilter.IsEnabled = settings.AudioProcessing.LowpassFilterEnabled;

        _deepFilterNetFilter.IsEnabled = settings.AudioProcessing.DeepFilterEnabled;
        // Strength is clamped to 0..1, e.g. 1.5 becomes 1 and -0.2 becomes 0.
        _deepFilterNetFilter.Strength = Math.Clamp(settings.AudioProcessing.DeepFilterStrength, 0f, 1f);

        foreach (var f in _filters)
            f.Initialize(sampleRate);

        var activeFilters = string.Join(", ",
            _filters.Where(f => f.IsEnabled).Select(f => f.Name));

        _logger.LogInformation(
            "Audio filter pipeline initialized (sampleRate={SampleRate}Hz, active=[{ActiveFilters}])",
            sampleRate,
            activeFilters.Length > 0 ? activeFilters : "none");

        _initialized = true;
    }

    private readonly BiquadLowpassFilter _lowpassFilter = new();

    public void ProcessInPlace(float[] samples, int count)
    {
        // Until Initialize completes, samples pass through unchanged.
        if (!_initialized) return;

        foreach (var f in _filters)
            f.ProcessInPlace(samples, count);
    }

    public void Reset()
    {
        foreach (var f in _filters)
            f.Reset();
    }

    public void Dispose()
    {
        _deepFilterNetFilter.Dispose();
    }
}
