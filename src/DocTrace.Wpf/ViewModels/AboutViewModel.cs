using System;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using DocTrace.Application;
using DocTrace.Domain;
using DocTrace.Wpf.Services;
using System.Diagnostics;
using System.Reflection;
using System.Windows;
using System.Runtime.InteropServices;

namespace DocTrace.Wpf.ViewModels;

/// <summary>A programról súgó nézet: a fejlesztő elérhetőségei, verzió és jogviszonyok.</summary>
public sealed partial class AboutViewModel : ObservableObject
{
    private readonly DocTraceServices _svc;

    public AboutViewModel(DocTraceServices svc) => _svc = svc;

    public const string Phone = "06 30 555 0100";
    public const string PhoneUri = "tel:+36305550100";
    public const string Email = "info@contact.example";

    public string Version
    {
        get
        {
            string? v = Assembly.GetEntryAssembly()?.GetName().Version?.ToString(3)
                ?? typeof(AboutViewModel).Assembly.GetName().Version?.ToString(3);
            return v ?? "1.0.0";
        }
    }

    public string BuildInfo => Loc.F("Verzió {0} · {1} · Windows x64", Version, RuntimeInformation.FrameworkDescription);

    public string Copyright
    {
        get
        {
            // Math.Max keeps the year from dropping below a fixed floor, even if the system clock
            // is set earlier.
            int year = Math.Max(2026, DateTime.Now.Year);
            return Loc.F("© {0} Minta Szoftver. Minden jog fenntartva.", year);
        }
    }

    /// <summary>Az ÉLŐ licenc-állapot: a Syncfusion-kulcs megtalálható-e.</summary>
    public string LicenseState => SyncfusionLicense.IsRegistered
        ? Loc.T("Syncfusion Community License regisztrálva (appsettings.json)")
        : Loc.T("Syncfusion licenckulcs nem található – az appsettings.json hiányzik");

    /// <summary>Az adatbázis elérési útja.</summary>
    public string DatabasePath => _svc.Environment.DatabasePath;

    /// <summary>
    /// Hungarian shows the domestic number format; every other language gets the international
    /// form.
    /// </summary>
    public string PhoneText =>
        Loc.Language == "hu" ? Phone : "+36 30 555 0100";

    public string EmailText => Email;

    public void Refresh()
    {
        OnPropertyChanged(nameof(BuildInfo));
        OnPropertyChanged(nameof(Copyright));
        OnPropertyChanged(nameof(LicenseState));
        OnPropertyChanged(nameof(PhoneText));
    }

    [RelayCommand]
    private void SendEmail()
        => Launch($"mailto:{Email}?subject={Uri.EscapeDataString(Loc.F("DocTrace {0} – visszajelzés", Version))}");

    [RelayCommand]
    private void CopyEmail() => TryCopy(Email);

    [RelayCommand]
    private void CopyPhone() => TryCopy(PhoneText);

    private static void TryCopy(string text)
    {
        // Clipboard errors are swallowed, so the copy commands give no failure feedback.
        try { Clipboard.SetText(text); }
        catch { /* a vágólap-hozzáférés időlegesen zárolt – nem kritikus */ }
    }

    private static void Launch(string uri)
    {
        // UseShellExecute hands the URI to the shell's registered handler; a failure to start is
        // shown through Ui.Error rather than thrown.
        try { Process.Start(new ProcessStartInfo(uri) { UseShellExecute = true }); }
        catch (Exception ex)
        {
            Ui.Error(Loc.T("Nincs beállítva levelezőprogram: ") + ex.Message);
        }
    }
}
