using Lanmerex.Service;
using Xunit;

namespace Lanmerex.Tests;

public class CommandTargetRulesTests
{
    [Fact]
    public void IsOurs_IdColumnDecidesAloneElseMachineName()
    {
        Assert.True(CommandTargetRules.IsOurs(" kassa-1 ", "", "KASSA-1", null));
        Assert.False(CommandTargetRules.IsOurs("KASSA-2", "", "KASSA-1", "123"));
        Assert.True(CommandTargetRules.IsOurs("KASSA-2", " 123 ", "KASSA-1", "123"));
        Assert.False(CommandTargetRules.IsOurs("KASSA-1", "456", "KASSA-1", "123"));
        // Our own ID unread: rows addressed by ID are not ours, even with our name in B.
        Assert.False(CommandTargetRules.IsOurs("KASSA-1", "123", "KASSA-1", null));
    }
}
