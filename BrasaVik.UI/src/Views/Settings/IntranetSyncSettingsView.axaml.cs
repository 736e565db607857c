/*
 * Shows the view model's QR code PNG bytes in the QrImage control: once when a matching view model
 * becomes the data context, and again whenever it reports a QrCodeImage change.
 */
using System;
using System.ComponentModel;
using System.IO;
using Avalonia.Controls;
using Avalonia.Media.Imaging;
using BrasaVik.UI.ViewModels.Settings;

namespace BrasaVik.UI.Views.Settings;

public partial class IntranetSyncSettingsView : UserControl
{
    public IntranetSyncSettingsView()
    {
        InitializeComponent();
        DataContextChanged += OnDataContextChanged;
    }

    private void OnDataContextChanged(object? sender, EventArgs e)
    {
        if (DataContext is IntranetSyncSettingsViewModel vm)
        {
            vm.PropertyChanged += OnViewModelPropertyChanged;
            // Loads the current value right away, since no change event is raised for an image
            // that was set before subscribing.
            UpdateQrImage(vm.QrCodeImage);
        }
    }

    private void OnViewModelPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(IntranetSyncSettingsViewModel.QrCodeImage))
        {
            if (sender is IntranetSyncSettingsViewModel vm)
            {
                UpdateQrImage(vm.QrCodeImage);
            }
        }
    }

    private void UpdateQrImage(byte[]? pngBytes)
    {
        var image = this.FindControl<Image>("QrImage");
        // Without a control named QrImage, the update does nothing.
        if (image is null)
        {
            return;
        }

        // Null or empty bytes clear the shown image instead of trying to decode them.
        if (pngBytes is null || pngBytes.Length == 0)
        {
            image.Source = null;
            return;
        }

        // The stream is disposed when the method returns, so the Bitmap is built from it before
        // then.
        using var ms = new MemoryStream(pngBytes);
        image.Source = new Bitmap(ms);
    }
}
