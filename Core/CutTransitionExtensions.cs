namespace TorveTra.Core;

/// <summary>
/// Extensions on the CutTransition enum.
/// </summary>
public static class CutTransitionExtensions
{
    /// <summary>How long a cut's transition is.</summary>
    public static double Length(this CutTransition transition) => transition switch
        {
            CutTransition.Fade => 0.4,
            CutTransition.Zoom => 0.45,
            CutTransition.Slide => 0.5,
            _ => 0,
        };

    /// <summary>The transition a card is written with, since a card is written like a fade.</summary>
    public static CutTransition ForCards(this CutTransition transition) => transition switch
        {
            CutTransition.None => CutTransition.Fade,
            _ => transition,
        };
}
