using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using TorveTra.Core;
using Avalonia;
using Avalonia.Media;
using Avalonia.Platform;
using Avalonia.Threading;
using Tmds.DBus.Protocol;
using static TorveTra.Core.DesktopAppearance;

namespace TorveTra.Platform
{
    // Follows the desktop's own colour scheme: the freedesktop portal's setting
    // where there is one, and on KDE the session's own configuration files, which
    // also give the panels' text colour.
    public static class SystemAppearance
    {
        const string PortalService = "org.freedesktop.portal.Desktop";
        const string PortalPath = "/org/freedesktop/portal/desktop";
        const string SettingsInterface = "org.freedesktop.portal.Settings";
        const string AppearanceNamespace = "org.freedesktop.appearance";

        // Read once, at start.
        public static bool IsKde { get; } = DesktopAppearance.IsKde(Environment.GetEnvironmentVariable("XDG_CURRENT_DESKTOP"));

        public static bool IsDark { get; private set; }

        // The text colour for the panels the toolbar and the dropdowns are drawn on.
        public static Color PanelForeground { get; private set; } = Color.FromRgb((byte)35, (byte)38, 41);

        public static event Action Changed;

        static bool? s_portalDark;
        static bool s_started;
        static FileSystemWatcher s_watcher;
        static IDisposable s_signal;
        static DispatcherTimer s_settle;

        public static async Task StartAsync()
        {
            if (s_started)
                return;
            s_started = true;

            // The platform's own notification covers what it can deliver.
            Update();
            if (Application.Current?.PlatformSettings is IPlatformSettings settings)
                settings.ColorValuesChanged += (_, _) => Dispatcher.UIThread.Post(Update);

            WatchKdeFiles();

            // Not every desktop has a portal; without one the scheme stays unknown.
            try
            {
                s_portalDark = FromColorScheme(await ReadColorSchemeAsync());
            }
            catch (Exception) { }
            Update();

            // Then the portal says when the scheme changes, for the ones that
            // don't say anything themselves about colours.
            try
            {
                s_signal = await Bus.Session.WatchSignalAsync<(string settingNamespace, string key, VariantValue value)>(
                    PortalService, PortalPath,
                    SettingsInterface, "SettingChanged",
                    (m, _) => { Reader reader = m.GetBodyReader();
                        string settingNamespace = reader.ReadString();
                        string key = reader.ReadString();
                        return (settingNamespace, key, reader.ReadVariantValue()); },
                    (error, setting) =>
                {
                    if (error != null || setting.settingNamespace != AppearanceNamespace
                        || setting.key != "color-scheme")
                        return;
                    bool? dark = null;
                    try { dark = FromColorScheme(Bus.AsInt64(setting.value)); }
                    catch (InvalidCastException) { }
                    Dispatcher.UIThread.Post(() => { s_portalDark = dark; Update(); });
                }, null, false, ObserverFlags.None);
            }
            catch (Exception) { }
        }

        // ReadOne where the portal has it, Read otherwise; a round trip each.
        static async Task<long> ReadColorSchemeAsync()
        {
            try
            {
                return Bus.AsInt64(await Bus.CallAsync<VariantValue>(PortalService, PortalPath,
                    SettingsInterface, "ReadOne", "ss",
                    (ref MessageWriter writer) => { writer.WriteString(AppearanceNamespace);
                        writer.WriteString("color-scheme"); },
                    (m, _) => m.GetBodyReader().ReadVariantValue()));
            }
            catch (DBusErrorReplyException)
            {
                return Bus.AsInt64(await Bus.CallAsync<VariantValue>(PortalService, PortalPath,
                    SettingsInterface, "Read", "ss",
                    (ref MessageWriter writer) => { writer.WriteString(AppearanceNamespace);
                        writer.WriteString("color-scheme"); },
                    (m, _) => m.GetBodyReader().ReadVariantValue()));
            }
        }

        // kdeglobals covers the dialogs and the panels; plasmarc names the theme
        // whose own colours file the plasmashell's panels draw from instead. Both
        // get written rather than signalled, so their folder is watched.
        static void WatchKdeFiles()
        {
            if (!IsKde)
                return;
            try
            {
                string folder = ConfigHome();
                if (!Directory.Exists(folder))
                    return;
                s_watcher = new FileSystemWatcher(folder)
                {
                    IncludeSubdirectories = false,
                    NotifyFilter = NotifyFilters.FileName | NotifyFilters.LastWrite
                };
                void changed(object sender, FileSystemEventArgs e)
                {
                    string name = e.Name;
                    if (name == "kdeglobals" || name == "plasmarc")
                        Dispatcher.UIThread.Post(Settle);
                }
                s_watcher.Changed += changed;
                s_watcher.Created += changed;
                s_watcher.Renamed += (sender, e) => changed(sender, e);
                s_watcher.EnableRaisingEvents = true;
            }
            catch (Exception caught) when (caught is IOException or UnauthorizedAccessException
                or ArgumentException or PlatformNotSupportedException)
            {
                s_watcher = null;   // falls back to the window's own notifications
            }
        }

        // Themes are written several files at a time, and catching a half-written
        // set only to be corrected a moment later isn't wanted.
        static void Settle()
        {
            if (s_settle == null)
                s_settle = new DispatcherTimer(TimeSpan.FromMilliseconds(400),
                    DispatcherPriority.Background, (_, _) => { s_settle.Stop(); Update(); });
            s_settle.Stop();
            s_settle.Start();
        }

        // The normal search path, and where a live Plasma session actually
        // writes its change back to, for the panel colours below.
        static string ConfigHome()
        {
            string value = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");
            return string.IsNullOrEmpty(value)
                ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".config")
                : value;
        }

        // The same order XDG itself searches: the system directories first, the
        // user's own home copy last so it wins.
        static System.Collections.Generic.IEnumerable<string> ConfigFiles(string name)
        {
            string value = Environment.GetEnvironmentVariable("XDG_CONFIG_DIRS");
            foreach (string folder in (string.IsNullOrEmpty(value) ? "/etc/xdg" : value)
                .Split(':', StringSplitOptions.RemoveEmptyEntries).Reverse())
                yield return Path.Combine(folder, name);
            yield return Path.Combine(ConfigHome(), name);
        }

        static System.Collections.Generic.IEnumerable<string> DataDirs()
        {
            string home = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
            yield return string.IsNullOrEmpty(home)
                ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".local", "share")
                : home;
            string system = Environment.GetEnvironmentVariable("XDG_DATA_DIRS");
            foreach (string folder in (string.IsNullOrEmpty(system) ? "/usr/local/share:/usr/share" : system)
                .Split(':', StringSplitOptions.RemoveEmptyEntries))
                yield return folder;
        }

        // The chosen Plasma theme's own colour file, where the panel area's
        // colours live; the first data folder holding the theme decides.
        static KdeConfig PlasmaStyleColors()
        {
            string theme = PlasmaStyle(KdeConfig.Load(ConfigFiles("plasmarc")));
            if (theme.Contains('/') || theme.Contains("..", StringComparison.Ordinal))
                return null;
            foreach (string folder in DataDirs())
            {
                string path = Path.Combine(folder, "plasma", "desktoptheme", theme, "colors");
                if (File.Exists(path))
                    return KdeConfig.Load(new[] { path });

                // The theme is here but without a colours file of its own;
                // later folders aren't searched.
                if (Directory.Exists(Path.GetDirectoryName(path)))
                    return null;
            }
            return null;
        }

        static void Update()
        {
            var kde = IsKde
                ? KdeConfig.Load(ConfigFiles("kdeglobals"))
                : null;
            bool dark = s_portalDark ?? (kde != null ? IsDarkFromKdeGlobals(kde) : default(bool?))
                ?? Application.Current?.PlatformSettings
                ?.GetColorValues().ThemeVariant == Avalonia.Platform.PlatformThemeVariant.Dark;
            // On KDE the panels' text colour comes from the Plasma theme and the
            // colour scheme; elsewhere Breeze's text colours stand in.
            var (tr, tg, tb) = IsKde
                ? DesktopAppearance.PanelForeground(PlasmaStyleColors(), kde, dark)
                : dark ? BreezeDarkText : BreezeLightText;
            var color = Color.FromRgb(tr, tg, tb);
            if (dark == IsDark && color == PanelForeground)
                return;
            IsDark = dark;
            PanelForeground = color;
            Changed?.Invoke();
        }
    }
}
