using System.Text;

namespace TorveTra.Model;

/// <summary>
/// How a text object looks at one moment of the timeline: the animation's
/// contribution, applied on top of the object's own opacity, size, placement and
/// treatment. The identity look shows the text exactly as it was authored.
/// </summary>
public sealed record TextAppearance
{
    /// <summary>A look that leaves the text exactly as it was authored.</summary>
    public TextAppearance() { }

    /// <summary>One word's own change over the whole look.</summary>
    /// <param name="Opacity">How visible the word is.</param>
    /// <param name="Scale">The word's size.</param>
    public readonly record struct Word(double Opacity = 1, double Scale = 1)
    {
        /// <summary>A word shown exactly as it was authored.</summary>
        public Word() : this(1, 1) { }
    }

    /// <summary>How visible the text is.</summary>
    public double Opacity { get; set; } = 1;

    /// <summary>The text's size.</summary>
    public double Scale { get; set; } = 1;

    /// <summary>How far the text is from where it was authored.</summary>
    public double Offset { get; set; }

    /// <summary>How soft the text is, as a share of its size.</summary>
    public double Blur { get; set; }

    /// <summary>How much of the text is shown, as a share of its characters.</summary>
    public double Reveal { get; set; } = 1;

    /// <summary>Sideways travel, as a share of the screen.</summary>
    public double Shift { get; set; }

    /// <summary>Each word's own change, for a look that reveals a sentence word by word; empty for the rest.</summary>
    public List<Word> Words { get; set; } = [];

    /// <summary>How much of a traveling highlight is there, 0 to 1.</summary>
    public double Sweep { get; set; } = 1;

    /// <summary>How much of the panel's letters are there, 0 to 1.</summary>
    public double Letters { get; set; } = 1;

    /// <summary>A brand-new appearance sharing <paramref name="original"/>'s <see cref="Words"/> list.</summary>
    private TextAppearance(TextAppearance original)
    {
        Opacity = original.Opacity;
        Scale = original.Scale;
        Offset = original.Offset;
        Blur = original.Blur;
        Reveal = original.Reveal;
        Shift = original.Shift;
        Words = original.Words;
        Sweep = original.Sweep;
        Letters = original.Letters;
    }

    /// <summary>
    /// Whether this appearance describes the same treatment as another, element by
    /// element including each word's own wipe.
    /// </summary>
    /// <remarks>
    /// Spelled out instead of leaning on the record's own comparison, which asks
    /// <c>EqualityComparer</c> about the <see cref="Words"/> values and therefore
    /// compares the lists by reference rather than by their contents.
    /// </remarks>
    public bool Equals(TextAppearance? other)
    {
        return other is not null
               && Opacity == other.Opacity
               && Scale == other.Scale
               && Offset == other.Offset
               && Blur == other.Blur
               && Reveal == other.Reveal
               && Shift == other.Shift
               && Sweep == other.Sweep
               && Letters == other.Letters
               && Words.SequenceEqual(other.Words);
    }

    /// <inheritdoc />
    public override int GetHashCode() =>
        HashCode.Combine(Opacity, Scale, Offset, Blur, Reveal, Shift, Sweep, HashCode.Combine(Letters, Words.Count));

    /// <summary>
    /// The record's rendering: its name followed by its members as <c>Name = value</c> pairs.
    /// </summary>
    public override string ToString()
    {
        var builder = new StringBuilder();
        builder.Append("TextAppearance");
        builder.Append(" { ");
        if (PrintMembers(builder))
        {
            builder.Append(' ');
        }

        builder.Append('}');
        return builder.ToString();
    }

    private bool PrintMembers(StringBuilder builder)
    {
        builder.Append("Opacity = ");
        builder.Append(Opacity);
        builder.Append(", Scale = ");
        builder.Append(Scale);
        builder.Append(", Offset = ");
        builder.Append(Offset);
        builder.Append(", Blur = ");
        builder.Append(Blur);
        builder.Append(", Reveal = ");
        builder.Append(Reveal);
        builder.Append(", Shift = ");
        builder.Append(Shift);
        builder.Append(", Words = ");
        builder.Append(Words);
        builder.Append(", Sweep = ");
        builder.Append(Sweep);
        builder.Append(", Letters = ");
        builder.Append(Letters);
        return true;
    }
}
