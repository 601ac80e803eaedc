/*
 * Code-behind for the About view; it only loads its XAML.
 */
using System.Windows.Controls;

namespace DocTrace.Wpf.Views;

public partial class AboutView : UserControl
{
    public AboutView()
    {
        InitializeComponent();
    }
}
