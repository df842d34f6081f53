using TorveTra.Core;
using Xunit;

namespace TorveTra.Tests;

public class SpeechCleanupTests
{
    static CaptionCue Cue(params (string Text, double Start, double End, bool Space)[] words)
    {
        var timed = words.Select(w => new CaptionCue.Word(w.Text, w.Start, w.End, w.Space)).ToList();
        var text = CaptionBuilder.Text(timed.Select(w => new CaptionWord(w.Text, w.Start, w.End, w.SpaceBefore)));
        return new CaptionCue(timed[0].Start, timed[^1].End, text, timed);
    }

    static List<SpeechItem> Find(CaptionCue cue, string language = "en", double threshold = 0.8, EditList? edits = null, PointerLog? log = null)
        => SpeechCleanup.Find([cue], language, threshold, edits ?? new EditList(), 10, log ?? new PointerLog());

    [Fact]
    public void AFillerIsFoundAndApplyingTakesItOutOfEditsAndCaptions()
    {
        var cue = Cue(("So", 0, 0.3, true), ("um", 0.6, 0.8, true), ("this", 1.0, 1.3, true), ("works", 1.4, 1.8, true));
        var style = new ProjectStyle { Captions = [cue] };

        var items = Find(cue);
        SpeechCleanup.Apply(style, items, 10, "en");

        var item = Assert.Single(items);
        Assert.Equal(SpeechItemKind.Filler, item.Kind);
        Assert.Equal("um", item.Word);
        Assert.Equal((0.55, 0.85), (Math.Round(item.Start, 9), Math.Round(item.End, 9)));
        Assert.Equal("So this works", Assert.Single(style.Captions).Text);
        Assert.Equal(9.7, new EditMap(style.Edits, 10).Duration, 9);
        Assert.False(new EditMap(style.Edits, 10).ContainsSource(0.7));
    }

    [Theory]
    [InlineData("Ummm,", "um")]
    [InlineData("  ÄH!", "äh")]
    [InlineData("A\u0308h", "äh")]
    [InlineData("εεε", "ε")]
    [InlineData("嗯嗯", "嗯嗯")]
    public void NormalizedFoldsCaseMarksAndDoubledLetters(string text, string expected)
    {
        Assert.Equal(expected, SpeechCleanup.Normalized(text));
    }

    [Theory]
    [InlineData(100, 0.8, "5.2-6.8")]
    [InlineData(6.0, 0.8, "5.2-5.7")]
    [InlineData(5.3, 0.8, "6.1-6.8")]
    [InlineData(100, 2.5, "")]
    public void APauseIsCutDownToASliverAndLeftAloneAroundActivity(double click, double threshold, string expected)
    {
        var cue = Cue(("one", 4.5, 5, true), ("two", 7, 7.5, true));
        var log = new PointerLog { Clicks = [new Click(click, 0.5, 0.5)] };

        var items = Find(cue, threshold: threshold, log: log);

        Assert.All(items, i => Assert.Equal((SpeechItemKind.Pause, 2.0), (i.Kind, i.Length)));
        Assert.Equal(expected, string.Join("|", items.Select(i => FormattableString.Invariant($"{i.Start:0.##}-{i.End:0.##}"))));
    }

    [Fact]
    public void PausesAroundAFillerKeepASliverOnlyNextToSpeech()
    {
        var cue = Cue(("So", 0, 0.3, true), ("um", 1.5, 1.7, true), ("this", 3, 3.3, true));

        var items = Find(cue);

        Assert.Equal(
            [(SpeechItemKind.Pause, 0.5, 1.45), (SpeechItemKind.Filler, 1.45, 1.75), (SpeechItemKind.Pause, 1.75, 2.8)],
            items.Select(i => (i.Kind, Math.Round(i.Start, 6), Math.Round(i.End, 6))));
    }

    [Fact]
    public void ApplyingMovesWhatWasShowingOffTheRemovedPause()
    {
        var cue = Cue(("one", 4.5, 5, true), ("two", 7, 7.5, true));
        var style = new ProjectStyle
        {
            Captions = [cue], Zooms = [new ZoomEdit(5.5, 8)], Chapters = [new Chapter { Time = 6 }],
            Texts = [new TextOverlay { Start = 4, End = 6 }, new TextOverlay { Start = 5.5, End = 6 }],
        };

        SpeechCleanup.Apply(style, Find(cue), 10, "en");

        Assert.Equal((6.8, 8.0), (style.Zooms[0].Start, style.Zooms[0].End));
        Assert.Equal(6.8, style.Chapters[0].Time, 9);
        Assert.Equal([(4.0, 5.2), (6.8, 7.3)], style.Texts.Select(t => (Math.Round(t.Start, 9), Math.Round(t.End, 9))));
        Assert.Same(cue, style.Captions[0]);
    }

    [Fact]
    public void TheLongestFillerOverJoinedPiecesWins()
    {
        var cue = Cue(("Also", 0, 0.5, true), ("äh", 0.6, 0.8, true), ("m", 0.8, 0.9, false), ("gut", 1.0, 1.3, true));

        var item = Assert.Single(Find(cue, "de-AT"));

        Assert.Equal("ähm", item.Word);
        Assert.Equal((0.55, 0.95), (Math.Round(item.Start, 9), Math.Round(item.End, 9)));
    }

    [Theory]
    [InlineData("Bueno, este, vamos", 1)]   // set apart by marks
    [InlineData("Veo este libro", 0)]       // an ordinary word
    [InlineData("este este ya", 2)]         // said twice
    public void AnAmbiguousFillerCountsOnlyWhenItStandsAlone(string text, int fillers)
    {
        var items = Find(new CaptionCue(0, 3, text), "es");
        Assert.Equal(fillers, items.Count(i => i.Kind == SpeechItemKind.Filler));
    }

    [Theory]
    [InlineData(0.8, 1, 1)]
    [InlineData(0.8, 2, 0)]   // a sped stretch does not play once at its pace
    [InlineData(2.5, 1, 0)]   // too long to be a filler
    public void AFillerIsOfferedOnlyWhereItIsShortAndPlaysAtItsPace(double end, double speed, int expected)
    {
        var cue = Cue(("So", 0, 0.3, true), ("um", 0.4, end, true), ("yes", end + 0.1, end + 0.4, true));
        var edits = new EditList();
        edits.SetSpeed(speed, new Span(0, 5), 10);

        Assert.Equal(expected, Find(cue, edits: edits).Count(i => i.Kind == SpeechItemKind.Filler));
    }

    [Fact]
    public void ChunkedWordsLoseOnlyTheRemovedCharacters()
    {
        var cues = new List<CaptionCue> { Cue(("嗯我们", 0, 0.6, false)), Cue(("嗯", 2, 2.2, false)) };

        var left = SpeechCleanup.WithoutWords(cues, [new Span(0, 0.2), new Span(2, 2.2)], "zh-CN");

        var cue = Assert.Single(left);
        Assert.Equal("我们", cue.Text);
        var word = Assert.Single(cue.Words!);
        Assert.Equal((0.2, 0.6), (Math.Round(word.Start, 9), word.End));
        Assert.Same(cues, SpeechCleanup.WithoutWords(cues, [], "zh"));
    }
}
