using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using DocTrace.Domain;
using DocTrace.Wpf.Services;
using DocTrace.Wpf.ViewModels;

namespace DocTrace.Wpf.Views;

/// <summary>
/// The local help: a 420-wide panel on the main window's right edge with one tab per topic. It
/// follows the page shown in the main window and the UI language.
/// </summary>
public partial class HelpWindow : Window
{
    public const double PanelWidth = 420;
    private readonly MainWindow _owner;
    private readonly MainViewModel _vm;
    private bool? _overlay;

    /// <summary>True when the panel lies over the main window's content, which then makes room for it.</summary>
    public event Action<bool>? OverlayChanged;

    public HelpWindow(MainWindow owner, MainViewModel vm)
    {
        InitializeComponent();
        _owner = owner;
        _vm = vm;
        Owner = owner;
        foreach (var (key, _, glyph) in HelpContent.Topics)
            Tabs.Items.Add(new TabItem { Tag = key, Header = Header(glyph), Content = new FlowDocumentScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto } });
        Render();
        SelectTopic();

        vm.PropertyChanged += OnVmChanged;
        Loc.Changed += Render;
        owner.LocationChanged += OnOwnerMoved;
        owner.SizeChanged += OnOwnerMoved;
        owner.StateChanged += OnOwnerMoved;
        // The handlers are removed on close, so a closed panel is not kept alive by the owner.
        Closed += (_, _) =>
        {
            vm.PropertyChanged -= OnVmChanged;
            Loc.Changed -= Render;
            owner.LocationChanged -= OnOwnerMoved;
            owner.SizeChanged -= OnOwnerMoved;
            owner.StateChanged -= OnOwnerMoved;
        };
        // Placing needs the owner's layout, so it runs once the owner has rendered.
        SourceInitialized += (_, _) => Place();
    }

    private static StackPanel Header(string glyph) => new()
    {
        Orientation = Orientation.Horizontal,
        Children =
        {
            new TextBlock { Text = glyph, FontFamily = new System.Windows.Media.FontFamily("Segoe MDL2 Assets"), Margin = new Thickness(0, 0, 6, 0), VerticalAlignment = VerticalAlignment.Center },
            new TextBlock(),
        },
    };

    /// <summary>Headers and texts are rebuilt in the current language.</summary>
    private void Render()
    {
        var texts = HelpContent.Load(Loc.Language);
        foreach (TabItem tab in Tabs.Items)
        {
            var key = (string)tab.Tag;
            ((TextBlock)((StackPanel)tab.Header).Children[1]).Text = HelpContent.TitleOf(key);
            ((FlowDocumentScrollViewer)tab.Content).Document = HelpContent.Render(texts[key]);
        }
    }

    private void SelectTopic() => Tabs.SelectedItem = Tabs.Items.Cast<TabItem>().First(t => (string)t.Tag == _vm.HelpTopic);

    private void OnVmChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(MainViewModel.HelpTopic)) SelectTopic();
    }

    private void OnOwnerMoved(object? sender, EventArgs e) => Place();

    /// <summary>
    /// Docks beside the owner's right edge when the screen has room; otherwise (e.g. maximized) it
    /// covers the right 420 of the content and says so, so the main window can make room.
    /// </summary>
    private void Place()
    {
        if (_owner.WindowState == WindowState.Minimized || _owner.Content is not FrameworkElement content
            || PresentationSource.FromVisual(content) is not { CompositionTarget: { } target }) return;
        // PointToScreen gives device pixels; the window is placed in layout units.
        var origin = target.TransformFromDevice.Transform(content.PointToScreen(new Point(0, 0)));
        var right = origin.X + content.ActualWidth;
        var overlay = _owner.WindowState == WindowState.Maximized
                      || right + PanelWidth > SystemParameters.VirtualScreenLeft + SystemParameters.VirtualScreenWidth;
        Left = overlay ? right - PanelWidth : right;
        Top = origin.Y;
        Height = content.ActualHeight;
        if (_overlay == overlay) return;
        _overlay = overlay;
        OverlayChanged?.Invoke(overlay);
    }

    private void Close_Click(object sender, RoutedEventArgs e) => Close();
}
