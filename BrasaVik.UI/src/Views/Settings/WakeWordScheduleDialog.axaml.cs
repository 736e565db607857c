using Avalonia.Controls;
using Avalonia.Interactivity;
using BrasaVik.UI.ViewModels.Settings;

namespace BrasaVik.UI.Views.Settings;

public partial class WakeWordScheduleDialog : Window
{
    public WakeWordScheduleDialog()
    {
        InitializeComponent();
    }

    /// <summary>
    /// 모달 다이얼로그로 표시하고 저장(true) / 취소(false) 결과를 반환합니다.
    /// vm.Saved = true 이면 저장된 상태입니다.
    /// </summary>
    public static async Task<bool> ShowAsync(Window owner, WakeWordScheduleViewModel vm)
    {
        var dlg = new WakeWordScheduleDialog { DataContext = vm };
        await dlg.ShowDialog(owner);
        // The result comes only from vm.Saved, which SaveCommand sets; closing the window any other
        // way returns whatever Saved already holds.
        return vm.Saved;
    }

    /// <summary>
    /// Runs SaveCommand before closing: the result is read as soon as the window closes.
    /// </summary>
    private void OnSaveClick(object? sender, RoutedEventArgs e)
    {
        (DataContext as WakeWordScheduleViewModel)?.SaveCommand.Execute(null);
        Close();
    }
    private void OnCancelClick(object? sender, RoutedEventArgs e) => Close();
}
