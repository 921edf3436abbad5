using Dorvilor.Baserow;
using Xunit;

namespace Lanmerex.Tests;

public class AgentCommandTextTests
{
    [Fact]
    public void ParsingRules_SplitActionLicenseFieldAndUninstallName()
    {
        // SplitAction: at the first colon, the action trimmed and lowered.
        Assert.Equal(("open", @"C:\x"), AgentCommandText.SplitAction(@" Open: C:\x "));
        Assert.Equal(("", ""), AgentCommandText.SplitAction(null!));

        // SplitLicense: only a positive number is a licence.
        Assert.Equal((12, "note"), AgentCommandText.SplitLicense("12|note"));
        Assert.Equal((null, "note"), AgentCommandText.SplitLicense("0|note"));
        Assert.Equal((null, "just text"), AgentCommandText.SplitLicense(" just text "));

        // Field: separators and control characters replaced.
        Assert.Equal("a&b/c", AgentCommandText.Field("a&&b|c\n"));
        Assert.Equal("a&b&c", AgentCommandText.Field("a&&&b&&&&c"));

        // UninstallNameCommand: refuses names that break the protocol.
        Assert.Equal("uninstallname:Foo App|Foo App", AgentCommandText.UninstallNameCommand(" Foo App "));
        foreach (var bad in new[] { "", "a;b", "a|b", "a&&b", "a\tb", new string('x', 261) })
        {
            Assert.False(AgentCommandText.IsSafeUninstallName(bad));
            Assert.Null(AgentCommandText.UninstallNameCommand(bad));
        }
    }
}
