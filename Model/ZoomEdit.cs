namespace TorveTra.Model;

/// <summary>
/// One zoom's own edit on the timeline: when it is present on the project's own
/// clock, and what it does, for every field a <see langword="null"/>able member
/// leaves the preference's own value in charge of.
/// </summary>
/// <remarks>
/// This is the plain-value shape the timeline's unified list holds next to the
/// recording's automatic zooms. An edit with no <see cref="Depth"/> behaves exactly
/// like an automatic zoom; the two differ only in where <see cref="ZoomEdits.AutomaticId"/> and
/// a random identifier come from: the recording's own numbered slot for a segment it
/// finds, a fresh identifier for one the editor adds.
/// </remarks>
public sealed record ZoomEdit
{
    /// <summary>The shortest a zoom may ever be, project seconds.</summary>
    public const double MinimumLength = 0.6;

    /// <summary>How long a block gets when the editor adds one and there is room for it.</summary>
    public const double NewLength = 3;

    /// <summary>Identifies this edit for selection, transport, and write-back.</summary>
    public Guid Id { get; init; } = Guid.NewGuid();

    /// <summary>When the zoom starts coming in, project seconds.</summary>
    public double Start { get; set; }

    /// <summary>When the zoom has finished leaving and is gone, project seconds.</summary>
    public double End { get; set; }

    /// <summary>
    /// How far in this particular zoom goes; <see langword="null"/> leaves the
    /// preference's own <see cref="ZoomPreference.Magnification"/> in charge.
    /// </summary>
    public double? Depth { get; set; }

    /// <summary>
    /// Where in the picture this particular zoom points while it is in; <see langword="null"/>
    /// leaves the recording's own follow (or <see cref="FocusPoint.Center"/> for a
    /// segment still on the defaults) in charge.
    /// </summary>
    public FocusPoint? Focus { get; set; }

    /// <summary>Whether <paramref name="time"/> falls between this zoom's two edges.</summary>
    /// <param name="time">A time on the project’s own clock.</param>
    public bool Contains(double time) => time >= Start && time < End;

    /// <summary>All fields of the zoom edit, joined as <c>Name = value</c> pairs.</summary>
    public override string ToString()
    {
        var builder = new System.Text.StringBuilder();
        builder.Append(GetType().Name);
        builder.Append(" { ");
        if (PrintMembers(builder))
        {
            builder.Append(' ');
        }

        builder.Append('}');
        return builder.ToString();
    }

    private bool PrintMembers(System.Text.StringBuilder builder)
    {
        builder.Append("Id = ");
        builder.Append(Id);
        builder.Append(", Start = ");
        builder.Append(Start);
        builder.Append(", End = ");
        builder.Append(End);
        builder.Append(", Depth = ");
        builder.Append(Depth);
        builder.Append(", Focus = ");
        builder.Append(Focus);
        return true;
    }
}
