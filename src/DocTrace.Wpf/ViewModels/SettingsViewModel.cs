/*
 * Settings screen view model that shows data paths, license and version text, and the key list,
 * and edits the UI language and default output folder. Changes to the language and the output
 * folder are written to the settings service as soon as the property changes. Key rotation, key
 * export and import, and database backup and restore all go through the shared services object.
 * Refresh rebuilds the key rows after any step that can change keys, and rotation and restore also
 * raise DataChanged. Failures in export, import, backup and restore are shown in an error dialog
 * instead of being thrown.
 */
namespace DocTrace.Wpf.ViewModels;

using System.Collections.ObjectModel;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using DocTrace.Application;
using DocTrace.Domain;
using DocTrace.Wpf.Services;

/// <summary>
/// Readable is true when TryGetKey returns key material for the id; Restore uses it to find keys
/// this machine cannot load.
/// </summary>
public sealed record KeyRowVm(string KeyId, string Created, string Status, bool Readable);

public sealed partial class SettingsViewModel : ObservableObject
{
    private readonly DocTraceServices _svc;

    public SettingsViewModel(DocTraceServices svc)
    {
        _svc = svc;
        // Assigns the backing field directly, so OnDefaultOutputChanged does not fire and write
        // the loaded value straight back during construction.
        _defaultOutput = svc.Settings.Get(SettingsService.DefaultOutputDirectory, "");
        Refresh();
    }

    public ObservableCollection<KeyRowVm> Keys { get; } = new();
    [ObservableProperty] private string _selectedLanguage = Loc.Language;
    [ObservableProperty] private string _defaultOutput;
    [ObservableProperty] private string _lastBackup = "";

    public string DataDirectory => _svc.Environment.DataDirectory;
    public string DatabasePath => _svc.Environment.DatabasePath;

    public string LicenseState =>
        SyncfusionLicense.IsRegistered
            ? Loc.T("Syncfusion Community License regisztrálva (appsettings.json)")
            : Loc.T("Syncfusion licenckulcs nem található – az appsettings.json hiányzik");

    /// <summary>
    /// ToString(3) keeps major.minor.build; the fallback text is used only when the assembly
    /// carries no version.
    /// </summary>
    public string Version => typeof(SettingsViewModel).Assembly.GetName().Version?.ToString(3) ?? "0.1.0";

    public IReadOnlyList<Loc.LanguageInfo> Languages => Loc.Languages;

    /// <summary>
    /// Raised only after RotateKey and Restore, the two operations here that replace key or
    /// database state others may display.
    /// </summary>
    public event Action DataChanged;

    public void Refresh()
    {
        // Rows are cleared first so repeated refreshes rebuild the list rather than append
        // duplicates.
        Keys.Clear();
        SelectedLanguage = Loc.Language;                 // follows the applied language, e.g. after a restore
        OnPropertyChanged(nameof(LicenseState));
        _ = _svc.Keys.ActiveKeyId; // creates the first key on a new database, so the list shows it
        foreach (var k in _svc.Keys.List())
            Keys.Add(new KeyRowVm(k.KeyId, Ui.Local(k.CreatedAt), k.Status == KeyStatus.Active ? Loc.T("Aktív") : Loc.T("Visszavont (csak olvasásra)"), _svc.Keys.TryGetKey(k.KeyId) != null));
    }

    // The language is stored and applied at once.
    partial void OnSelectedLanguageChanged(string value)
    {
        // Refresh assigns the current language back to SelectedLanguage, so this guard stops that
        // from being saved and applied again; empty values are ignored too.
        if (string.IsNullOrEmpty(value) || value == Loc.Language) return;
        _svc.Settings.Set(SettingsService.UiLanguage, value);
        Loc.SetLanguage(value);
    }

    partial void OnDefaultOutputChanged(string value) => _svc.Settings.Set(SettingsService.DefaultOutputDirectory, value);

    [RelayCommand]
    private void BrowseDefaultOutput()
    {
        var d = Ui.PickFolder(DefaultOutput);
        // A null result means the picker was cancelled; assigning the property triggers
        // OnDefaultOutputChanged, which persists the folder.
        if (d != null) DefaultOutput = d;
    }

    [RelayCommand] private void OpenDataFolder() => Ui.OpenFolder(DataDirectory);
    [RelayCommand] private void OpenLogs() => Ui.OpenFolder(_svc.Environment.LogDirectory);

    [RelayCommand]
    private void RotateKey()
    {
        if (!Ui.Confirm(Loc.T("Új aktív kulcs készül; a korábbi kulcsok olvasásra megmaradnak, a régi példányok továbbra is azonosíthatók.\n\nFolytatja?")))
            return;
        var id = _svc.Keys.Rotate();
        // Refresh runs after Rotate returns, so the new active key and the old key's changed
        // status appear in the list.
        Refresh();
        DataChanged?.Invoke();
        Ui.Info(Loc.F("Új aktív kulcs: {0}. Javasolt most kulcsmentést (exportot) készíteni.", id));
    }

    [RelayCommand]
    private void ExportKeys()
    {
        var pw = Views.PasswordDialog.Ask(Loc.T("Kulcsok exportálása"), Loc.T("Adjon meg egy legalább 10 karakteres jelszót. A fájl AES-256-GCM titkosítású; jelszó nélkül nem állítható helyre."), true);
        // Checked before the save dialog, so cancelling the password never asks for or creates a
        // file.
        if (pw == null) return;
        var path = Ui.SaveFile("DocTrace kulcsfájl (*.dtkey)|*.dtkey", $"DocTrace_kulcsok_{DateTime.Now:yyyyMMdd}.dtkey");
        if (path == null) return;
        try
        {
            _svc.Keys.Export(path, pw);
            Ui.Info(Loc.T("A kulcsok exportálva. Tárolja biztonságos helyen, az adatbázis-mentéstől külön."));
        }
        catch (Exception ex) { Ui.Error(ex.Message); }
    }

    [RelayCommand]
    private void ImportKeys()
    {
        var path = Ui.OpenFile(Loc.T("DocTrace kulcsfájl (*.dtkey)|*.dtkey"), Loc.T("Kulcsfájl importálása"));
        if (path == null) return;
        var pw = Views.PasswordDialog.Ask(Loc.T("Kulcsok importálása"), Loc.T("Adja meg a kulcsfájl jelszavát."));
        if (pw == null) return;
        try
        {
            // The returned count is shown to the user, and Refresh adds any newly imported keys to
            // the list.
            var n = _svc.Keys.Import(path, pw);
            Refresh();
            Ui.Info(Loc.F("{0} kulcs importálva / helyreállítva.", n));
        }
        catch (Exception ex) { Ui.Error(ex.Message); }
    }

    [RelayCommand]
    private void Backup()
    {
        var path = Ui.SaveFile("DocTrace adatbázis (*.db)|*.db", $"doctrace-mentes-{DateTime.Now:yyyyMMdd-HHmm}.db");
        if (path == null) return;
        try
        {
            _svc.Environment.Backup(path);
            // Set only after Backup returns without throwing, so a failed backup leaves the
            // previous text in place.
            LastBackup = Loc.F("Utolsó mentés: {0} → {1}", DateTime.Now.ToString("yyyy-MM-dd HH:mm"), path);
            Ui.Info(Loc.T("Az adatbázis mentése elkészült.\n\nFigyelem: a kulcsok DPAPI-védelemmel, ehhez a Windows-felhasználóhoz kötve kerülnek a mentésbe. Másik gépre vagy felhasználóra való visszaállításhoz külön kulcsexport is szükséges."));
        }
        catch (Exception ex) { Ui.Error(ex.Message); }
    }

    [RelayCommand]
    private void Restore()
    {
        var path = Ui.OpenFile(Loc.T("DocTrace adatbázis (*.db)|*.db"), Loc.T("Mentés visszaállítása"));
        if (path == null) return;
        if (!Ui.Confirm(Loc.T("A jelenlegi adatbázis felülíródik a kiválasztott mentéssel (előtte automatikus biztonsági mentés készül).\n\nFolytatja?")))
            return;
        try
        {
            var safety = _svc.Environment.Restore(path);
            // Must run before the missing-key check below, because that check reads the rows
            // rebuilt from the restored database.
            Refresh();
            DataChanged?.Invoke();
            // For example, if the restored database lists keys A and B but only A can be loaded
            // here, B is added to the warning.
            var missingKeys = Keys.Where(k => !k.Readable).Select(k => k.KeyId).ToList();
            Ui.Info(Loc.T("Visszaállítás kész. Biztonsági mentés az előző állapotról: ") + safety
                    + (missingKeys.Count > 0 ? Loc.F("\n\nFigyelem: ezek a kulcsok ezen a gépen nem olvashatók: {0}. Importálja a kulcsfájlt.", string.Join(", ", missingKeys)) : ""));
        }
        catch (Exception ex) { Ui.Error(ex.Message); }
    }
}
