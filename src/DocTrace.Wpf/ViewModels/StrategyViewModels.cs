/*
 * Holds the editable form state for one strategy of a profile, plus a simple record for planned
 * methods. StrategyRowVm has identity fields and ParametersJson that are fixed once created, and
 * observable settings that raise change notices as the form edits them. PlannedMethodVm is an
 * immutable set of four display strings.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using DocTrace.Domain;

namespace DocTrace.Wpf.ViewModels;

/// <summary>One strategy of a profile, as a form.</summary>
public sealed partial class StrategyRowVm : ObservableObject
{
    public string StrategyId { get; init; } = "";
    public string DisplayName { get; init; } = "";
    public string Family { get; init; } = "";
    public string Description { get; init; } = "";
    public int Version { get; init; } = 1;

    [ObservableProperty] private bool _enabled;
    [ObservableProperty] private bool _required;
    [ObservableProperty] private int _repetitionCount;
    [ObservableProperty] private int _minCount;
    /// <summary>
    /// Unlike MinCount, this value is nullable, so the form can leave it without a number.
    /// </summary>
    [ObservableProperty] private int? _maxCount;
    [ObservableProperty] private RepetitionScope _scope;
    [ObservableProperty] private DistributionMode _distribution;
    [ObservableProperty] private ErrorCorrectionLevel _errorCorrection;
    [ObservableProperty] private bool _allowFallback;
    [ObservableProperty] private int _priority;

    /// <summary>Parameters JSON.</summary>
    public string ParametersJson { get; init; } = "{}";
}

public sealed record PlannedMethodVm(string Name, string Family, string Phase, string Note);
