namespace DocTrace.Wpf.ViewModels;

using DocTrace.Application;
using DocTrace.Watermark;

// ── Capacity preview ─────────────
public sealed record CapacityLineVm(string Name, string Requested, string Available, string Decision, string Kind, string Reason);
