/*
 * Nine typing-sound choices, numbered from zero, so an unset value reads as Macbook.
 */
namespace TorveTra.Core;

public enum TypingSound { Macbook, Office, LowProfile, Mechanical, Tactile, Clicky, Silent, Vintage, Typewriter }
