using Lanmerex.Service;
using Xunit;

namespace Lanmerex.Tests;

public class PrivilegedCommandRouterTests
{
    [Fact]
    public void Route_MapsCommandWordsToHandlers_AndSortsTheKinds()
    {
        Assert.Equal(PrivilegedKind.Rename, PrivilegedCommandRouter.Route("rename", "KASSA-2"));
        Assert.Equal(PrivilegedKind.SleepNow, PrivilegedCommandRouter.Route("sleep", "now:30|force"));
        Assert.Equal(PrivilegedKind.Tweak, PrivilegedCommandRouter.Route("sleep", "off"));
        Assert.Equal(PrivilegedKind.Cleanup, PrivilegedCommandRouter.Route("cleanscan", "google"));
        Assert.Equal(PrivilegedKind.Install, PrivilegedCommandRouter.Route("install", "chrome"));
        // Handlers that cut at "word:" get no row without an argument (it would throw after the claim).
        Assert.Equal(PrivilegedKind.None, PrivilegedCommandRouter.Route("install", ""));
        // Left to the agent.
        Assert.Equal(PrivilegedKind.None, PrivilegedCommandRouter.Route("kkt", "health"));

        // Software kinds and system kinds; Rename is neither.
        Assert.True(PrivilegedCommandRouter.IsSoftware(PrivilegedKind.Install));
        Assert.False(PrivilegedCommandRouter.IsSystem(PrivilegedKind.Install));
        Assert.True(PrivilegedCommandRouter.IsSystem(PrivilegedKind.SleepNow));
        Assert.False(PrivilegedCommandRouter.IsSystem(PrivilegedKind.Rename));
        Assert.False(PrivilegedCommandRouter.IsSoftware(PrivilegedKind.Rename));
    }
}
