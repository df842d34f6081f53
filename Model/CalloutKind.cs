/*
 * Six callout kinds, numbered from zero, so an unset value reads as Box.
 */
namespace TorveTra.Model;

public enum CalloutKind { Box, Circle, Arrow, Spotlight, Number, Note }
