/*
 * Loads an app's icon on demand and exposes it as a bindable bitmap. Icon bytes supplied with the
 * item are used first. Otherwise the static cache keyed by identifier is checked, and only then is
 * the installed-app service asked, with a static semaphore limiting concurrent fetches. A separate
 * static class picks platform-specific hint text.
 */
using System.Runtime.InteropServices;
using Avalonia.Media.Imaging;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using BrasaVik.Abstractions.SystemIntegration;

namespace BrasaVik.UI.Controls.AppPicker;

public partial class AppItemViewModel : ObservableObject
{
    [ObservableProperty] private Bitmap? _icon;
    [ObservableProperty] private bool _isSelected;
    [ObservableProperty] private bool _iconLoaded;

    public string Name { get; init; } = "";
    public string Identifier { get; init; } = "";
    public byte[]? IconData { get; init; }
    internal IInstalledAppService? AppService { get; init; }

    public async Task LoadIconAsync()
    {
        // IconLoaded is set before any await, so a repeat call returns at once, even while the
        // first is still running; a failed fetch is never retried.
        if (IconLoaded || AppService is null) return;
        IconLoaded = true;

        // If icon data was provided, use it directly
        if (IconData is { Length: > 0 })
        {
            SetBitmapFromBytes(IconData);
            return;
        }

        // Check cache first
        var cached = AppPickerViewModel.GetCachedIcon(Identifier);
        if (cached is not null)
        {
            SetBitmapFromBytes(cached);
            return;
        }

        await AppPickerViewModel.IconLoadSemaphore.WaitAsync();
        try
        {
            // Re-check cache after acquiring semaphore
            cached = AppPickerViewModel.GetCachedIcon(Identifier);
            if (cached is not null)
            {
                SetBitmapFromBytes(cached);
                return;
            }

            var bytes = await AppService.GetAppIconAsync(Identifier);
            AppPickerViewModel.CacheIcon(Identifier, bytes);
            if (bytes is not null)
                SetBitmapFromBytes(bytes);
        }
        finally
        {
            // Releasing in finally keeps a throwing fetch from holding its slot and stalling other
            // items.
            AppPickerViewModel.IconLoadSemaphore.Release();
        }
    }

    private void SetBitmapFromBytes(byte[] data)
    {
        try
        {
            using var ms = new MemoryStream(data);
            // If the bytes fail to decode, the exception is swallowed and Icon keeps its earlier
            // value.
            Icon = new Bitmap(ms);
        }
        catch { /* icon decode failed — keep placeholder */ }
    }
}

public static class PlatformAppHints
{
    /// <summary>
    /// The platform checks run once, when the class is first used; any platform other than Windows
    /// or macOS gets the Linux-style example.
    /// </summary>
    public static string IdentifierExample { get; } =
        RuntimeInformation.IsOSPlatform(OSPlatform.Windows) ? "e.g. notepad.exe or C:\\Path\\App.exe" :
        RuntimeInformation.IsOSPlatform(OSPlatform.OSX) ? "e.g. com.apple.Safari" :
        "e.g. firefox or /usr/bin/firefox";

    public static string IdentifierLabel { get; } =
        RuntimeInformation.IsOSPlatform(OSPlatform.Windows) ? "File path:" : "Identifier:";

    /// <summary>
    /// The browse option is hidden only on macOS, where the example identifier is not a path.
    /// </summary>
    public static bool ShowIdentifierBrowse { get; } =
        !RuntimeInformation.IsOSPlatform(OSPlatform.OSX);
}
