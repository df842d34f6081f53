/*
 * Decides what a launch does. Diagnostic and tool arguments run and return without a window.
 * Otherwise the arguments become a single command string, and a running instance, if there is one,
 * receives it over the session bus. Only when no other instance holds the claim is the command
 * stored in App.StartCommand and the Avalonia application run.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using TorveTra.Core;
using TorveTra.Foundation;
using TorveTra.Platform;
using System;
using System.IO;
using System.Linq;

namespace TorveTra;

internal static class Program
{
    [STAThread]
    public static int Main(string[] args)
    {
        // on NixOS the native libraries are not found without this
        NixOS.EnsureLibraryPath(args);

        // Loads the application's own copy of HarfBuzz before anything needs it
        HarfBuzz.LoadOwnCopy();

        // --diagnose counts anywhere in the arguments, while the tools are chosen only by the
        // first argument.
        if (args.Contains("--diagnose"))
            return Tools.Diagnose();

        if (args.Length > 0 && args[0] is "--export" or "--render" or "--transcribe" or "--sample")
            return Tools.Run(args);

        var command = CommandFrom(args);

        // A second launch hands its command to the running instance and ends
        try
        {
            Bus.ConnectAsync().GetAwaiter().GetResult();
            // A null claim result means another instance owns it. The callback registered here
            // forwards relayed commands to the running App.
            if (SingleInstance.TryClaimAsync(relayed => App.Current?.HandleCommand(relayed)).GetAwaiter().GetResult() is null)
            {
                SingleInstance.SendAsync(command).GetAwaiter().GetResult();
                return 0;
            }
        }
        catch (Exception e)
        {
            // When the bus fails, the error is logged and this launch carries on as the first
            // instance.
            Log.Write(e, "D-Bus");
        }

        // With no running instance, quit and stop have nothing to act on, so no window opens.
        if (command is "quit" or "stop") return 0;

        App.StartCommand = command;
        return BuildAvaloniaApp().StartWithClassicDesktopLifetime(args, ShutdownMode.OnExplicitShutdown);
    }

    /// <summary>The command a launch asks for: the first instance's, that a relayed one reuses.</summary>
    internal static string CommandFrom(string[] args)
    {
        // The first recognised argument decides: "--record a.proj" records, while "a.proj
        // --record" opens a.proj if it exists.
        for (int i = 0; i < args.Length; i++)
        {
            switch (args[i])
            {
                case "--quit": return "quit";
                case "--record": return "record";
                case "--record-window": return "record-window";
                case "--stop": return "stop";
                case "--settings": return "settings";
                // When --open is the last argument, no case matches, its "--" prefix keeps it from
                // being taken as a path, and scanning goes on.
                case "--open" when i + 1 < args.Length: return "open " + Path.GetFullPath(args[i + 1]);
            }

            // A path given on its own is opened as a project
            if (!args[i].StartsWith("--", StringComparison.Ordinal) && (Directory.Exists(args[i]) || File.Exists(args[i])))
                return "open " + Path.GetFullPath(args[i]);
        }
        return "show";
    }

    /// <summary>
    /// The fallback fonts are fixed when the application is built, so they follow
    /// AppLanguage.Pending, before App.Start applies the language.
    /// </summary>
    public static AppBuilder BuildAvaloniaApp() =>
        AppBuilder.Configure<App>()
            .UsePlatformDetect()
            .With(new FontManagerOptions
            {
                // CJK text needs a fallback face, chosen for the language the application is about to use
                FontFallbacks = TorveTra.Core.FontFallbacks.Cjk(AppLanguage.Pending().Name)
                    .Select(family => new FontFallback
                    {
                        FontFamily = new FontFamily(family),
                        UnicodeRange = UnicodeRange.Parse("U+1100-11FF, U+2E80-9FFF, U+A960-A97F, U+AC00-D7AF, " +
                            "U+F900-FAFF, U+FE30-FE4F, U+FF00-FFEF, U+20000-2FA1F"),
                    })
                    .ToList(),
            })
            .With(new X11PlatformOptions { WmClass = "com.belsarel.TorveTra" })
            .LogToTrace();
}
