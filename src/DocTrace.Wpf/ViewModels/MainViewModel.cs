/*
 * Acts as the application shell. It builds one page view model per section, all sharing the same
 * services object. It wires their change events so that edits on one page refresh the others, and
 * it switches Current when a top or bottom navigation item is selected. Only one of the two
 * navigation lists holds a selection at a time. The status line is rebuilt from batch statistics
 * after construction, navigation, batch completion, data changes and language switches.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using DocTrace.Application;
using DocTrace.Domain;

namespace DocTrace.Wpf.ViewModels;

public sealed partial class MainViewModel : ObservableObject
{
    private readonly DocTraceServices _svc;

    public MainViewModel(DocTraceServices svc)
    {
        _svc = svc;
        Stamp = new StampViewModel(svc);
        Profiles = new ProfilesViewModel(svc);
        Batches = new BatchesViewModel(svc);
        Detection = new DetectionViewModel(svc);
        Settings = new SettingsViewModel(svc);
        About = new AboutViewModel(svc);

        // change propagation between the pages — entirely in code
        Stamp.BatchCompleted += () => { Batches.Refresh(); UpdateStatus(); };
        // Profile edits only reload the stamp page's profile list, because the status counts come
        // from batches and are unchanged by them.
        Profiles.ProfilesChanged += () => Stamp.LoadProfiles();
        Batches.DataChanged += UpdateStatus;
        // A settings change can affect every data-backed page, so batches, profiles and the stamp
        // profile list all reload before the status is rebuilt.
        Settings.DataChanged += () => { Batches.Refresh(); Profiles.Reload(); Stamp.LoadProfiles(); UpdateStatus(); };

        TopItems = new[]
        {
            new NavItem("Pecsételés", "\uE8A5", Stamp),         // Stamp
            new NavItem("Profilok", "\uE9D5", Profiles),         // EPaint
            new NavItem("Sorozatok", "\uE8FD", Batches),         // BulletedList2
            new NavItem("Azonosítás", "\uE721", Detection),      // Search
        };
        BottomItems = new[]
        {
            new NavItem("Beállítások", "\uE713", Settings),      // Setting
            new NavItem("Névjegy", "\uE946", About),             // Info
        };
        // The backing fields are assigned directly, so OnSelectedTopChanged and Navigate do not
        // run during construction and Batches is not refreshed at startup.
        _selectedTop = TopItems[0];
        _current = Stamp;
        UpdateStatus();
        Loc.Changed += OnLanguageChanged;
    }

    // A language switch: every page recreates its strings.
    private void OnLanguageChanged()
    {
        Stamp.OnLanguageChanged();
        Profiles.Reload();
        Batches.Refresh();
        Detection.OnLanguageChanged();
        Settings.Refresh();
        About.Refresh();
        UpdateStatus();
    }

    public StampViewModel Stamp { get; }
    public ProfilesViewModel Profiles { get; }
    public BatchesViewModel Batches { get; }
    public DetectionViewModel Detection { get; }
    public SettingsViewModel Settings { get; }
    public AboutViewModel About { get; }

    /// <summary>
    /// Stamp and a null Current both fall through to "stamp".
    /// </summary>
    public string HelpTopic => Current switch
    {
        ProfilesViewModel => "profiles",
        BatchesViewModel => "batches",
        DetectionViewModel => "detection",
        SettingsViewModel => "settings",
        AboutViewModel => "about",
        _ => "stamp",
    };

    public NavItem[] TopItems { get; }
    public NavItem[] BottomItems { get; }

    [ObservableProperty] private NavItem? _selectedTop;
    [ObservableProperty] private NavItem? _selectedBottom;
    [ObservableProperty] private ObservableObject? _current;
    [ObservableProperty] private string _status = "";

    partial void OnSelectedTopChanged(NavItem? value)
    {
        if (value is null) return;
        // Clearing the other list triggers its change handler with null, which returns at once, so
        // Navigate runs only once per click.
        SelectedBottom = null;
        Navigate(value);
    }

    partial void OnSelectedBottomChanged(NavItem? value)
    {
        if (value is null) return;
        SelectedTop = null;
        Navigate(value);
    }

    /// <summary>
    /// HelpTopic is computed from Current, so its change notice has to be raised by hand.
    /// </summary>
    partial void OnCurrentChanged(ObservableObject? value) => OnPropertyChanged(nameof(HelpTopic));

    private void Navigate(NavItem item)
    {
        // Only Batches and Settings reload on entry; the other pages are shown as they were left.
        if (item.Page == Batches) Batches.Refresh();
        if (item.Page == Settings) Settings.Refresh();
        Current = item.Page;
        UpdateStatus();
    }

    public void UpdateStatus()
    {
        // A failing stats query is caught here, so callers such as the event handlers never see
        // the exception and the status shows the message instead.
        try
        {
            var s = _svc.Batches.GetStats();
            // N0 prints the copy and assigned counts as whole numbers with group separators, for
            // example 1200 as 1,200 in an English culture.
            Status = Loc.F("●  Kulcs: {0} (DPAPI)   ·   Adatbázis: OK   ·   {1} sorozat · {2:N0} példány · {3:N0} kiosztva   ·   Offline",
                s.ActiveKeyId, s.Batches, s.Copies, s.Assigned);
        }
        catch (Exception ex)
        {
            Status = Loc.T("Adatbázis hiba: ") + ex.Message;
        }
    }
}
