using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Avalonia.Themes.Fluent;
using Avalonia.VisualTree;
using TorveTra.Core;
using TorveTra.Foundation;
using TorveTra.Home;
using TorveTra.Media;
using TorveTra.Projects;
using TorveTra.Resources;
using TorveTra.Settings;
using Xunit;

namespace TorveTra.Tests;

/// <summary>The windows, headless: settings pages as the window builds them, and the home window's cards.</summary>
public class WindowTests
{
    sealed class TestApp : Application
    {
        public override void Initialize() => Styles.Add(new FluentTheme());
    }

    static readonly Lazy<HeadlessUnitTestSession> s_session =
        new(() => HeadlessUnitTestSession.StartNew(typeof(TestApp), AvaloniaTestIsolationLevel.PerAssembly));

    static Task Ui(Func<Task> test) => s_session.Value.Dispatch(test, CancellationToken.None);

    static IEnumerable<T> All<T>(Visual root) => root.GetVisualDescendants().OfType<T>();

    /// <summary>Lets posted work and layout run.</summary>
    static async Task Settle()
    {
        for (var i = 0; i < 5; i++)
        {
            await Task.Delay(20);
            Dispatcher.UIThread.RunJobs();
        }
    }

    static Control Row(Visual root, string title) =>
        All<BelsaRel.SettingsKit.SettingsRow>(root).First(r => r.Label.Text == title);

    [Fact]
    public Task ASwitchOnTheGeneralPageChangesItsPreference() => Ui(async () =>
    {
        SettingsPages.ResetForTests();
        SettingsPages.Show(SettingsPages.Section.General);
        var window = SettingsPages.Current;
        await Settle();
        bool before = Preferences.Shared.CheckForUpdates;
        var toggle = All<ToggleSwitch>(Row(window, Strings.Update_CheckAutomatically)).Single();
        toggle.IsChecked = !before;
        Assert.Equal(!before, Preferences.Shared.CheckForUpdates);
        toggle.IsChecked = before;
        Assert.Equal(before, Preferences.Shared.CheckForUpdates);
        window.Close();
    });

    [Fact]
    public Task AnImportedSoundIsListedOnTheSoundsPage() => Ui(async () =>
    {
        SettingsPages.ResetForTests();
        string wav = Path.Combine(Directory.CreateTempSubdirectory("sound").FullName, "knock.wav");
        File.Copy(Path.Combine(AppContext.BaseDirectory, "Assets", "Sounds", "click-classic", "1.wav"), wav);
        await SoundLibrary.ImportAsync(wav, SoundGroup.Click);

        SettingsPages.Show(SettingsPages.Section.Sounds);
        var window = SettingsPages.Current;
        await Settle();
        Assert.Contains(All<TextBlock>(window), t => t.Text == string.Format(Strings.Settings_OwnSoundUsing, "knock.wav"));
        // Use built-in, on the same row, takes it off the list again.
        var row = All<BelsaRel.SettingsKit.SettingsRow>(window).First(r => r.Sub.Text == string.Format(Strings.Settings_OwnSoundUsing, "knock.wav"));
        All<Button>(row).First(b => b is BelsaRel.SettingsKit.SettingsButton { Text: var text } && text == Strings.Settings_UseBuiltIn)
            .RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        await Settle();
        Assert.Null(SoundLibrary.CustomName(SoundGroup.Click));
        Assert.DoesNotContain(All<TextBlock>(window), t => t.Text == string.Format(Strings.Settings_OwnSoundUsing, "knock.wav"));
        window.Close();
    });

    [Fact]
    public Task TheHomeWindowListsAProjectAndRenamesIt() => Ui(async () =>
    {
        string folder = Directory.CreateTempSubdirectory("projects").FullName;
        Preferences.Shared.ProjectsFolder = folder;
        string package = Path.Combine(folder, "Demo.torvetra");
        Directory.CreateDirectory(package);
        ProjectStore.Save(new Project { Name = "Demo", Duration = 4, PixelWidth = 320, PixelHeight = 180, VideoFile = "screencast.mp4" }, package);

        var home = HomeWindow.CreateForTests();
        home.Show();
        await Settle();
        var card = All<StackPanel>(home).Single(p => p.ContextMenu is not null);
        Assert.Contains(All<TextBlock>(card), t => t.Text == "Demo");

        card.ContextMenu!.Items.OfType<MenuItem>().Single(i => (string?)i.Header == Strings.Home_Rename)
            .RaiseEvent(new RoutedEventArgs(MenuItem.ClickEvent));
        await Settle();
        var prompt = home.OwnedWindows.Single();
        All<TextBox>(prompt).Single().Text = "Launch plan";
        All<Button>(prompt).Single(b => b.IsDefault).RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        await Settle();

        Assert.False(Directory.Exists(package));
        Assert.True(Directory.Exists(Path.Combine(folder, "Launch plan.torvetra")));
        card = All<StackPanel>(home).Single(p => p.ContextMenu is not null);
        Assert.Contains(All<TextBlock>(card), t => t.Text == "Launch plan");
        home.Close();
    });
}
