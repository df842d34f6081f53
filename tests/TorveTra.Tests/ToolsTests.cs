using System.Diagnostics;
using TorveTra.Projects;
using Xunit;

namespace TorveTra.Tests;

public class ToolsTests
{
    [Fact]
    public void SampleMakesAProjectThatExportExports()
    {
        string folder = Directory.CreateTempSubdirectory("tools").FullName;
        Assert.Equal(0, Tools.Run(["--sample", folder]));
        string package = Assert.Single(Directory.GetDirectories(folder, "*.torvetra"));
        Assert.Equal(SampleProject.Duration, ProjectStore.Load(package).Project.Duration);

        string video = Path.Combine(folder, "out", "sample.mp4");
        Assert.Equal(0, Tools.Run(["--export", package, video]));
        var probe = Process.Start(new ProcessStartInfo("ffprobe", ["-v", "error", "-show_entries", "format=duration", "-of", "csv=p=0", video])
            { RedirectStandardOutput = true })!;
        double length = double.Parse(probe.StandardOutput.ReadToEnd(), System.Globalization.CultureInfo.InvariantCulture);
        // The sample's cut takes its middle out.
        Assert.InRange(length, 4, SampleProject.Duration - 1);

        Assert.Equal(2, Tools.Run(["--export"]));
        Assert.Equal(2, Tools.Run(["--render", package, "soon", "x.png"]));
    }
}
