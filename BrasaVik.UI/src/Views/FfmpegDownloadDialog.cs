/*
 * Runs an ffmpeg install through the given provisioner as soon as the window opens. It shows the
 * reported progress fraction and phase, then closes itself and exposes success or an error
 * message. RunAsync shows the dialog modally and reads Succeeded and ErrorMessage once it has
 * closed. One cancellation source is shared by the Cancel button and window closing.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Threading;
using BrasaVik.Abstractions.Transcription;

namespace BrasaVik.UI.Views
{
    public partial class FfmpegDownloadDialog : Window
    {
        private readonly IFfmpegProvisioner _provisioner;
        private readonly CancellationTokenSource _cts = new CancellationTokenSource();

        public bool Succeeded { get; private set; }

        public string ErrorMessage { get; private set; }

        /// <summary>
        /// Without a provisioner, Opened is never subscribed, so no install starts.
        /// </summary>
        public FfmpegDownloadDialog()
        {
            InitializeComponent();
            _provisioner = null;
        }

        public FfmpegDownloadDialog(IFfmpegProvisioner provisioner) : this()
        {
            _provisioner = provisioner;
            Opened += OnOpened;
        }

        private async void OnOpened(object sender, EventArgs e)
        {
            var progress = new Progress<FfmpegDownloadProgress>(p =>
            {
                Dispatcher.UIThread.Post(() =>
                {
                    // Fractions outside 0..1 are pinned to the bar's range, e.g. 1.3 shows as 1.
                    Progress.Value = Math.Clamp(p.Fraction, 0d, 1d);
                    PhaseText.Text = p.Phase;
                });
            });

            try
            {
                await _provisioner.EnsureInstalledAsync(progress, _cts.Token);
                Succeeded = true;
            }
            catch (OperationCanceledException)
            {
                // Cancellation leaves ErrorMessage null, so RunAsync returns (false, null).
                Succeeded = false;
            }
            catch (Exception ex)
            {
                Succeeded = false;
                ErrorMessage = ex.Message;
            }
            finally
            {
                // Closing on every outcome is what lets ShowDialog, and so RunAsync, complete.
                Dispatcher.UIThread.Post(Close);
            }
        }

        public static async Task<(bool, string)> RunAsync(Window owner, IFfmpegProvisioner provisioner)
        {
            var dialog = new FfmpegDownloadDialog(provisioner);
            await dialog.ShowDialog(owner);
            return (dialog.Succeeded, dialog.ErrorMessage);
        }

        private void OnCancelClick(object sender, RoutedEventArgs e)
        {
            _cts.Cancel();
            CancelButton.IsEnabled = false;
            PhaseText.Text = "Cancelling…";
        }

        protected override void OnClosed(EventArgs e)
        {
            base.OnClosed(e);
            try
            {
                // Closing the window any other way also cancels an install still in progress.
                _cts.Cancel();
            }
            catch (ObjectDisposedException)
            {
            }
            _cts.Dispose();
        }
    }
}
