using TorveTra.Foundation;
using Xunit;

namespace TorveTra.Tests;

public class LocalizationTests
{
    [Theory]
    [InlineData(0, "0:00.0")]
    [InlineData(-3, "0:00.0")]
    [InlineData(9.99, "0:09.9")]
    [InlineData(61.25, "1:01.2")]
    [InlineData(3725.5, "62:05.5")]
    public void TimeTextShowsMinutesSecondsAndTenths(double seconds, string text) =>
        Assert.Equal(text, seconds.TimeText());
}
