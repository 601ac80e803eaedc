// Stand-in for the Syncfusion PDF fonts and brushes, handing on to PDFsharp's XFont and XBrush.
// PDFsharp finds no fonts on Linux by itself, so a small resolver serves Debian's DejaVu Sans
// (fonts-dejavu-core) for standard fonts and the caller's own bytes for TrueType fonts.
using System.Collections.Concurrent;
using System.Security.Cryptography;
using PdfSharp.Drawing;
using PdfSharp.Fonts;
using PdfSharp.Pdf;

namespace Syncfusion.Pdf.Graphics;

public enum PdfFontFamily { Helvetica }

public enum PdfFontStyle { Regular, Bold }

public abstract class PdfFont
{
    // Unicode encoding embeds a ToUnicode map, so accented Hungarian text stays extractable.
    private protected PdfFont(string family, float size, bool bold) =>
        XFont = new XFont(FontResolver.Ensure(family), size, bold ? XFontStyleEx.Bold : XFontStyleEx.Regular,
            new XPdfFontOptions(PdfFontEncoding.Unicode));

    internal XFont XFont { get; }
    internal float LineHeight => (float)XFont.GetHeight();
}

public sealed class PdfStandardFont(PdfFontFamily family, float size, PdfFontStyle style)
    : PdfFont(family.ToString(), size, style == PdfFontStyle.Bold);

public sealed class PdfTrueTypeFont(Stream fontStream, float size) : PdfFont(FontResolver.Register(fontStream), size, false);

public sealed class PdfBrush
{
    internal PdfBrush(XBrush brush) => XBrush = brush;
    internal XBrush XBrush { get; }
}

public static class PdfBrushes
{
    public static PdfBrush Black { get; } = new(XBrushes.Black);
    public static PdfBrush DimGray { get; } = new(XBrushes.DimGray);
}

internal sealed class FontResolver : IFontResolver
{
    private static readonly ConcurrentDictionary<string, byte[]> Faces = new();

    // PDFsharp takes its resolver once, before the first font; the static constructor guarantees both.
    static FontResolver() => GlobalFontSettings.FontResolver = new FontResolver();

    /// <summary>Returns the family unchanged; calling it installs the resolver before the font is made.</summary>
    internal static string Ensure(string family) => family;

    /// <summary>A TrueType font given as bytes becomes its own face, named after its content.</summary>
    internal static string Register(Stream fontStream)
    {
        using var ms = new MemoryStream();
        fontStream.CopyTo(ms);
        var bytes = ms.ToArray();
        var face = "ttf-" + Convert.ToHexString(SHA256.HashData(bytes))[..16];
        Faces.TryAdd(face, bytes);
        return face;
    }

    public FontResolverInfo ResolveTypeface(string familyName, bool bold, bool italic) =>
        new(Faces.ContainsKey(familyName) ? familyName : bold ? "DejaVuSans-Bold" : "DejaVuSans");

    public byte[] GetFont(string faceName) => Faces.GetOrAdd(faceName, static face =>
    {
        // DejaVu is Debian's; on Windows, where it is usually absent, Arial serves instead.
        var dejavu = $"/usr/share/fonts/truetype/dejavu/{face}.ttf";
        var arial = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Fonts),
            face.EndsWith("Bold") ? "arialbd.ttf" : "arial.ttf");
        return File.Exists(dejavu) ? File.ReadAllBytes(dejavu) : File.Exists(arial) ? File.ReadAllBytes(arial)
            : throw new FileNotFoundException($"Font {face} not found (Debian package fonts-dejavu-core)", dejavu);
    });
}
