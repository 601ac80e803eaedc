/*
 * Lets XAML resolve a translation key through a one-way binding on Loc.Instance.Revision. Each
 * change of Revision reruns the converter, which ignores the bound value and returns Loc.T for the
 * key.
 */
using System.Globalization;
using System.Windows.Data;
using System.Windows.Markup;
using DocTrace.Domain;

namespace DocTrace.Wpf.Services;

/// <summary>XAML-ben írható fordítás: <c>{loc:T kulcs}</c>. A kötés a
/// `Loc.Instance.Revision`-t figyeli, így nyelvváltáskor a szöveg frissül.</summary>
[MarkupExtensionReturnType(typeof(object))]
public sealed class TExtension : MarkupExtension
{
    /// <summary>
    /// Tells XAML that Key corresponds to the constructor's key parameter.
    /// </summary>
    [ConstructorArgument("key")]
    public string Key { get; set; } = "";

    public TExtension() { }

    public TExtension(string key) => Key = key;

    /// <summary>
    /// Delegating to the Binding's own ProvideValue makes the extension act exactly like a Binding
    /// written in XAML.
    /// </summary>
    public override object ProvideValue(IServiceProvider serviceProvider)
        => new Binding("Revision") { Source = Loc.Instance, Mode = BindingMode.OneWay, Converter = Translate.Instance, ConverterParameter = Key }
            .ProvideValue(serviceProvider);

    private sealed class Translate : IValueConverter
    {
        public static readonly Translate Instance = new();
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture) => Loc.T(parameter as string ?? "");
        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) => Binding.DoNothing;
    }
}
