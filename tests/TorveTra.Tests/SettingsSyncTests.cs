using System.Text.Json.Nodes;
using BelsaRel.SettingsSync;
using TorveTra.Foundation;
using Xunit;

namespace TorveTra.Tests;

public class SettingsSyncTests
{
    sealed class Computer
    {
        public int Countdown = 3;
        public string? Language;
        public readonly SettingsSyncEngine Engine;

        public Computer(string root) => Engine = new SettingsSyncEngine("studio", "1.0", Path.Combine(root, Guid.NewGuid().ToString("N")),
        [
            SyncSetting.Int("recording.countdown", "Countdown", () => Countdown,
                v => Countdown = v is 0 or 3 or 5 ? v : throw new ArgumentException(null, nameof(v))),
            SyncSetting.String("general.language", "Language", () => Language, v => Language = v, "system", SyncScope.System),
        ]);
    }

    static string Folder() => Directory.CreateTempSubdirectory("sync").FullName;

    [Fact]
    public void AChangeOnOneComputerReachesTheOtherThroughTheFolder()
    {
        string root = Folder(), shared = Path.Combine(root, "shared");
        Directory.CreateDirectory(shared);
        var first = new Computer(root) { Countdown = 5, Language = "de" };
        var second = new Computer(root);

        Assert.False(first.Engine.FolderHasFile(shared));
        first.Engine.Answer(shared, FolderAnswer.UseFolderSettings);
        Assert.True(second.Engine.FolderHasFile(shared));   // the second computer is asked which to keep
        second.Engine.Answer(shared, FolderAnswer.UseFolderSettings);
        Assert.Equal((5, "de"), (second.Countdown, second.Language));
        Assert.Equal(SyncStatusKind.Synced, second.Engine.Status.Kind);

        Thread.Sleep(20);
        second.Countdown = 0;
        second.Engine.SettingChanged();
        second.Engine.SyncNow();
        first.Engine.SyncNow();
        Assert.Equal(0, first.Countdown);
    }

    [Fact]
    public void KeepingThisComputersSettingsOverwritesTheFolder()
    {
        string root = Folder(), shared = Path.Combine(root, "shared");
        Directory.CreateDirectory(shared);
        var first = new Computer(root) { Countdown = 5 };
        first.Engine.Answer(shared, FolderAnswer.UseFolderSettings);
        var second = new Computer(root) { Countdown = 0 };
        second.Engine.Answer(shared, FolderAnswer.UseThisComputersSettings);
        first.Engine.SyncNow();
        Assert.Equal(0, first.Countdown);

        var third = new Computer(root);
        third.Engine.Answer(shared, FolderAnswer.Neither);
        Assert.False(third.Engine.Enabled);
    }

    [Fact]
    public void AValueTheSettingRefusesLeavesItAndAnotherAppsFileIsInvalid()
    {
        string root = Folder(), shared = Path.Combine(root, "shared");
        Directory.CreateDirectory(shared);
        var computer = new Computer(root);
        File.WriteAllText(computer.Engine.FileIn(shared), """
            {"App":"studio","Format":1,"Settings":{"recording.countdown":{"Value":7,"Changed":"2030-01-01T00:00:00Z"}}}
            """);
        computer.Engine.Answer(shared, FolderAnswer.UseFolderSettings);
        Assert.Equal(3, computer.Countdown);

        File.WriteAllText(computer.Engine.FileIn(shared), """{"App":"other","Format":1}""");
        computer.Engine.SyncNow();
        Assert.Equal(SyncStatusKind.Invalid, computer.Engine.Status.Kind);
    }

    [Fact]
    public void EachCountdownTheRecordingPageOffersIsTakenFromTheFolder()
    {
        var preferences = Preferences.Load(Path.Combine(Folder(), "settings.json"));
        var countdown = AppSettingsSync.Settings(preferences).Single(s => s.Key == "recording.countdown");
        foreach (var seconds in new[] { 0, 3, 5, 10 })
        {
            countdown.Write(JsonValue.Create(seconds));
            Assert.Equal(seconds, preferences.Countdown);
        }
    }

    [Fact]
    public void AFileMovedOverTheFolderFileIsTakenWithinSeconds()
    {
        string root = Folder(), shared = Path.Combine(root, "shared");
        Directory.CreateDirectory(shared);
        var first = new Computer(root) { Countdown = 5 };
        first.Engine.Answer(shared, FolderAnswer.UseFolderSettings);
        var second = new Computer(root);
        second.Engine.Answer(shared, FolderAnswer.UseFolderSettings);
        using var engine = second.Engine;
        engine.Start();
        Thread.Sleep(3000);   // past the first timed sync; the next is minutes away

        first.Countdown = 0;
        first.Engine.SettingChanged();
        first.Engine.SyncNow();   // written beside the file, then moved over it
        Thread.Sleep(2000);
        Assert.Equal(0, second.Countdown);
    }
}
