using System.Windows;
using DocTrace.Domain;

namespace DocTrace.Wpf.Views;

/// <summary>Asks for a password; with <c>confirm</c> it must be typed twice, as for a new export.</summary>
public partial class PasswordDialog : Window
{
    private readonly bool _confirm;

    private PasswordDialog(string title, string message, bool confirm)
    {
        InitializeComponent();
        Title = title;
        Message.Text = message;
        _confirm = confirm;
        if (confirm) ConfirmPanel.Visibility = Visibility.Visible;
        Loaded += (_, _) => First.Focus();
    }

    /// <summary>The password typed, or null when the dialog was cancelled.</summary>
    public static string? Ask(string title, string message, bool confirm = false)
    {
        var dialog = new PasswordDialog(title, message, confirm) { Owner = System.Windows.Application.Current?.MainWindow };
        return dialog.ShowDialog() == true ? dialog.First.Password : null;
    }

    private void Ok_Click(object sender, RoutedEventArgs e)
    {
        // Strength rules (length) are the key store's; here only an empty or mistyped entry is stopped.
        if (First.Password.Length == 0) Problem.Text = Loc.T("Adja meg a jelszót.");
        else if (_confirm && First.Password != Second.Password) Problem.Text = Loc.T("A két jelszó nem egyezik.");
        else DialogResult = true;
    }
}
