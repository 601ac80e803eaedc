/*
 * Code-behind that only loads the profiles page's XAML layout.
 */
using System.Windows.Controls;

namespace DocTrace.Wpf.Views;

public partial class ProfilesView : UserControl
{
    public ProfilesView() => InitializeComponent();
}
