using Lanmerex.Services;
using Xunit;

namespace Lanmerex.Tests;

/// <summary>Taking the sha256 option out of a command: AgentUpdateTests and KktUpdateCommandTests.</summary>
public class InstallerHashTests
{
    [Fact]
    public void Verify_ComparesTheFileWithThePin()
    {
        var path = Path.GetTempFileName();
        try
        {
            File.WriteAllText(path, "abc");
            const string abc = "ba7816bf8f01cfea414140de5dae2223b00361a396177a9cb410ff61f20015ad";
            // An upper-case pin still passes, so the comparison ignores case.
            Assert.Null(InstallerHash.Verify(path, abc.ToUpperInvariant()));
            // An empty pin is not checked and passes.
            Assert.Null(InstallerHash.Verify(path, ""));
            // A wrong pin fails, and the message names the file's actual digest.
            Assert.Contains(abc, InstallerHash.Verify(path, new string('a', 64)));
        }
        finally
        {
            File.Delete(path);
        }
    }
}
