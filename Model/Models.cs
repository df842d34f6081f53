/*
 * Option lists for blur targets, entrance styles, output frame shapes and speech trim kinds.
 */
namespace TorveTra.Model;

public enum BlurTarget { Window, Face, Area }

public enum Entrance { None, Lift, Card, Flip, Polaroid, Hologram }

public enum FrameShape { Landscape, Vertical, Square }

public enum SpeechTrimKind { Pause, Filler }
