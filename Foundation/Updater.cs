using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using TorveTra.Core;
using TorveTra.Resources;

namespace TorveTra.Foundation;

/// <summary>What changes per product when Foundation is shared between projects.</summary>
public sealed record UpdaterOptions(
    // The address component of the update server (foss, win, mac).
    string Platform,
    // The package the manifest's file name and address name end with (TorveTra, BelsaRelScreen).
    string Package,
    // The user's preference: there's a button to check by hand.
    Func<bool> CheckAutomatically,
    // Nothing is open over the main window.
    Func<bool> IsBusy,
    // What to do once a replacement is installed: the caller knows what they launch.
    Action Restart,
    // Whether a newer build is put on through the package manager; without it the download page is offered.
    bool InstallsPackages);

/// <summary>
/// Checks the update server for a newer build and installs it through the package manager. Checks once a day,
/// and from the menu's "Check for Updates…" when asked. A critical update is offered again while it stays
/// uninstalled.
/// </summary>
public sealed partial class Updater
{
    /// <summary>
    /// The updater for this process: the first <c>Start</c> creates it, later ones get it back.
    /// </summary>
    public static Updater Shared { get; private set; } = null!;

    /// <summary>This build's version, as the comparisons see it.</summary>
    public static Version CurrentVersion { get; } = UpdateManifest.Normalize(
        typeof(Updater).Assembly.GetName().Version ?? new Version(1, 0));

    public static bool ChecksHere
    {
        get
        {
            string? disabled = Environment.GetEnvironmentVariable("BELSAREL_NO_UPDATE_CHECK");
            if (disabled is { Length: >0 } && disabled != "0")
                return false;
            return !AppDomain.CurrentDomain.GetAssemblies().Any(a =>
            {
                string? name = a.GetName().Name;
                return name != null && (
                    name.StartsWith("xunit", StringComparison.OrdinalIgnoreCase)
                    || name.StartsWith("testhost", StringComparison.OrdinalIgnoreCase)
                    || name.StartsWith("Avalonia.Headless", StringComparison.Ordinal));
            });
        }
    }

    /// <summary>What the app wants to know: the flow writes it and says so, a control that shows it asks once.</summary>
    public event Action? Changed;

    /// <summary>
    /// Where package management says this copy came from, found on demand: a launch that never looks at the feed
    /// finds the question once, and the installed-package queries then run only where they're asked.
    /// </summary>
    public InstalledPackage? Installed => _installed.Value;

    /// <summary>The newer version on record if the installed build predates it, null after a replacement has run.</summary>
    public UpdateInfo? Available
    {
        get
        {
            string? manifest = _record.AvailableManifest;
            if (manifest == null)
                return null;
            UpdateCheck? check = UpdateManifest.Read(
                manifest, CurrentVersion, PackageDetection.KernelVersion(), Origin);
            return check is { Status: UpdateStatus.Newer, Update: { } update } ? update : null;
        }
    }

    /// <summary>
    /// The menu item's words from the record, not the last check's answer, so it reads the same in either launch.
    /// </summary>
    public string MenuTitle =>
        Available is { DisplayVersion: var version } ? string.Format(Strings.Update_MenuAvailable, version) : Strings.Update_MenuCheck;

    private readonly string _recordPath = Path.Combine(AppInfo.SettingsFolder, "updates.json");

    private Updater(UpdaterOptions options)
    {
        _options = options;
        _checker = new UpdateChecker(
            new HttpClient { Timeout = TimeSpan.FromSeconds(30) },
            UpdateManifest.ServerAddress(options.Platform, Origin),
            UpdateManifest.Address(options.Platform, Origin),
            Origin);
        _record = UpdateRecord.Load(_recordPath);
        _installed = new Lazy<InstalledPackage?>(() =>
        {
            string? os = null;
            try { os = File.ReadAllText("/etc/os-release"); } catch { }
            return PackageDetection.Detect(options.Package, Environment.ProcessPath, os, PackageDetection.Run);
        });
    }

    private readonly UpdaterOptions _options;
    private readonly UpdateChecker _checker;
    private readonly UpdateRecord _record;
    private readonly Lazy<InstalledPackage?> _installed;
    private bool _checkedSinceLaunch;
    private UpdateDialog? _notice;
    private bool _noticeOpening;
    private UpdateProgressWindow? _progress;

    /// <summary>
    /// The first <c>Start</c> of the process creates the shared updater and, when asked to, starts its checks;
    /// the rest get the same one back.
    /// </summary>
    public static Updater Start(UpdaterOptions options, bool automatic = true)
    {
        if (Shared is { } existing)
            return existing;
        Shared = new Updater(options);
        if (ChecksHere && automatic)
            Shared.Run(CancellationToken.None);
        return Shared;
    }

    /// <summary>Checks a minute after launch, then looks again every hour; a check goes out once a day.</summary>
    private async void Run(CancellationToken stop)
    {
        try
        {
            await Task.Delay(InstallsAtOnce ? 5_000 : 60_000, stop);
            while (!stop.IsCancellationRequested)
            {
                DateTimeOffset now = DateTimeOffset.UtcNow;
                bool firstCheckSinceLaunch = !_checkedSinceLaunch || _record.LastCheck is not
                {
                } last || now - last >= TimeSpan.FromDays(1) || now < last;
                try
                {
                    if (_options.CheckAutomatically() || InstallsAtOnce)
                    {
                        if (firstCheckSinceLaunch)
                        {
                            await CheckAsync(true, stop);
                        }
                        else if (Available is { Critical: true } update
                            && ShouldAnnounce(update, false))
                        {
                            await AnnounceAsync(update, stop);
                        }
                    }
                }
                catch (Exception ex) when (ex is not OperationCanceledException) { }
                await Task.Delay(TimeSpan.FromHours(1), stop);
            }
        }
        catch (OperationCanceledException) { }
    }

    /// <summary>Checks the server and records what it found.</summary>
    /// <remarks>
    /// A failed check leaves the date alone, so the next hour tries again.
    /// </remarks>
    public async Task<UpdateCheck> CheckAsync(bool announce, CancellationToken stop = default)
    {
        if (!ChecksHere)
            return new UpdateCheck(UpdateStatus.Unreachable, null, null);

        UpdateCheck check = await _checker.CheckAsync(
            CurrentVersion, PackageDetection.KernelVersion(), stop);
        if (check.Status is not (UpdateStatus.Newer or UpdateStatus.UpToDate))
            return check;

        _record.LastCheck = DateTimeOffset.UtcNow;
        bool firstCheckSinceLaunch = !_checkedSinceLaunch;
        _checkedSinceLaunch = true;
        _record.AvailableManifest = check.Status == UpdateStatus.Newer ? check.Manifest : null;
        _record.Save(_recordPath);

        Dispatcher.UIThread.Post(() => Changed?.Invoke());
        if (check.Status == UpdateStatus.Newer && check.Update is { } update)
        {
            if (InstallsAtOnce)
            {
                await Dispatcher.UIThread.InvokeAsync(() => Install(update));
                return check;
            }
            if (announce && ShouldAnnounce(update, firstCheckSinceLaunch))
                await AnnounceAsync(update, stop);
        }
        return check;
    }

    /// <summary>A prompt the first check of a launch once per version, a critical one once per occasion per launch.</summary>
    private bool ShouldAnnounce(UpdateInfo update, bool firstCheckSinceLaunch)
    {
        // One question per version per launch: the next check, an hour later, must not set the same prompt out again.
        (string Version, DateTimeOffset Date)? shown =
            _record is { CriticalAlertVersion: { } version, CriticalAlertDate: { } date }
            ? new (version, date) : null;
        return UpdateAnnouncement.ShouldAnnounce(Key(update), update.Critical, _record.AnnouncedVersion, shown,
            firstCheckSinceLaunch, DateTimeOffset.UtcNow);
    }

    private async Task AnnounceAsync(UpdateInfo update, CancellationToken stop)
    {
        DateTimeOffset decided = DateTimeOffset.UtcNow;
        while (await Dispatcher.UIThread.InvokeAsync(_options.IsBusy))
            await Task.Delay(TimeSpan.FromSeconds(30), stop);
        // While the wait above was out the prompt may already have been shown for this build.
        string key = Key(update);
        if (update.Critical
            ? _record.CriticalAlertVersion == key
                && _record.CriticalAlertDate is { } shown && shown >= decided
            : _record.AnnouncedVersion == key)
            return;
        if (_options.CheckAutomatically() && Available?.Version == update.Version)
            await Dispatcher.UIThread.InvokeAsync(Show);
    }

    /// <summary>Distinguishes the builds behind one version.</summary>
    private static string Key(UpdateInfo update) =>
        update.DisplayVersion + "-" + update.Version.Revision;

    /// <summary>
    /// Offers the version on record: to install it where the package manager can, to download it otherwise,
    /// or to read what's new.
    /// </summary>
    public async void Show()
    {
        if (Available is not { } update)
            return;
        // A second menu item checking again must not say the same thing twice, and the notification that
        // comes from here must say which build is new so that "Later" means later.
        string key = Key(update);
        _record.AnnouncedVersion = key;
        if (update.Critical)
        {
            _record.CriticalAlertVersion = key;
            _record.CriticalAlertDate = DateTimeOffset.UtcNow;
        }
        _record.Save(_recordPath);

        // One window per process: a second Show while one is open brings it forward.
        if (_progress is { } shown)
        {
            shown.BringToFront();
            return;
        }
        if (_notice is { } open)
        {
            open.BringToFront();
            return;
        }
        if (_noticeOpening)
            return;

        bool installs;
        _noticeOpening = true;
        try { installs = await Task.Run(() => CanInstall(update)); }
        finally { _noticeOpening = false; }
        _notice = installs
            ? update.Critical
                ? new UpdateDialog(
                    string.Format(Strings.Update_CriticalTitle, update.DisplayVersion),
                    string.Format(Strings.Update_CriticalText, AppInfo.Version),
                    Strings.Update_Install, Strings.Update_WhatsNew, Strings.Update_Later)
                : new UpdateDialog(
                    string.Format(Strings.Update_Available, update.DisplayVersion),
                    string.Format(Strings.Update_InstallText, AppInfo.Version),
                    Strings.Update_Install, Strings.Update_WhatsNew, Strings.Update_Later)
            : new UpdateDialog(
                Strings.Update_Title,
                string.Format(Strings.Update_Text, update.DisplayVersion, AppInfo.Version),
                Strings.Update_Download, Strings.Update_WhatsNew, Strings.Update_Later);
        int choice = await _notice.Present();
        _notice = null;
        if (choice == 0)
        {
            if (installs)
                Install(update);
            else
                Open(update.Download);
        }
        else if (choice == 1)
        {
            Open(update.Notes);
        }
    }

    /// <summary>The menu item, any day: at once when the record has a newer version already, over the air otherwise.</summary>
    public async void CheckFromMenu()
    {
        if (Available != null)
        {
            Show();
            return;
        }
        UpdateCheck check;
        try { check = await CheckAsync(false); }
        catch (Exception)
        {
            check = new UpdateCheck(UpdateStatus.Failed, null, null);
        }
        switch (check.Status)
        {
            case UpdateStatus.Newer:
                Show();
                break;
            case UpdateStatus.UpToDate:
                await new UpdateDialog(Strings.Update_UpToDateTitle,
                    string.Format(Strings.Update_UpToDateText, AppInfo.Version),
                    Strings.Update_Later).Present();
                break;
            default:
                await new UpdateDialog(Strings.Update_CheckFailedTitle,
                    check.Status == UpdateStatus.Unreachable
                        ? Strings.Update_ErrorOffline : Strings.Update_ErrorServer,
                    Strings.Update_Later).Present();
                break;
        }
    }

    /// <summary>
    /// A text and the buttons behind it: the text shows the version on record, and the install button is
    /// shown whenever the flow says there is a newer version.
    /// </summary>
    public void AttachSettings(TextBlock status, Button checkNow, Button updateNow)
    {
        void Refresh()
        {
            updateNow.IsVisible = Available != null;
        }
        status.Text = Available is { DisplayVersion: var version }
            ? string.Format(Strings.Update_Available, version)
            : $"TorveTra {AppInfo.Version}";
        Refresh();
        Changed += Refresh;
        status.DetachedFromVisualTree += (_, _) => Changed -= Refresh;
        updateNow.Click += (_, _) => { if (Available != null) Show(); };
        checkNow.Click += async (_, _) =>
        {
            checkNow.IsEnabled = false;
            status.Text = Strings.Update_Checking;
            UpdateCheck check;
            try { check = await CheckAsync(false); }
            catch (Exception) { check = new UpdateCheck(UpdateStatus.Failed, null, null); }
            checkNow.IsEnabled = true;
            status.Text = check.Status switch
            {
                UpdateStatus.Newer => string.Format(Strings.Update_Available, check.Update!.DisplayVersion),
                UpdateStatus.UpToDate => string.Format(Strings.Update_UpToDate, AppInfo.Version),
                UpdateStatus.Unreachable => Strings.Update_ErrorOffline,
                _ => Strings.Update_ErrorServer,
            };
            updateNow.IsVisible = Available != null;
            if (check.Status == UpdateStatus.Newer)
                Show();
        };
    }

    /// <summary>The folder the replacement is downloaded into, and where the install log is kept.</summary>
    private static string Folder
    {
        get
        {
            string? cache = Environment.GetEnvironmentVariable("XDG_CACHE_HOME");
            string home = cache is { Length: >0 } && Path.IsPathRooted(cache)
                ? cache : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".cache");
            return Path.Combine(home, "TorveTra", "Update");
        }
    }

    /// <summary>
    /// Puts the replacement on in one step: downloads the package for the installed kind, has the package
    /// manager install it elevated, and starts the app again at the end.
    /// </summary>
    public async void Install(UpdateInfo update)
    {
        if (_progress != null)
        {
            _progress.BringToFront();
            return;
        }
        InstalledPackage? installed = await Task.Run(() => Installed);
        UpdatePackage? package = installed is { } found
            ? update.PackageFor(found.Format)
            : null;
        if (package is null)
        {
            Open(update.Download);
            return;
        }

        CancellationTokenSource cancellation = new();
        UpdateProgressWindow window = new(cancellation.Cancel);
        _progress = window;
        window.Closed += (_, _) => { if (_progress == window) _progress = null; };
        window.Show();
        window.Activate();
        string installer;
        try
        {
            // Leftovers of an earlier download are cleared first.
            try
            {
                if (Directory.Exists(Folder))
                    Directory.Delete(Folder, true);
            }
            catch (Exception) { }
            installer = await new UpdateDownloader(Http, PublicKey)
                .DownloadAsync(package, Folder, new Progress<double>(window.ShowDownloading), cancellation.Token);
        }
        catch (OperationCanceledException) when (cancellation.IsCancellationRequested)
        {
            window.CloseQuietly();
            return;
        }
        catch (Exception ex)
        {
            Log($"download of {package.File} failed: {ex.Message}");
            window.CloseQuietly();
            Failed(update);
            return;
        }
        if (cancellation.IsCancellationRequested)
        {
            window.CloseQuietly();
            return;
        }

        window.ShowInstalling();
        int status = await Task.Run(() => RunInstaller(installed!.Format, installer));
        try { File.Delete(installer); }
        catch { }
        if (status == 0)
        {
            Log($"installed {Path.GetFileName(installer)}; starting again");
            _record.AvailableManifest = null;
            _record.Save(_recordPath);
            window.CloseQuietly();
            _options.Restart();
        }
        else
        {
            window.CloseQuietly();
            if (status != 126)
                Failed(update);
        }
    }

    /// <summary>
    /// Runs the package manager's install command for the downloaded file, elevated. Returns the exit code
    /// of the run, or -1 when there was nothing to run or it could not be started; 126 is not reported
    /// as a failed install.
    /// </summary>
    private static int RunInstaller(PackageFormat format, string path)
    {
        if (PackageDetection.InstallCommand(format, path, Elevate, PackageDetection.Which) is not
            (string program, string[] arguments))
        {
            Log("no package manager or pkexec");
            return -1;
        }
        try
        {
            ProcessStartInfo info = new(program)
            {
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
            };
            foreach (string argument in arguments)
                info.ArgumentList.Add(argument);
            Log("running " + string.Join(' ', new[] { program }.Concat(arguments)));
            using Process process = Process.Start(info)!;
            var output = process.StandardOutput.ReadToEndAsync();
            var error = process.StandardError.ReadToEndAsync();
            process.WaitForExit();
            Log($"exit code {process.ExitCode}\n{output.Result}{error.Result}");
            return process.ExitCode;
        }
        catch (Exception ex)
        {
            Log("could not run the package manager: " + ex.Message);
            return -1;
        }
    }

    /// <summary>Says the install failed and offers the page.</summary>
    private static async void Failed(UpdateInfo update)
    {
        if (await new UpdateDialog(Strings.Update_FailedTitle, Strings.Update_FailedText,
            Strings.Update_Download, Strings.Update_Cancel).Present() == 0)
            Open(update.Download);
    }

    /// <summary>Opens a page or a folder in the browser.</summary>
    private static void Open(Uri page)
    {
        try
        {
            ProcessStartInfo info = new("xdg-open") { UseShellExecute = false };
            info.ArgumentList.Add(page.AbsoluteUri);
            Process.Start(info)?.Dispose();
        }
        catch (Exception) { }
    }

    /// <summary>Keeps the things that decided an install failed in the update folder's log.</summary>
    private static void Log(string text)
    {
        try
        {
            Directory.CreateDirectory(Folder);
            File.AppendAllText(Path.Combine(Folder, "install.log"),
                $"{DateTime.Now:u}  {text}{Environment.NewLine}");
        }
        catch (Exception) { }
    }

    // The key the package is verified with before anything is read out of it.
    private static readonly byte[] PublicKey = UpdateSignature.PublicKey;

    private static readonly Uri? Origin = null;

    private static string Elevate => "pkexec";

    private static readonly bool InstallsAtOnce = false;

    private static readonly HttpClient Http = new() { Timeout = Timeout.InfiniteTimeSpan };
}
