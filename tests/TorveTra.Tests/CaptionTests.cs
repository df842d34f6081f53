using System.Globalization;
using TorveTra.Core;
using Xunit;

namespace TorveTra.Tests;

public class CaptionTests
{
    /// <summary>Words written as "text@start-end", separated by spaces.</summary>
    static List<CaptionWord> Words(string spec) => spec.Split(' ').Select(w =>
    {
        var (text, times) = (w[..w.IndexOf('@')], w[(w.IndexOf('@') + 1)..].Split('-'));
        return new CaptionWord(text, double.Parse(times[0], CultureInfo.InvariantCulture), double.Parse(times[1], CultureInfo.InvariantCulture));
    }).ToList();

    static EditMap Cut(double from, double to, double duration)
    {
        var edits = new EditList();
        edits.Remove(new Span(from, to), duration);
        return new EditMap(edits, duration);
    }

    [Fact]
    public void CuesFromWordsGiveSubRipTimedOnTheEditedOutput()
    {
        var cues = CaptionBuilder.Cues(Words("Hello@0-0.4 world.@0.5-1 gone@2.5-3 Second@5-5.4 cue@5.5-6"));

        Assert.Equal(["Hello world.", "gone", "Second cue"], cues.Select(c => c.Text));
        Assert.Equal(1.4, cues[0].End, 9);
        Assert.Equal(["Second", "cue"], cues[2].Words!.Select(w => w.Text));
        Assert.Equal(
            "1\n00:00:00,000 --> 00:00:01,400\nHello world.\n\n2\n00:00:03,000 --> 00:00:04,400\nSecond cue\n",
            SubRip.Text(cues, Cut(2, 4, 10)));
    }

    [Theory]
    [InlineData("Hello@0-0.4 world@0.5-0.9 again@2-2.4", "Hello world|again")]
    [InlineData("Yes.@0-0.3 okay@0.4-0.7", "Yes. okay")]
    [InlineData("It@0-0.2 works.@0.3-0.6 Next@0.7-1", "It works.|Next")]
    [InlineData("a@0-1 b@1-2 c@2-3 d@3-4 e@4-5", "a b c d|e")]
    [InlineData("Alpha@0-0.2 beta@0.3-0.5 gamma@0.6-0.8 delta,@0.9-1.1 epsilon@1.2-1.4 zeta@1.5-1.7 eta@1.8-2 theta@2.1-2.3 iota@2.4-2.6",
        "Alpha beta gamma delta,|epsilon zeta eta theta iota")]
    public void CuesBreakAtPausesSentencesAndLength(string words, string expected)
    {
        Assert.Equal(expected, string.Join("|", CaptionBuilder.Cues(Words(words)).Select(c => c.Text)));
    }

    [Fact]
    public void ACueLingersButNeverIntoTheNext()
    {
        var cues = CaptionBuilder.Cues(Words("One.@0-0.5 more.@0.6-1 Then@1.2-1.5"));

        Assert.Equal(1.2, cues[0].End, 9);
        Assert.Equal(1.9, cues[1].End, 9);
    }

    [Fact]
    public void UnusableWordsAreLeftOut()
    {
        var words = new[] { new CaptionWord("  ", 0, 1), new CaptionWord("bad", double.NaN, 1), new CaptionWord(" ok ", 2, 1.5) };

        var cue = Assert.Single(CaptionBuilder.Cues(words));

        Assert.Equal("ok", cue.Text);
        Assert.Equal((2.0, 2.4), (cue.Start, cue.End));
    }

    [Fact]
    public void PunctuationJoinsItsWordAndSpacesFollowTheGaps()
    {
        var pieces = new RecognizedPiece[]
        {
            new(" Hello", 0, 0.4), new(",", 0.4, 0.5), new(" \u201C", 0.6, 0.6), new("quoted", 0.6, 1), new("\u201D", 1, 1.1), new("word", 1.2, 1.5),
        };

        var words = CaptionWords.Words(pieces, addSpaces: false);

        Assert.Equal(["Hello,", "\u201Cquoted\u201D", "word"], words.Select(w => w.Text));
        Assert.Equal([true, true, false], words.Select(w => w.SpaceBefore));
        Assert.Equal(0.5, words[0].End);
        Assert.Equal("Hello, \u201Cquoted\u201Dword", CaptionBuilder.Text(words));
    }

    [Fact]
    public void ACueCutInTheMiddleRunsFromItsFirstToItsLastKeptPart()
    {
        var edits = Cut(2, 4, 10);

        Assert.Contains("00:00:01,500 --> 00:00:02,500", SubRip.Text([new CaptionCue(1.5, 4.5, "across")], edits));
        Assert.Equal("", SubRip.Text([new CaptionCue(1.97, 2.01, "sliver")], edits));
    }

    [Theory]
    [InlineData(0, "00:00:00,000")]
    [InlineData(-3, "00:00:00,000")]
    [InlineData(59.9995, "00:01:00,000")]
    [InlineData(3723.456, "01:02:03,456")]
    public void SubRipTimestamps(double seconds, string expected)
    {
        Assert.Equal(expected, SubRip.Timestamp(seconds));
    }

    [Fact]
    public void WordsNotMatchingTheTextAreSpreadEvenlyByWidth()
    {
        var cue = new CaptionCue(0, 2.4, "ab cdef", [new CaptionCue.Word("old", 0, 1)]);

        var words = cue.TimedWords();

        Assert.Equal(["ab", "cdef"], words.Select(w => w.Text));
        Assert.Equal(2.0 / 3, words[0].End, 9);
        Assert.Equal(2.0, words[1].End, 9);
        Assert.Equal([false, true], words.Select(w => w.SpaceBefore));
        Assert.Equal(["你", "好"], new CaptionCue(0, 1, "你好").TimedWords().Select(w => w.Text));
    }
}
