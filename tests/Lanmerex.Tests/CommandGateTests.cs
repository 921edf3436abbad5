using System.Security.Cryptography;
using System.Text;
using Lanmerex.Services;
using Xunit;

namespace Lanmerex.Tests;

public class CommandGateTests
{
    private static readonly string KeyPath = Path.Combine(AppPaths.SecureDirectory, "command.key");
    private static readonly string UsedPath = Path.Combine(AppPaths.SecureDirectory, "state", "command-signatures.txt");

    internal static string Sign(string key, string time, string command) => "sig:" + Convert.ToHexString(
        HMACSHA256.HashData(Encoding.UTF8.GetBytes(key), Encoding.UTF8.GetBytes(time + "\n" + command)));

    [Fact]
    public void Check_WithoutKeyAllowsAll_WithKeyWantsFreshValidSignature()
    {
        const string time = "2026-01-02 03:04:05";
        var command = "tweak:sleep:off #" + Guid.NewGuid();
        if (File.Exists(KeyPath)) File.Delete(KeyPath);
        Assert.False(CommandGate.RequireSigned);
        Assert.True(CommandGate.Check("", time, command).Allow);

        Directory.CreateDirectory(AppPaths.SecureDirectory);
        File.WriteAllText(KeyPath, "test-key\n");
        try
        {
            Assert.True(CommandGate.RequireSigned);
            Assert.False(CommandGate.Check("", time, command).Allow);
            Assert.False(CommandGate.Check(Sign("other-key", time, command), time, command).Allow);
            Assert.False(CommandGate.Check("sig:zz", time, command).Allow);
            // The signature covers the time: the same command at another time does not pass.
            Assert.False(CommandGate.Check(Sign("test-key", time, command), "2026-01-02 03:04:06", command).Allow);

            var signed = CommandGate.Check(Sign("test-key", time, command), time, command);
            Assert.True(signed.Allow, signed.Reason);
            CommandGate.MarkUsed(signed);
            var replay = CommandGate.Check(Sign("test-key", time, command).ToLowerInvariant(), time, command);
            Assert.False(replay.Allow);
            Assert.Contains("повтор", replay.Reason);
        }
        finally
        {
            File.Delete(KeyPath);
            File.Delete(UsedPath);
        }
    }
}
