/*
 * Wraps a BatchSummary as a read-only list row and turns its fields into display strings: the
 * uppercase type, the local creation time, ready-over-requested counts, a localized status and a
 * colour key.
 */
using System;
using DocTrace.Application;
using DocTrace.Domain;
using DocTrace.Wpf.Services;

namespace DocTrace.Wpf.ViewModels;

public sealed record BatchRowVm(BatchSummary Data)
{
    public string Name => Data.Name;
    public string Type => Data.Type.ToString().ToUpperInvariant();
    public string Created => Ui.Local(Data.CreatedAtUtc);
    /// <summary>
    /// Ready comes before requested, so 7 ready of 10 requested reads 7/10.
    /// </summary>
    public string Counts => $"{Data.Ready}/{Data.Requested}";
    public string Assigned => Loc.F("{0} kiosztva", Data.Assigned);
    /// <summary>
    /// Statuses not listed fall through to the raw enum name, which is not localized.
    /// </summary>
    public string StatusText => Data.Status switch
    {
        BatchStatus.Done => Loc.T("Kész"),
        BatchStatus.Partial => Loc.T("Részben hibás"),
        BatchStatus.Failed => Loc.T("Sikertelen"),
        BatchStatus.Cancelled => Loc.T("Megszakítva"),
        BatchStatus.Interrupted => Loc.T("Megszakadt"),
        BatchStatus.Running => Loc.T("Generálás…"),
        _ => Data.Status.ToString(),
    };

    /// <summary>
    /// Colour key for the row. Running and unknown statuses fall back to "neutral".
    /// </summary>
    public string Kind => Data.Status switch
    {
        BatchStatus.Done => "ok",
        BatchStatus.Partial or BatchStatus.Cancelled or BatchStatus.Interrupted => "warn",
        BatchStatus.Failed => "bad",
        _ => "neutral",
    };
}
