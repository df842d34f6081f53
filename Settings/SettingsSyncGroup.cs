/*
 * Builds the folder-sync section of the settings on top of the shared engine from AppSettingsSync,
 * or returns null when there is no engine. One Refresh closure keeps a switch, a folder row and a
 * status row in step with the engine. It runs on build, on attach, after each toggle, and posted
 * to the UI thread whenever the engine reports a status change. Turning the switch on goes through
 * ChooseAsync, which picks a folder and passes the engine an answer, while turning it off runs
 * TurnOff on a worker thread.
 */
namespace TorveTra.Settings;

using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using BelsaRel.SettingsKit;
using BelsaRel.SettingsSync;
using TorveTra.Foundation;
using Avalonia.Automation;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using TorveTra.Resources;

/// <summary>
/// The settings sync group: <see cref="SettingsSyncEngine" /> owns the
/// behaviour. The group asks which settings to use only when the chosen
/// folder already contains settings.
/// Turning it off is always immediate and silent.
/// </summary>
static class SettingsSyncGroup
{
    public static Control? Build(Func<Window?> owner, Action refresh)
    {
        var engine = AppSettingsSync.Engine;
        if (engine is null)
            return null;

        var toggle = SettingsUi.Switch(engine.Enabled);
        var folderRow = SettingsUi.Row(BelsaRel.SettingsSync.SettingsSyncTexts.Folder, "", SettingsUi.Button(BelsaRel.SettingsSync.SettingsSyncTexts.Choose, () => _ = ChooseAsync(owner(), toggle)));

        // Full path: the folder's own name ("settings") tells nothing.
        var path = folderRow.Sub;
        path.TextWrapping = TextWrapping.NoWrap;
        path.TextTrimming = TextTrimming.CharacterEllipsis;

        // Sync now runs on the thread pool, and its result reaches the label only when the engine
        // raises StatusChanged.
        var statusRow = SettingsUi.Row(null, "", SettingsUi.Button(BelsaRel.SettingsSync.SettingsSyncTexts.SyncNow, () => _ = Task.Run(engine.SyncNow)));
        var status = statusRow.Sub;
        // A polite live setting lets screen readers announce new status text without interrupting.
        AutomationProperties.SetLiveSetting(status, AutomationLiveSetting.Polite);

        // showing marks switch changes made by Refresh itself, so the IsCheckedChanged handler
        // ignores them instead of treating them as a user toggle.
        bool showing = false;
        void Refresh()
        {
            showing = true;
            toggle.IsChecked = engine.Enabled;
            showing = false;
            // The folder and status rows are shown only while sync is on.
            folderRow.IsVisible = statusRow.IsVisible = engine.Enabled;
            path.Text = engine.Folder is not null ? SettingsSyncFolders.Display(engine.Folder) : "";
            // The tooltip holds the raw folder path, while the text shows the display form.
            ToolTip.SetTip(path, engine.Folder);
            status.Text = StatusText(engine.Status);
        }
        Refresh();

        // Engine events are posted to the dispatcher before any control is touched, since the
        // engine's work runs on worker threads.
        void OnChanged() => Dispatcher.UIThread.Post(Refresh);
        void OnApplied() => Dispatcher.UIThread.Post(() => refresh());

        // Handlers are attached on attach and removed on detach, so a page that is gone leaves no
        // subscriptions on the shared engine; attaching also refreshes the controls and asks the
        // engine to check soon.
        toggle.AttachedToVisualTree += (_, _) =>
        {
            engine.StatusChanged += OnChanged;
            engine.Applied += OnApplied;
            Refresh();
            engine.CheckSoon();
        };
        toggle.DetachedFromVisualTree += (_, _) =>
        {
            engine.StatusChanged -= OnChanged;
            engine.Applied -= OnApplied;
        };
        toggle.IsCheckedChanged += async (_, _) =>
        {
            // This also skips the reset that ChooseAsync makes after a cancelled pick, because the
            // switch then already matches the engine.
            if (showing || toggle.IsChecked == engine.Enabled)
                return;
            if (toggle.IsChecked == true)
                await ChooseAsync(owner(), toggle);
            else
                await Task.Run(engine.TurnOff);   // straight off, no question
            Refresh();
        };

        return SettingsUi.Group(BelsaRel.SettingsSync.SettingsSyncTexts.Group, new[]
        {
            SettingsUi.Row(BelsaRel.SettingsSync.SettingsSyncTexts.Toggle, null, toggle),
            folderRow,
            statusRow
        }, new[] { BelsaRel.SettingsSync.SettingsSyncTexts.Explanation });
    }

    /// <summary>
    /// Synced without a LastSynced time, like any other kind, yields an empty string.
    /// </summary>
    public static string StatusText(SyncStatus status) => status.Kind switch
    {
        SyncStatusKind.Synced when status.LastSynced is { } at => BelsaRel.SettingsSync.SettingsSyncTexts.LastSyncedAt(at, DateTimeOffset.Now, null),
        SyncStatusKind.Waiting => BelsaRel.SettingsSync.SettingsSyncTexts.Waiting,
        SyncStatusKind.Invalid => BelsaRel.SettingsSync.SettingsSyncTexts.Invalid,
        _ => ""
    };

    static async Task ChooseAsync(Window? owner, ToggleButton toggle)
    {
        var engine = AppSettingsSync.Engine;
        if (engine is null)
            return;

        string? folder = null;
        try
        {
            // With no owner window, no picker is shown, folder stays null and the switch is reset.
            if (owner is not null)
            {
                var start = await owner.StorageProvider.TryGetFolderFromPathAsync(engine.Folder ?? SettingsSyncFolders.Suggested());
                var folders = await owner.StorageProvider.OpenFolderPickerAsync(new FolderPickerOpenOptions { Title = BelsaRel.SettingsSync.SettingsSyncTexts.Toggle, AllowMultiple = false, SuggestedStartLocation = start });
                folder = folders.Count > 0 ? folders[0].TryGetLocalPath() : null;
            }
        }
        catch (Exception error)
        {
            // A picker failure is logged and then handled like a cancelled pick.
            Log.Write(error, "settings sync");
        }
        if (folder is null)
        {
            toggle.IsChecked = engine.Enabled;   // refresh the switch: the answer is gone
            return;
        }

        // A folder that does not already hold the engine's file gets UseFolderSettings without a question.
        var choice = FolderAnswer.UseFolderSettings;
        if (engine.FolderHasFile(folder))
        {
            var answer = await MessageDialog.AskAsync(
                owner,
                string.Format(BelsaRel.SettingsSync.SettingsSyncTexts.AlreadyInFolder, "TorveTra"),
                "",
                MessageBoxImage.Question,
                (BelsaRel.SettingsSync.SettingsSyncTexts.UseFolderSettings, MessageBoxResult.Yes),
                (BelsaRel.SettingsSync.SettingsSyncTexts.UseThisComputersSettings, MessageBoxResult.No),
                (Strings.Dialog_Cancel, MessageBoxResult.Cancel));
            // Closing the dialog or pressing cancel maps to FolderAnswer.Neither, which is still
            // handed to the engine.
            choice = answer switch { MessageBoxResult.Yes => FolderAnswer.UseFolderSettings, MessageBoxResult.No => FolderAnswer.UseThisComputersSettings, _ => FolderAnswer.Neither };
        }
        await Task.Run(() => engine.Answer(folder, choice));
        // The switch is read back from the engine, so a cancel leaves it matching whatever the
        // engine now reports.
        toggle.IsChecked = engine.Enabled;
    }
}
