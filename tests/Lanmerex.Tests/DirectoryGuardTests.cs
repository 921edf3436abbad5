using Lanmerex.Services;
using Xunit;

namespace Lanmerex.Tests;

/// <summary>CleanupService's sweep of the «Загрузки» target through DirectoryGuard, in a temporary profile.</summary>
public class DirectoryGuardTests
{
    [Fact]
    public void Cleanup_StaysInsideTheHeldFolder_AndRefusesARootThatIsALink()
    {
        var tmp = Directory.CreateTempSubdirectory("lmx-guard-").FullName;
        var home = Path.Combine(tmp, "home", "user");
        var downloads = Path.Combine(home, "Downloads");
        var outside = Directory.CreateDirectory(Path.Combine(tmp, "outside")).FullName;
        File.WriteAllText(Path.Combine(outside, "keep.txt"), "not ours");
        Directory.CreateDirectory(Path.Combine(downloads, "sub", "deep"));
        Directory.CreateDirectory(Path.Combine(downloads, "empty"));
        File.WriteAllText(Path.Combine(downloads, "a.txt"), "12345");
        File.WriteAllText(Path.Combine(downloads, "sub", "deep", "b.txt"), "123");
        Directory.CreateSymbolicLink(Path.Combine(downloads, "out"), outside);
        File.CreateSymbolicLink(Path.Combine(downloads, "keep-link.txt"), Path.Combine(outside, "keep.txt"));

        // The profile folders come from HOME on Linux: the target sees only this temporary profile.
        var savedHome = Environment.GetEnvironmentVariable("HOME");
        Environment.SetEnvironmentVariable("HOME", home);
        try
        {
            var cleanup = new CleanupService();
            var scan = cleanup.Run(["downloads"], null, dryRun: true);
            Assert.Equal((2, 8L), (scan.Files, scan.Bytes));
            Assert.True(File.Exists(Path.Combine(downloads, "a.txt")));

            var run = cleanup.Run(["downloads"], null, dryRun: false);
            Assert.Equal((2, 8L), (run.Files, run.Bytes));
            Assert.False(File.Exists(Path.Combine(downloads, "a.txt")));
            // Empty folders go bottom-up; the links stay and what they point at is untouched.
            Assert.Equal(["keep-link.txt", "out"], Directory.EnumerateFileSystemEntries(downloads).Select(Path.GetFileName).Order());
            Assert.True(File.Exists(Path.Combine(outside, "keep.txt")));

            // The root itself a link to another folder: refused, nothing under it counted.
            Directory.Delete(downloads, true);
            Directory.CreateSymbolicLink(downloads, outside);
            Assert.Equal(0, cleanup.Run(["downloads"], null, dryRun: false).Files);
            Assert.True(File.Exists(Path.Combine(outside, "keep.txt")));
        }
        finally
        {
            Environment.SetEnvironmentVariable("HOME", savedHome);
            Directory.Delete(tmp, true);
        }
    }
}
