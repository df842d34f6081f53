namespace TorveTra.Model;

public static class ZoomEffects
{
    /// <summary>This effect's name, as the button and the menu say it.</summary>
    public static string Title(this ZoomEffect effect) => effect switch
    {
        ZoomEffect.None => Resources.Strings.ZoomEffect_None,
        ZoomEffect.Tilt => Resources.Strings.ZoomEffect_Tilt,
        ZoomEffect.Spring => Resources.Strings.ZoomEffect_Spring,
        ZoomEffect.Swing => Resources.Strings.ZoomEffect_Swing,
        ZoomEffect.Drift => Resources.Strings.ZoomEffect_Drift,
        _ => Resources.Strings.ZoomEffect_Spotlight
    };

    /// <summary>What it does, in the inspector's one line under the name.</summary>
    public static string Summary(this ZoomEffect effect) => effect switch
    {
        ZoomEffect.None => Resources.Strings.ZoomEffect_NoneSummary,
        ZoomEffect.Tilt => Resources.Strings.ZoomEffect_TiltSummary,
        ZoomEffect.Spring => Resources.Strings.ZoomEffect_SpringSummary,
        ZoomEffect.Swing => Resources.Strings.ZoomEffect_SwingSummary,
        ZoomEffect.Drift => Resources.Strings.ZoomEffect_DriftSummary,
        _ => Resources.Strings.ZoomEffect_SpotlightSummary
    };
}
