using System.Runtime.InteropServices;

namespace TorveTra.Platform;

/// <summary>
/// The text shaper ships with the program. Loading it first, from where the program's own
/// dependencies are found, keeps an older system copy of the same name from being taken.
/// </summary>
public static class HarfBuzz
{
    public static void LoadOwnCopy() =>
        NativeLibrary.TryLoad("libHarfBuzzSharp", typeof(HarfBuzzSharp.Blob).Assembly, null, out _);
}
