/*
 * Three background kinds, with Gradient at zero as the default value.
 */
namespace TorveTra.Model;

public enum BackgroundKind { Gradient, Color, Wallpaper }
