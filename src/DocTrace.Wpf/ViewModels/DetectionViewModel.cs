/*
 * Drives the detection screen. A browsed or dropped path goes to the detection service, and the
 * returned report is kept and projected into bindable strings and three collections: detail rows,
 * per-layer rows and log lines. ExamineAsync guards on IsBusy, stores the report and file size,
 * then calls Show. OnLanguageChanged reuses the stored report to re-render every text in the new
 * language, or restores the placeholder prompts when nothing has been shown yet. ExportReport
 * works only from that stored report, so it does nothing until an examination has succeeded.
 * Status kinds are the strings "ok", "warn", "bad" and "neutral".
 */
using System.Collections.ObjectModel;
using System.IO;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using DocTrace.Application;
using DocTrace.Domain;
using DocTrace.Watermark;
using DocTrace.Wpf.Services;

namespace DocTrace.Wpf.ViewModels;

public sealed record LogLineVm(string Time, string Text, string Kind);

/// <summary>Ellenőrzés/felderítés: húzható fájl → minősített eredmény, rétegenkénti részletezés.</summary>
public sealed partial class DetectionViewModel : ObservableObject
{
    private readonly DocTraceServices _services;
    /// <summary>
    /// Null until the first examination returns a report; it is kept for the language re-render and
    /// for the PDF export.
    /// </summary>
    private DetectionReport? _report;
    private long _fileSize;

    public DetectionViewModel(DocTraceServices svc)
    {
        _services = svc;
        _fileName = Loc.T("Húzzon ide egy ismeretlen fájlt");
        _fileInfo = Loc.T("vagy kattintson a tallózáshoz – DOCX, XLSX vagy PDF");
        _resultTitle = "";
        _resultKind = "neutral";
        _explanation = "";
        _layerSummary = "";
    }

    public ObservableCollection<LayerVm> Layers { get; } = new();
    public ObservableCollection<KeyValueVm> Details { get; } = new();
    public ObservableCollection<LogLineVm> LogLines { get; } = new();

    [ObservableProperty] private bool _hasResult;
    [ObservableProperty] private bool _isBusy;
    [ObservableProperty] private string _fileName;
    [ObservableProperty] private string _fileInfo;
    [ObservableProperty] private string _resultTitle;
    [ObservableProperty] private string _resultKind;
    [ObservableProperty] private string _explanation;
    [ObservableProperty] private string _layerSummary;
    [ObservableProperty] private string? _previewPath;

    [RelayCommand]
    private void Browse()
    {
        var p = Ui.OpenFile(Ui.DocFilter + Loc.T("|Minden fájl (*.*)|*.*"), Loc.T("Vizsgálandó fájl"));
        // The returned task is discarded because ExamineAsync catches and reports its own
        // failures.
        if (p is not null) _ = ExamineAsync(p);
    }

    public async Task ExamineAsync(string path)
    {
        // A call made while an examination is running is dropped, not queued.
        if (IsBusy) return;
        IsBusy = true;
        FileName = Path.GetFileName(path);
        FileInfo = Loc.T("Vizsgálat folyamatban…");
        try
        {
            var report = await _services.Detection.ExamineAsync(path);
            _report = report;
            _fileSize = new FileInfo(path).Length;
            Show(report);
            // A preview is offered only when the report recognised a document type; otherwise any
            // earlier preview path is cleared.
            PreviewPath = report.Type is not null ? path : null;
        }
        catch (Exception ex)
        {
            // The earlier result stays on screen, since HasResult and the collections are not
            // reset here; only FileInfo shows the error.
            Ui.Error(Loc.T("A vizsgálat nem sikerült: ") + ex.Message);
            FileInfo = Loc.T("Hiba: ") + ex.Message;
        }
        finally { IsBusy = false; }
    }

    public void OnLanguageChanged()
    {
        // While busy, nothing is re-rendered, because the running examination calls Show itself
        // once it finishes.
        if (_report is not null && !IsBusy) Show(_report);
        else if (!HasResult && !IsBusy)
        {
            FileName = Loc.T("Húzzon ide egy ismeretlen fájlt");
            FileInfo = Loc.T("vagy kattintson a tallózáshoz – DOCX, XLSX vagy PDF");
        }
    }

    private void Show(DetectionReport r)
    {
        HasResult = true;
        // The size is read once per examination, so a re-render after a language change still
        // works when the file has since been moved or deleted.
        FileInfo = Loc.F("{0} · SHA-256 {1}", Ui.FormatSize(_fileSize), Hashing.Short(r.FileHash));

        // The copy number is zero-padded to three digits, so copy 7 gives " · #007". It is left
        // out when the result is ConflictOrInvalid.
        ResultTitle = DetectionService.ResultText(r.Result)
            + (r.Copy is not null && r.Result != DetectionResult.ConflictOrInvalid ? $" · #{r.Copy.CopyNumber:000}" : "");
        ResultKind = r.Result switch
        {
            DetectionResult.ExactFileMatch or DetectionResult.AuthenticatedIdentity or DetectionResult.MultiLayerMatch => "ok",
            DetectionResult.PartialOrUnverified => "warn",
            DetectionResult.ConflictOrInvalid => "bad",
            _ => "neutral"
        };
        Explanation = r.Explanation;

        Details.Clear();
        if (r.Copy is { } c)
        {
            Details.Add(new(Loc.T("Sorozat"), Loc.F("{0} ({1} db)", c.BatchName, c.BatchSize), "neutral"));
            Details.Add(new(Loc.T("Példány"), $"#{c.CopyNumber:000} – {c.OutputFileName}", "neutral"));
            Details.Add(new(Loc.T("Átvevő"), c.Recipient ?? Loc.T("– nincs hozzárendelve –"), c.Recipient is null ? "warn" : "neutral"));
            if (c.DeliveredAtUtc is { } d) Details.Add(new(Loc.T("Átadva"), Ui.Local(d), "neutral"));
            Details.Add(new(Loc.T("Kulcs"), c.KeyId, "neutral"));
        }
        Details.Add(new(Loc.T("Pontos hash-egyezés"), r.ExactHashMatch ? Loc.T("✔ igen") : Loc.T("nem"), r.ExactHashMatch ? "ok" : "neutral"));
        Details.Add(new(Loc.T("Tartalmi kötődés"),
            r.ContentMatch is true ? Loc.T("✔ igazolt") : r.ContentMatch is false ? Loc.T("✖ eltérés") : Loc.T("nem vizsgálható"),
            r.ContentMatch is true ? "ok" : r.ContentMatch is false ? "bad" : "neutral"));
        Details.Add(new(Loc.T("Ellentmondás"), r.Contradictions.ToString(), r.Contradictions > 0 ? "bad" : "neutral"));

        Layers.Clear();
        foreach (var l in r.Layers)
        {
            // This is the share of embedded units read back as valid, so 3 of 5 gives 60. With
            // nothing recorded as embedded, any valid find counts as 100, and none counts as 0.
            double pct = l.Embedded > 0 ? 100.0 * l.FoundValid / l.Embedded : (l.FoundValid > 0 ? 100 : 0);
            // Any invalid or other-copy hit makes the layer "bad" whatever the percentage.
            // Otherwise 60 or more is "ok", 59.9 is "warn" and 0 is "bad".
            string kind = l.Invalid + l.OtherCopy > 0 ? "bad" : pct >= 60 ? "ok" : pct > 0 ? "warn" : "bad";
            Layers.Add(new(l.DisplayName, FamilyNames.Name(l.Family), l.Embedded, l.FoundValid, pct, kind,
                (l.Invalid + l.OtherCopy) > 0 ? Loc.F("érvénytelen {0}, más példány {1}", l.Invalid, l.OtherCopy) : ""));
        }
        // There are three cases: recorded units exist; stamps were found but none match a recorded
        // copy; or no layer was found at all.
        LayerSummary = r.TotalEmbedded > 0
            ? Loc.F("{0}/{1} elhelyezett egység visszaolvasva. A megmaradási arány nem azonos az azonosítás bizonyosságával.", r.TotalFound, r.TotalEmbedded)
            : r.Layers.Count > 0 ? Loc.T("A megtalált pecsétekhez nincs nyilvántartott példány.") : Loc.T("Nem található DocTrace-pecsét.");

        LogLines.Clear();
        foreach (var (t, k, txt) in r.Log)
            LogLines.Add(new(t.ToString("HH:mm:ss"), txt, k switch { "ok" => "ok", "warn" => "warn", "error" => "bad", _ => "neutral" }));
    }

    [RelayCommand]
    private void ExportReport()
    {
        if (_report is null) return;
        // The suggested file name carries the local time to the minute, so exports made in
        // different minutes get different defaults.
        var file = Ui.SaveFile("PDF (*.pdf)|*.pdf", $"DocTrace_{Loc.T("jegyzokonyv")}_{DateTime.Now:yyyyMMdd_HHmm}.pdf");
        if (file is null) return;
        try { ReportService.ExportDetectionPdf(_report, file); Ui.RevealFile(file); }
        catch (Exception ex) { Ui.Error(Loc.T("A jegyzőkönyv nem menthető: ") + ex.Message); }
    }
}
