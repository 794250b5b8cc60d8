// Stand-in for Syncfusion (not served by NuGet here): the Syncfusion.Drawing value types 006 uses.
namespace Syncfusion.Drawing;

public readonly record struct Color(byte A, byte R, byte G, byte B)
{
    public static Color FromArgb(int red, int green, int blue) => new(255, (byte)red, (byte)green, (byte)blue);
}

public readonly record struct PointF(float X, float Y);

public readonly record struct SizeF(float Width, float Height);

public readonly record struct RectangleF(float X, float Y, float Width, float Height);
