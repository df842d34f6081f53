/*
 * Maps icon names to codepoint strings in two icon fonts and turns them into centered TextBlocks
 * for the UI. Glyph constants are plain strings: a caller picks one from Icons or Icons.Filled and
 * passes it to Make, together with the filled flag that chooses the font it is drawn from. Label
 * builds on Make to put a regular glyph beside a caption. The only shared state is the two font
 * families, created once when the class initializes and reused by every block.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;

namespace TorveTra.Foundation
{
	// Glyphs from the Fluent UI System Icons icon font, as codepoints in its Private Use Area.
	// Codepoints differ between font versions, so check them when bumping the font. We use
	// the Regular style and the matching Filled glyphs:
	// https://github.com/microsoft/fluentui-system-icons
	public static class Icons
	{
		// Regular glyphs.
		public const string Play = "\uF606";
		public const string Pause = "\uF5A2";
		public const string Stop = "\uF72B";
		public const string Record = "\uF662";
		public const string Desktop = "\uF35A";
		public const string Window = "\uEE5E";
		public const string Mic = "\uE7FA";
		public const string MicOff = "\uF541";
		public const string Camera = "\uF255";
		public const string Speaker = "\uEB43";
		public const string SpeakerOff = "\uF706";
		public const string Video = "\uF84D";
		public const string VideoClip = "\uF850";
		public const string Cut = "\uF33B";
		public const string Delete = "\uF34D";
		public const string Undo = "\uF19A";
		public const string Redo = "\uF16F";
		public const string ZoomIn = "\uF8C5";
		public const string Text = "\uED64";
		public const string TextFont = "\uF7E5";
		public const string Add = "\uF10A";
		public const string Export = "\uE0CC";
		public const string Share = "\uF6B0";
		public const string Folder = "\uF419";
		public const string FolderOpen = "\uF42F";
		public const string Settings = "\uF6AA";
		public const string Info = "\uF4A4";
		public const string Help = "\uF63E";
		public const string Search = "\uF690";
		public const string Checkmark = "\uF295";
		public const string CheckmarkCircle = "\uF299";
		public const string Dismiss = "\uF36A";
		public const string Edit = "\uF3DE";
		public const string More = "\uE825";
		public const string EyeOff = "\uE5F6";
		public const string Blur = "\uF8FB";
		public const string Drop = "\uE591";
		public const string Grid = "\uF463";
		public const string Cursor = "\uE444";
		public const string CursorClick = "\uE446";
		public const string Keyboard = "\uF4B9";
		public const string Music = "\uE855";
		public const string Bookmark = "\uF1F6";
		public const string Captions = "\uF2E3";
		public const string Sparkle = "\uEB34";
		public const string Background = "\uF2F8";
		public const string Brush = "\uF593";
		public const string Rectangle = "\uEA0A";
		public const string Circle = "\uF2BC";
		public const string ArrowUpRight = "\uF1A3";
		public const string Lightbulb = "\uF4D7";
		public const string Number = "\uE886";
		public const string Note = "\uF56C";
		public const string Person = "\uF5BE";
		/// <summary>
		/// Unlike the others, this glyph is written as a surrogate pair, so the string holds two
		/// UTF-16 chars for one glyph; code that assumes one char per icon would split it.
		/// </summary>
		public const string SideBySide = "\uDB81\uDC9A";
		public const string FastForward = "\uF3FF";
		public const string Timer = "\uF827";
		public const string Warning = "\uF86A";
		public const string ErrorCircle = "\uF3F2";
		public const string Reset = "\uF1A0";
		public const string Copy = "\uF32C";
		public const string Globe = "\uF45B";
		public const string Book = "\uF8FE";
		public const string ChevronDown = "\uF2A4";
		public const string ChevronRight = "\uF2B1";
		public const string Wand = "\uEE38";
		public const string Subtitles = "\uEBCD";
		public const string FullScreen = "\uE685";
		public const string VideoPerson = "\uF854";
		public const string Target = "\uF782";
		public const string Eyedropper = "\uE5FE";
		public const string Image = "\uF489";
		public const string Download = "\uF151";
		public const string Link = "\uF4E5";
		public const string Library = "\uF4D3";
		public const string Open = "\uF583";
		public const string Wave = "\uEB30";
		public const string Crop = "\uF331";
		public const string Comment = "\uF300";
		public const string Tag = "\uF77D";
		public const string Home = "\uF481";
		public const string Star = "\uF710";
		public const string Feedback = "\uF5D3";

		// Filled counterparts, for states that light up — track toggles and playback.
		// These live in a nested class so the call sites read Icons.Filled.Record.
		public static class Filled
		{
			/// <summary>
			/// These values are meant to be looked up in FilledFont, so pass filled: true to Make
			/// when using them; drawn with Regular they show whatever that font holds at the same
			/// codepoint.
			/// </summary>
			public const string Info = "\uF4AB";
			public const string Warning = "\uF882";
			public const string ErrorCircle = "\uF3F1";
			public const string CheckmarkCircle = "\uF299";
			public const string Record = "\uF66C";
			public const string Play = "\uF610";
			public const string Pause = "\uF5AC";
			public const string Stop = "\uF743";
			public const string Star = "\uF719";
		}

		// The two icon fonts, shipped as app resources; the fragment names the family.
		public static FontFamily Regular { get; } = new FontFamily("avares://TorveTra/Assets/Fonts#FluentSystemIcons-Regular");
		/// <summary>
		/// Both families come from the same Assets/Fonts resource location and are told apart only
		/// by the family name after the '#'.
		/// </summary>
		public static FontFamily FilledFont { get; } = new FontFamily("avares://TorveTra/Assets/Fonts#FluentSystemIcons-Filled");

		/// <summary>
		/// Returns a new block on each call, because a control can have only one parent and so
		/// cannot be shared between layouts; size becomes the font size, so the default 16 draws a
		/// 16-unit glyph.
		/// </summary>
		public static TextBlock Make(string glyph, double size = 16, IBrush brush = null, bool filled = false)
		{
			TextBlock block = new TextBlock { Text = glyph };
			// Glyph and font must match: a Filled constant passed with filled left false, or the
			// reverse, is looked up in the other font.
			block.FontFamily = filled ? FilledFont : Regular;
			block.FontSize = size;
			block.VerticalAlignment = VerticalAlignment.Center;
			block.HorizontalAlignment = HorizontalAlignment.Center;
			// With no brush the Foreground stays unset and is inherited from the parent, so the
			// glyph takes the surrounding text colour and follows it when the theme changes.
			if (brush != null)
			{
				block.Foreground = brush;
			}
			return block;
		}

		/// <summary>
		/// Always uses the Regular font and the inherited colour, and size scales only the glyph
		/// while the caption keeps its inherited font size. Example: Label(Icons.Folder, "Open")
		/// gives a 16-unit glyph, a 6-unit gap, then the text, both vertically centered.
		/// </summary>
		public static StackPanel Label(string glyph, string text, double size = 16)
		{
			StackPanel panel = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
			panel.Children.Add(Make(glyph, size));
			panel.Children.Add(new TextBlock { Text = text, VerticalAlignment = VerticalAlignment.Center });
			return panel;
		}
	}
}
