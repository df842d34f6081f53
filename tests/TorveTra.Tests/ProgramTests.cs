using Xunit;

namespace TorveTra.Tests;

public class ProgramTests
{
    [Theory]
    [InlineData(new string[0], "show")]
    [InlineData(new[] { "--quit" }, "quit")]
    [InlineData(new[] { "--record" }, "record")]
    [InlineData(new[] { "--record-window" }, "record-window")]
    [InlineData(new[] { "--stop" }, "stop")]
    [InlineData(new[] { "--settings" }, "settings")]
    [InlineData(new[] { "--open", "{p}" }, "open {p}")]
    [InlineData(new[] { "{p}" }, "open {p}")]
    [InlineData(new[] { "--record", "{p}" }, "record")]
    [InlineData(new[] { "{p}", "--record" }, "open {p}")]
    [InlineData(new[] { "--open" }, "show")]
    [InlineData(new[] { "no-such-project" }, "show")]
    public void EachArgumentFormGivesItsCommand(string[] args, string command)
    {
        string project = Directory.CreateTempSubdirectory("Demo").FullName;
        Assert.Equal(command.Replace("{p}", project), Program.CommandFrom([.. args.Select(a => a.Replace("{p}", project))]));
    }
}
