/*
 * Four key kinds, numbered from zero, so an unset value reads as Letter.
 */
namespace TorveTra.Projects;

public enum KeyKind
{
    Letter,
    Space,
    ReturnKey,
    Delete
}
