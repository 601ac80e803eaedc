using System.ComponentModel;
using System.Globalization;
using System.Reflection;

namespace DocTrace.Domain;

/// <summary>
/// A felület fordítása. A kulcs maga a magyar szöveg, így a hiányzó fordítás magyarul jelenik meg.
/// The static members serve code; the single instance exists only so XAML bindings can watch
/// <see cref="Revision"/> and re-read every label after a switch.
/// </summary>
public sealed class Loc : INotifyPropertyChanged
{
    public sealed record LanguageInfo(string Code, string NativeName);

    public static IReadOnlyList<LanguageInfo> Languages { get; } =
    [
        new("hu", "Magyar"), new("en", "English"), new("de", "Deutsch"), new("fr", "Français"),
        new("it", "Italiano"), new("sk", "Slovenčina"), new("pl", "Polski"), new("es", "Español"),
    ];

    public static Loc Instance { get; } = new();
    public static string Language { get; private set; } = "hu";
    public static CultureInfo Culture => CultureInfo.GetCultureInfo(Language);
    public static event Action? Changed;

    public int Revision { get; private set; }
    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>Language code → (Hungarian key → text), read once from the embedded table.</summary>
    private static readonly Dictionary<string, Dictionary<string, string>> Table = Load();

    public static bool IsSupported(string? code) => code is not null && Languages.Any(l => l.Code == code);

    /// <summary>The OS UI language when it is one of ours, else English.</summary>
    public static string Detect()
    {
        var code = CultureInfo.CurrentUICulture.TwoLetterISOLanguageName;
        return IsSupported(code) ? code : "en";
    }

    public static void SetLanguage(string code)
    {
        if (!IsSupported(code)) return;
        Language = code;
        Instance.Revision++;
        Instance.PropertyChanged?.Invoke(Instance, new PropertyChangedEventArgs(nameof(Revision)));
        Changed?.Invoke();
    }

    public static string T(string key) =>
        Table.TryGetValue(Language, out var map) && map.TryGetValue(key, out var text) ? text : key;

    public static string F(string format, params object?[] args) => string.Format(Culture, T(format), args);

    /// <summary>
    /// Loc.tsv: a header of language codes, then one row per key, Hungarian first. A line break in
    /// a text is written as \n and a tab as \t, so each row stays on one line.
    /// </summary>
    private static Dictionary<string, Dictionary<string, string>> Load()
    {
        var result = new Dictionary<string, Dictionary<string, string>>();
        using var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("DocTrace.Domain.Loc.tsv");
        if (stream is null) return result;
        using var reader = new StreamReader(stream);
        var codes = reader.ReadLine()?.Split('\t') ?? [];
        foreach (var code in codes.Skip(1)) result[code] = new Dictionary<string, string>();
        while (reader.ReadLine() is { } line)
        {
            var cells = line.Split('\t').Select(Unescape).ToArray();
            for (int i = 1; i < codes.Length && i < cells.Length; i++)
                if (cells[i].Length > 0) result[codes[i]][cells[0]] = cells[i];
        }
        return result;
    }

    private static string Unescape(string cell) => cell.Replace("\\n", "\n").Replace("\\t", "\t");
}
