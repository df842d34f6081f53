/*
 * Four cut transitions, with None at zero as the default, unset value.
 */
namespace TorveTra.Model;

public enum CutTransition { None, Fade, Zoom, Slide }
