/*
 * Four step origins, numbered from zero, so an unset value reads as Click.
 */
namespace TorveTra.Guides;

public enum StepOrigin { Click, Manual, VideoFrame, Imported }
