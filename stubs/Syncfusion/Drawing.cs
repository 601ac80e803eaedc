// Stand-in for Syncfusion.Drawing (Syncfusion's own geometry and colour types): plain values that the
// PDF and XlsIO stand-ins hand on to PDFsharp and ClosedXML.
namespace Syncfusion.Drawing;

public readonly record struct PointF(float X, float Y);

public readonly record struct SizeF(float Width, float Height);

public readonly record struct RectangleF(float X, float Y, float Width, float Height)
{
    public float Bottom => Y + Height;
}

public readonly record struct Color(byte R, byte G, byte B)
{
    public static Color FromArgb(int red, int green, int blue) => new((byte)red, (byte)green, (byte)blue);
}
