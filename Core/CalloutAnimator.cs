using System;

namespace TorveTra.Core;

/// <summary>How a callout enters and leaves. Short callouts get proportionally shorter fades.</summary>
public static class CalloutAnimator
{
    /// <summary>Entrance and exit lengths, in seconds.</summary>
    public const double InDuration = 0.35;
    public const double OutDuration = 0.25;

    /// <summary>How far the callout's entrance has got (0…1) and how visible it is, fades included.  <c>null</c> outside its time.</summary>
    public static (double Look, double Opacity)? Look(Callout callout, double time)
    {
        if (!callout.IsActive(time) || !(callout.End > callout.Start)) return null;
        var length = callout.End - callout.Start;
        // Callouts shorter than 0.6/0.7 of a second scale their fades down.
        var s = Math.Min(1.0, length * 0.7 / 0.6);
        var expansion = Math.Min((time - callout.Start) / (InDuration * s), 1.0);
        var fade = Math.Min((callout.End - time) / (OutDuration * s), 1.0);
        var opacity = Easing.Smoother(Math.Min(expansion * 1.8, 1)) * Easing.Smoother(fade);
        return (expansion, opacity);
    }
}
