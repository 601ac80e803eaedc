/*
 * Immutable row of preformatted strings describing one history entry.
 */
namespace DocTrace.Wpf.ViewModels;

public sealed record HistoryVm(string When, string Recipient, string Operator, string Revoked);
