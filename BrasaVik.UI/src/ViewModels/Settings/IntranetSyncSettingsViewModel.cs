/*
 * Backs the intranet sync settings page by copying the sync server's running state and port into
 * bindable properties and saving the enable and auto-start flags through the settings service. One
 * command starts the server if needed, asks the pairing service for a payload and encodes it as a
 * QR PNG. The paired-device list shows only devices that are not revoked. It is reloaded after a
 * device is revoked and after each paired, pull or push activity the server reports. The
 * constructor subscribes to that activity but leaves the list empty; LoadAsync reads the saved
 * auto-start flag and fills the list.
 */
using System.Collections.ObjectModel;
using System.Text.Json;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using BrasaVik.Abstractions.IntranetSync;
using BrasaVik.Abstractions.Localization;
using BrasaVik.Abstractions.Settings;
using Microsoft.Extensions.Logging;

namespace BrasaVik.UI.ViewModels.Settings;

/// <summary>
/// 内网同步设置视图模型。
/// </summary>
public partial class IntranetSyncSettingsViewModel : ViewModelBase
{
    private readonly IIntranetSyncServer _syncServer;
    private readonly IDevicePairingService _pairingService;
    private readonly ISettingsService _settingsService;
    private readonly ILocalizationService _loc;
    private readonly ILogger<IntranetSyncSettingsViewModel> _logger;

    /// <summary>服务器监听端口展示文本。</summary>
    public string ServerPortDisplay => _loc.GetString("settings.sync.port", ServerPort);

    [ObservableProperty]
    private bool _isEnabled;

    [ObservableProperty]
    private bool _isServerRunning;

    [ObservableProperty]
    private bool _autoStartOnLaunch;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ServerPortDisplay))]
    private int _serverPort;

    [ObservableProperty]
    private bool _isQrVisible;

    [ObservableProperty]
    private byte[]? _qrCodeImage;

    /// <summary>已配对设备列表。</summary>
    public ObservableCollection<PairedDeviceViewModel> PairedDevices { get; } = [];

    public IntranetSyncSettingsViewModel(
        IIntranetSyncServer syncServer,
        IDevicePairingService pairingService,
        ISettingsService settingsService,
        ILocalizationService loc,
        ILogger<IntranetSyncSettingsViewModel> logger)
    {
        _syncServer = syncServer;
        _pairingService = pairingService;
        _settingsService = settingsService;
        _loc = loc;
        _logger = logger;

        // 初始化状态
        IsServerRunning = _syncServer.IsRunning;
        ServerPort = _syncServer.Port;
        // IsEnabled comes from the live server state, not from the saved IntranetSyncEnabled
        // setting.
        IsEnabled = _syncServer.IsRunning;

        // 监听同步活动
        _syncServer.SyncActivityOccurred += OnSyncActivity;
    }

    public async Task LoadAsync()
    {
        var settings = _settingsService.LoadSync();
        IsServerRunning = _syncServer.IsRunning;
        ServerPort = _syncServer.Port;
        IsEnabled = _syncServer.IsRunning;
        // Of these values, only the auto-start flag comes from saved settings; the others are read
        // from the server.
        AutoStartOnLaunch = settings.IntranetSyncAutoStart;

        await RefreshPairedDevicesAsync();
    }

    [RelayCommand]
    private async Task ToggleEnabled()
    {
        try
        {
            // The branch depends on the server's actual state, not on IsEnabled, so the command
            // always flips whatever the server is currently doing.
            var wasRunning = _syncServer.IsRunning;
            _logger.LogInformation("[ToggleEnabled] Called. ServerIsRunning={ServerRunning}, IsEnabled={IsEnabled}", wasRunning, IsEnabled);

            if (!wasRunning)
            {
                _logger.LogInformation("[ToggleEnabled] Server not running → starting");
                // The setting is saved before StartAsync runs; if starting throws, the saved flag
                // stays true while the catch block resets the properties to the server's real
                // state.
                var currentSettings = _settingsService.LoadSync();
                currentSettings.IntranetSyncEnabled = true;
                _settingsService.SaveSync(currentSettings, nameof(IntranetSyncSettingsViewModel), SettingsChangeKind.IntranetSync, nameof(ToggleEnabled));
                await _syncServer.StartAsync();
                _logger.LogInformation("[ToggleEnabled] Server started on port {Port}", _syncServer.Port);
            }
            else
            {
                _logger.LogInformation("[ToggleEnabled] Server running → stopping");
                var currentSettings = _settingsService.LoadSync();
                currentSettings.IntranetSyncEnabled = false;
                _settingsService.SaveSync(currentSettings, nameof(IntranetSyncSettingsViewModel), SettingsChangeKind.IntranetSync, nameof(ToggleEnabled));
                await _syncServer.StopAsync();
                _logger.LogInformation("[ToggleEnabled] Server stopped");
            }

            // The values are read back from the server after the call so the properties show the
            // real outcome, and the port is read again in case starting changed it.
            IsEnabled = _syncServer.IsRunning;
            IsServerRunning = _syncServer.IsRunning;
            ServerPort = _syncServer.Port;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to toggle intranet sync server");
            ShowErrorToast(_loc.GetString("settings.sync.toast.toggleFailed", ex.Message));
            // On failure both flags are reset to the server's state, but ServerPort keeps its
            // earlier value.
            IsEnabled = _syncServer.IsRunning;
            IsServerRunning = _syncServer.IsRunning;
        }
    }

    [RelayCommand]
    private void ToggleAutoStart()
    {
        var currentSettings = _settingsService.LoadSync();
        // The binding has already updated AutoStartOnLaunch when this runs, so the command saves
        // the property's current value instead of inverting it.
        currentSettings.IntranetSyncAutoStart = AutoStartOnLaunch;
        _settingsService.SaveSync(currentSettings, nameof(IntranetSyncSettingsViewModel), SettingsChangeKind.IntranetSync, nameof(ToggleAutoStart));
        _logger.LogInformation("Intranet sync auto-start set to {AutoStart}", AutoStartOnLaunch);
    }

    [RelayCommand]
    private async Task GenerateQrCode()
    {
        try
        {
            // IsBusy is cleared in the finally block, so it drops even when starting, pairing or
            // encoding throws.
            IsBusy = true;
            // 确保服务器已启动
            if (!_syncServer.IsRunning)
            {
                await _syncServer.StartAsync();
                IsEnabled = true;
                IsServerRunning = true;
                ServerPort = _syncServer.Port;
            }

            // The payload is turned into an anonymous object with camelCase keys, and the expiry
            // is written in the round-trip "O" format, which keeps its offset or UTC marker.
            var payload = await _pairingService.GeneratePairingQrAsync();

            // 将 QR 载荷序列化为 JSON 并生成 QR 码图片
            var json = JsonSerializer.Serialize(new
            {
                instanceId = payload.InstanceId,
                endpoint = payload.Endpoint,
                token = payload.Token,
                expiresAt = payload.ExpiresAt.ToString("O"),
                ecdhPublicKey = payload.EcdhPublicKey,
                version = payload.Version
            });

            // The whole JSON text becomes the QR content, and the QR is only shown after encoding
            // succeeds, so a failure leaves any earlier QR state as it was.
            QrCodeImage = GenerateQrPng(json);
            IsQrVisible = true;

            _logger.LogInformation("QR code generated for pairing (expires {ExpiresAt})", payload.ExpiresAt);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to generate QR code");
            ShowErrorToast(_loc.GetString("settings.sync.toast.qrFailed", ex.Message));
        }
        finally
        {
            IsBusy = false;
        }
    }

    [RelayCommand]
    private async Task RevokeDevice(string deviceId)
    {
        try
        {
            await _pairingService.RevokeDeviceAsync(deviceId);
            _logger.LogInformation("Revoked device {DeviceId}", deviceId);
            // The list is reloaded only after a successful revoke, and because the reload skips
            // revoked devices, the revoked row disappears.
            await RefreshPairedDevicesAsync();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to revoke device {DeviceId}", deviceId);
            ShowErrorToast(_loc.GetString("settings.sync.toast.revokeFailed", ex.Message));
        }
    }

    [RelayCommand]
    private void DismissQrCode()
    {
        IsQrVisible = false;
        // Clearing the bytes drops the image, so showing the QR again needs a new GenerateQrCode
        // run.
        QrCodeImage = null;
    }

    private async Task RefreshPairedDevicesAsync()
    {
        try
        {
            var devices = await _pairingService.GetPairedDevicesAsync();
            // The list is cleared only after the fetch succeeds, so a failed fetch keeps the
            // previous rows, and the error is logged without a toast.
            PairedDevices.Clear();
            foreach (var device in devices.Where(d => !d.IsRevoked))
            {
                PairedDevices.Add(new PairedDeviceViewModel
                {
                    DeviceId = device.DeviceId,
                    DeviceName = device.DeviceName,
                    Platform = device.Platform,
                    PairedAtUtc = device.PairedAtUtc,
                    LastSyncAtUtc = device.LastSyncAtUtc
                });
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to load paired devices");
        }
    }

    /// <summary>
    /// Posting to the Avalonia UI thread keeps changes to the bound PairedDevices collection on
    /// that thread, whatever thread raises the event. Activities other than paired, pull and push
    /// cause no reload.
    /// </summary>
    private void OnSyncActivity(object? sender, IntranetSyncEventArgs e)
    {
        // 在 UI 线程刷新设备列表
        Dispatcher.UIThread.Post(async () =>
        {
            // A pairing adds a row; a pull or push changes the row's last sync time.
            if (e.Action is "paired" or "pull" or "push")
            {
                // The posted lambda is not awaited by anyone, but RefreshPairedDevicesAsync
                // catches and logs its own exceptions.
                await RefreshPairedDevicesAsync();
            }
        });
    }

    /// <summary>
    /// 生成 QR 码 PNG 图片（byte[]）。
    /// 直接输出 PNG 编码，无需第三方图像处理库。
    /// </summary>
    private static byte[] GenerateQrPng(string text)
    {
        using var generator = new QRCoder.QRCodeGenerator();
        // Error-correction level M lets a scanner recover roughly 15 percent of damaged codewords.
        var data = generator.CreateQrCode(text, QRCoder.QRCodeGenerator.ECCLevel.M);

        // 直接生成 PNG 字节流，适配 Avalonia Bitmap
        var png = new QRCoder.PngByteQRCode(data);
        // Each QR module is drawn 10 pixels wide, and true adds the quiet-zone border around the
        // code.
        return png.GetGraphic(10, true);
    }
}
