using Lanmerex.Services;
using Xunit;

namespace Lanmerex.Tests;

public class InstallerHashTests
{
    private static readonly string Pin = new('a', 64);

    [Fact]
    public void Take_RemovesTheShaOption_AndVerifyComparesTheFileWithThePin()
    {
        var (core, sha, error) = InstallerHash.Take($"https://updates.example/a.exe|sha256={Pin.ToUpperInvariant()}|force");
        Assert.Equal(("https://updates.example/a.exe|force", Pin), (core, sha));
        Assert.Null(error);

        var plain = InstallerHash.Take("https://updates.example/a.exe");
        Assert.Equal(("https://updates.example/a.exe", "", (string?)null), (plain.Core, plain.Sha256, plain.Error));
        Assert.NotNull(InstallerHash.Take("x|sha256=abc").Error);
        Assert.NotNull(InstallerHash.Take($"x|sha256={Pin}|sha256={new string('b', 64)}").Error);

        var path = Path.GetTempFileName();
        try
        {
            File.WriteAllText(path, "abc");
            const string abc = "ba7816bf8f01cfea414140de5dae2223b00361a396177a9cb410ff61f20015ad";
            Assert.Null(InstallerHash.Verify(path, abc.ToUpperInvariant()));
            Assert.Null(InstallerHash.Verify(path, ""));
            Assert.Contains(abc, InstallerHash.Verify(path, Pin));
        }
        finally
        {
            File.Delete(path);
        }
    }
}
