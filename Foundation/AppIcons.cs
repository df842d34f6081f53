using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Avalonia.Styling;
using TorveTra.Platform;
using System;
using System.IO;

namespace TorveTra.Foundation
{
	// The app's mark, in a light and a dark variant. Logos drawn inside the app follow the
	// application's theme live; window icons follow the system appearance.
	//
	// We own the native window icon too: every window that shows in the taskbar or already
	// carries an icon gets our mark when it opens, and again whenever the system
	// appearance changes.
	public static class AppIcons
	{
		private const string Assets = "avares://TorveTra/Assets/";

		private static readonly Lazy<Bitmap> s_light = new Lazy<Bitmap>(() => Load("AppIcon.png"));

		private static readonly Lazy<Bitmap> s_dark = new Lazy<Bitmap>(() => Load("AppIcon-dark.png"));

		private static readonly Lazy<WindowIcon> s_lightIcon = new Lazy<WindowIcon>(() => new WindowIcon(s_light.Value));

		private static readonly Lazy<WindowIcon> s_darkIcon = new Lazy<WindowIcon>(() => new WindowIcon(s_dark.Value));

		// The logo drawn for a light or a dark background.
		public static Bitmap For(bool dark)
		{
			if (!dark)
			{
				return s_light.Value;
			}
			return s_dark.Value;
		}

		public static Bitmap Logo
		{
			get
			{
				return For(Application.Current?.ActualThemeVariant == ThemeVariant.Dark);
			}
		}

		// The mark we hand out as every window's icon, matching the system appearance.
		// Built once per variant and shared by all windows.
		public static WindowIcon WindowIcon
		{
			get
			{
				if (!SystemAppearance.IsDark)
				{
					return s_lightIcon.Value;
				}
				return s_darkIcon.Value;
			}
		}

		// The logo as an image that follows the active theme while it is on screen.
		public static Image LogoImage(double size)
		{
			Image image = new Image
			{
				Width = size,
				Height = size,
				Source = Logo
			};
			image.AttachedToVisualTree += delegate
			{
				image.Source = Logo;
				Application application = Application.Current;
				if (application != null)
				{
					application.ActualThemeVariantChanged += themeChanged;
				}
			};
			image.DetachedFromVisualTree += delegate
			{
				Application application = Application.Current;
				if (application != null)
				{
					application.ActualThemeVariantChanged -= themeChanged;
				}
			};
			return image;
			void themeChanged(object sender, EventArgs e)
			{
				image.Source = Logo;
			}
		}

		// Hooks window opening and appearance changes; runs only once.
		public static void Start()
		{
			if (s_started)
			{
				return;
			}
			s_started = true;
			Window.WindowOpenedEvent.AddClassHandler<Window>(delegate(Window window, Avalonia.Interactivity.RoutedEventArgs _)
			{
				if (window.ShowInTaskbar || window.Icon != null)
				{
					AppIcons.Apply(window);
				}
			}, Avalonia.Interactivity.RoutingStrategies.Bubble | Avalonia.Interactivity.RoutingStrategies.Direct);
			SystemAppearance.Changed += delegate
			{
				if (!(Application.Current?.ApplicationLifetime is IClassicDesktopStyleApplicationLifetime lifetime))
				{
					return;
				}
				foreach (Window window in lifetime.Windows)
				{
					if (window.ShowInTaskbar || window.Icon != null)
					{
						AppIcons.Apply(window);
					}
				}
			};
		}

		public static void Apply(Window window)
		{
			try
			{
				window.Icon = WindowIcon;
			}
			catch (IOException)
			{
			}
		}

		private static bool s_started;

		private static Bitmap Load(string name)
		{
			return new Bitmap(AssetLoader.Open(new Uri(Assets + name)));
		}
	}
}
