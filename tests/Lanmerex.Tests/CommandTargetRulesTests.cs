using Lanmerex.Service;
using Xunit;

namespace Lanmerex.Tests;

/// <summary>Rows by machine name, by another ID, and with our ID unread: WorkerTests.</summary>
public class CommandTargetRulesTests
{
    [Fact]
    public void IsOurs_TakesARowWithOurIdWhateverTheMachineName()
    {
        Assert.True(CommandTargetRules.IsOurs("KASSA-2", " 123 ", "KASSA-1", "123"));
    }
}
