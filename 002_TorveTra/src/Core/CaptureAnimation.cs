namespace TorveTra.Core;

/// <summary>How a captured clip arrives.</summary>
public enum CaptureAnimation { Standard, Shrink, FlashArc, Lift, Trail, Card, Genie, Polaroid, Shatter, Flip, Shutter, Hologram }

/// <summary>A capture animation that rides as an entrance.</summary>
public enum Entrance { None, Lift, Card, Flip, Polaroid, Hologram }
