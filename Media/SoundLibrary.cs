using System.Collections.Concurrent;
using TorveTra.Core;
using TorveTra.Foundation;

namespace TorveTra.Media;

/// <summary>The recordings the sounds are cut from: the built-in numbered sets, or a file the user imported, with the variations cut from them cached.</summary>
public static class SoundLibrary
{
	private static readonly ConcurrentDictionary<string, float[]> s_variations = new();
	private static readonly ConcurrentDictionary<string, List<(float[] Mono, double SampleRate)>> s_recordings = new();

	public static event Action? Changed;
	public static string CustomFolder => Path.Combine(AppInfo.DataFolder, "Sounds");

	/// <summary>Identifies the sound choices the cached recordings and variations were built from.</summary>
	public static string SetId
	{
		get
		{
			var p = Preferences.Shared;
			return $"v{9}-{p.ClickSound}-{p.TypingSound}-{p.CustomClickSound ?? "built-in"}-{p.CustomTypingSound ?? "built-in"}";
		}
	}

	/// <summary>One variant of a sound, cut from the chosen set or the user's own file and cached. A file that cannot be read gives silence rather than an exception.</summary>
	public static float[] Variation(SoundKind kind, int variant, string? builtIn = null)
	{
		var custom = builtIn is null ? CustomFile(SoundBank.Group(kind)) : null;
		var set = builtIn ?? (kind == SoundKind.Click ? BuiltInSounds.Folder(Preferences.Shared.ClickSoundChoice) : BuiltInSounds.Folder(Preferences.Shared.TypingSoundChoice));
		var key = $"{custom ?? set}|{kind}|{variant}";
		return s_variations.GetOrAdd(key, _ =>
		{
			try { return SoundBank.Variation(custom is null ? Recordings(set) : CustomRecordings(custom), kind, variant); }
			catch (Exception exc) when (exc is IOException or InvalidDataException or UnauthorizedAccessException) { Log.Write(exc, "sound " + key); return []; }
		});
	}

	public static List<(float[] Mono, double SampleRate)> Recordings(string set) =>
		s_recordings.GetOrAdd(set, _ =>
		{
			var folder = AppInfo.AssetPath("Sounds", set);
			if (!Directory.Exists(folder)) return [];
			return Directory.GetFiles(folder, "*.wav").OrderBy(f => int.TryParse(Path.GetFileNameWithoutExtension(f), out var n) ? n : int.MaxValue).Select(Wav.ReadMono).ToList();
		});

	/// <summary>A user's own sound: one file rather than the numbered set the packs keep.</summary>
	private static List<(float[] Mono, double SampleRate)> CustomRecordings(string file) =>
		s_recordings.GetOrAdd("custom:" + file, _ => [Wav.ReadMono(Path.Combine(CustomFolder, file))]);

	public static string? CustomFile(SoundGroup group)
	{
		var file = group == SoundGroup.Click ? Preferences.Shared.CustomClickSound : Preferences.Shared.CustomTypingSound;
		return file is not null && File.Exists(Path.Combine(CustomFolder, file)) ? file : null;
	}

	public static string? CustomName(SoundGroup group) => CustomFile(group) is null ? null : group == SoundGroup.Click ? Preferences.Shared.CustomClickSoundName : Preferences.Shared.CustomTypingSoundName;

	/// <summary>Decodes up to a second of any file through ffmpeg into a 32-bit float mono file in the custom folder, and makes it the chosen sound for its group.</summary>
	public static async Task ImportAsync(string source, SoundGroup group)
	{
		var samples = await Wav.DecodeAnyMonoAsync(source);
		if (SoundBank.Variation([(samples, 48000d)], group == SoundGroup.Click ? SoundKind.Click : SoundKind.Key, 0).Length == 0) throw new InvalidDataException("No sound in the file");

		Directory.CreateDirectory(CustomFolder);
		var file = Guid.NewGuid().ToString("N") + ".wav";
		Wav.WriteMono(Path.Combine(CustomFolder, file), samples);
		RemoveCustom(group, notify: false);

		var p = Preferences.Shared;
		if (group == SoundGroup.Click) { p.CustomClickSound = file; p.CustomClickSoundName = Path.GetFileName(source); }
		else { p.CustomTypingSound = file; p.CustomTypingSoundName = Path.GetFileName(source); }
		Reset();
	}

	public static void RemoveCustom(SoundGroup group, bool notify = true)
	{
		var file = CustomFile(group);
		if (file is not null) { try { File.Delete(Path.Combine(CustomFolder, file)); } catch (IOException) { } }
		var p = Preferences.Shared;
		if (group == SoundGroup.Click) { p.CustomClickSound = null; p.CustomClickSoundName = null; }
		else { p.CustomTypingSound = null; p.CustomTypingSoundName = null; }
		if (notify) Reset();
	}

	public static void Reset()
	{
		s_variations.Clear();
		foreach (var key in s_recordings.Keys.Where(k => k.StartsWith("custom:", StringComparison.Ordinal)).ToList()) s_recordings.TryRemove(key, out _);
		Changed?.Invoke();
	}
}
