/*
 * Four text styles, with Title at zero as the default value.
 */
namespace TorveTra.Model;

public enum TextStyle { Title, Subtitle, LowerThird, Label }
