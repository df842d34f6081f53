/*
 * Three horizontal alignments, with Leading at zero as the default value.
 */
namespace TorveTra.Model;

public enum TextHorizontal { Leading, Center, Trailing }
