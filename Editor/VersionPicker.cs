/*
 * The version picker builds a card for each VideoFormat, where the checkbox adds or removes that format
 * from export and a left click on the card makes it the preview format. Every user change is
 * written to the model, and then Update copies model state back into all controls.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using TorveTra.Core;
using TorveTra.Foundation;
using TorveTra.Media;
using TorveTra.Resources;
using SkiaSharp;

namespace TorveTra.Editor;

/// <summary>Picks which versions to export and which one the preview shows.</summary>
public sealed class VersionPicker : StackPanel
{
	readonly EditorModel _model;
	readonly Func<bool> _exporting;
	readonly List<(VideoFormat, Border, CheckBox)> _cards = [];
	readonly TextBlock _note;
	readonly CheckBox _follow;
	readonly TextBlock _safeArea;
	/// <summary>
	/// True while Update copies model state into the checkboxes, so their change handlers skip
	/// writing those values back into the model.
	/// </summary>
	bool _updating;

	public VersionPicker(EditorModel model, Func<bool> exporting)
	{
		_model = model;
		_exporting = exporting;
		Spacing = 6;
		Children.Add(new TextBlock { Text = Strings.Export_Versions, FontWeight = FontWeight.SemiBold, FontSize = 12 });
		var row = new UniformGrid { Rows = 1, Columns = 3 };
		// Cards are created in enum order, and Card records each one in _cards so Update can keep
		// them in step with the model.
		foreach (var format in Enum.GetValues<VideoFormat>())
			row.Children.Add(Card(format));
		Children.Add(row);
		_note = Note(Strings.Export_VersionsNote);
		Children.Add(_note);
		_follow = new CheckBox { Content = new TextBlock { Text = Strings.Export_FollowCursorAndZoom, TextWrapping = TextWrapping.Wrap } };
		_follow.IsCheckedChanged += (_, _) =>
		{
			// The handler writes only user edits, because Update sets the checked state while
			// _updating is true.
			if (!_updating) _model.Change(s => s.FrameFollows = _follow.IsChecked == true, true);
		};
		Children.Add(_follow);
		_safeArea = Note(Strings.Export_SafeAreaNote);
		Children.Add(_safeArea);
		// Update runs last because it reads _note, _follow and _safeArea, which must exist first.
		Update();
	}

	static TextBlock Note(string text) => new()
	{
		Text = text,
		FontSize = 11.5,
		Foreground = Palette.SecondaryText,
		TextWrapping = TextWrapping.Wrap
	};

	Border Card(VideoFormat format)
	{
		// Sets the outline icon's shape: wider than tall for Landscape, taller than wide for
		// Vertical, and square for every other format.
		var (width, height) = format switch
		{
			VideoFormat.Landscape => (24d, 14d),
			VideoFormat.Vertical => (11d, 19d),
			_ => (16d, 16d)
		};
		var frame = new Border
		{
			Width = width,
			Height = height,
			BorderThickness = new Thickness(1.5),
			CornerRadius = new CornerRadius(2),
			BorderBrush = Palette.SecondaryText,
			HorizontalAlignment = HorizontalAlignment.Center,
			VerticalAlignment = VerticalAlignment.Center
		};
		var box = new CheckBox
		{
			MinWidth = 0,
			Padding = new Thickness(0),
			VerticalAlignment = VerticalAlignment.Center
		};
		AutomationProperties.SetName(box, Localization.Title(format));
		// Update runs afterwards so the box shows whatever ExportVersions holds once SetVersion
		// returns.
		box.IsCheckedChanged += (_, _) =>
		{
			if (_updating) return;
			_model.SetVersion(format, box.IsChecked == true);
			Update();
		};
		var head = new DockPanel { Height = 26 };
		DockPanel.SetDock(box, Dock.Left);
		head.Children.Add(box);
		head.Children.Add(new Panel { Children = { frame } });
		var title = new TextBlock
		{
			Text = Localization.Title(format),
			FontSize = 11,
			TextWrapping = TextWrapping.Wrap,
			TextAlignment = TextAlignment.Center,
			HorizontalAlignment = HorizontalAlignment.Center
		};
		var card = new Border
		{
			CornerRadius = new CornerRadius(6),
			BorderThickness = new Thickness(1.5),
			Padding = new Thickness(4, 2, 4, 5),
			Margin = new Thickness(2, 0),
			Background = Brushes.Transparent,
			Cursor = new Cursor(StandardCursorType.Hand),
			Child = new StackPanel { Spacing = 2, Children = { head, title } }
		};
		ToolTip.SetTip(card, Localization.Title(format));
		// Only a left press picks the preview format, and this choice is separate from whether the
		// format is exported.
		card.PointerPressed += (_, e) =>
		{
			if (!e.GetCurrentPoint(card).Properties.IsLeftButtonPressed) return;
			_model.ShownVersion = format;
			Update();
		};
		_cards.Add((format, card, box));
		return card;
	}

	/// <summary>Which version each card adds at export and which one the preview shows.</summary>
	internal IReadOnlyList<(VideoFormat Format, Border Card, CheckBox Box)> Cards => _cards;
	internal CheckBox Follow => _follow;

	public void Update()
	{
		_updating = true;
		try
		{
			var versions = _model.ExportVersions;
			var shown = _model.ShownVersion;
			// While an export runs, the checkboxes stay visible but cannot be changed.
			var exporting = _exporting();
			foreach (var (format, card, box) in _cards)
			{
				box.IsChecked = versions.Contains(format);
				box.IsEnabled = !exporting;
				var current = format == shown;
				card.BorderBrush = current ? Palette.Accent : Palette.Separator;
				card.Background = current ? new SolidColorBrush(Palette.AccentColor, 0.12) : Brushes.Transparent;
			}
			// following cursor and zoom is only offered while a framed version is shown
			var framed = VideoFormats.IsFramed(shown);
			_note.IsVisible = !framed;
			// The versions note and the follow and safe-area controls never show at the same time,
			// because framed decides between them.
			_follow.IsVisible = _safeArea.IsVisible = framed;
			_follow.IsChecked = _model.Style.FrameFollows;
			_follow.IsEnabled = !exporting;
		}
		finally
		{
			_updating = false;
		}
	}
}
