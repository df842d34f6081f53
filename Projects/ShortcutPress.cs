using System;

namespace TorveTra.Projects;

/// <summary>
/// One keyboard shortcut the presenter pressed, for the key strip.
/// </summary>
/// <param name="Time">When, in click seconds from the start.</param>
/// <param name="Keys">The shortcut as the monitor read it: modifiers down, then the key.</param>
public sealed record ShortcutPress(double Time, string Keys);

/// <summary>
/// The common way of writing a keyboard shortcut, for reading one back out of a
/// recording: the modifiers that were down, then the key, keycaps joined by + .
/// </summary>
public static class ShortcutLabel
{
    // The modifiers alone are not a shortcut; they read on the press after.
    private static readonly System.Collections.Generic.HashSet<int> ModifierKeys =
        new()
        {
            0x10, 0x11, 0x12, 0x5B, 0x5C,
            0xA0, 0xA1, 0xA2, 0xA3, 0xA4, 0xA5, 0x14,
        };

    /// <summary>
    /// Whether the down modifiers make a press a shortcut: control without
    /// alt, or the windows key. A shifted character is not a shortcut; a
    /// ctrl+alt press reads as AltGr.
    /// </summary>
    public static bool IsShortcut(bool control, bool windows, bool alt) =>
        (control && !alt) || windows;

    /// <summary>
    /// The shortcut a press reads, or <c>null</c> when it does not: no
    /// shortcut modifier, or a key with no name. The name is the virtual key;
    /// the character is the fallback for a key the names do not know.
    /// </summary>
    public static string? Label(
        int virtualKey,
        string? character,
        bool control,
        bool alt,
        bool shift,
        bool windows)
    {
        if (!IsShortcut(control, windows, alt) || ModifierKeys.Contains(virtualKey))
        {
            return null;
        }

        var key = Named(virtualKey);
        if (key is null)
        {
            // Whitespace and control characters are not a key name.
            if (character is null
                || character.Length == 0
                || char.IsWhiteSpace(character[0])
                || character[0] < ' ')
            {
                return null;
            }

            key = character[..1].ToUpperInvariant();
        }

        var parts = new System.Collections.Generic.List<string>();
        if (windows)
        {
            parts.Add("Win");
        }

        if (control)
        {
            parts.Add(Resources.Strings.Key_Ctrl);
        }

        if (alt)
        {
            parts.Add("Alt");
        }

        if (shift)
        {
            parts.Add(Resources.Strings.Key_Shift);
        }

        parts.Add(key);
        return string.Join("+", parts);
    }

    /// <summary>
    /// The name of a navigation, editing or function key, which no keyboard
    /// types as text, or <c>null</c> for any other key.
    /// </summary>
    private static string? Named(int code) =>
        code switch
        {
            13 => Resources.Strings.Key_Enter,
            9 => "Tab",
            32 => Resources.Strings.Key_Space,
            8 => Resources.Strings.Key_Backspace,
            46 => Resources.Strings.Key_Delete,
            27 => "Esc",
            37 => "←",
            39 => "→",
            40 => "↓",
            38 => "↑",
            36 => Resources.Strings.Key_Home,
            35 => Resources.Strings.Key_End,
            33 => Resources.Strings.Key_PageUp,
            34 => Resources.Strings.Key_PageDown,
            45 => Resources.Strings.Key_Insert,
            >= 112 and <= 123 => $"F{code - 111}",
            _ => null,
        };
}
