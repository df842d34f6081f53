using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Primitives.PopupPositioning;

namespace TorveTra.Foundation;

/// <summary>Where menus and flyouts open: under their button, or at a clicked point.</summary>
public static class MenuPlacement
{
    /// <summary>Sets a flyout to drop down from its button's left edge and returns it for the button.</summary>
    public static T DropDown<T>(T flyout, Control button) where T : PopupFlyoutBase
    {
        flyout.Placement = PlacementMode.BottomEdgeAlignedLeft;
        return flyout;
    }

    /// <summary>Opens a drop-down flyout under its button.</summary>
    public static void ShowDropDown(PopupFlyoutBase flyout, Control button)
    {
        DropDown(flyout, button);
        flyout.ShowAt(button);
    }

    /// <summary>Opens a context menu with its corner at a point of target.</summary>
    public static void OpenAt(ContextMenu menu, Control target, Point at)
    {
        menu.PlacementTarget = target;
        menu.Placement = PlacementMode.AnchorAndGravity;
        menu.PlacementAnchor = PopupAnchor.TopLeft;
        menu.PlacementGravity = PopupGravity.BottomRight;
        menu.PlacementRect = new Rect(at, new Size(1, 1));
        menu.Open(target);
    }
}
