/*
 * Drives a WPF stamping screen: it analyzes a chosen source file, re-runs a preflight plan on a
 * background task whenever an input changes, and starts, reports on and cancels a batch generation
 * run. LoadSource resets the previous run's state, fills the profile list for the detected type
 * and starts the first plan. Each property change hook re-runs RecalculatePlanAsync, which uses a
 * version counter so that only the newest preflight result is applied. CanStart is computed in one
 * place from the running flag, the last preflight outcome and the deviation approval.
 * GenerateAsync owns the CancellationTokenSource for the length of one run and plans again when it
 * ends.
 */
using System.Collections.ObjectModel;
using System.IO;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using DocTrace.Application;
using DocTrace.Domain;
using DocTrace.Wpf.Services;
using DocTrace.Watermark;
using Serilog;

namespace DocTrace.Wpf.ViewModels;

public sealed partial class StampViewModel : ObservableObject
{
    private readonly DocTraceServices _svc;
    /// <summary>
    /// Result of the last Analyze call. It is null until a file is loaded, and planning and
    /// generation return early while it is null.
    /// </summary>
    private SourceAnalysis? _source;
    /// <summary>
    /// Exists only while GenerateAsync runs, so Cancel does nothing outside a run.
    /// </summary>
    private CancellationTokenSource? _cts;

    public ObservableCollection<StampProfile> Profiles { get; } = new();
    public ObservableCollection<CapacityLineVm> CapacityLines { get; } = new();
    public ObservableCollection<string> Messages { get; } = new();

    [ObservableProperty] private string? _sourcePath;
    [ObservableProperty] private string _sourceName = Loc.T("Húzzon ide egy DOCX, XLSX vagy PDF fájlt");
    [ObservableProperty] private string _sourceInfo = Loc.T("vagy kattintson a tallózáshoz · a forrás változatlan marad");
    [ObservableProperty] private bool _hasSource;
    [ObservableProperty] private string _sourceKind = "neutral";
    [ObservableProperty] private string _typeBadge = "+";
    [ObservableProperty] private string? _previewPath;
    [ObservableProperty] private int _copyCount = 100;
    [ObservableProperty] private int _startNumber = 1;
    [ObservableProperty] private string _template;
    [ObservableProperty] private string _outputDirectory;
    [ObservableProperty] private StampProfile? _selectedProfile;
    [ObservableProperty] private string _fileNamePreview = "";
    [ObservableProperty] private bool _requiresApproval;
    [ObservableProperty] private bool _deviationsApproved;
    [ObservableProperty] private string _planSummary = "";
    [ObservableProperty] private bool _canStart;
    [ObservableProperty] private bool _isRunning;
    [ObservableProperty] private double _progress;
    [ObservableProperty] private string _progressText = "";
    [ObservableProperty] private string? _lastOutputDirectory;

    /// <summary>
    /// Outcome of the newest completed preflight, kept so that toggling approval can re-evaluate
    /// Start without running the preflight again.
    /// </summary>
    private bool _lastPreflightOk;
    /// <summary>
    /// Incremented by every RecalculatePlanAsync call. A preflight that finishes after a newer one
    /// has started sees a mismatch and discards its result.
    /// </summary>
    private int _planVersion;

    public StampViewModel(DocTraceServices svc)
    {
        _svc = svc;
        // The backing fields are assigned directly, so no change notification or plan
        // recalculation runs during construction.
        _template = svc.Settings.Get(SettingsService.DefaultTemplate, "{név}_{sorszám:000}");
        _outputDirectory = svc.Settings.Get(SettingsService.DefaultOutputDirectory, "");
    }

    /// <summary>
    /// Raised after a generation run returns a result, including a cancelled one. It is not raised
    /// when GenerateAsync throws.
    /// </summary>
    public event Action? BatchCompleted;

    [RelayCommand] private void BrowseSource()
    {
        var path = Ui.OpenFile();
        if (path is not null) LoadSource(path);
    }

    [RelayCommand] private void BrowseOutput()
    {
        var dir = Ui.PickFolder(OutputDirectory);
        if (dir is not null) OutputDirectory = dir;
    }

    [RelayCommand] private void OpenOutput()
    {
        if (LastOutputDirectory is not null) Ui.OpenFolder(LastOutputDirectory);
    }

    public void LoadSource(string path)
    {
        // Ignored during a run, so the source under an in-flight generation is not swapped.
        if (IsRunning) return;
        _source = _svc.Stamping.Analyze(path);
        Progress = 0;
        ProgressText = "";
        LastOutputDirectory = null;
        // The approval belonged to the previous file's plan, so it must not carry over to the new
        // one.
        DeviationsApproved = false;
        SourcePath = path;
        SourceName = Path.GetFileName(path);
        HasSource = true;
        // Falls back to the file extension when analysis found no type; for example, "report.pdf"
        // with no type gives "PDF".
        TypeBadge = _source.Type?.ToString().ToUpperInvariant()
                    ?? Path.GetExtension(path).TrimStart('.').ToUpperInvariant();
        UpdateSourceInfo();
        PreviewPath = _source.Inspection.IsValid ? path : null;
        // A default folder next to the source is chosen only when none is set. For example,
        // C:\docs\a.docx gives C:\docs\a_példányok. Setting it also fires
        // OnOutputDirectoryChanged.
        if (string.IsNullOrWhiteSpace(OutputDirectory))
            OutputDirectory = Path.Combine(Path.GetDirectoryName(path)!,
                                           Path.GetFileNameWithoutExtension(path) + "_példányok");
        // Changing the selected profile can trigger a plan too. The explicit call below makes sure
        // a plan runs even when no property changed, and the version counter keeps only the last
        // result.
        LoadProfiles();
        RecalculatePlanAsync();
    }

    /// <summary>Nyelv-váltáskor újraszámolja az összes futásidejű szöveget.</summary>
    public void OnLanguageChanged()
    {
        if (_source == null)
        {
            SourceName = Loc.T("Húzzon ide egy DOCX, XLSX vagy PDF fájlt");
            SourceInfo = Loc.T("vagy kattintson a tallózáshoz · a forrás változatlan marad");
            return;
        }
        // Re-analysis refreshes language-dependent descriptions and errors. During a run it is
        // skipped and only the displayed texts are rebuilt.
        if (!IsRunning) _source = _svc.Stamping.Analyze(_source.Path);
        UpdateSourceInfo();
        LoadProfiles();
        if (!IsRunning) RecalculatePlanAsync();
    }

    private void UpdateSourceInfo()
    {
        if (_source == null) return;
        if (_source.CanStamp)
        {
            SourceKind = "ok";
            SourceInfo = Loc.F("✔ Érvényes · {0} · {1} · SHA-256 {2}",
                Ui.FormatSize(_source.Inspection.Size), _source.Description,
                Hashing.Short(_source.OriginalHash));
        }
        else
        {
            SourceKind = "bad";
            SourceInfo = "✖ " + (_source.Error ?? Loc.T("A fájl nem pecsételhető."));
        }
    }

    public void LoadProfiles()
    {
        // The selection is remembered by Id, then by name ("Standard" when nothing was selected),
        // so that reloading picks an equivalent profile or else the first one.
        var keep = SelectedProfile?.Id;
        var keepName = SelectedProfile?.Name ?? "Standard";
        Profiles.Clear();
        // With no analyzed type, the list is left empty and nothing is selected from it.
        if (_source?.Type is not { } type) return;
        foreach (var p in _svc.Profiles.GetAll(type)) Profiles.Add(p);
        SelectedProfile = Profiles.FirstOrDefault(p => p.Id == keep)
                          ?? Profiles.FirstOrDefault(p => p.Name == keepName)
                          ?? Profiles.FirstOrDefault();
    }

    /// <summary>Háttérszálon ellenőrzi és tervezi — a felület sosem fagy.</summary>
    private async void RecalculatePlanAsync()
    {
        var version = ++_planVersion;
        CapacityLines.Clear();
        Messages.Clear();
        CanStart = false;
        // Cleared with CanStart, so approving deviations cannot enable Start on a result from an
        // earlier preflight when this one fails or has nothing to check.
        _lastPreflightOk = false;
        RequiresApproval = false;
        PlanSummary = "";

        if (_source == null || SelectedProfile == null)
        {
            FileNamePreview = "";
            return;
        }

        // Request, source and profile are captured on the UI thread before Task.Run, so the
        // background preflight does not read properties that may change meanwhile.
        var req = BuildRequest();
        var source = _source;
        var profile = SelectedProfile;
        PreflightResult result;
        try
        {
            result = await Task.Run(() => _svc.Stamping.Preflight(source, req, profile));
        }
        catch (Exception ex)
        {
            Messages.Add(Loc.T("Elemzési hiba: ") + ex.Message);
            return;
        }

        if (version != _planVersion) return; // közben más változott
        // Shows the single name, or the first and last names joined by an ellipsis; for example,
        // names a, b, c show "a … c".
        if (result.FileNames.Count > 0)
            FileNamePreview = result.FileNames.Count == 1
                ? result.FileNames[0]
                : $"{result.FileNames[0]} … {result.FileNames[^1]}";

        if (result.Plan is { } plan)
        {
            foreach (var line in plan.Lines)
            {
                // Any decision not listed here is shown as switched off with a neutral style.
                var (label, kind) = line.Decision switch
                {
                    CapacityDecision.Sufficient => ("OK", "ok"),
                    CapacityDecision.Reduced => (Loc.T("Csökkentés"), "warn"),
                    CapacityDecision.Substituted => (Loc.T("Helyettesítés"), "warn"),
                    CapacityDecision.NotApplicable => (Loc.T("Nem alkalmas"), "bad"),
                    CapacityDecision.InsufficientSpace => (Loc.T("Kevés hely"), "bad"),
                    _ => (Loc.T("Kikapcsolva"), "neutral")
                };
                // Disabled lines show "–" for both counts, and an enabled line with no available
                // capacity shows "—" instead of 0. The last argument falls back to the label when
                // the line gives no reason.
                CapacityLines.Add(new CapacityLineVm(
                    line.DisplayName,
                    line.Enabled ? line.Requested.ToString() : "–",
                    line.Enabled ? (line.Available > 0 ? line.Available.ToString() : "—") : "–",
                    label, kind, string.IsNullOrEmpty(line.Reason) ? label : line.Reason));
            }
            RequiresApproval = plan.RequiresApproval;
            // Counts PlannedMethodCatalog entries for this file type. The extra sentence is
            // appended only when the count is above zero.
            var notYet = PlannedMethodCatalog.Items.Count(m => m.Type == source.Type);
            PlanSummary = Loc.F("Összesen: igényelt {0}, tervezett {1} egység / példány.",
                                plan.TotalRequested, plan.TotalPlanned)
                          + (notYet > 0 ? Loc.F(" További {0} módszer későbbi fázisban érkezik (lásd Profilok).", notYet) : "");
        }
        foreach (var e in result.Errors) Messages.Add("✖ " + e);
        foreach (var w in result.Warnings) Messages.Add("⚠ " + w);

        // Start may also depend on approval, so the raw result is kept and combined in
        // UpdateCanStart.
        _lastPreflightOk = result.CanStart;
        UpdateCanStart();
    }

    /// <summary>
    /// For example, a successful preflight with RequiresApproval true and no approval gives false.
    /// Ticking approval then fires OnDeviationsApprovedChanged and gives true without a new
    /// preflight.
    /// </summary>
    private void UpdateCanStart()
        => CanStart = !IsRunning && _lastPreflightOk && (!RequiresApproval || DeviationsApproved);

    /// <summary>
    /// Each of these request inputs re-runs the preflight, while approval and the running flag
    /// below only recompute CanStart.
    /// </summary>
    partial void OnCopyCountChanged(int value) => RecalculatePlanAsync();
    partial void OnStartNumberChanged(int value) => RecalculatePlanAsync();
    partial void OnTemplateChanged(string value) => RecalculatePlanAsync();
    partial void OnOutputDirectoryChanged(string value) => RecalculatePlanAsync();
    partial void OnSelectedProfileChanged(StampProfile? value) => RecalculatePlanAsync();
    partial void OnDeviationsApprovedChanged(bool value) => UpdateCanStart();
    partial void OnIsRunningChanged(bool value) => UpdateCanStart();

    /// <summary>
    /// The null-forgiving operators rely on callers: planning checks SelectedProfile first, and
    /// generation requires CanStart, which needs a successful plan.
    /// </summary>
    private StampRequest BuildRequest() => new(
        SourcePath!, CopyCount, StartNumber, Template, OutputDirectory,
        SelectedProfile!.Id, DeviationsApproved, null, Environment.UserName);

    [RelayCommand]
    private async Task GenerateAsync()
    {
        if (!CanStart || _source == null) return;
        IsRunning = true;
        // Set at once, so a second invocation is refused before the run's first await.
        CanStart = false;
        _cts = new CancellationTokenSource();
        // Progress<T> created on the UI thread posts its callbacks back there, so properties can
        // be set directly. A total of zero shows 0 instead of dividing by zero; 25 of 200 done
        // gives 12.5.
        var progress = new Progress<GenerationProgress>(p =>
        {
            Progress = p.Total == 0 ? 0 : 100.0 * p.Done / p.Total;
            ProgressText = Loc.F("Generálás: {0} / {1} · ellenőrizve {2} · hiba {3}",
                p.Done, p.Total, p.Verified, p.Failed);
        });
        try
        {
            // The template is saved as the new default before the run, even if the run later
            // fails.
            _svc.Settings.Set(SettingsService.DefaultTemplate, Template);
            var result = await _svc.Stamping.GenerateAsync(BuildRequest(), progress, _cts.Token);
            LastOutputDirectory = result.OutputDirectory;
            ProgressText = result.Cancelled
                ? Loc.F("Megszakítva: {0} sikeres példány készült el, {1} hibás.", result.Succeeded, result.Failed)
                : Loc.F("Kész: {0} sikeres, {1} hibás példány.", result.Succeeded, result.Failed);
            // Only the first ten errors are listed in the dialog.
            if (result.Errors.Count > 0)
                Ui.Error(Loc.T("Egyes példányok nem készültek el (nem adhatók ki):\n\n")
                         + string.Join("\n", result.Errors.Take(10)));
            BatchCompleted?.Invoke();
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Generálási hiba");
            ProgressText = Loc.T("Hiba: ") + ex.Message;
            Ui.Error(ex.Message);
        }
        finally
        {
            // Runs after success, failure or cancellation. Clearing IsRunning and planning again
            // bring Start back, since it was forced off when the run began.
            IsRunning = false;
            _cts.Dispose();
            _cts = null;
            RecalculatePlanAsync();
        }
    }

    [RelayCommand] private void Cancel() => _cts?.Cancel();

    /// <summary>
    /// Reloading after a save makes the analysis, hash and plan reflect the file's new content.
    /// </summary>
    [RelayCommand] private void SourceSaved(string path) => LoadSource(path);
}
