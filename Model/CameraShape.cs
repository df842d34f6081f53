/*
 * Three camera shapes, with Circle at zero as the default value.
 */
namespace TorveTra.Model;

public enum CameraShape { Circle, Square, Wide }
