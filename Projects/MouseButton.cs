/*
 * Three mouse buttons, with Left at zero and Other as the remaining case.
 */
namespace TorveTra.Projects;

public enum MouseButton
{
    Left,
    Right,
    Other
}
