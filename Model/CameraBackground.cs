/*
 * Three camera backgrounds, with Original at zero as the default value.
 */
namespace TorveTra.Model;

public enum CameraBackground { Original, Blur, Studio }
