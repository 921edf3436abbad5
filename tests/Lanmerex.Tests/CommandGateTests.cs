using System.Security.Cryptography;
using System.Text;
using Lanmerex.Services;
using Xunit;

namespace Lanmerex.Tests;

public class CommandGateTests
{
    internal static readonly string KeyPath = Path.Combine(AppPaths.SecureDirectory, "command.key");

    /// <summary>
    /// "sig:" plus uppercase hex of HMAC-SHA256 over UTF-8 "time\ncommand". For example, time
    /// "2026-01-02 03:04:05" and command "x" sign the text "2026-01-02 03:04:05\nx".
    /// </summary>
    internal static string Sign(string key, string time, string command) => "sig:" + Convert.ToHexString(
        HMACSHA256.HashData(Encoding.UTF8.GetBytes(key), Encoding.UTF8.GetBytes(time + "\n" + command)));

    /// <summary>Strict mode with this key until disposed; then the key and the record of used signatures are put back.</summary>
    internal static SavedFiles WithKey(string key)
    {
        // Both the key file and the used-signature record are saved before the key is overwritten.
        var saved = new SavedFiles(KeyPath, Path.Combine(AppPaths.SecureDirectory, "state", "command-signatures.txt"));
        Directory.CreateDirectory(AppPaths.SecureDirectory);
        File.WriteAllText(KeyPath, key);
        return saved;
    }

    [Fact]
    public void Check_WithoutKeyAllowsAll_WithKeyWantsFreshValidSignature()
    {
        const string time = "2026-01-02 03:04:05";
        // The Guid makes the command unique, so signatures recorded by earlier runs never turn it
        // into a replay.
        var command = "tweak:sleep:off #" + Guid.NewGuid();
        if (File.Exists(KeyPath)) File.Delete(KeyPath);
        Assert.False(CommandGate.RequireSigned);
        Assert.True(CommandGate.Check("", time, command).Allow);

        // The trailing newline in the file does not matter: a signature made with "test-key"
        // passes.
        using var key = WithKey("test-key\n");
        Assert.True(CommandGate.RequireSigned);
        Assert.False(CommandGate.Check("", time, command).Allow);
        Assert.False(CommandGate.Check(Sign("other-key", time, command), time, command).Allow);
        Assert.False(CommandGate.Check("sig:zz", time, command).Allow);
        // The signature covers the time: the same command at another time does not pass.
        Assert.False(CommandGate.Check(Sign("test-key", time, command), "2026-01-02 03:04:06", command).Allow);

        var signed = CommandGate.Check(Sign("test-key", time, command), time, command);
        Assert.True(signed.Allow, signed.Reason);
        CommandGate.MarkUsed(signed);
        // The same signature in lowercase hex is still caught as a replay.
        var replay = CommandGate.Check(Sign("test-key", time, command).ToLowerInvariant(), time, command);
        Assert.False(replay.Allow);
        Assert.Contains("повтор", replay.Reason);
    }
}
