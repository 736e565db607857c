/*
 * Makes sure the speech-detection and noise-suppression models exist before they are used.
 * EnsureRequiredModelsAsync first tries each model manager's local install path, then lists what
 * is still missing, asks the user for consent in a dialog on the UI thread, and either downloads
 * the models with a progress window or runs each model's decline action. Each missing model is
 * wrapped in a MissingModel record holding its own download and decline delegates, so the consent
 * and download steps never touch the manager types directly. Services are looked up optionally, so
 * an unregistered manager is skipped. Both dialogs are owned by a visible SettingsWindow when
 * there is one.
 */
using BrasaVik.Abstractions.Audio;
using BrasaVik.Core.Services;
using BrasaVik.UI.Views;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using Microsoft.Extensions.DependencyInjection;
using Serilog;
using BrasaVik.Abstractions.Settings;

namespace BrasaVik.UI.Services;

/// <summary>
/// Extracts the bundled models that ship with the installer and handles a consented network download
/// for the small set that still requires network access on first run.
/// </summary>
public class ModelDownloadOrchestrator
{
    /// <summary>
    /// Every lookup goes through GetService, which yields null for an unregistered service, so each
    /// model step skips that service rather than throwing.
    /// </summary>
    private readonly IServiceProvider _services;

    public ModelDownloadOrchestrator(IServiceProvider services)
    {
        _services = services;
    }

    public async Task EnsureRequiredModelsAsync()
    {
        await ExtractEmbeddedModelsAsync();

        // Collected only after the extraction attempt, so a model that step installed is not
        // offered for download.
        var missing = await CollectMissingModelsAsync();
        if (missing.Count == 0)
            return;

        // Sum of the planned sizes, e.g. 2 MB and 8 MB make 10 MB. It is shown in the dialog and
        // used as the progress denominator.
        var totalSize = missing.Sum(m => m.SizeBytes);
        var modelList = string.Join("\n", missing.Select(m => $"• {m.Name} — {m.Description}"));

        // The await finishes only when the user picks a button or closes the dialog, because the
        // dialog's task is completed from its event handlers.
        var consented = await Dispatcher.UIThread.InvokeAsync(() =>
            ShowConsentDialog(modelList, totalSize));

        if (!consented)
        {
            // Decline actions run one after another. For speech detection it does nothing; for
            // noise suppression it turns the feature off and saves the settings.
            foreach (var decline in missing.Select(m => m.OnDeclined))
                await decline();
            return;
        }

        await DownloadModelsWithProgress(missing);
        // Runs even if some downloads failed or were cancelled; the reload itself checks
        // IsModelDownloaded and does nothing when the file is still absent.
        await ReloadVadModelIfDownloaded();
    }

    /// <summary>
    /// Each manager is tried only when its model is absent. A thrown exception is logged and
    /// swallowed, so the model stays missing and is picked up by the consent step.
    /// </summary>
    private async Task ExtractEmbeddedModelsAsync()
    {
        var vadManager = _services.GetService<IVadModelManager>();
        if (vadManager is not null && !vadManager.IsModelDownloaded())
        {
            try
            {
                // Called with no progress reporter and no cancellation token. On success the
                // running VAD service is reloaded at once.
                await vadManager.DownloadModelAsync(null, default);
                await ReloadVadModelIfDownloaded();
            }
            catch (Exception ex)
            {
                Log.Warning(ex, "Embedded Silero VAD extraction failed; falling back to a consented network download");
            }
        }

        var dfManager = _services.GetService<IDeepFilterModelManager>();
        if (dfManager is not null && !dfManager.IsModelDownloaded())
        {
            try
            {
                // The return value is ignored; whether extraction worked is seen later through
                // IsModelDownloaded.
                dfManager.TryExtractEmbeddedModel(null);
            }
            catch (Exception ex)
            {
                Log.Warning(ex, "Embedded DeepFilterNet extraction failed; falling back to a consented network download");
            }
        }
    }

    /// <summary>
    /// Speech detection is listed whenever it is absent. Noise suppression is listed only when it
    /// is absent, a settings service exists and the feature is enabled in the saved settings.
    /// </summary>
    private async Task<List<MissingModel>> CollectMissingModelsAsync()
    {
        var missing = new List<MissingModel>();

        var vadManager = _services.GetService<IVadModelManager>();
        if (vadManager is not null && !vadManager.IsModelDownloaded())
        {
            missing.Add(new MissingModel(
                Name: "Voice Activity Detection",
                Description: "Detects when you are speaking",
                SizeBytes: vadManager.ModelSizeBytes,
                Download: (p, ct) => vadManager.DownloadModelAsync(p, ct),
                OnDeclined: () => Task.CompletedTask));
        }

        var dfManager = _services.GetService<IDeepFilterModelManager>();
        var settingsService = _services.GetService<ISettingsService>();
        if (dfManager is not null && !dfManager.IsModelDownloaded() && settingsService is not null)
        {
            // Settings are loaded only on this path, and the same instance is captured by the
            // decline closure below.
            var settings = await settingsService.LoadAsync();
            if (settings.AudioProcessing.DeepFilterEnabled)
            {
                missing.Add(new MissingModel(
                    Name: "Noise Suppression",
                    Description: "Removes background noise for cleaner transcription",
                    SizeBytes: dfManager.ModelSizeBytes,
                    Download: (p, ct) => dfManager.DownloadModelAsync(p, ct),
                    OnDeclined: async () =>
                    {
                        // Mutates the captured settings object and saves it. This also runs after
                        // a failed download, so a failed download turns the feature off as well.
                        settings.AudioProcessing.DeepFilterEnabled = false;
                        await settingsService.SaveAsync(settings, "System", SettingsChangeKind.Factory, nameof(CollectMissingModelsAsync));
                    }));
            }
        }

        return missing;
    }

    /// <summary>
    /// Shows a non-modal window and returns a task that the button and closing handlers complete.
    /// </summary>
    private Task<bool> ShowConsentDialog(string modelList, long totalSizeBytes)
    {
        var tcs = new TaskCompletionSource<bool>();
        // Bytes to mebibytes for display, e.g. 10,485,760 bytes shows as 10.0 MB.
        var totalSizeMb = totalSizeBytes / (1024.0 * 1024.0);

        var consentWindow = new Window
        {
            Title = "Download Required Models",
            Width = 480,
            Height = 280,
            CanResize = false,
            WindowStartupLocation = WindowStartupLocation.CenterScreen
        };

        ApplyThemeBackground(consentWindow);

        var downloadButton = new Button
        {
            Content = "Download",
            MinWidth = 100
        };

        var skipButton = new Button
        {
            Content = "Skip",
            MinWidth = 80
        };

        // The result is set before Close because Close raises Closing, which tries to set false.
        // TrySetResult keeps the first value, so Download stays true.
        downloadButton.Click += (_, _) =>
        {
            tcs.TrySetResult(true);
            consentWindow.Close();
        };

        skipButton.Click += (_, _) =>
        {
            tcs.TrySetResult(false);
            consentWindow.Close();
        };

        // Closing from the title bar, or any close not started by a button, counts as Skip.
        consentWindow.Closing += (_, _) =>
        {
            tcs.TrySetResult(false);
        };

        consentWindow.Content = new StackPanel
        {
            Margin = new Avalonia.Thickness(20),
            Spacing = 14,
            Children =
            {
                new TextBlock
                {
                    Text = "Download Required Models",
                    FontWeight = FontWeight.SemiBold,
                    FontSize = 16
                },
                new TextBlock
                {
                    Text = "BrasaVik needs to download the following models for optimal performance:\n\n"
                        + modelList
                        + "\n\n"
                        + $"Total download size: ~{totalSizeMb:F1} MB from GitHub.\n"
                        + "This is a one-time download.",
                    TextWrapping = TextWrapping.Wrap,
                    Opacity = 0.85
                },
                new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    HorizontalAlignment = HorizontalAlignment.Right,
                    Spacing = 8,
                    Children = { skipButton, downloadButton }
                }
            }
        };

        // The dialog is owned by a visible settings window when one exists, otherwise it is shown
        // on its own.
        var settingsWindow = FindSettingsWindow();
        if (settingsWindow is not null)
            consentWindow.Show(settingsWindow);
        else
            consentWindow.Show();

        consentWindow.Activate();

        // Returns at once; the caller's await waits for the user's choice.
        return tcs.Task;
    }

    /// <summary>
    /// Downloads the models one at a time into a shared progress window. The counters and the
    /// cancel flag are local state updated by the loop and read by the final summary.
    /// </summary>
    private async Task DownloadModelsWithProgress(List<MissingModel> models)
    {
        // Cancelled by the Cancel button or by closing the window. It is disposed only after the
        // window has closed.
        var cts = new CancellationTokenSource();
        // Completed by the window's Closed event. The method waits on it, so it returns only after
        // the user dismisses the window.
        var closeTcs = new TaskCompletionSource();

        var totalSize = models.Sum(m => m.SizeBytes);
        long totalDownloaded = 0;
        var failedNames = new List<string>();
        int succeeded = 0;
        bool cancelled = false;

        // Builds the window on the UI thread and returns its controls so the loop can update them
        // later through the dispatcher.
        var ui = await Dispatcher.UIThread.InvokeAsync(() =>
        {
            var progressBar = new ProgressBar
            {
                Minimum = 0,
                Maximum = 100,
                Height = 20
            };

            var statusText = new TextBlock
            {
                Text = "Preparing download...",
                Opacity = 0.7
            };

            var titleText = new TextBlock
            {
                Text = "Downloading...",
                FontWeight = FontWeight.SemiBold
            };

            var cancelBtn = new Button
            {
                Content = "Cancel",
                HorizontalAlignment = HorizontalAlignment.Right,
                MinWidth = 80
            };

            // Disabling the button stops repeated cancels; the loop notices the token at the next
            // model or through the download's cancellation.
            cancelBtn.Click += (_, _) =>
            {
                cancelBtn.IsEnabled = false;
                statusText.Text = "Cancelling...";
                cts.Cancel();
            };

            var window = new Window
            {
                Title = "Downloading Models",
                Width = 420,
                Height = 200,
                CanResize = false,
                WindowStartupLocation = WindowStartupLocation.CenterScreen
            };

            ApplyThemeBackground(window);

            window.Content = new StackPanel
            {
                Margin = new Avalonia.Thickness(20),
                Spacing = 12,
                Children = { titleText, progressBar, statusText, cancelBtn }
            };

            // Closing the dialog (via its × button) aborts the download and releases the wait below.
            window.Closing += (_, _) => cts.Cancel();
            window.Closed += (_, _) => closeTcs.TrySetResult();

            var settingsWindow = FindSettingsWindow();
            if (settingsWindow is not null)
                window.Show(settingsWindow);
            else
                window.Show();

            window.Activate();

            return (window, progressBar, statusText, titleText, cancelBtn);
        });

        try
        {
            foreach (var model in models)
            {
                if (cts.Token.IsCancellationRequested)
                {
                    cancelled = true;
                    break;
                }

                // A copy of the bytes finished before this model, captured by the progress
                // callback so the later increment of totalDownloaded does not shift in-flight
                // reports.
                long modelCompletedSize = totalDownloaded;

                Dispatcher.UIThread.Post(() =>
                {
                    ui.titleText.Text = $"Downloading {model.Name}...";
                });

                try
                {
                    // The reported value is treated as a fraction of this model. E.g. with 10 MB
                    // in total, 2 MB already done and an 8 MB model at 0.5, the overall progress
                    // is (2 + 4) / 10 = 60%.
                    await model.Download(new Progress<float>(p =>
                    {
                        var overallProgress = (double)(modelCompletedSize + (long)(p * model.SizeBytes)) / totalSize;

                        Dispatcher.UIThread.Post(() =>
                        {
                            ui.progressBar.Value = overallProgress * 100;
                            ui.statusText.Text = $"Downloading {model.Name}... {p:P0}";
                        });
                    }), cts.Token);

                    // Adds the planned size, not the bytes actually received, keeping later
                    // progress figures consistent with totalSize.
                    totalDownloaded += model.SizeBytes;
                    succeeded++;
                    Log.Information("{ModelName} model downloaded successfully", model.Name);
                }
                catch (OperationCanceledException) when (cts.IsCancellationRequested)
                {
                    // Reached only when this method's own token was cancelled. Any other
                    // OperationCanceledException falls to the general handler and counts as a
                    // failure.
                    Log.Information("{ModelName} model download cancelled by the user", model.Name);
                    cancelled = true;
                    break;
                }
                catch (Exception ex)
                {
                    // A failure does not stop the loop; the model's decline action runs and the
                    // next model is tried.
                    Log.Error(ex, "Failed to download {ModelName} model", model.Name);
                    failedNames.Add(model.Name);
                    await model.OnDeclined();

                    // Later progress updates for the next model can overwrite this message.
                    await Dispatcher.UIThread.InvokeAsync(() =>
                    {
                        ui.statusText.Text = $"Failed to download {model.Name}: {ex.Message}";
                    });
                }
            }

            // Counts of planned and succeeded models, the failed names and the cancel flag produce
            // the title, message and failure flag used below.
            var summary = ModelDownloadOutcome.Summarize(models.Count, succeeded, failedNames, cancelled);
            if (summary.IsFailure)
            {
                Log.Warning("Model download finished incomplete: {Failed} of {Planned} failed ({Names})",
                    failedNames.Count, models.Count, string.Join(", ", failedNames));
            }

            await Dispatcher.UIThread.InvokeAsync(() =>
            {
                // The bar is forced to 100 only when nothing failed and nothing was cancelled,
                // leaving a partial bar otherwise.
                if (!summary.IsFailure && !cancelled)
                    ui.progressBar.Value = 100;

                ui.titleText.Text = summary.Title;
                ui.statusText.Text = summary.Message;

                // The Cancel button is swapped for an OK button, since the token has no further
                // use once the loop has ended.
                var panel = (StackPanel)ui.window.Content!;
                panel.Children.Remove(ui.cancelBtn);

                var okBtn = new Button
                {
                    Content = "OK",
                    HorizontalAlignment = HorizontalAlignment.Right,
                    MinWidth = 80
                };
                okBtn.Click += (_, _) => ui.window.Close();
                panel.Children.Add(okBtn);
            });
            // Waits for the window to close, either from OK or from the title bar.
            await closeTcs.Task;
        }
        finally
        {
            cts.Dispose();
        }
    }

    /// <summary>
    /// Reloads the VAD only when its model file is reported present and the registered service is
    /// the concrete SileroVadService; other implementations are left alone.
    /// </summary>
    private Task ReloadVadModelIfDownloaded()
    {
        var vadManager = _services.GetService<IVadModelManager>();
        if (vadManager is null || !vadManager.IsModelDownloaded())
            return Task.CompletedTask;

        var vadService = _services.GetService<IVadService>() as BrasaVik.Core.Audio.SileroVadService;
        if (vadService is not null)
        {
            vadService.ReloadModel();
            Log.Information("VAD model reloaded after download, loaded={Loaded}", vadService.IsModelLoaded);
        }

        return Task.CompletedTask;
    }

    /// <summary>
    /// Returns the first visible SettingsWindow, or null when none is open or the app is not
    /// running with a classic desktop lifetime.
    /// </summary>
    private static Window? FindSettingsWindow()
    {
        if (Avalonia.Application.Current?.ApplicationLifetime
            is IClassicDesktopStyleApplicationLifetime desktop)
        {
            foreach (var window in desktop.Windows)
            {
                if (window is SettingsWindow settingsWindow && window.IsVisible)
                    return settingsWindow;
            }
        }

        return null;
    }

    /// <summary>
    /// Sets the window background to the application's <c>ContentBackgroundBrush</c>
    /// resource for the active theme variant, when it resolves to a brush.
    /// </summary>
    private static void ApplyThemeBackground(Window window)
    {
        if (Avalonia.Application.Current?.TryGetResource(
                "ContentBackgroundBrush",
                Avalonia.Application.Current.ActualThemeVariant,
                out var resource) == true
            && resource is IBrush background)
        {
            window.Background = background;
        }
    }

    /// <summary>
    /// Download receives a progress reporter and a cancellation token. OnDeclined runs both when
    /// the user skips and when that model's download fails.
    /// </summary>
    private sealed record MissingModel(
        string Name,
        string Description,
        long SizeBytes,
        Func<IProgress<float>, CancellationToken, Task> Download,
        Func<Task> OnDeclined);
}
