// Stand-in for Syncfusion.SfSkinManager. Theming is the library's own renderer, which is not rebuilt:
// SetTheme leaves the window with the standard WPF look.
using System.Windows;

namespace Syncfusion.SfSkinManager;

public sealed record Theme(string ThemeName);

public static class SfSkinManager
{
    public static void SetTheme(DependencyObject obj, Theme theme) { }
}
