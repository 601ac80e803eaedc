/*
 * Navigation entry that pairs a localisation key, an icon glyph and its page view model, and
 * raises a Title change whenever Loc.Changed fires.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using DocTrace.Domain;

namespace DocTrace.Wpf.ViewModels;

public sealed class NavItem : ObservableObject
{
    public NavItem(string key, string glyph, ObservableObject page)
    {
        Key = key; Glyph = glyph; Page = page;
        Loc.Changed += () => OnPropertyChanged(nameof(Title));
    }
    public string Key { get; }
    public string Title => Loc.T(Key);
    public string Glyph { get; }
    public ObservableObject Page { get; }
}
