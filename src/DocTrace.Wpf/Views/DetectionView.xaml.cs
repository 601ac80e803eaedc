using System.Windows;
using System.Windows.Controls;
using DocTrace.Wpf.ViewModels;

namespace DocTrace.Wpf.Views;

public partial class DetectionView : UserControl
{
    public DetectionView() => InitializeComponent();

    /// <summary>
    /// The prompt invites a dropped file; only the first of several is examined. ExamineAsync
    /// reports its own errors, so the task is not awaited.
    /// </summary>
    private void File_Drop(object sender, DragEventArgs e)
    {
        if (e.Data.GetData(DataFormats.FileDrop) is string[] { Length: > 0 } files && DataContext is DetectionViewModel vm)
            _ = vm.ExamineAsync(files[0]);
    }
}
