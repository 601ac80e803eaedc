/*
 * Code-behind that only loads the settings page's XAML layout.
 */
using System.Windows.Controls;

namespace DocTrace.Wpf.Views;

public partial class SettingsView : UserControl
{
    public SettingsView() => InitializeComponent();
}
