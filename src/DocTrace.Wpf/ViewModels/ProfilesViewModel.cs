/*
 * Lists the stamp profiles from the profile service and mirrors the selected one into editable
 * properties and per-strategy rows. Selecting a profile fills the editor, adds disabled rows for
 * strategies offered for its document type but not stored in it, and lists the planned methods for
 * that type. Save, Duplicate and JSON export each build a fresh profile from the editor state
 * through BuildFromEditor. Save, Duplicate, Delete and import then reload the list, reselect by id
 * and raise ProfilesChanged.
 */
using System.Collections.ObjectModel;
using System.IO;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using DocTrace.Application;
using DocTrace.Domain;
using DocTrace.Wpf.Services;
using DocTrace.Watermark;

namespace DocTrace.Wpf.ViewModels;

public sealed partial class ProfilesViewModel : ObservableObject
{
    /// <summary>
    /// Supplies the profile store, the strategy registry and the operations every command relies
    /// on.
    /// </summary>
    private readonly DocTraceServices _svc;

    public ObservableCollection<StampProfile> Profiles { get; } = new();
    public ObservableCollection<StrategyRowVm> Strategies { get; } = new();
    public ObservableCollection<PlannedMethodVm> PlannedMethods { get; } = new();

    [ObservableProperty] private StampProfile? _selected;
    [ObservableProperty] private string _name = "";
    [ObservableProperty] private string _typeText = "";
    [ObservableProperty] private bool _isFactory;
    [ObservableProperty] private bool _strictContent;
    [ObservableProperty] private bool _strictVisual;
    [ObservableProperty] private bool _verifyAfterStamping;
    [ObservableProperty] private InsufficientCapacityAction _capacityAction;
    [ObservableProperty] private string _totals = "";

    /// <summary>Lokalizált felsorolásértékek.</summary>
    public sealed class Option : ObservableObject
    {
        /// <summary>
        /// Subscribing to Loc.Changed re-raises Label, so bound combo boxes redraw their text after
        /// a language switch without rebuilding the option arrays.
        /// </summary>
        public Option(object value, string key) { Value = value; Key = key; Loc.Changed += () => OnPropertyChanged(nameof(Label)); }
        public object Value { get; }
        public string Key { get; }
        public string Label => Loc.T(Key);
    }

    /// <summary>
    /// Value holds the boxed enum that is bound, and Key is the localization key that Label
    /// translates.
    /// </summary>
    public static Option[] CapacityActions { get; } = new[]
    {
        new Option(InsufficientCapacityAction.Abort, "Megszakítás"),
        new Option(InsufficientCapacityAction.ReduceToMinimum, "Csökkentés (minimumig)"),
        new Option(InsufficientCapacityAction.Substitute, "Helyettesítő módszer"),
    };
    public static Option[] Scopes { get; } = new[]
    {
        new Option(RepetitionScope.Document, "Dokumentum"), new Option(RepetitionScope.Page, "Oldal"),
        new Option(RepetitionScope.Paragraph, "Bekezdés"), new Option(RepetitionScope.Section, "Szakasz"),
        new Option(RepetitionScope.Sheet, "Munkalap"),
    };
    public static Option[] Distributions { get; } = new[]
    {
        new Option(DistributionMode.Automatic, "Automatikus"), new Option(DistributionMode.Even, "Egyenletes"),
        new Option(DistributionMode.Random, "Véletlen"), new Option(DistributionMode.Clustered, "Blokkos"),
    };
    public static Option[] EccLevels { get; } = new[]
    {
        new Option(ErrorCorrectionLevel.None, "Nincs"), new Option(ErrorCorrectionLevel.Low, "Alacsony"),
        new Option(ErrorCorrectionLevel.Medium, "Közepes"), new Option(ErrorCorrectionLevel.High, "Magas"),
    };

    public ProfilesViewModel(DocTraceServices svc)
    {
        _svc = svc;
        Reload();
    }

    /// <summary>A profillista módosulása (mentés, másolás, törlés, importálás) után hívódik.</summary>
    public event Action? ProfilesChanged;

    /// <summary>
    /// The id to reselect is the explicit argument, or else the current selection. If that id is
    /// gone, for example after a delete, the first profile is selected, or null when the list is
    /// empty.
    /// </summary>
    public void Reload(Guid? select = null)
    {
        var keep = select ?? Selected?.Id;
        Profiles.Clear();
        foreach (var p in _svc.Profiles.GetAll()) Profiles.Add(p);
        Selected = Profiles.FirstOrDefault(p => p.Id == keep) ?? Profiles.FirstOrDefault();
    }

    /// <summary>
    /// Generated hook that runs on every Selected change and rebuilds all editor state from the new
    /// profile.
    /// </summary>
    partial void OnSelectedChanged(StampProfile? value)
    {
        Strategies.Clear();
        PlannedMethods.Clear();
        if (value is null) return;
        // Factory profiles show their DisplayName, while user profiles show the editable stored
        // Name.
        Name = value.IsFactory ? value.DisplayName : value.Name;
        TypeText = value.DocumentType.ToString().ToUpperInvariant();
        IsFactory = value.IsFactory;
        StrictContent = value.StrictContent;
        StrictVisual = value.StrictVisual;
        VerifyAfterStamping = value.VerifyAfterStamping;
        CapacityAction = value.CapacityAction;

        // The match ignores case, so a stored "Foo" hides a registry strategy "foo" from the
        // missing list.
        var known = value.Strategies.Select(s => s.StrategyId).ToHashSet(StringComparer.OrdinalIgnoreCase);
        var rows = value.Strategies.ToList();
        // A profilhoz el nem mentett módszerek tiltva, 50-es prioritással felkínálva.
        foreach (var missing in _svc.Strategies.For(value.DocumentType).Where(s => !known.Contains(s.StrategyId)))
            rows.Add(new StampProfileStrategy { StrategyId = missing.StrategyId, Priority = 50, Enabled = false });

        // OrderBy is stable, so ties keep their stored order ahead of the appended rows. Saved
        // priorities 10 and 60 plus one missing strategy come out as 10, 50, 60.
        foreach (var s in rows.OrderBy(s => s.Priority))
        {
            // Strategies the registry doesn't know still get a row, with "?" as family and a
            // marked name, so they survive a save.
            var impl = _svc.Strategies.Find(s.StrategyId);
            var row = new StrategyRowVm
            {
                StrategyId = s.StrategyId,
                DisplayName = impl?.DisplayName ?? s.StrategyId + Loc.T(" (ismeretlen)"),
                Family = impl is null ? "?" : FamilyNames.Name(impl.Family),
                Description = impl?.Description ?? "",
                Version = s.Version, ParametersJson = s.ParametersJson,
                Enabled = s.Enabled, Required = s.Required, RepetitionCount = s.RepetitionCount,
                MinCount = s.MinCount, MaxCount = s.MaxCount, Scope = s.Scope, Distribution = s.Distribution,
                ErrorCorrection = s.ErrorCorrection, AllowFallback = s.AllowFallback, Priority = s.Priority,
            };
            // Any edit to a row recomputes Totals. The handlers go away with the rows when the
            // next selection clears Strategies.
            row.PropertyChanged += (_, _) => UpdateTotals();
            Strategies.Add(row);
        }

        foreach (var m in PlannedMethodCatalog.Items.Where(m => m.Type == value.DocumentType))
            PlannedMethods.Add(new PlannedMethodVm(Loc.T(m.Name), FamilyNames.Name(m.Family), m.Phase, Loc.T(m.Note)));

        UpdateTotals();
    }

    /// <summary>
    /// Only enabled rows count: enabled rows with 3 and 2 repetitions plus a disabled row with 5
    /// give 5.
    /// </summary>
    private void UpdateTotals() =>
        Totals = Loc.F("Összes igényelt egység / példány: {0}",
            Strategies.Where(s => s.Enabled).Sum(s => s.RepetitionCount));

    /// <summary>
    /// Id, DocumentType and Version come from the basis and everything else comes from the editor.
    /// IsFactory is always false, and every strategy row, including disabled rows the editor added,
    /// gets a new Id tied to this profile.
    /// </summary>
    private StampProfile BuildFromEditor(StampProfile basis)
    {
        var p = new StampProfile
        {
            Id = basis.Id, Name = Name.Trim(), DocumentType = basis.DocumentType, IsFactory = false,
            Version = basis.Version, StrictContent = StrictContent, StrictVisual = StrictVisual,
            VerifyAfterStamping = VerifyAfterStamping, CapacityAction = CapacityAction,
        };
        foreach (var s in Strategies)
            p.Strategies.Add(new StampProfileStrategy
            {
                Id = Guid.NewGuid(), ProfileId = p.Id, StrategyId = s.StrategyId, Version = s.Version,
                Enabled = s.Enabled, Required = s.Required, RepetitionCount = s.RepetitionCount,
                MinCount = s.MinCount, MaxCount = s.MaxCount, Scope = s.Scope,
                Distribution = s.Distribution, ErrorCorrection = s.ErrorCorrection,
                AllowFallback = s.AllowFallback, Priority = s.Priority, ParametersJson = s.ParametersJson,
            });
        return p;
    }

    [RelayCommand]
    private void Save()
    {
        if (Selected is null) return;
        // Factory profiles can't be overwritten, only copied through Duplicate.
        if (IsFactory) { Ui.Info(Loc.T("A gyári profil nem módosítható. Készítsen róla másolatot a „Másolat” gombbal.")); return; }
        try
        {
            var p = BuildFromEditor(Selected);
            _svc.Profiles.Save(p);
            // Reloading with the saved id keeps the same profile selected after the list is
            // rebuilt.
            Reload(p.Id);
            ProfilesChanged?.Invoke();
        }
        catch (Exception ex) { Ui.Error(ex.Message); }
    }

    [RelayCommand]
    private void Duplicate()
    {
        if (Selected is null) return;
        try
        {
            var p = BuildFromEditor(Selected);
            // Factory copies build on the display name, and others build on the edited Name. If "X
            // – másolat" is taken for the same document type, the loop tries "X – másolat 2", then
            // "X – másolat 3". The comparison is case-sensitive.
            var baseName = IsFactory ? Loc.F("{0} (egyéni)", Selected.DisplayName) : Loc.F("{0} – másolat", Name);
            var name = baseName;
            for (var i = 2; Profiles.Any(x => x.DocumentType == Selected.DocumentType && x.Name == name); i++) name = $"{baseName} {i}";
            var copy = _svc.Profiles.Duplicate(p, name);
            Reload(copy.Id);
            ProfilesChanged?.Invoke();
        }
        catch (Exception ex) { Ui.Error(ex.Message); }
    }

    [RelayCommand]
    private void Delete()
    {
        // A factory profile returns here without any message.
        if (Selected is null || IsFactory) return;
        if (!Ui.Confirm(Loc.F("Törli a(z) „{0}” profilt? A korábbi sorozatok profil-pillanatképe megmarad.", Selected.DisplayName))) return;
        try { _svc.Profiles.Delete(Selected.Id); Reload(); ProfilesChanged?.Invoke(); }
        catch (Exception ex) { Ui.Error(ex.Message); }
    }

    [RelayCommand]
    private void ExportJson()
    {
        if (Selected is null) return;
        // The suggested file name replaces spaces with underscores: type Pdf with the name "My
        // profile" becomes "Pdf_My_profile.json". Unsaved edits are part of the export.
        var path = Ui.SaveFile(Loc.T("Profil JSON (*.json)|*.json"), $"{Selected.DocumentType}_{Selected.Name}.json".Replace(' ', '_'));
        if (path is null) return;
        try { File.WriteAllText(path, ProfileService.ToJson(BuildFromEditor(Selected))); }
        catch (Exception ex) { Ui.Error(ex.Message); }
    }

    [RelayCommand]
    private void ImportJson()
    {
        var path = Ui.OpenFile(Loc.T("Profil JSON (*.json)|*.json"), Loc.T("Profil importálása"));
        if (path is null) return;
        try
        {
            var p = ProfileService.FromJson(File.ReadAllText(path));
            var name = p.Name;
            // Name clashes within the same document type get a parenthesized suffix: "A", then "A
            // (2)", then "A (3)".
            for (var i = 2; Profiles.Any(x => x.DocumentType == p.DocumentType && x.Name == name); i++) name = $"{p.Name} ({i})";
            p.Name = name;
            // Unknown strategies are collected before the save, but the profile is saved anyway,
            // and the user is told about them only afterwards.
            var missing = p.Strategies.Where(s => _svc.Strategies.Find(s.StrategyId) is null).Select(s => s.StrategyId).ToList();
            _svc.Profiles.Save(p);
            Reload(p.Id);
            ProfilesChanged?.Invoke();
            if (missing.Count > 0)
                Ui.Info(Loc.T("Importálva. Ebben a verzióban nem elérhető módszerek (kapacitásvizsgálatkor „Nem alkalmas”): ") + string.Join(", ", missing));
        }
        catch (Exception ex) { Ui.Error(ex.Message); }
    }
}
