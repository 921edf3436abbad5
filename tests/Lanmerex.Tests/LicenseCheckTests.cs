using Lanmerex.Services;
using Xunit;

namespace Lanmerex.Tests;

public class LicenseCheckTests
{
    [Fact]
    public async Task CheckNowAsync_ComesBackNotAllowed()
    {
        // Here the check is expected to fail, and to say why.
        var result = await LicenseCheck.CheckNowAsync();
        Assert.False(result.Allowed);
        Assert.False(string.IsNullOrWhiteSpace(result.Reason));
    }
}
