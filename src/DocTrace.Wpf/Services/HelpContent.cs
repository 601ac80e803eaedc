/*
 * Supplies localized help topics for the help panel and the about page. Load reads the embedded
 * markdown resource for a language, falling back to the English one, splits it into topic blocks
 * with Parse, and caches the result per language code. Render turns a single block into a styled
 * FlowDocument, using Para for bold spans and NewList for bullet and numbered lists. TitleOf maps
 * a topic key to its localized tab title through the Topics table.
 */
using System.IO;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Media;
using DocTrace.Domain;

namespace DocTrace.Wpf.Services;

/// <summary>A helyi súgó és névjegy tartalma: a <c>Help/</c>-beli <c>@@témakód</c>-blokkok (nyelvekre bontva),
/// és egy kis <b>Markdown → FlowDocument</b> leképező (a szükséges részhalmaz: címsor, bekezdés, lista,
/// tipp/vigyázat-doboz). A témakódok: stamp, batches, detection, profiles, settings, about.</summary>
public static class HelpContent
{
    /// <summary>A fülek sorrendje + a fül fejléce (a Loc-kulcs).</summary>
    public static readonly (string Key, string TitleKey, string Glyph)[] Topics =
    {
        ("stamp", "Pecsételés", "\uE8A5"), ("profiles", "Profilok", "\uE71D"), ("batches", "Sorozatok", "\uE8F1"),
        ("detection", "Azonosítás", "\uE721"), ("settings", "Beállítások", "\uE713"), ("about", "Névjegy", "\uE946"),
    };

    /// <summary>
    /// Keyed by the requested language code; each value maps a topic code to its markdown block.
    /// </summary>
    private static readonly Dictionary<string, Dictionary<string, string>> Cache = new();
    private static readonly Brush Accent = new SolidColorBrush(Color.FromRgb(15, 108, 189));
    private static readonly Brush Subtle = new SolidColorBrush(Color.FromRgb(66, 66, 66));
    private static readonly Brush TipBack = new SolidColorBrush(Color.FromRgb(242, 248, 253));
    private static readonly Brush WarnBack = new SolidColorBrush(Color.FromRgb(255, 244, 206));
    private static readonly Brush WarnLine = new SolidColorBrush(Color.FromRgb(157, 93, 0));
    /// <summary>
    /// Matches lines such as "3. Text"; group 2 holds the text after the number and the whitespace.
    /// </summary>
    private static readonly Regex Numbered = new(@"^(\d+)\.\s+(.*)$");

    /// <summary>Betölti (és nyelvenként gyorsítótárazza) a nyelv súgó-fájlját; ha nincs ilyen, az angolt adja.</summary>
    public static IReadOnlyDictionary<string, string> Load(string lang)
    {
        // The lock makes lookup and insertion a single step, so concurrent callers asking for the
        // same language parse the resource only once.
        lock (Cache)
        {
            if (Cache.TryGetValue(lang, out var d)) return d;
            var asm = typeof(HelpContent).Assembly;
            // When a language has no resource, the English one is parsed, but the result is stored
            // under the requested code, so later calls for that code return from the cache.
            using var s = asm.GetManifestResourceStream($"DocTrace.Wpf.Help.{lang}.md")
                          ?? asm.GetManifestResourceStream("DocTrace.Wpf.Help.en.md")!;
            using var r = new StreamReader(s);
            return Cache[lang] = Parse(r.ReadToEnd());
        }
    }

    /// <summary>A <c>Help/*.md</c> fájlt témákra bontja: minden téma egy <c>@@témakód</c> sorral kezdődik;
    /// az első ilyen sor előtti szöveg figyelmen kívül marad.</summary>
    public static Dictionary<string, string> Parse(string text)
    {
        var blocks = new Dictionary<string, string>();
        string? cur = null;
        var sb = new System.Text.StringBuilder();
        // Line endings are normalised to "\n" first so that "\r\n" text splits the same way. A
        // repeated topic code overwrites the earlier block. Example: "@@stamp\n#
        // Title\n@@about\nText" yields stamp = "# Title" and about = "Text".
        foreach (var raw in text.Replace("\r\n", "\n").Split('\n'))
        {
            if (raw.StartsWith("@@"))
            {
                // Trim drops blank lines around each block. AppendLine adds Environment.NewLine,
                // so on Windows the stored blocks hold "\r\n" again, which Render handles by
                // trimming each line end.
                if (cur != null) blocks[cur] = sb.ToString().Trim();
                // The key is whatever follows "@@" on that line, trimmed, so "@@ stamp " and
                // "@@stamp" give the same key.
                cur = raw[2..].Trim(); sb.Clear();
            }
            else if (cur != null)
                sb.AppendLine(raw);
        }
        if (cur != null) blocks[cur] = sb.ToString().Trim();
        return blocks;
    }

    /// <summary>Markdown → dokumentum, soronként: <c>#</c>/<c>##</c> címsor, <c>- </c> és <c>1. </c> lista,
    /// <c>&gt; </c> tipp- és <c>! </c> vigyázat-doboz, <c>**félkövér**</c>; az üres sor lezárja a listát.</summary>
    public static FlowDocument Render(string md)
    {
        var fd = new FlowDocument
        {
            FontFamily = new FontFamily("Segoe UI Variable Text, Segoe UI"),
            FontSize = 13.5,
            TextAlignment = TextAlignment.Left,
            PagePadding = new Thickness(18, 8, 18, 24), LineHeight = 20,
            Foreground = new SolidColorBrush(Color.FromRgb(27, 27, 27)),
        };
        // Holds the list currently being filled. Consecutive items with the same marker style join
        // it, while a blank line, a different marker style or any non-list line makes the next
        // item start a new list.
        List? list = null;
        foreach (var raw in md.Split('\n'))
        {
            // TrimEnd also strips the "\r" left behind by splitting on '\n' alone.
            string line = raw.TrimEnd();
            if (line.Length == 0)
            {
                list = null;
            }
            else if (line.StartsWith("- "))
            {
                if (list == null || list.MarkerStyle != TextMarkerStyle.Disc)
                    fd.Blocks.Add(list = NewList(TextMarkerStyle.Disc));
                list.ListItems.Add(new ListItem(Para(line[2..], 0)));
            }
            else if (Numbered.Match(line) is { Success: true } m)
            {
                if (list == null || list.MarkerStyle != TextMarkerStyle.Decimal)
                    fd.Blocks.Add(list = NewList(TextMarkerStyle.Decimal));
                // Only the text group is kept, because WPF numbers Decimal items itself from 1;
                // "5. a" followed by "7. b" therefore shows as 1 and 2.
                list.ListItems.Add(new ListItem(Para(m.Groups[2].Value, 0)));
            }
            else
            {
                list = null;
                if (line.StartsWith("## "))
                {
                    var p = Para(line[3..], 0);
                    p.FontSize = 15.5;
                    p.FontWeight = FontWeights.SemiBold;
                    p.Margin = new Thickness(0, 14, 0, 4);
                    fd.Blocks.Add(p);
                }
                else if (line.StartsWith("# "))
                {
                    var p = Para(line[2..], 0);
                    p.FontSize = 21;
                    p.FontWeight = FontWeights.SemiBold;
                    p.Margin = new Thickness(0, 6, 0, 6);
                    fd.Blocks.Add(p);
                }
                else if (line.StartsWith("> ") || line.StartsWith("! "))
                {
                    // The first character picks the box style: "!" gives the warning colours and
                    // prefix, and ">" gives the tip ones. line[2..] cuts off the marker and its
                    // space.
                    bool warn = line[0] == '!';
                    var p = Para((warn ? "⚠  " : "💡  ") + line[2..], 0);
                    fd.Blocks.Add(new Section(p)
                    {
                        Background = warn ? WarnBack : TipBack,
                        BorderBrush = warn ? WarnLine : Accent,
                        BorderThickness = new Thickness(3, 0, 0, 0), Padding = new Thickness(10, 6, 8, 6),
                        Margin = new Thickness(0, 6, 0, 8),
                    });
                }
                else
                {
                    // Plain paragraphs get an 8-unit bottom margin, while headings set their own
                    // margins and list items and boxes pass 0.
                    fd.Blocks.Add(Para(line, 8));
                }
            }
        }
        return fd;
    }

    /// <summary>A téma fejléce az aktuális nyelven.</summary>
    public static string TitleOf(string key) => Loc.T(Topics.First(t => t.Key == key).TitleKey);

    private static List NewList(TextMarkerStyle style) => new()
    {
        MarkerStyle = style,
        Margin = new Thickness(0, 0, 0, 8),
        Padding = new Thickness(20, 0, 0, 0),
    };

    /// <summary>Egy bekezdés; a <c>**</c>-párok közötti részek félkövérek.</summary>
    private static Paragraph Para(string text, double bottom)
    {
        var para = new Paragraph { Margin = new Thickness(0, 0, 0, bottom) };
        // Splitting on "**" puts bold text at odd indices: "a **b** c" gives ["a ", "b", " c"], so
        // "b" is SemiBold. An unpaired "**" makes the rest of the line bold, and empty pieces from
        // adjacent or edge markers are skipped.
        string[] parts = text.Split("**");
        for (int i = 0; i < parts.Length; i++)
        {
            if (parts[i].Length == 0) continue;
            var run = new Run(parts[i]);
            if (i % 2 == 1) run.FontWeight = FontWeights.SemiBold;
            para.Inlines.Add(run);
        }
        return para;
    }
}
