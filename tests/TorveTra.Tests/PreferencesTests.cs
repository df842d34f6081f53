using TorveTra.Core;
using TorveTra.Foundation;
using TorveTra.Resources;
using Xunit;

namespace TorveTra.Tests;

public class PreferencesTests
{
    [Fact]
    public void AChangeIsSavedAndReadBack()
    {
        string path = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"), "settings.json");
        var preferences = Preferences.Load(path);
        var changed = new List<string?>();
        preferences.PropertyChanged += (_, e) => changed.Add(e.PropertyName);
        preferences.Countdown = 5;
        preferences.Microphone = false;
        preferences.NewProjectStyle = new ProjectStyle { Padding = 0.12, Texts = [new TextOverlay()] };

        var read = Preferences.Load(path);
        Assert.Equal(5, read.Countdown);
        Assert.False(read.Microphone);
        Assert.Equal(0.12, read.NewProjectStyle.Padding);
        Assert.Empty(read.NewProjectStyle.Texts);
        Assert.Equal([nameof(Preferences.Countdown), nameof(Preferences.Microphone), nameof(Preferences.NewProjectStyleJson)], changed);
    }

    [Fact]
    public void AnUnreadableFileGivesTheDefaults()
    {
        string path = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".json");
        File.WriteAllText(path, "{ not json");
        Assert.Equal(3, Preferences.Load(path).Countdown);
    }

    [Fact]
    public void CoreTakesItsWordsFromTheResources()
    {
        Localization.Apply();
        Assert.False(string.IsNullOrEmpty(Strings.Project_Untitled));
        Assert.Equal(Strings.Project_Untitled, CoreText.Untitled);
    }

    [Fact]
    public void TheSettingsAndDataFoldersAreNamedBeforeTheyExist()
    {
        string config = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME")!, data = Environment.GetEnvironmentVariable("XDG_DATA_HOME")!;
        string home = Path.Combine(TestHome.Folder, Guid.NewGuid().ToString("N"));
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(home, ".config"));
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(home, ".local", "share"));
        try
        {
            Assert.Equal(Path.Combine(home, ".config", AppInfo.Name), AppInfo.SettingsFolder);
            Assert.Equal(Path.Combine(home, ".local", "share", AppInfo.Name), AppInfo.DataFolder);
        }
        finally
        {
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", config);
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", data);
        }
    }
}
