using System;
using System.IO;

namespace TorveTra.Foundation
{
	// A small diagnostic trail beside the settings, for the things that go wrong without
	// a visible symptom. Best effort, and capped in size — written under a lock, because
	// background threads call in from off the UI thread.
	public static class Log
	{
		private static readonly object s_lock = new object();

		public static void Write(string message)
		{
			try
			{
				lock (s_lock)
				{
					Directory.CreateDirectory(AppInfo.SettingsFolder);
					string path = Path.Combine(AppInfo.SettingsFolder, "log.txt");
					if (File.Exists(path) && new FileInfo(path).Length > 500 * 1024)
					{
						File.Delete(path);
					}
					File.AppendAllText(path, $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] {message}\n");
				}
				if (Environment.GetEnvironmentVariable("TORVETRA_TRACE") is { Length: > 0 })
				{
					Console.Error.WriteLine(message);
				}
			}
			catch (IOException)
			{
			}
			catch (UnauthorizedAccessException)
			{
			}
		}

		// The exception's type, message and stack, prefixed with an optional context.
		public static void Write(Exception error, string context = null)
		{
			Write((context == null ? "" : context + ": ") + error);
		}
	}
}
