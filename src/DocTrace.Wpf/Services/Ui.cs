using System.Diagnostics;
using System.IO;
using System.Windows;
using DocTrace.Domain;
using Microsoft.Win32;

namespace DocTrace.Wpf.Services;

/// <summary>The shell around the view models: file and folder dialogs, Explorer, message boxes and display formats.</summary>
public static class Ui
{
    /// <summary>The three stampable formats, as a file-dialog filter.</summary>
    public static string DocFilter => Loc.T("Dokumentumok (*.docx;*.xlsx;*.pdf)|*.docx;*.xlsx;*.pdf");

    /// <summary>The chosen file, or null when cancelled; the filter defaults to <see cref="DocFilter"/>.</summary>
    public static string? OpenFile(string? filter = null, string? title = null)
    {
        var d = new OpenFileDialog { Filter = filter ?? DocFilter, Title = title ?? Loc.T("Dokumentum megnyitása") };
        return Run(d) ? d.FileName : null;
    }

    public static string? SaveFile(string filter, string fileName)
    {
        var d = new SaveFileDialog { Filter = filter, FileName = fileName };
        return Run(d) ? d.FileName : null;
    }

    /// <summary>The chosen folder, or null; it starts in <paramref name="initial"/> when that exists.</summary>
    public static string? PickFolder(string? initial)
    {
        var d = new OpenFolderDialog();
        if (!string.IsNullOrWhiteSpace(initial) && Directory.Exists(initial)) d.InitialDirectory = initial;
        return Run(d) ? d.FolderName : null;
    }

    public static void OpenFolder(string path)
    {
        if (!Directory.Exists(path)) { Error(Loc.F("A mappa nem található: {0}", path)); return; }
        Shell("explorer.exe", $"\"{path}\"");
    }

    /// <summary>Opens Explorer with the file selected; a missing file falls back to its folder.</summary>
    public static void RevealFile(string path)
    {
        if (File.Exists(path)) Shell("explorer.exe", $"/select,\"{path}\"");
        else OpenFolder(Path.GetDirectoryName(path) ?? path);
    }

    public static void Error(string message) => Show(message, MessageBoxButton.OK, MessageBoxImage.Error);

    public static void Info(string message) => Show(message, MessageBoxButton.OK, MessageBoxImage.Information);

    public static bool Confirm(string message) => Show(message, MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes;

    /// <summary>Binary units in the UI culture, e.g. 1536 gives "1,5 KB" in Hungarian.</summary>
    public static string FormatSize(long bytes) => bytes switch
    {
        < 1024 => $"{bytes} B",
        < 1024 * 1024 => (bytes / 1024.0).ToString("0.#", Loc.Culture) + " KB",
        _ => (bytes / (1024.0 * 1024)).ToString("0.#", Loc.Culture) + " MB",
    };

    /// <summary>A stored UTC time as local "yyyy-MM-dd HH:mm"; empty for none. The database returns an unspecified kind.</summary>
    public static string Local(DateTime? utc)
        => utc is { } t ? DateTime.SpecifyKind(t, DateTimeKind.Utc).ToLocalTime().ToString("yyyy-MM-dd HH:mm") : "";

    private static Window? Owner => System.Windows.Application.Current?.MainWindow is { IsVisible: true } w ? w : null;

    private static bool Run(CommonDialog d) => (Owner is { } w ? d.ShowDialog(w) : d.ShowDialog()) == true;

    private static MessageBoxResult Show(string message, MessageBoxButton buttons, MessageBoxImage icon)
        => Owner is { } w ? MessageBox.Show(w, message, "DocTrace", buttons, icon) : MessageBox.Show(message, "DocTrace", buttons, icon);

    private static void Shell(string file, string args)
    {
        try { Process.Start(new ProcessStartInfo(file, args) { UseShellExecute = true }); }
        catch (Exception ex) { Error(ex.Message); }
    }
}
