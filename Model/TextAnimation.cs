/*
 * Ten text animations, numbered from zero, so an unset value reads as Fade.
 */
namespace TorveTra.Model;

public enum TextAnimation { Fade, Slide, SlideIn, Pop, Bounce, Blur, Typewriter, Words, Underline, Marker }
