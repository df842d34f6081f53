namespace TorveTra.Core;

/// <summary>Snapshot of the camera state at a single instant.</summary>
public record struct CameraState
{
    double _scale;
    FocusPoint _focus;
    double _yaw;
    double _pitch;
    double _roll;
    double _spotlight;

    public CameraState()
    {
        _yaw = 0;
        _pitch = 0;
        _roll = 0;
        _spotlight = 0;
        _scale = 1;
        _focus = FocusPoint.Center;
    }

    /// <summary>Scale factor; values > 1 are zoomed in, < 1 zoomed out. Defaults to 1.</summary>
    public double Scale { readonly get => _scale; set => _scale = value; }

    /// <summary>Which corner, edge or middle of the frame the zoom and spotlight draw toward.</summary>
    public FocusPoint Focus { readonly get => _focus; set => _focus = value; }

    /// <summary>Yaw in degrees; positive rotates to the right.</summary>
    public double Yaw { readonly get => _yaw; set => _yaw = value; }

    /// <summary>Pitch in degrees; positive tilts the top edge toward the viewer.</summary>
    public double Pitch { readonly get => _pitch; set => _pitch = value; }

    /// <summary>Roll in degrees; positive rotates to the right.</summary>
    public double Roll { readonly get => _roll; set => _roll = value; }

    /// <summary>
    /// How much the area away from the cursor is darkened, from nothing to the full
    /// dim depth of the spotlight setting, independently from the three-dimensional
    /// motion above.
    /// </summary>
    public double Spotlight { readonly get => _spotlight; set => _spotlight = value; }
}
