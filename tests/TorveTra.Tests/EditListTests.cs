using TorveTra.Core;
using Xunit;

namespace TorveTra.Tests;

public class EditListTests
{
    [Fact]
    public void SplitAndRemoveShortenTheOutput()
    {
        var edits = new EditList();
        edits.Split(4, 10);
        edits.ToggleRemoved(4, 10);
        var map = new EditMap(edits, 10);
        Assert.Equal(4, map.Duration, 3);
    }
}
