using Lanmerex.Services;
using Xunit;

namespace Lanmerex.Tests;

public class KktUpdateCommandTests
{
    [Fact]
    public void Parse_SplitsOffTheShaPinBeforeReadingTheFields()
    {
        var pin = new string('d', 64);
        // The sha256 option may come first; the remaining fields are read as if it were absent.
        Assert.Equal(new KktUpdateCommand.Request("https://updates.example/KKT10-setup.exe", "Драйвер ККТ 10.10", true, 5, false, pin, null),
            KktUpdateCommand.Parse($"sha256={pin}|https://updates.example/KKT10-setup.exe|Драйвер ККТ 10.10|force|warn=5"));

        // A malformed pin ends up empty and is reported in Error, while the URL is still read.
        var bad = KktUpdateCommand.Parse("https://updates.example/KKT10-setup.exe|sha256=xyz");
        Assert.Equal(("https://updates.example/KKT10-setup.exe", ""), (bad.Url, bad.Sha256));
        Assert.NotNull(bad.Error);
    }
}
