/*
 * Immutable row holding per-layer counts, a percentage and display text.
 */
namespace DocTrace.Wpf.ViewModels;

public sealed record LayerVm(string Name, string Family, int Embedded, int Found, double Percent,
    string Kind, string Extra);
