/*
 * Four caption styles, with Classic at zero as the default value.
 */
namespace TorveTra.Model;

public enum CaptionStyle { Classic, Highlight, WordByWord, Bold }
