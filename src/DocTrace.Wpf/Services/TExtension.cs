using System.Globalization;
using System.Windows.Data;
using DocTrace.Domain;

namespace DocTrace.Wpf.Services;

/// <summary>XAML-ben írható fordítás: <c>{loc:T kulcs}</c>. A kötés a
/// `Loc.Instance.Revision`-t figyeli, így nyelvváltáskor a szöveg frissül.</summary>
[System.Windows.Markup.MarkupExtensionReturnType(typeof(object))]
public sealed class TExtension : System.Windows.Markup.MarkupExtension
{
    [System.Windows.Markup.ConstructorArgument("key")]
    public string Key { get; set; } = "";

    public TExtension() { }

    public TExtension(string key) => Key = key;

    public override System.Object ProvideValue(System.IServiceProvider serviceProvider)
        => new Binding("Revision") { Source = Loc.Instance, Mode = BindingMode.OneWay, Converter = Translate.Instance, ConverterParameter = Key }
            .ProvideValue(serviceProvider);

    private sealed class Translate : IValueConverter
    {
        public static readonly Translate Instance = new();
        public System.Object Convert(System.Object value, Type targetType, System.Object parameter, CultureInfo culture) => Loc.T(parameter as string ?? "");
        /// <summary>
        /// The binding is one-way, so nothing is written back.
        /// </summary>
        public System.Object ConvertBack(System.Object value, Type targetType, System.Object parameter, CultureInfo culture) => Binding.DoNothing;
    }
}
