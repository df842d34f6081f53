/*
 * Starts the desktop application once the framework is ready. It applies the language, appearance
 * and accent colour, installs an unhandled-exception handler, starts background services and the
 * updater, shows the home window, then offers recovery and runs the launch command. HandleCommand
 * is the one entry point for commands, whether they come from StartCommand or are relayed from a
 * later launch. Quit saves editors before shutting down. Restart sets _restart first so that
 * OnExit, which runs on the lifetime's Exit event, releases the session bus and starts the
 * executable again.
 */
using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Styling;
using Avalonia.Threading;
using Avalonia.Data;
using Avalonia.Controls;
using TorveTra.Core;
using TorveTra.Foundation;
using TorveTra.Platform;
using TorveTra.Resources;
using TorveTra.Editor;
using TorveTra.Home;
using TorveTra.Projects;
using TorveTra.Recording;
using TorveTra.Settings;
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace TorveTra;

/// <summary>The application itself.</summary>
public class App : Application
{
    /// <summary>The running application.</summary>
    public static App? Current => Application.Current as App;

    /// <summary>What the first instance does once it is on screen.</summary>
    internal static string StartCommand { get; set; } = "show";

    /// <summary>Set when the running instance asked to be replaced rather than closed.</summary>
    private bool _restart;

    /// <summary>Loads the styles.</summary>
    public override void Initialize() => AvaloniaXamlLoader.Load(this);

    /// <summary>
    /// Closing the last window ends the application.
    /// </summary>
    public override void OnFrameworkInitializationCompleted()
    {
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime lifetime)
        {
            // Program starts the lifetime with explicit shutdown; switching here lets closing the
            // last window end the run, while Quit still shuts down explicitly.
            lifetime.ShutdownMode = ShutdownMode.OnLastWindowClose;
            // OnExit runs on every way out, so it is where a recording is abandoned and a
            // requested restart happens.
            lifetime.Exit += (_, _) => OnExit();
            // Start runs only under the classic desktop lifetime, so no windows are opened under
            // any other lifetime.
            Start();
        }

        base.OnFrameworkInitializationCompleted();
    }

    /// <summary>
    /// Opens the first window and starts the things that must not run twice.
    /// </summary>
    private void Start()
    {
        // Both are applied before any window below is created.
        AppLanguage.Apply();
        Localization.Apply();

        // An unhandled exception is logged and shown rather than ending the application
        Dispatcher.UIThread.UnhandledException +=
            (_, e) =>
            {
                Log.Write(e.Exception, "unhandled");
                MessageDialog.Show(e.Exception.Message, Strings.App_UnexpectedErrorTitle, MessageBoxButton.OK, MessageBoxImage.Warning);
                // Marking the exception handled keeps the dispatcher running after the dialog
                // closes.
                e.Handled = true;
            };

        // The preference can change after launch too
        ApplyAppearance();
        Preferences.Shared.PropertyChanged +=
            (_, e) =>
            {
                if (e.PropertyName == nameof(Preferences.Appearance))
                    ApplyAppearance();
            };

        // The accent colour is the colour of everything highlighted in the application
        _ = ApplyAccentColorAsync();

        SystemAppearance.StartAsync();

        AppIcons.Start();
        // Tidy runs on a thread-pool thread and is not awaited, so startup does not wait for it.
        _ = Task.Run(Staging.Tidy);

        // Counted here, because the command-line tools start this same program and those must not count
        AppInstallCount.Start();

        // Settings shared through a chosen folder follow the changes made on other computers.
        AppSettingsSync.Start();

        // The delegates are read when needed, so a change to the update preference after launch is
        // honoured. The busy delegate reports true in any recorder phase other than Idle, and
        // Restart is how an update gets applied.
        Updater.Start(new UpdaterOptions(
            "studio-linux",
            "torvetra",
            () => Preferences.Shared.CheckForUpdates,
            () => RecordingController.Shared.State != RecordingController.Phase.Idle,
            Restart,
            true));

        // The home window always opens first, and the welcome window opens over it until the
        // welcome has been completed.
        HomeWindow.ShowSingle();
        if (!Preferences.Shared.HasCompletedWelcome)
            WelcomeWindow.ShowSingle();

        // Not awaited, so recovery questions do not hold up the launch command below.
        _ = OfferRecoveryAsync();

        // The home window above already satisfies "show", so only other commands are dispatched.
        if (StartCommand != "show")
            HandleCommand(StartCommand);
    }

    /// <summary>Carries out a command, whether from this launch or relayed by a second one.</summary>
    public void HandleCommand(string command)
    {
        // Commands are the strings Program.CommandFrom produces. Quit is checked first so it works
        // in any recorder phase, and an unknown string falls through to showing the home window.
        if (command == "quit")
        {
            Quit();
            return;
        }

        var recording = RecordingController.Shared;

        // A running recording is stopped by any of the recording commands, before anything else is judged
        if ((command is "record" or "record-window" or "stop") && recording.State == RecordingController.Phase.Recording)
        {
            recording.Stop();
            return;
        }

        // A stop while nothing is recording ends here, so it does not bring up the home window.
        if (command == "stop")
            return;

        if (command is "record" or "record-window")
        {
            // Recording was dealt with above, so any other phase but Idle ignores the command
            // rather than starting a second recording.
            if (recording.State != RecordingController.Phase.Idle)
                return;
            HomeWindow.ShowSingle();
            // "record" captures a monitor and "record-window" captures a window.
            recording.Start(command == "record" ? ScreenCast.Source.Monitor : ScreenCast.Source.Window);
        }
        else if (command == "settings")
            SettingsPages.Show();
        else if (command.StartsWith("open ", StringComparison.Ordinal))
            EditorWindow.Open(command[5..]);
        else
            HomeWindow.ShowSingle();
    }

    /// <summary>
    /// Offers, one at a time, to keep or delete the projects left behind by a run that did not finish.
    /// </summary>
    private static async Task OfferRecoveryAsync()
    {
        // Packages are found off the UI thread and then asked about one at a time, so the next
        // dialog appears only after the previous answer has been acted on.
        foreach (var package in await Task.Run(Staging.Interrupted))
        {
            var answer = await MessageDialog.AskAsync(null, Strings.Recovery_Heading, Strings.Recovery_Message, MessageBoxImage.Question,
                (Strings.Recovery_Keep, MessageBoxResult.Yes),
                (Strings.Recovery_Delete, MessageBoxResult.No),
                (Strings.Recovery_Later, MessageBoxResult.Cancel));

            // Choosing Later ends the whole loop, so no remaining package is asked about in this
            // run. A failure on one package is logged and shown, and the loop moves on to the next
            // package.
            try
            {
                if (answer == MessageBoxResult.Yes)
                {
                    // RecoverAsync returns the recovered project's path; the home list is reloaded
                    // before that project opens in an editor.
                    var path = await ProjectStore.RecoverAsync(package);
                    HomeWindow.Reload();
                    EditorWindow.Open(path);
                }
                else if (answer == MessageBoxResult.No)
                    Directory.Delete(package, recursive: true);
                else
                    return;
            }
            catch (Exception e) when (e is IOException or InvalidOperationException or InvalidDataException or UnauthorizedAccessException)
            {
                Log.Write(e, "recovery");
                await MessageDialog.ShowAsync(string.Format(Strings.Recovery_Failed, e.Message),
                    "TorveTra", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }
    }

    /// <summary>Applies the appearance preference; the default follows the system.</summary>
    private void ApplyAppearance() =>
        RequestedThemeVariant = Preferences.Shared.Appearance switch
        {
            Appearance.Light => ThemeVariant.Light,
            Appearance.Dark => ThemeVariant.Dark,
            _ => ThemeVariant.Default,
        };

    /// <summary>
    /// Reads the desktop's accent colour from the portal and uses it as the application's accent.
    /// </summary>
    private async Task ApplyAccentColorAsync()
    {
        // a desktop that does not offer the setting is the normal case here, not a fault
        try
        {
            var value = await Portal.ReadSettingAsync("org.freedesktop.appearance", "accent-color");
            // Having no value means the portal has no such setting, and the default accent stays.
            if (value is not { } color)
                return;

            // components outside 0..1 mean the desktop has no colour to give
            var red = Bus.AsDouble(color.GetItem(0));
            var green = Bus.AsDouble(color.GetItem(1));
            var blue = Bus.AsDouble(color.GetItem(2));
            // Each component is scaled by 255 and truncated, so 0.5 gives 127 and 1.0 gives 255.
            if (red >= 0 && red <= 1 && green >= 0 && green <= 1 && blue >= 0 && blue <= 1)
                Resources["SystemAccentColor"] = Avalonia.Media.Color.FromRgb(
                    (byte)(red * 255), (byte)(green * 255), (byte)(blue * 255));
        }
        catch (Exception e) when (e is not OutOfMemoryException)
        {
        }
    }

    /// <summary>Abandons any recording, and starts the program again when a restart was asked for.</summary>
    private void OnExit()
    {
        // Abandon runs on every exit, not only on a restart.
        RecordingController.Shared.Abandon();
        if (!_restart)
            return;
        // The flag is cleared so that a second Exit event cannot start a second process.
        _restart = false;

        // Released before our own process exits so that the new one does not have to wait for
        // this bus connection to become free again
        try { Bus.Session.Dispose(); } catch { }

        // A failure to start the new process is swallowed, and this process exits anyway.
        try
        {
            // Started directly rather than through the desktop's opener
            Process.Start(new ProcessStartInfo(AppInfo.ExecutablePath) { UseShellExecute = false });
        }
        catch (Exception e) when (e is System.ComponentModel.Win32Exception or InvalidOperationException)
        {
        }
    }

    /// <summary>
    /// Saves every open editor, then shuts the application down.
    /// </summary>
    public static void Quit()
    {
        // Saving comes before Shutdown so that each editor still exists when it saves.
        EditorWindow.SaveAll();
        (Application.Current?.ApplicationLifetime as IClassicDesktopStyleApplicationLifetime)?.Shutdown();
    }

    /// <summary>Applies an update by running the new version in this one's place.</summary>
    public static void Restart()
    {
        // The flag must be set before Quit, because OnExit, reached through Shutdown, reads it.
        if (Current is { } app) app._restart = true;
        Quit();
    }
}
