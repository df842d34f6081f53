using System.Buffers.Text;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text.Encodings.Web;
using System.Text.Json;

namespace TorveTra.Projects;

public readonly record struct Click(double Time, double X, double Y, MouseButton Button = MouseButton.Left);

public sealed record CursorShape(string File, double Width, double Height, double HotSpotX, double HotSpotY);

/// <summary>
/// The cursor shape in effect from <see cref="Time"/> until the next change.
/// <c>Shape</c> is a cursor index, or <see cref="Arrow"/> for the arrow.
/// </summary>
public readonly record struct CursorShapeChange(double Time, int Shape)
{
    public const int Arrow = -1;
}

public readonly record struct KeyPress(double Time, KeyKind Kind)
{
    public static KeyKind KindForVirtualKey(int code) => code switch
    {
        0x20 => KeyKind.Space,
        0x0D => KeyKind.ReturnKey,
        0x08 or 0x2E => KeyKind.Delete,
        _ => KeyKind.Letter,
    };
}
