/*
 * Main window with the FluentLight theme. It keeps its WPF Language in step with the Loc culture
 * and manages at most one help window, toggled by F1 or the toggle button. The help window is
 * created on demand with the main view model. While it overlays the content, the content's right
 * margin reserves its panel width. Its Closed handler resets the reference, the margin and the
 * toggle, then reactivates this window.
 */
using System.Windows;
using System.Windows.Input;
using System.Windows.Markup;
using DocTrace.Domain;
using DocTrace.Wpf.ViewModels;
using DocTrace.Wpf.Views;
using Syncfusion.SfSkinManager;

namespace DocTrace.Wpf;

public partial class MainWindow : Window
{
    private HelpWindow? _help;

    public MainWindow()
    {
        SfSkinManager.SetTheme(this, new Theme("FluentLight"));
        InitializeComponent();
        ApplyCulture();
        Loc.Changed += ApplyCulture;

        // Handled at the window's preview stage so F1 works whichever child has focus.
        PreviewKeyDown += (_, e) =>
        {
            if (e.Key == Key.F1)
            {
                ToggleHelp();
                e.Handled = true;
            }
        };
    }

    private void ApplyCulture()
    {
        // Bindings format with the element's Language, so this keeps numbers and dates in the
        // active culture.
        Language = XmlLanguage.GetLanguage(Loc.Culture.IetfLanguageTag);
    }

    public bool IsHelpOpen => _help != null;

    public HelpWindow? Help => _help;

    private void HelpToggle_Click(object sender, RoutedEventArgs e) => ToggleHelp();

    public void ToggleHelp()
    {
        // Cleanup is left to the Closed handler, so _help stays set until the window has actually
        // closed.
        if (_help != null)
        {
            _help.Close();
            return;
        }

        // Without a MainViewModel as DataContext the toggle does nothing.
        if (DataContext is not MainViewModel vm)
        {
            return;
        }

        _help = new HelpWindow(this, vm);
        // Reserves the panel width on the right while help overlays the content.
        _help.OverlayChanged += overlay => ContentHost.Margin = new Thickness(0, 0, overlay ? HelpWindow.PanelWidth : 0, 0);
        _help.Closed += (_, _) =>
        {
            _help = null;
            ContentHost.Margin = new Thickness(0);
            HelpToggle.IsChecked = false;
            Activate();
        };

        _help.Show();
        HelpToggle.IsChecked = true;
    }
}
