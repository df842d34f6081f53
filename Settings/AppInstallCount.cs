/*
 * Connects this app to the shared anonymous installation counter. The identifier is computed on
 * first use and then feeds the review and idea addresses and each beat's request. Start checks the
 * environment and test-host guard, builds a single InstallCounter whose delegates read and write
 * the shared preferences, and forwards later changes of the counting switch to it.
 */
using System.Collections.Concurrent;
using Avalonia.Threading;
using TorveTra.Core;
using TorveTra.Foundation;

namespace TorveTra.Settings;

/// <summary>Studio's share of the anonymous installation count.</summary>
public static class AppInstallCount
{
    private static string? s_id;
    private static InstallCounter? s_counter;

    /// <summary>Studio's install identifier.</summary>
    public static string Id => s_id ??= InstallationId.For(
        "studio", () => Reviews.Installation.Number);

    public static Uri ReviewAddress => InstallationId.ReviewAddress(
        "studio", Reviews.Language(), Id);

    public static Uri IdeaAddress => InstallationId.IdeaAddress(
        "studio", Reviews.Language(), Id);

    /// <summary>False when switched off through the environment or when
    /// running under a test host.</summary>
    public static bool CountsHere
    {
        get
        {
            // Any non-empty value other than "0" turns counting off. "1" or "true" disable it,
            // while "0" or an unset variable leave it on.
            string? disabled = Environment.GetEnvironmentVariable("BELSAREL_NO_INSTALL_COUNT");
            if (!string.IsNullOrEmpty(disabled) && disabled != "0")
            {
                return false;
            }

            // A test run is detected by loaded assembly names, so running under a test host
            // reports false.
            return !AppDomain.CurrentDomain.GetAssemblies().Any(a =>
            {
                string? name = a.GetName().Name;
                return name is not null
                    && (name.StartsWith("xunit", StringComparison.OrdinalIgnoreCase)
                        || name.StartsWith("testhost", StringComparison.OrdinalIgnoreCase)
                        || name.StartsWith("Avalonia.Headless", StringComparison.Ordinal));
            });
        }
    }

    /// <summary>What this app reports with each beat.</summary>
    public static InstallCountRequest Request() => InstallCountRequest.From(
        Id, "studio", "linux", AppInfo.ShortVersion, OsRelease.Current());

    /// <summary>Starts the count once, and tells the counter whenever the
    /// preference switch changes.</summary>
    public static void Start()
    {
        // Later calls return at once, and so does a call when counting is off here.
        if (s_counter is not null || !CountsHere)
        {
            return;
        }

        Preferences preferences = Preferences.Shared;
        // Transport is read once here, so assigning Transport after Start does not change this
        // counter. The delegates read the preferences on each call, while the beat day is posted
        // to the UI thread and written afterwards.
        s_counter = new InstallCounter(
            Transport,
            Request,
            isOn: () => preferences.CountInstallation,
            lastDay: () => preferences.InstallCountDay,
            setLastDay: day => Dispatcher.UIThread.Post(() => preferences.InstallCountDay = day));
        // Only changes to CountInstallation are passed on, and the handler stays attached for the
        // life of the process.
        preferences.PropertyChanged += (_, args) =>
        {
            if (args.PropertyName == nameof(Preferences.CountInstallation))
            {
                s_counter.SwitchChanged();
            }
        };
        s_counter.Start();
    }

    /// <summary>How a beat is carried.</summary>
    public static IInstallCountTransport Transport { get; set; } = new HttpInstallCountTransport();
}
