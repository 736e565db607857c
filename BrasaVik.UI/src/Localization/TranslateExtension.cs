using Avalonia.Data;
using Avalonia.Markup.Xaml;
using BrasaVik.Abstractions.Localization;
using Microsoft.Extensions.DependencyInjection;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace BrasaVik.UI.Localization;

/// <summary>
/// XAML markup extension that provides localized strings.
/// Usage: <c>{loc:Translate Key=i18n.settings.title}</c>
/// </summary>
public class TranslateExtension : MarkupExtension
{
    public string Key { get; set; } = string.Empty;

    public TranslateExtension() { }

    public TranslateExtension(string key) => Key = key;

    public override object ProvideValue(IServiceProvider serviceProvider)
    {
        // An empty key yields blank text rather than a lookup.
        if (string.IsNullOrEmpty(Key))
            return string.Empty;

        var locService = App.Services?.GetService<ILocalizationService>();
        // Without a service the key itself is shown, and it stays static because no binding is
        // created.
        if (locService == null)
            return Key;

        var localizedString = new LocalizedString(locService, Key);
        // Returning a binding, not a string, lets the text update when the language changes.
        return new Binding(nameof(LocalizedString.Value)) { Source = localizedString, Mode = BindingMode.OneWay };
    }
}

/// <summary>
/// Observable wrapper for a localized string key that automatically
/// raises <see cref="PropertyChanged"/> when the language changes.
/// </summary>
public sealed class LocalizedString : INotifyPropertyChanged
{
    private readonly ILocalizationService _locService;
    private readonly string _key;

    public LocalizedString(ILocalizationService locService, string key)
    {
        _locService = locService;
        _key = key;

        // The service holds a reference to this wrapper through the handler, so each wrapper lives
        // as long as the service; nothing unsubscribes.
        _locService.LanguageChanged += OnLanguageChanged;
    }

    public string Value => _locService.GetString(_key);

    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>
    /// Only a change notification is raised; Value re-reads GetString when the binding fetches it.
    /// </summary>
    private void OnLanguageChanged(object? sender, EventArgs e)
    {
        // Marshal to UI thread — LanguageChanged may fire from background thread
        Avalonia.Threading.Dispatcher.UIThread.Post(() =>
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Value))));
    }
}
