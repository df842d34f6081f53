/*
 * Six zoom effects, with None at zero as the default, unset value.
 */
namespace TorveTra.Core;

public enum ZoomEffect { None, Tilt, Spring, Swing, Drift, Spotlight }
