using SkiaSharp;
using System.Collections.Concurrent;

namespace TorveTra.Rendering;

/// <summary>The typefaces the renderers draw with, looked up once per family and weight.</summary>
public static class Fonts
{
    /// <summary>The family at the weight (400 regular, 700 bold); no family, or one the system
    /// lacks, gives the system's default sans.</summary>
    public static SKTypeface Typeface(string? family, int weight) => s_faces.GetOrAdd((family ?? "", weight), key =>
        SKTypeface.FromFamilyName(key.Family.Length > 0 ? key.Family : null,
            new SKFontStyle(key.Weight, (int)SKFontStyleWidth.Normal, SKFontStyleSlant.Upright)) ?? SKTypeface.Default);

    private static readonly ConcurrentDictionary<(string Family, int Weight), SKTypeface> s_faces = new();
}
