/*
 * Shows batches, their copies and each copy's delivery history, and lets the user assign or
 * unassign a copy's recipient and export a batch list. Editing Search runs Refresh, which rebuilds
 * Batches and reselects a batch. That selection change runs LoadCopies, which fills Copies and
 * picks a copy, and that change in turn loads History and the recipient field. Rows are rebuilt on
 * every reload, so selections are restored by Id and fall back to the first row. After an assign
 * or unassign, DataChanged is raised so that other views can reload.
 */
using System.Collections.ObjectModel;
using System.IO;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using DocTrace.Application;
using DocTrace.Domain;
using DocTrace.Wpf.Services;

namespace DocTrace.Wpf.ViewModels;

public sealed partial class BatchesViewModel(DocTraceServices svc) : ObservableObject
{
    public ObservableCollection<BatchRowVm> Batches { get; } = [];
    public ObservableCollection<CopyRowVm> Copies { get; } = [];
    public ObservableCollection<string> RecipientNames { get; } = [];
    public ObservableCollection<HistoryVm> History { get; } = [];
    public event Action? DataChanged;

    [ObservableProperty] private string _search = "";
    /// <summary>
    /// Every change to the search text reloads the batch list.
    /// </summary>
    partial void OnSearchChanged(string value) => Refresh();

    [ObservableProperty] private BatchRowVm? _selectedBatch;
    partial void OnSelectedBatchChanged(BatchRowVm? value) => LoadCopies();

    [ObservableProperty] private CopyRowVm? _selectedCopy;
    /// <summary>
    /// A null selection returns early, so RecipientName keeps its previous text.
    /// </summary>
    partial void OnSelectedCopyChanged(CopyRowVm? value)
    {
        History.Clear();
        if (value is null) return;
        RecipientName = value.Data.Recipient ?? "";
        foreach (var d in svc.Batches.GetDeliveries(value.Data.Id))
            History.Add(new HistoryVm(Ui.Local(d.DeliveredAtUtc), d.Recipient, "(" + d.Operator + ")",
                d.RevokedAtUtc is null ? "" : Loc.F(" – visszavonva {0}", Ui.Local(d.RevokedAtUtc))));
    }

    [ObservableProperty] private string _recipientName = "";
    [ObservableProperty] private string _notes = "";
    [ObservableProperty] private string _batchDetails = "";

    public void Refresh()
    {
        // Rows are rebuilt as new objects, so the selection is restored by Id. If that batch no
        // longer matches the search, the first row is used, or null when the list is empty.
        var keep = SelectedBatch?.Data.Id;
        Batches.Clear();
        foreach (var b in svc.Batches.GetBatches(Search)) Batches.Add(new BatchRowVm(b));
        // A changed value here runs LoadCopies through OnSelectedBatchChanged.
        SelectedBatch = Batches.FirstOrDefault(b => b.Data.Id == keep) ?? Batches.FirstOrDefault();
        RecipientNames.Clear();
        foreach (var n in svc.Batches.GetRecipientNames()) RecipientNames.Add(n);
    }

    private void LoadCopies(Guid? keepCopy = null)
    {
        // An explicit keepCopy wins over the current selection, so callers can move the selection
        // to a chosen copy after a reload.
        var keep = keepCopy ?? SelectedCopy?.Data.Id;
        Copies.Clear();
        if (SelectedBatch is null) { BatchDetails = ""; return; }
        foreach (var c in svc.Batches.GetCopies(SelectedBatch.Data.Id)) Copies.Add(new CopyRowVm(c));
        var b = SelectedBatch.Data;
        BatchDetails = Loc.F("{0} · profil: {1} · kulcs: {2} · {3}",
            b.OriginalFileName, Loc.T(b.ProfileName), b.KeyId, b.OutputDirectory);
        SelectedCopy = Copies.FirstOrDefault(c => c.Data.Id == keep) ?? Copies.FirstOrDefault();
    }

    [RelayCommand]
    private void Assign()
    {
        if (SelectedCopy is null) return;
        try
        {
            svc.Batches.Assign(SelectedCopy.Data.Id, RecipientName,
                string.IsNullOrWhiteSpace(Notes) ? null : Notes);
            Notes = "";
            var done = SelectedCopy.Data.Id;
            // The next target is looked for only after the current row, among copies with Done
            // status and no recipient. For example, assigning the copy at index 2 of 5 checks only
            // indices 3 and 4. It is found before Refresh because Refresh replaces the row
            // objects.
            var index = Copies.IndexOf(SelectedCopy);
            var next = Copies.Skip(index + 1)
                .FirstOrDefault(c => c.Data.Status == CopyStatus.Done && c.Data.Recipient is null);
            Refresh();
            // Moves to the next unassigned copy, or stays on the copy just assigned when none is
            // left.
            LoadCopies(next?.Data.Id ?? done);
            DataChanged?.Invoke();
            if (next is not null) RecipientName = "";
        }
        catch (Exception ex) { Ui.Error(ex.Message); }
    }

    [RelayCommand]
    private void Unassign()
    {
        // Only a copy that has a recipient can be unassigned, and declining the prompt changes
        // nothing.
        if (SelectedCopy?.Data.Recipient is null) return;
        if (!Ui.Confirm(Loc.F("Visszavonja a(z) #{0} példány hozzárendelését? Az átadási napló megmarad.", SelectedCopy.Number))) return;
        svc.Batches.Unassign(SelectedCopy.Data.Id);
        var keep = SelectedCopy.Data.Id;
        Refresh();
        LoadCopies(keep);
        DataChanged?.Invoke();
    }

    [RelayCommand]
    private void OpenFolder()
    {
        if (SelectedBatch is not null) Ui.OpenFolder(SelectedBatch.Data.OutputDirectory);
    }

    [RelayCommand]
    private void RevealCopy()
    {
        if (SelectedBatch is not null && SelectedCopy is not null)
            Ui.RevealFile(Path.Combine(SelectedBatch.Data.OutputDirectory, SelectedCopy.FileName));
    }

    [RelayCommand]
    private void ExportCsv()
        => Export(Loc.T("CSV (*.csv)|*.csv"), ".csv", svc.Batches.ExportCsv);

    [RelayCommand]
    private void ExportXlsx()
        => Export(Loc.T("Excel (*.xlsx)|*.xlsx"), ".xlsx", svc.Batches.ExportXlsx);

    private void Export(string filter, string ext, Action<Guid, string> action)
    {
        if (SelectedBatch is null) return;
        // The suggested name is the batch name, a fixed suffix and the extension. A null result
        // ends the export without calling the action.
        var file = Ui.SaveFile(filter, SelectedBatch.Name + "_jegyzek" + ext);
        if (file is null) return;
        // Export and reveal share one try block, so a failed export shows its message and skips
        // revealing the file.
        try { action(SelectedBatch.Data.Id, file); Ui.RevealFile(file); }
        catch (Exception ex) { Ui.Error(ex.Message); }
    }
}

/// <summary>
/// Kind is "neutral" unless a caller passes another value.
/// </summary>
public sealed record KeyValueVm(string Key, string Value, string Kind = "neutral");
