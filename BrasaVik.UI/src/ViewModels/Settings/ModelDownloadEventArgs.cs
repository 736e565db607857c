namespace BrasaVik.UI.ViewModels.Settings;

/// <summary>
/// Args for a model download request. The requester asks for a catalog model to be
/// downloaded; the handler reports byte progress into <see cref="Progress"/> and signals
/// <see cref="Completion"/> (true = downloaded, false = failed/cancelled) so the
/// await can resume.
/// </summary>
public sealed class ModelDownloadEventArgs : EventArgs
{
    public ModelPickerItem Model { get; }
    public IProgress<float> Progress { get; }

    /// <summary>
    /// Handlers must complete this exactly once, or the awaiting requester never resumes.
    /// </summary>
    public TaskCompletionSource<bool> Completion { get; } = new();

    public ModelDownloadEventArgs(ModelPickerItem model, IProgress<float> progress)
    {
        Model = model;
        // Handler should report progress through this, not raise its own events.
        Progress = progress;
    }
}
