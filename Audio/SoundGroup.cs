/*
 * Two sound groups, Click as zero and Typing as one, so Click is the default.
 */
namespace TorveTra.Audio;

public enum SoundGroup { Click, Typing }
