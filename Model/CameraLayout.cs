/*
 * Three camera layouts, with CameraOnly at zero as the default value.
 */
namespace TorveTra.Model;

public enum CameraLayout { CameraOnly, SideBySide, ScreenOnly }
