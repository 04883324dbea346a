using pl.elmetix.eViewCore;
using Xunit;

namespace MyDeskViewer.Tests;

public class VersionTests
{
    [Fact]
    public void CalendarVersionIsComparedAfterMapping()
    {
        Assert.True(eViewVersion.IsNewer("2025.12.31", "2025.1.2"));
        Assert.False(eViewVersion.TryParseComparable("not a version", out _));
    }
}
