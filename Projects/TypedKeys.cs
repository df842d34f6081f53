/*
 * Classifies a low-level key event as user-typed only when neither injection flag is set and the
 * extra info differs from the application's marker.
 */
namespace TorveTra.Projects;

using TorveTra.Core;

/// <summary>
/// Whether a key event counts as typed by the user: events flagged as injected, or carrying the
/// application's own marker as extra info, do not.
/// </summary>
public static class TypedKeys
{
    /// <summary>LLKHF_INJECTED.</summary>
    public const uint Injected = 0x10;

    /// <summary>LLKHF_LOWER_IL_INJECTED.</summary>
    public const uint LowerIntegrityInjected = 0x02;

    /// <summary>
    /// Compared against the whole extra-info value; zero or any other value does not block.
    /// </summary>
    public const long BelsaRelMarker = 0x41_45_53_48;

    /// <summary>Whether a key-down event counts as typed by the user.</summary>
    public static bool ByTheUser(uint flags, long extraInfo) =>
        (flags & (Injected | LowerIntegrityInjected)) == 0 && extraInfo != BelsaRelMarker;
}
