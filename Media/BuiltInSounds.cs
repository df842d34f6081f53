using TorveTra.Core;

namespace TorveTra.Media;

/// <summary>The sound sets that come with the app: the key a choice is kept under in the settings, and its folder of recordings under Assets/Sounds.</summary>
public static class BuiltInSounds
{
	public static string Key<T>(T sound) where T : struct, Enum => sound.ToString().ToLowerInvariant();

	public static string Folder(ClickSound sound) => "click-" + Key(sound);

	/// <summary>The silent set has no folder, so it gives no sound.</summary>
	public static string Folder(TypingSound sound) => "typing-" + Key(sound);

	/// <summary>The choice kept under a key; the first of its kind for none or one not known.</summary>
	public static T Choice<T>(string? key) where T : struct, Enum => Enum.GetValues<T>().FirstOrDefault(s => Key(s) == key);
}
