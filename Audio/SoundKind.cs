/*
 * Five sound kinds, with Click at zero as the default value.
 */
namespace TorveTra.Audio;

public enum SoundKind { Click, Key, Space, ReturnKey, Delete }
