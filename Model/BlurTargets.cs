/*
 * Maps a blur target to its resource title, with unknown values taking the area title, and tests
 * for a non-default target.
 */
using TorveTra.Resources;

namespace TorveTra.Model;

public static class BlurTargets
{
    public static string Title(this BlurTarget target) => target switch
    {
        BlurTarget.Window => Strings.Hide_AWindow,
        BlurTarget.Face => Strings.Hide_AFace,
        _ => Strings.Hide_WhatsInTheArea,
    };

    public static bool IsSeen(this BlurTarget target) => target != default;
}
