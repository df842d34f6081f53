/*
 * Holds a colour as fractional channels and converts it to and from six-digit hex text.
 */
using System.Globalization;
using System.Text.Json.Serialization;

namespace TorveTra.Core;

public readonly record struct RGBA([property: JsonPropertyName("red")]   double Red,
                                   [property: JsonPropertyName("green")] double Green,
                                   [property: JsonPropertyName("blue")]  double Blue,
                                   [property: JsonPropertyName("alpha")] double Alpha = 1.0)
{
    public static RGBA FromHex(string hex)
    {
        // Text that fails to parse yields 0, so bad input becomes opaque black; "#FF8000" gives
        // 1.0, about 0.502 and 0.
        var value = int.TryParse(hex.Trim('#'), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var result)
            ? result
            : 0;

        return new RGBA((value >> 16 & 0xFF) / 255.0,
                        (value >> 8  & 0xFF) / 255.0,
                        (value       & 0xFF) / 255.0);
    }

    /// <summary>
    /// Alpha is dropped, and each channel is scaled by 255 and rounded to an integer.
    /// </summary>
    public string Hex => $"#{(int)Math.Round(Red * 255):X2}{(int)Math.Round(Green * 255):X2}{(int)Math.Round(Blue * 255):X2}";

    public RGBA WithAlpha(double alpha) => this with { Alpha = alpha };

    /// <summary>
    /// A weighted channel sum in which green counts most and blue least.
    /// </summary>
    public double Luminance => 0.2126 * Red + 0.7152 * Green + 0.0722 * Blue;
}
