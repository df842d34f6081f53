using Avalonia.Media.Imaging;
using System;
using System.IO;
using System.Reflection;

namespace TorveTra.Foundation
{
	// Where the app keeps its files and who it is. The paths follow the desktop's own
	// conventions rather than a folder invented for this app: settings under the config
	// folder, models and staging under the local data folder, the cache under
	// XDG_CACHE_HOME, recordings under the user's Videos.
	public static class AppInfo
	{
		public const string Name = "TorveTra";

		public const string Id = "com.belsarel.TorveTra";

		public const string Website = "https://studio.example";

		private static readonly Assembly App = typeof(AppInfo).Assembly;

		// The full version, build and revision — what About shows.
		public static string Version { get; } = Format(App.GetName().Version ?? new Version(1, 0, 0, 0));

		// The version without the revision in parentheses.
		public static string ShortVersion { get; } = Version.Split(' ')[0];

		public static string Copyright { get; } = App
			.GetCustomAttribute<AssemblyCopyrightAttribute>()?.Copyright ?? "";

		// Major.Minor, with the build appended when there is one, and any revision
		// tucked into parentheses.
		private static string Format(Version version)
		{
			string number = version.Build > 0
				? $"{version.Major}.{version.Minor}.{version.Build}"
				: $"{version.Major}.{version.Minor}";
			return version.Revision > 0 ? $"{number} ({version.Revision})" : number;
		}

		private static string Home => Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);

		// The preferences store. On Linux the framework maps ApplicationData to
		// ~/.config, so this is that same place, named for the app.
		public static string SettingsFolder => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData, Environment.SpecialFolderOption.DoNotVerify), Name);

		// Models and the app's private temporary data. These are not user media, so
		// LocalApplicationData is the right root on every platform.
		public static string DataFolder => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.DoNotVerify), Name);

		public static string StagingFolder => Path.Combine(DataFolder, "Staging");

		public static string ModelsFolder => Path.Combine(DataFolder, "Models");

		public static string CacheFolder
		{
			get
			{
				string cache = Environment.GetEnvironmentVariable("XDG_CACHE_HOME");
				string root = cache is { Length: > 0 } ? cache : Path.Combine(Home, ".cache");
				return Path.Combine(root, Name);
			}
		}

		// The XDG video directory, default ~/Videos. It is the root for projects
		// and exports.
		public static string VideosFolder => UserDirectory("XDG_VIDEOS_DIR") ?? Path.Combine(Home, "Videos");
		public static string DefaultProjectsFolder => Path.Combine(VideosFolder, Name);
		public static string DefaultExportFolder => VideosFolder;

		// The running executable. ProcessPath is null when the runtime can't tell
		// which file is executing; falling back to the app base directory keeps this
		// non-null for every caller, including settings that persist the path.
		public static string ExecutablePath =>
			Environment.ProcessPath ?? Path.Combine(AppContext.BaseDirectory, "TorveTra");

		// A file shipped beside the executable, under its Assets folder.
		public static string AssetPath(params string[] parts)
		{
			string[] segments = new string[parts.Length + 2];
			segments[0] = AppContext.BaseDirectory;
			segments[1] = "Assets";
			Array.Copy(parts, 0, segments, 2, parts.Length);
			return Path.Combine(segments);
		}

		// A path as we show it: the home folder as ~.
		public static string DisplayPath(string path)
		{
			return path.StartsWith(Home + "/", StringComparison.Ordinal) ? "~" + path[Home.Length..] : path;
		}

		// The desktop's user-dirs.dirs names the real Videos folder even when it has
		// been moved away from $HOME.
		private static string UserDirectory(string key)
		{
			try
			{
				string config = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");
				string root = config is { Length: > 0 } ? config : Path.Combine(Home, ".config");
				string file = Path.Combine(root, "user-dirs.dirs");
				if (!File.Exists(file))
				{
					return null;
				}
				foreach (string line in File.ReadAllLines(file))
				{
					if (!line.StartsWith(key + "=", StringComparison.Ordinal))
					{
						continue;
					}
					string value = line[(key.Length + 1)..].Trim().Trim('"').Replace("$HOME", Home);
					return value.Length > 0 && value != Home ? value : null;
				}
			}
			catch (IOException)
			{
			}
			catch (UnauthorizedAccessException)
			{
			}
			return null;
		}
	}
}
