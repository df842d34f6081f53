using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text.Json.Serialization;

namespace TorveTra.Core;

public static class CalloutKindExtensions
{
    public static bool IsArea(this CalloutKind kind) => kind is CalloutKind.Highlight or CalloutKind.Box or CalloutKind.Spotlight;
    public static bool IsPoint(this CalloutKind kind) => kind is CalloutKind.Number or CalloutKind.Note;

    /// <summary>Numbers and notes carry text.</summary>
    public static bool HasText(this CalloutKind kind) => kind.IsPoint();

    /// <summary>Spotlight has no color; everything else does.</summary>
    public static bool HasColor(this CalloutKind kind) => kind != CalloutKind.Spotlight;
}

/// <summary>A marker drawn over the video for a span of time: an area, an arrow, a number or a note.</summary>
public sealed record Callout
{
    public Callout() { Color = Palette[0]; Text = ""; }

    [JsonPropertyName("id")]
    public Guid Id { get; set; } = Guid.NewGuid();

    [JsonPropertyName("kind")]
    public CalloutKind Kind { get; set; }

    /// <summary>The two normalized points: the corners for area kinds, the position (<c>A</c>) for numbers and notes.</summary>
    [JsonPropertyName("a")] public FocusPoint A { get; set; }
    [JsonPropertyName("b")] public FocusPoint B { get; set; }

    [JsonPropertyName("color")]
    public RGBA Color { get; set; }

    /// <summary>The label of notes and numbers.</summary>
    [JsonPropertyName("text")]
    public string Text { get; set; }

    [JsonPropertyName("start")] public double Start { get; set; }
    [JsonPropertyName("end")] public double End { get; set; }

    /// <summary>How the callout comes in; highlights only fade.</summary>
    [JsonPropertyName("entrance")]
    public Entrance Entrance { get; set; }

    public Callout Copy() => this with { };

    public bool IsActive(double time) => time >= Start && time <= End;

    /// <summary>The box between the two points, whichever corner is which.</summary>
    [JsonIgnore]
    public RectD Area => new(Math.Min(A.X, B.X), Math.Min(A.Y, B.Y), Math.Abs(A.X - B.X), Math.Abs(A.Y - B.Y));

    public static readonly IReadOnlyList<RGBA> Palette =
    [
        RGBA.FromHex("#FF3B30"), RGBA.FromHex("#FFC83D"), RGBA.FromHex("#0A84FF"),
        RGBA.FromHex("#30D158"), RGBA.FromHex("#FFFFFF"),
    ];

    /// <summary>A new callout of this kind at <paramref name="time"/>, three seconds long and kept inside the video.</summary>
    public static Callout New(CalloutKind kind, double time, double duration, int number = 1)
    {
        var start = Math.Min(Math.Max(time, 0), Math.Max(duration - 0.5, 0));
        var c = new Callout { Kind = kind, A = new(0.38, 0.38), B = new(0.62, 0.6), Start = start, End = Math.Min(start + 3.0, duration) };
        switch (kind)
        {
            case CalloutKind.Arrow: c.A = new(0.36, 0.64); c.B = new(0.5, 0.5); break;
            case CalloutKind.Number: c.A = FocusPoint.Center; c.Text = number.ToString(System.Globalization.CultureInfo.InvariantCulture); break;
            case CalloutKind.Note: c.A = FocusPoint.Center; c.Text = CoreText.ClickHere; c.Color = RGBA.FromHex("#FFC83D"); break;
        }
        return c;
    }

    /// <summary>Keeps a callout's geometry and timing inside the video.</summary>
    public Callout Normalized(double duration)
    {
        static FocusPoint Clamp(FocusPoint p) => new(Math.Min(Math.Max(p.X, 0), 1), Math.Min(Math.Max(p.Y, 0), 1));
        var c = Copy();
        c.A = Clamp(A); c.B = Clamp(B);
        var (start, end) = (Math.Min(Math.Max(Math.Min(Start, End), 0.0), duration), Math.Min(Math.Max(Math.Max(Start, End), 0.0), duration));
        c.Start = start; c.End = Math.Max(end, Math.Min(start + 0.3, duration));
        return c;
    }
}
