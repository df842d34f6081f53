using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.LogicalTree;
using Avalonia.Themes.Fluent;
using Avalonia.VisualTree;
using TorveTra.Core;
using TorveTra.Editor;
using TorveTra.Foundation;
using TorveTra.Projects;
using TorveTra.Rendering;
using TorveTra.Resources;
using SkiaSharp;
using Xunit;

namespace TorveTra.Tests;

/// <summary>What the editor's panels set, through the model, on the short made recording.</summary>
public class EditorPanelsTests(EditorFixture editor) : IClassFixture<EditorFixture>
{
    static CaptionCue Cue(params (string Text, double Start, double End)[] words)
    {
        var timed = words.Select(w => new CaptionCue.Word(w.Text, w.Start, w.End, true)).ToList();
        var text = CaptionBuilder.Text(timed.Select(w => new CaptionWord(w.Text, w.Start, w.End, w.SpaceBefore)));
        return new CaptionCue(timed[0].Start, timed[^1].End, text, timed);
    }

    static SKBitmap Render(EditorModel model, double at)
    {
        using var grey = new SKBitmap(320, 240);
        grey.Erase(SKColors.Gray);
        using var source = SKImage.FromBitmap(grey);
        var bitmap = new SKBitmap(320, 240);
        using var canvas = new SKCanvas(bitmap);
        Compositor.Frame(canvas, at, source, model.Plan, new SKSize(320, 240));
        return bitmap;
    }

    static int Changed(SKBitmap a, SKBitmap b)
    {
        var count = 0;
        for (var y = 0; y < a.Height; y++)
            for (var x = 0; x < a.Width; x++)
                if (a.GetPixel(x, y) != b.GetPixel(x, y)) count++;
        return count;
    }

    [Fact]
    public void ACalloutAndATextAddedAppearInTheRenderedFrame() => editor.Edit("Marks", model =>
    {
        model.Change(s => { s.ShowCursor = false; s.MotionBlur = 0; });
        using var plain = Render(model, 2);
        var callout = Callout.New(CalloutKind.Box, 1, EditorFixture.Duration);
        callout.Entrance = Entrance.Lift;
        model.SaveCallout(callout);
        using var withCallout = Render(model, 2);
        Assert.True(Changed(plain, withCallout) > 200);
        model.Seek(1.5);
        model.AddText();
        using var withText = Render(model, 2);
        Assert.True(Changed(withCallout, withText) > 200);
        return Task.CompletedTask;
    });

    [Fact]
    public void DraggingInTheSelectedZoomsAreaPickerMovesWhatTheZoomShows() => editor.Session.Dispatch(() =>
    {
        if (!Application.Current!.Styles.OfType<FluentTheme>().Any()) Application.Current.Styles.Add(new FluentTheme());
        var file = editor.Make("Area");
        EditorWindow.Open(file.Path);
        var window = EditorWindow.Windows.Single(w => w.Model.Package == file.Path);
        var model = window.Model;
        model.Seek(1);
        model.AddZoom();
        window.GetVisualDescendants().OfType<Inspector>().Single().ShowPage("edit");
        window.UpdateLayout();
        var picker = window.GetVisualDescendants().OfType<ZoomAreaPicker>().Single();

        // A press in the middle of the picker and a drag 40 points to the right, as the pointer makes them.
        var before = Assert.Single(model.Plan.Camera.Segments).Focus;
        var pointer = new Pointer(Pointer.GetNextFreeId(), PointerType.Mouse, true);
        var middle = picker.TranslatePoint(new Point(picker.Bounds.Width / 2, picker.Bounds.Height / 2), window)!.Value;
        var held = new PointerPointProperties(RawInputModifiers.LeftMouseButton, PointerUpdateKind.LeftButtonPressed);
        picker.RaiseEvent(new PointerPressedEventArgs(picker, pointer, window, middle, 0, held, KeyModifiers.None));
        picker.RaiseEvent(new PointerEventArgs(InputElement.PointerMovedEvent, picker, pointer, window, middle + new Point(40, 0), 1, held, KeyModifiers.None));
        picker.RaiseEvent(new PointerReleasedEventArgs(picker, pointer, window, middle + new Point(40, 0), 2,
            new PointerPointProperties(RawInputModifiers.None, PointerUpdateKind.LeftButtonReleased), KeyModifiers.None, MouseButton.Left));

        Assert.True(model.SelectedZoom!.Focus!.Value.X > before.X + 0.1);
        Assert.True(Assert.Single(model.Plan.Camera.Segments).Focus.X > before.X + 0.1);
        window.Close();
        return true;
    }, CancellationToken.None).GetAwaiter().GetResult();

    [Fact]
    public void CaptionsMadeFromATranscriptExportAsSubRip() => editor.Edit("Captions", model =>
    {
        var cues = CaptionBuilder.Cues([new CaptionWord("Hello", 1, 1.4, false), new CaptionWord("world.", 1.5, 2, true)]);
        model.Change(s => s.Captions = cues, true);
        Assert.StartsWith("1\n00:00:01,000 --> ", model.SubRipText);
        Assert.Contains("\nHello world.\n", model.SubRipText);
        return Task.CompletedTask;
    });

    [Fact]
    public void TheSpeechCleanupRemovesAFillerWordsSpan() => editor.Edit("Filler", model =>
    {
        model.Change(s => s.Captions = [Cue(("So", 1, 1.3), ("um", 1.6, 1.8), ("this", 2.0, 2.3), ("works", 2.4, 2.8))], true);
        var filler = Assert.Single(model.FindSpeech(), i => i.Kind == SpeechItemKind.Filler);
        model.RemoveSpeech([filler]);
        Assert.Equal(EditorFixture.Duration - (filler.End - filler.Start), model.OutputDuration, 2);
        Assert.Equal("So this works", Assert.Single(model.Style.Captions).Text);
        return Task.CompletedTask;
    });

    [Fact]
    public void TheInspectorsStylePickerRestylesTheText() => editor.Session.Dispatch(() =>
    {
        EditorWindow.Open(editor.Make("Restyle").Path);
        var window = EditorWindow.Windows.Single(w => w.Model.Package.EndsWith("Restyle.torvetra"));
        window.Model.AddText();
        var inspector = window.GetLogicalDescendants().OfType<Inspector>().Single();
        inspector.ShowPage("text");
        var picker = inspector.GetLogicalDescendants().OfType<ComboBox>()
            .Single(c => c.ItemsSource is IEnumerable<string> names && names.Contains(TextStyle.LowerThird.Title()));
        picker.SelectedIndex = Array.IndexOf(Enum.GetValues<TextStyle>(), TextStyle.LowerThird);
        var text = Assert.Single(window.Model.Style.Texts);
        Assert.Equal((TextStyle.LowerThird, Horizontal.Leading, Vertical.Bottom), (text.Style, text.Horizontal, text.Vertical));
        Assert.Contains('\n', text.Text);
        window.Close();
        return true;
    }, CancellationToken.None).GetAwaiter().GetResult();

    [Fact]
    public Task TheLookPagesSolidColorRowRepaintsTheBackgroundAndIsSaved() => editor.Session.Dispatch(() =>
    {
        var file = editor.Make("Look");
        EditorWindow.Open(file.Path);
        var window = EditorWindow.Windows.Single(w => w.Model.Package == file.Path);
        window.GetLogicalDescendants().OfType<Inspector>().Single().ShowPage("look");
        using var gradient = Render(window.Model, 2);
        window.GetLogicalDescendants().OfType<CheckBox>().Single(b => b.Content is TextBlock { Text: var text } && text == Strings.Background_SolidColor)
            .IsChecked = true;
        Assert.Equal(BackgroundKind.Color, window.Model.Style.BackgroundKind);
        using var solid = Render(window.Model, 2);
        Assert.True(Changed(gradient, solid) > 5000);
        window.Close();
        Assert.Equal(BackgroundKind.Color, ProjectStore.LoadStyle(file.Path).BackgroundKind);
        return true;
    }, CancellationToken.None);
}
