/*
 * Code-behind that only loads the batches page's XAML layout.
 */
using System.Windows.Controls;

namespace DocTrace.Wpf.Views;

public partial class BatchesView : UserControl
{
    public BatchesView() => InitializeComponent();
}
