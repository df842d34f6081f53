using System;
using System.Collections.Generic;
using System.Globalization;

namespace TorveTra.Core;

/// <summary>The slow drift of the background behind the video.</summary>
public static class BackgroundMotion
{
    public const double LargestZoom = 1.06;

    /// <summary>A slow swing of up to 20 either way, repeating every 26 seconds.</summary>
    public static double Swing(double time) => 20 * Math.Sin(2 * Math.PI * time / 26);

    /// <summary>Where the light sits, in normalized coordinates, drifting slowly.</summary>
    public static PointD Light(double time) =>
        new(0.5 + 0.32 * Math.Sin(2 * Math.PI * time / 37 + 0.6), 0.55 + 0.2 * Math.Sin(2 * Math.PI * time / 29 + 2.1));

    /// <summary>A slow zoom up to <see cref="LargestZoom"/> every 30 seconds, with a pan that stays inside the zoom's margin.</summary>
    public static (double Zoom, PointD Offset) KenBurns(double time)
    {
        var zoom = 1 + (LargestZoom - 1) * (1 - Math.Cos(2 * Math.PI * time / 30)) / 2;
        var room = (zoom - 1) / 2;
        return (zoom, new PointD(room * 0.8 * Math.Sin(2 * Math.PI * time / 60), room * 0.5 * Math.Sin(2 * Math.PI * time / 45 + 0.8)));
    }
}

/// <summary>When a keyboard-shortcut badge is on screen and how it looks.</summary>
public static class ShortcutLook
{
    public const double Shown = 1.2;
    public const double PopIn = 0.14;
    public const double FadeOut = 0.25;

    /// <summary>The press on screen at <paramref name="time"/>, its opacity and its scale; <c>null</c> when none is.</summary>
    public static (ShortcutPress Press, double Opacity, double Scale)? Look(IReadOnlyList<ShortcutPress> presses, double time)
    {
        // Latest press at or before now; a badge isn't shown ahead of its own keystroke.
        int index = -1;
        for (int k = presses.Count - 1; k >= 0; k--)
            if (presses[k].Time <= time) { index = k; break; }
        if (index < 0) return null;
        var press = presses[index];
        // A press followed soon by another is cut off by it without fading out.
        var end = index + 1 < presses.Count ? presses[index + 1].Time : double.PositiveInfinity;
        var held = end < press.Time + Shown;
        var tail = Math.Min(press.Time + Shown, end);
        if (time >= tail) return null;
        var reveal = Math.Min((time - press.Time) / PopIn, 1.0);
        var fade = held ? 1.0 : Math.Min((tail - time) / FadeOut, 1.0);
        return (press, Easing.Smoother(Math.Min(reveal * 1.6, 1)) * Easing.Smoother(fade), 0.86 + PopIn * TextAnimator.BackOut(reveal));
    }

    /// <summary>The keys with thin spaces between the modifier symbols and the key.</summary>
    public static string Spaced(string keys)
    {
        // Each leading modifier symbol is its own token
        var tokens = new List<string>();
        int i = 0;

        while (i < keys.Length && "⌃⌥⇧⌘".Contains(keys[i]))
        {
            tokens.Add(keys[i].ToString());
            i++;
        }

        // the key
        if (i < keys.Length) tokens.Add(keys[i..]);

        // Thin space character "\u2009"
        return string.Join("\u2009", tokens);
    }
}

/// <summary>Where the badge sits and when it's on: through a whole run of sped-up video and briefly  at each end of it.</summary>
public static class SpeedBadgeLook
{
    public const double Fade = 0.2;

    /// <summary>The speed to one decimal, without the decimal when it's whole, followed by ×.</summary>
    public static string Label(double speed)
    {
        var rounded = Math.Round(speed * 10, MidpointRounding.AwayFromZero) / 10;
        return (rounded == Math.Round(rounded, MidpointRounding.AwayFromZero)
            ? ((int)rounded).ToString(CultureInfo.InvariantCulture)
            : rounded.ToString("0.0", CultureInfo.InvariantCulture)) + "×";
    }

    /// <summary>A factor to one decimal, followed by ×: "1.8×", "2.0×".</summary>
    public static string Times(double value) => value.ToString("0.0", CultureInfo.CurrentUICulture) + "×";

    /// <summary>The speed shown at <paramref name="output"/> and the badge's opacity; <c>null</c> outside sped-up video.</summary>
    public static (double Speed, double Opacity)? Look(EditMap edits, double output)
    {
        if (edits.RangeAtOutput(output) is not { } range || !(range.Speed > 1.01)) return null;
        var index = -1;
        for (int m = 0; m < edits.Ranges.Count; m++)
            if (edits.Ranges[m] == range) { index = m; break; }
        EditMap.Range? next = index < 0 || index + 1 >= edits.Ranges.Count ? null : edits.Ranges[index + 1];
        // No fade where the run carries straight on into a neighbouring sped-up range.
        var joinsPrevious = range.ContinuesPrevious && index > 0 && edits.Ranges[index - 1].Speed > 1.01;
        var joinsNext = next is { } n && n.ContinuesPrevious && n.Speed > 1.01;
        var fadeIn = joinsPrevious ? 1.0 : Math.Min((output - range.OutputStart) / Fade, 1.0);
        var fadeOut = joinsNext ? 1.0 : Math.Min((range.OutputEnd - output) / Fade, 1.0);
        return (range.Speed, Easing.Smoother(fadeIn) * Easing.Smoother(fadeOut));
    }
}

/// <summary>The animated action button: it pops in, a cursor glides onto it and clicks, then the cursor fades.</summary>
public static class ActionButtonLook
{
    public const double FullLength = 3.5;
    public const double PopStart = 0.9;
    public const double PopLength = 0.45;
    public const double GlideStart = 1.3;
    public const double GlideEnd = 2.0;
    public const double ClickTime = 2.1;
    public const double PressIn = 0.07;
    public const double PressOut = 0.25;
    public const double FadeStart = 3.1;
    public const double FadeEnd = 3.4;
    public const double Spacing = 0.05;

    /// <summary>The state of the button and cursor at one moment.</summary>
    public sealed record Look
    {
        /// <summary>Button opacity, 0…1.</summary>
        public double Opacity { get; set; }

        /// <summary>Button scale, 1 at rest.</summary>
        public double Scale { get; set; } = 1;

        /// <summary>How far the button is pressed in, 0…1.</summary>
        public double Press { get; set; }

        /// <summary>How far the cursor has glided toward the button, 0…1.</summary>
        public double Travel { get; set; }

        /// <summary>Cursor opacity, 0…1.</summary>
        public double CursorOpacity { get; set; }

        /// <summary>Progress of the click ripple, 0…1; <c>null</c> when none is showing.</summary>
        public double? Ripple { get; set; }
    }

    /// <summary>The animation at <paramref name="time"/> for a take <paramref name="length"/> seconds long.</summary>
    public static Look At(double time, double length)
    {
        // The timings assume a take of FullLength seconds; a shorter one runs them faster to fit.
        var t = time * Math.Max(FullLength / Math.Max(length, 0.1), 1.0);
        var look = new Look();
        var grow = (t - PopStart) / PopLength;
        if (grow > 0) { look.Opacity = Math.Min(1, grow * 2.5); look.Scale = 0.6 + 0.4 * TextAnimator.BackOut(grow); }

        // Pressed in just before the click, released after it, with a ripple from the click on.
        var press = t - ClickTime;
        if (press > -PressIn && press <= 0) look.Press = Easing.Smoother((press + PressIn) / PressIn);
        else if (press > 0 && press < PressOut) look.Press = 1 - Easing.Smoother(press / PressOut);
        if (press >= 0 && press < PopLength) look.Ripple = press / PopLength;

        look.Travel = Easing.Smoother((t - GlideStart) / (GlideEnd - GlideStart));
        var lingered = Easing.Smoother((t - GlideStart) / PressOut);
        var gone = Easing.Smoother((t - FadeStart) / (FadeEnd - FadeStart));
        look.CursorOpacity = lingered * (1 - gone);
        return look;
    }

    /// <summary>The button's text: dark on light fills, white on anything dark.</summary>
    public static RGBA WordsColor(RGBA color) => color.Luminance > 0.6 ? new(0.08, 0.08, 0.08, 1) : new(1, 1, 1, 1);
}
