/*
 * Four annotation kinds, numbered from zero, so an unset value reads as Arrow.
 */
namespace TorveTra.Guides;

public enum AnnotationKind
{
    Arrow,
    Highlight,
    Redaction,
    Click
}
