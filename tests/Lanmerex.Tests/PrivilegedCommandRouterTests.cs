using Lanmerex.Service;
using Xunit;

namespace Lanmerex.Tests;

public class PrivilegedCommandRouterTests
{
    [Fact]
    public void Route_MapsCommandWordsToHandlers_AndSortsTheKinds()
    {
        Assert.Equal(PrivilegedKind.Rename, PrivilegedCommandRouter.Route("rename", "KASSA-2"));
        Assert.Equal(PrivilegedKind.SleepNow, PrivilegedCommandRouter.Route("sleep", "now"));
        Assert.Equal(PrivilegedKind.SleepNow, PrivilegedCommandRouter.Route("sleep", "now:30|force"));
        Assert.Equal(PrivilegedKind.Tweak, PrivilegedCommandRouter.Route("sleep", "off"));
        Assert.Equal(PrivilegedKind.Tweak, PrivilegedCommandRouter.Route("tweak", "updates:on"));
        Assert.Equal(PrivilegedKind.DiskCheck, PrivilegedCommandRouter.Route("diskcheck", ""));
        Assert.Equal(PrivilegedKind.Cleanup, PrivilegedCommandRouter.Route("clean", ""));
        Assert.Equal(PrivilegedKind.Cleanup, PrivilegedCommandRouter.Route("cleanscan", "google"));
        Assert.Equal(PrivilegedKind.Uninstall, PrivilegedCommandRouter.Route("uninstallname", "App"));
        Assert.Equal(PrivilegedKind.Install, PrivilegedCommandRouter.Route("installurl", "https://x|X"));
        Assert.Equal(PrivilegedKind.RemoveEntry, PrivilegedCommandRouter.Route("removeentry", ""));
        Assert.Equal(PrivilegedKind.ScannerModule, PrivilegedCommandRouter.Route("scannermodule", "https://x"));
        Assert.Equal(PrivilegedKind.ModuleRemove, PrivilegedCommandRouter.Route("moduleremove", "kkt"));
        // Left to the agent, or not a command at all.
        Assert.Equal(PrivilegedKind.None, PrivilegedCommandRouter.Route("kkt", "health"));
        Assert.Equal(PrivilegedKind.None, PrivilegedCommandRouter.Route("kktupdate", "https://x"));
        Assert.Equal(PrivilegedKind.None, PrivilegedCommandRouter.Route("nosuch", "x"));
        // Handlers that cut at "word:" get no row without an argument (it would throw after the claim).
        foreach (var word in new[] { "timeout", "schedule", "install", "installurl", "uninstall", "uninstallname" })
            Assert.Equal(PrivilegedKind.None, PrivilegedCommandRouter.Route(word, ""));
        Assert.Equal(PrivilegedKind.Timeout, PrivilegedCommandRouter.Route("timeout", "sleep:0"));

        // Software kinds and system kinds; Rename is neither.
        Assert.True(PrivilegedCommandRouter.IsSoftware(PrivilegedKind.Install));
        Assert.True(PrivilegedCommandRouter.IsSoftware(PrivilegedKind.RemoveEntry));
        Assert.False(PrivilegedCommandRouter.IsSystem(PrivilegedKind.Uninstall));
        Assert.True(PrivilegedCommandRouter.IsSystem(PrivilegedKind.SleepNow));
        Assert.True(PrivilegedCommandRouter.IsSystem(PrivilegedKind.ModuleRemove));
        Assert.False(PrivilegedCommandRouter.IsSystem(PrivilegedKind.Rename));
        Assert.False(PrivilegedCommandRouter.IsSoftware(PrivilegedKind.Rename));
        Assert.False(PrivilegedCommandRouter.IsSystem(PrivilegedKind.None));
    }
}
