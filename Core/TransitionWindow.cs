namespace TorveTra.Core;

/// <summary>
/// When a cut's transition happens on the recording's clock.
/// </summary>
/// <param name="Start">When the transition starts.</param>
/// <param name="Length">How long it lasts.</param>
/// <param name="Kind">What kind of transition it is.</param>
/// <param name="FrozenAt">The frame a freeze leaves on screen.</param>
/// <param name="Transition">The transition to go through.</param>
public record TransitionWindow(double Start, double Length, TransitionWindow.WindowKind Kind,
                               double FrozenAt, CutTransition Transition)
{
    /// <summary>
    /// What a window is for.
    /// </summary>
    public enum WindowKind
    {
        /// <summary>The transition for a cut; <see cref="TransitionWindow.FrozenAt"/> is the last frame before it.</summary>
        Cut = 0,

        /// <summary>The transition of the intro card. Nothing precedes it.</summary>
        Intro = 1,

        /// <summary>The transition of the outro card. Nothing follows it.</summary>
        Outro = 2,
    }

    /// <summary>A frame of real video.</summary>
    public const double HeldFrame = 1.0 / 60.0;

    /// <summary>No transition is shorter.</summary>
    public const double Shortest = 0.1;

    /// <summary>
    /// How much longer a card's transition is than a cut's.
    /// </summary>
    public const double CardFactor = 1.4;

    /// <summary>When the transition ends.</summary>
    public double End => Start + Length;

    /// <summary>
    /// True within the window.
    /// </summary>
    /// <param name="time">The time, in seconds.</param>
    /// <returns></returns>
    public bool Contains(double time) => time >= Start && time < End;

    /// <summary>How far through, 0 at the start and 1 at the end.</summary>
    /// <param name="time">The time, in seconds.</param>
    /// <returns></returns>
    public double Progress(double time) => Length > 0 ? Math.Min(Math.Max((time - Start) / Length, 0), 1) : 1;

    /// <summary>Plans the transition windows of an edit map, in order and without overlaps.</summary>
    /// <param name="edits">The edit map.</param>
    /// <param name="transition">The transition style.</param>
    /// <returns></returns>
    public static List<TransitionWindow> Plan(EditMap edits, CutTransition transition)
    {
        double Grid(double value) => Math.Floor(value * 600) / 600;

        List<TransitionWindow> windows = [];
        CutTransition ending = transition.ForCards();

        if (edits.Intro > 0 && edits.Ranges.Count > 0)
        {
            double length = Grid(Math.Min(ending.Length() * CardFactor, edits.Ranges[0].OutputLength * 0.45));

            if (length >= Shortest)
                windows.Add(new TransitionWindow(edits.VideoStart, length, Kind: WindowKind.Intro, FrozenAt: 0, ending));
        }

        if (transition != CutTransition.None)
        {
            foreach (var cut in edits.Cuts)
            {
                if (cut.Before < Shortest)
                    continue;

                double length = Grid(Math.Min(transition.Length(), cut.After * 0.45));

                if (length >= Shortest)
                    windows.Add(new TransitionWindow(cut.Time, length, Kind: WindowKind.Cut,
                                                     FrozenAt: cut.From - HeldFrame, transition));
            }
        }

        if (edits.Outro > 0 && edits.Ranges.Count > 0)
        {
            double length = Grid(Math.Min(ending.Length() * CardFactor, edits.Ranges[^1].OutputLength * 0.45));

            if (length >= Shortest)
                windows.Add(new TransitionWindow(edits.VideoEnd - length, length, Kind: WindowKind.Outro, FrozenAt: 0, ending));
        }

        var planned = new List<TransitionWindow>();

        foreach (var window in windows.OrderBy(w => w.Start))
        {
            if (planned.Count > 0 && planned[^1].End > window.Start + 1e-9)
            {
                var shortened = planned[^1] with { Length = Grid(window.Start - planned[^1].Start) };

                planned.RemoveAt(planned.Count - 1);

                if (shortened.Length >= Shortest)
                    planned.Add(shortened);
            }

            planned.Add(window);
        }

        return planned;
    }
}
