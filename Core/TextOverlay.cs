using System.Globalization;
using System.Text.Json;

namespace TorveTra.Core;

public sealed record TextOverlay
{
	[System.Text.Json.Serialization.JsonPropertyName("id")]
	public Guid Id { get; set; } = Guid.NewGuid();
	[System.Text.Json.Serialization.JsonPropertyName("text")]
	public string Text { get; set; } = "";
	[System.Text.Json.Serialization.JsonPropertyName("style")]
	public TextStyle Style { get; set; }
	[System.Text.Json.Serialization.JsonPropertyName("animation")]
	public TextAnimation Animation { get; set; }
	[System.Text.Json.Serialization.JsonPropertyName("horizontal")]
	public Horizontal Horizontal { get; set; }
	[System.Text.Json.Serialization.JsonPropertyName("vertical")]
	public Vertical Vertical { get; set; }
	[System.Text.Json.Serialization.JsonPropertyName("color")]
	public RGBA Color { get; set; }
	[System.Text.Json.Serialization.JsonPropertyName("size")]
	public double Size { get; set; } = 1;

	[System.Text.Json.Serialization.JsonPropertyName("start")]
	public double Start { get; set; }

	[System.Text.Json.Serialization.JsonPropertyName("end")]

	public double End { get; set; }

	public TextOverlay Copy() => this with { };

	public static TextOverlay New(double time, double duration) => new()
	{
		Text = CoreText.YourTitle,
		Style = TextStyle.Title,
		Animation = TextAnimation.Pop,
		Horizontal = Horizontal.Center,
		Vertical = Vertical.Middle,
		Color = new RGBA(1, 1, 1),
		Start = Math.Min(Math.Max(time, 0), Math.Max(duration - 0.5, 0)),
		End = Math.Min(Math.Min(Math.Max(time, 0), Math.Max(duration - 0.5, 0)) + 3, duration)
	};

	public bool IsVisible(double time) => time >= Start && time <= End;

	// Word ranges: whitespace-delimited tokens, with a word also broken
	// wherever the text steps into or out of an unspaced script. Each
	// token is scanned once, so matching stays linear however long the
	// text runs.
	public static List<(int Start, int Length)> WordRanges(string text)
	{
		var ranges = new List<(int Start, int Length)>();
		var i = 0;
		while (i < text.Length)
		{
			if (char.IsWhiteSpace(text[i]))
			{
				i++;
				continue;
			}
			var tokenEnd = i;
			while (tokenEnd < text.Length && !char.IsWhiteSpace(text[tokenEnd])) {
				tokenEnd++;
			}
			var start = i;
			var previous = -1;
			for (var index = i; index < tokenEnd; index++)
			{
				if (previous >= 0 && (IsUnspacedScript(text, index)
					? !IsClosingMark(text[index]) && !IsOpeningMark(text[previous])
					: IsUnspacedScript(text, previous) && char.IsLetterOrDigit(text[index])))
				{
					ranges.Add((start, index - start));
					start = index;
				}
				previous = index;
				if (char.IsHighSurrogate(text[index]))
				{
					index++;
				}
			}
			ranges.Add((start, tokenEnd - start));
			i = tokenEnd;
		}
		return ranges;
	}

	private static bool IsClosingMark(char c) =>
		char.GetUnicodeCategory(c) is UnicodeCategory.ClosePunctuation or UnicodeCategory.FinalQuotePunctuation or UnicodeCategory.OtherPunctuation;

	private static bool IsOpeningMark(char c) =>
		char.GetUnicodeCategory(c) is UnicodeCategory.OpenPunctuation or UnicodeCategory.InitialQuotePunctuation;

	// CJK and Thai are read unspaced, so each glyph stands on its own.
	private static bool IsUnspacedScript(string text, int i)
	{
		var s = char.IsHighSurrogate(text[i]) && i + 1 < text.Length ? char.ConvertToUtf32(text[i], text[i + 1]) : text[i];
		bool b = s is >= 0x4E00 and <= 0x9FFF or >= 0xF900 and <= 0xFAFF or >= 0x20000 and <= 0x3FFFD or >= 0x3040 and <= 0x30FF or >= 0x3400 and <= 0x4DBF || s is >= 0x0E00 and <= 0x0E7F;
		return b;
	}

	// Reapplies a style's default placement, panel and companion line.
	public TextOverlay Restyled(TextStyle style)
	{
		var data = Copy();
		data.Style = style;
		(data.Horizontal, data.Vertical) = style.DefaultPlacement();
		if (style == TextStyle.LowerThird && !Text.Contains('\n')) {
			data.Text += "\n" + CoreText.RoleOrCompany;
		}
		if (style.HasPanel() != Style.HasPanel())
		{
			data.Color = style.HasPanel() ? new RGBA(0.1, 0.1, 0.12, 0.82) : new RGBA(1, 1, 1);
		}
		return data;
	}
}

// How a text clip stands at one moment: opacity, size, where its baseline
// sits (as a fraction of its height), how deep a blur carries, how much of
// it has typed itself out, and which glyphs can be read yet.
public sealed record TextAppearance
{
	public double Opacity { get; set; } = 1;
	public double Scale { get; set; } = 1;
	public double Offset { get; set; }
	public double Blur { get; set; }
	public double Reveal { get; set; } = 1;

	// How far along the clip's Horizontal the text slides, as a fraction
	// of its width.
	public double Shift { get; set; }
	public List<Word> Words { get; set; } = [];
	public double Sweep { get; set; } = 1; // how far the title's painted background reads in
	public double Letters { get; set; } = 1; // how much of that background's text shows

	public bool Equals(TextAppearance? other) =>
		other is not null && Opacity == other.Opacity && Scale == other.Scale && Offset == other.Offset && Blur == other.Blur
		&& Reveal == other.Reveal && Shift == other.Shift && Words.SequenceEqual(other.Words) && Sweep == other.Sweep && Letters == other.Letters;

	public override int GetHashCode() => HashCode.Combine(Opacity, Scale, Offset, Reveal, Sweep);

	public readonly record struct Word(double Opacity = 1, double Scale = 1);
}

public static class TextAnimator
{
	public const double InDuration = 0.45;
	public const double OutDuration = 0.35;

	public static TextAppearance? Appearance(TextOverlay overlay, double time)
	{
		if (!overlay.IsVisible(time) || overlay.End <= overlay.Start) {
			return null;
		}

		var total = overlay.End - overlay.Start;
		// For clips too short to run their full build-in and build-out,
		// scale the animations down so motion takes up at most 70% of
		// the visible span.
		var fit = Math.Min(1, total * 0.7 / (InDuration + OutDuration));
		var elapsed = time - overlay.Start;
		var input = Math.Min(elapsed / (InDuration * fit), 1);
		var output = Math.Min((overlay.End - time) / (OutDuration * fit), 1);
		var entry = Easing.Smoother(input);
		var exit = Easing.Smoother(output);

		var look = new TextAppearance { Opacity = exit };
		switch (overlay.Animation)
		{
			case TextAnimation.Fade:
				look.Opacity = entry * exit;
				break;
			case TextAnimation.Slide:
				look.Opacity = entry * exit;
				look.Offset = -(1 - entry) * 0.04 - (1 - exit) * 0.02;
				break;
			case TextAnimation.Pop:
				look.Opacity = Math.Min(1, input * 2.5) * exit;
				look.Scale = (0.55 + InDuration * BackOut(input)) * (0.92 + 0.08 * exit);
				break;
			case TextAnimation.Typewriter:
				var typing = TypingTime(overlay) * fit;
				look.Reveal = Math.Min((time - overlay.Start) / typing, 1);
				break;
			case TextAnimation.Blur:
				look.Opacity = entry * exit;
				look.Blur = (1 - entry) * 0.025 + (1 - exit) * 0.015;
				look.Scale = 1 + (1 - entry) * 0.06;
				break;
			default:
				Build(look, overlay, elapsed);
				break;
		}
		return look;
	}

	// When the text has finished arriving: the end of the build-in
	// animation, scaled down for short clips as Appearance scales it.
	public static double Arrival(TextOverlay overlay)
	{
		var total = Math.Max(overlay.End - overlay.Start, 0);
		var fit = Math.Min(1, total * 0.7 / (InDuration + OutDuration));
		return overlay.Animation switch
		{
			TextAnimation.Fade or TextAnimation.Slide or TextAnimation.Pop or TextAnimation.Blur => InDuration * fit,
			TextAnimation.Typewriter => TypingTime(overlay) * fit,
			_ => BuildTime(overlay) * BuildFit(overlay)
		};
	}

	// Grapheme clusters, not UTF-16 units: a typewriter prefix must
	// never stop between the halves of an emoji or between a base
	// character and its combining marks.
	private static double TypingTime(TextOverlay overlay) => Math.Min(1.6, Math.Max(0.4, 0.045 * GraphemeCount(overlay.Text)));

	public static int GraphemeCount(string text) => new StringInfo(text).LengthInTextElements;

	// How far the style's build-in animation has progressed at elapsed,
	// with every progression scaled down by fit to the clip the animation
	// plays inside.
	private static void Build(TextAppearance look, TextOverlay overlay, double elapsed)
	{
		var t = elapsed / BuildFit(overlay);
		switch (overlay.Animation)
		{
			case TextAnimation.Words:
				var (count, start, step, duration, _) = WordTiming(TextOverlay.WordRanges(overlay.Text).Count);
				look.Opacity *= Easing.Smoother(t / 0.25);
				if (t < start + (count - 1) * step + duration)
				{
					look.Words = Enumerable.Range(0, count).Select(index =>
					{
						var u = (t - start - index * step) / duration;
						return u >= 1 ? new TextAppearance.Word(1, 1) : new TextAppearance.Word(Math.Min(1, Math.Max(u, 0) * 2.5), 0.6 + 0.4 * BackOut(u));
					}).ToList();
				}
				break;
			case TextAnimation.Bounce:
				var bounce = t / 0.8;
				look.Opacity *= Easing.Smoother(bounce * 4);
				if (bounce < 1)
				{
					look.Offset = (1 - Easing.Spring(bounce, 0.35)) * 0.05;
				}
				break;
			case TextAnimation.SlideIn:
				var slideIn = t / 0.6;
				look.Opacity *= Easing.Smoother(slideIn * 1.8);
				if (slideIn < 1)
				{
					look.Shift = (overlay.Horizontal == Horizontal.Trailing ? 1d : -1d) * Math.Pow(1 - slideIn, 3) * 0.12;
				}
				break;
			case TextAnimation.Underline:
				look.Opacity *= Easing.Smoother(t / 0.4);
				var stroke = (t - OutDuration) / 0.5;
				if (stroke < 1)
				{
					look.Sweep = Math.Max(stroke, 0);
				}
				break;
			case TextAnimation.Marker:
				if (overlay.Style.HasPanel())
				{
					var panel = t / 0.5;
					if (panel < 1)
					{
						look.Sweep = Math.Max(panel, 0);
					}
					var letters = (t - 0.3) / OutDuration;
					if (letters < 1)
					{
						look.Letters = Easing.Smoother(letters);
					}
				}
				else
				{
					look.Opacity *= Easing.Smoother(t / 0.3);
					var draw = (t - 0.25) / MarkerTime(overlay);
					if (draw < 1)
					{
						look.Sweep = Math.Max(draw, 0);
					}
				}
				break;
		}
	}

	// The animation's time from start to settled, for the scaling above.
	private static double BuildTime(TextOverlay overlay) => overlay.Animation switch
	{
		TextAnimation.Words => WordTiming(TextOverlay.WordRanges(overlay.Text).Count).Settle,
		TextAnimation.Bounce => 0.8,
		TextAnimation.SlideIn => 0.6,
		TextAnimation.Underline => 0.85,
		TextAnimation.Marker => overlay.Style.HasPanel() ? 0.65 : 0.25 + MarkerTime(overlay),
		_ => InDuration
	};

	// The factor an animation's time is scaled down by to fit the clip.
	private static double BuildFit(TextOverlay overlay) => Math.Min(1, (overlay.End - overlay.Start) * 0.7 / (BuildTime(overlay) + OutDuration));

	private static (int Count, double Start, double Step, double Duration, double Settle) WordTiming(int count) =>
		(count, 0.12, count > 1 ? Math.Min(0.12, InDuration / (count - 1)) : 0, 0.4, 0.12 + Math.Max(count - 1, 0) * (count > 1 ? Math.Min(0.12, InDuration / (count - 1)) : 0) + 0.4);

	private static double MarkerTime(TextOverlay overlay) => Math.Min(1.1, Math.Max(InDuration, 0.3 + 0.018 * GraphemeCount(overlay.Text)));

	public static double BackOut(double t)
	{
		t = Math.Min(Math.Max(t, 0), 1);
		return 1 + 2.70158 * Math.Pow(t - 1, 3) + 1.70158 * Math.Pow(t - 1, 2);
	}
}

// Where a text clip's block of lines sits within the exported image.
public static class TextPlacement
{
	public static RectD Placement(SizeD block, TextOverlay overlay, SizeD size)
	{
		var inset = 0.06 * Math.Min(size.Width, size.Height);
		var x = overlay.Horizontal switch
		{
			Horizontal.Leading => inset,
			Horizontal.Center => (size.Width - block.Width) / 2,
			_ => size.Width - inset - block.Width
		};
		var y = overlay.Vertical switch
		{
			Vertical.Top => size.Height - inset - block.Height,
			Vertical.Middle => (size.Height - block.Height) / 2,
			_ => inset * 1.25
		};
		return new RectD(new PointD(x, y), block);
	}
}

// The four package formats, with their names and file extensions.
public static class PackageFormats
{
	public static string Name(PackageFormat format) =>
			format switch
			{
			PackageFormat.Deb => "deb",
			PackageFormat.RpmFedora => "rpm-fedora",
			PackageFormat.RpmOpenSuse => "rpm-opensuse",
			_ => "arch"
		};

	public static PackageFormat? Parse(string name) =>
				name switch
				{
				"deb" => PackageFormat.Deb,
				"rpm-fedora" => PackageFormat.RpmFedora,
				"rpm-opensuse" => PackageFormat.RpmOpenSuse,
				"arch" => PackageFormat.Arch,
				_ => null
			};

	public static string Extension(PackageFormat format) =>
			format switch
			{
			PackageFormat.Deb => ".deb",
			PackageFormat.Arch => ".pkg.tar.zst",
			_ => ".rpm"
		};
}
