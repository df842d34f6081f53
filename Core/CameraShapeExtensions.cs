/*
 * Gives a camera shape's width-to-height ratio: 16:9 for Wide, otherwise square.
 */
namespace TorveTra.Core;

public static class CameraShapeExtensions
{
	public static double Aspect(this CameraShape shape) => shape == CameraShape.Wide ? 16.0 / 9 : 1;
}
