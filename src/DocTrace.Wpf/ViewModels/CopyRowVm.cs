using DocTrace.Application;
using DocTrace.Domain;
using DocTrace.Wpf.Services;

namespace DocTrace.Wpf.ViewModels;

public sealed record CopyRowVm(CopyRow Data)
{
    /// <summary>
    /// Zero-padded to three digits, e.g. 7 becomes "007".
    /// </summary>
    public string Number => Data.CopyNumber.ToString("000");
    public string FileName => Data.FileName;
    public string Recipient => Data.Recipient ?? "";
    public string Delivered => Ui.Local(Data.DeliveredAtUtc);

    /// <summary>
    /// A Done copy counts as handed over once it has a recipient. Without one it can still be
    /// issued.
    /// </summary>
    public string StatusText => Data.Status switch
    {
        CopyStatus.Done =>
            Data.Recipient is null ? Loc.T("Kiadható") : Loc.T("Átadva"),
        CopyStatus.Failed => Loc.T("Hibás – nem adható ki"),
        CopyStatus.Pending => Loc.T("Folyamatban"),
        _ => Data.Status.ToString(),
    };

    public string Kind => Data.Status switch
    {
        CopyStatus.Done => Data.Recipient is null ? "ok" : "accent",
        CopyStatus.Failed => "bad",
        _ => "neutral",
    };

    public string Units => Data.Units.ToString();

    /// <summary>
    /// Shows the first 12 characters plus an ellipsis. No hash gives an empty string.
    /// </summary>
    public string Hash => Data.Hash is { } h ? h[..12] + "…" : "";
}
