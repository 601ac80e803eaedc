using System.Windows;
using System.Windows.Controls;
using DocTrace.Wpf.ViewModels;

namespace DocTrace.Wpf.Views;

public partial class StampView : UserControl
{
    public StampView() => InitializeComponent();

    /// <summary>The prompt invites a dropped file; only the first of several is taken.</summary>
    private void Source_Drop(object sender, DragEventArgs e)
    {
        if (e.Data.GetData(DataFormats.FileDrop) is string[] { Length: > 0 } files && DataContext is StampViewModel vm)
            vm.LoadSource(files[0]);
    }
}
