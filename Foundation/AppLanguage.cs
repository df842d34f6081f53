using System;
using System.Collections.Generic;
using System.Globalization;

namespace TorveTra.Foundation
{
	// The interface language: resolved once, before the first window opens, and applied
	// to every string the UI reads from Resources.Strings after that. An explicit choice
	// wins over the desktop's LANGUAGE/LC_ALL/LC_MESSAGES/LANG, which wins over the
	// culture .NET already resolved.
	public static class AppLanguage
	{
		public static CultureInfo Current { get; private set; } = CultureInfo.CurrentUICulture;

		// The language the next launch will run in — read before the app starts, so a change
		// made in Setup can caption the relaunch button in the language you're about to land in.
		public static CultureInfo Pending()
		{
			return Chosen() ?? FromEnvironment() ?? CultureInfo.CurrentUICulture;
		}

		public static void Apply()
		{
			CultureInfo culture = Chosen() ?? FromEnvironment() ?? CultureInfo.CurrentUICulture;
			Current = culture;
			CultureInfo.DefaultThreadCurrentUICulture = culture;
			CultureInfo.CurrentUICulture = culture;
			Resources.Strings.Culture = culture;
		}

		private static CultureInfo Chosen()
		{
			string preferred = Preferences.Shared.Language;
			if (preferred is not { Length: > 0 })
			{
				return null;
			}
			try
			{
				return CultureInfo.GetCultureInfo(preferred);
			}
			catch (CultureNotFoundException)
			{
				return null;
			}
		}

		internal static CultureInfo FromEnvironment()
		{
			foreach (string key in new[] { "LANGUAGE", "LC_ALL", "LC_MESSAGES", "LANG" })
			{
				string value = Environment.GetEnvironmentVariable(key);
				if (value is not { Length: > 0 })
				{
					continue;
				}
				foreach (string entry in value.Split(':', StringSplitOptions.RemoveEmptyEntries))
				{
					CultureInfo culture = FromLocale(entry);
					if (culture != null)
					{
						return culture;
					}
				}
			}
			return null;
		}

		// language[_TERRITORY][.codeset][@modifier], as POSIX locales spell it.
		internal static CultureInfo FromLocale(string locale)
		{
			string tag = locale.Split('.', '@')[0];
			if (tag is "" or "C" or "POSIX")
			{
				return null;
			}
			tag = tag.Replace('_', '-');
			// Chinese: regional tags resolve to the script — Taiwan, Hong Kong and Macau
			// read Traditional characters.
			tag = tag switch
			{
				"zh-TW" or "zh-HK" or "zh-MO" => "zh-Hant",
				"zh-CN" or "zh-SG" or "zh" => "zh-Hans",
				_ => tag
			};
			try
			{
				return CultureInfo.GetCultureInfo(tag);
			}
			catch (CultureNotFoundException)
			{
				return null;
			}
		}

		// The translations that ship, each named in its own language, English first.
		public static readonly IReadOnlyList<(string Code, string Name)> Languages = new[]
		{
			("en", "English"),
			("de", "Deutsch"),
			("fr", "Français"),
			("es", "Español"),
			("it", "Italiano"),
			("pt-BR", "Português (Brasil)"),
			("ja", "日本語"),
			("zh-Hans", "简体中文"),
			("zh-Hant", "繁體中文"),
			("ko", "한국어")
		};
	}
}
