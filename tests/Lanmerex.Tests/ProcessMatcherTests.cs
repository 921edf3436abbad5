using System.Diagnostics;
using Lanmerex.Services;
using Xunit;

namespace Lanmerex.Tests;

/// <summary>The process masks of the KKT packages and the port release, on real child processes named like the programs.</summary>
public class ProcessMatcherTests
{
    private static Process StartNamed(string dir, string name)
    {
        // A copy of sleep under the program's name: the OS reports that name as the process name.
        var path = Path.Combine(dir, name);
        File.Copy("/bin/sleep", path);
        // The copy needs the execute bit to be started.
        if (!OperatingSystem.IsWindows()) File.SetUnixFileMode(path, UnixFileMode.UserRead | UnixFileMode.UserExecute);
        // 120 seconds outlives the test; the finally block kills the process.
        return Process.Start(path, "120");
    }

    [Fact]
    public async Task KktMasks_MatchNamesInAnyCase_AndReleasingThePortClosesOnlyTheKiosk()
    {
        var dir = Directory.CreateTempSubdirectory("lmx-proc-").FullName;
        var cashier = StartNamed(dir, "norlalorcashier");
        var kiosk = StartNamed(dir, "DodoKiosk");
        var driver = StartNamed(dir, "FPTR10");
        var other = StartNamed(dir, "cashbox");
        try
        {
            // Other processes on the machine may match the masks, so results are narrowed to the
            // four started here.
            var ours = new[] { cashier.Id, kiosk.Id, driver.Id, other.Id };
            int[] Found(string key) => KktUpdaterService.FindProcesses(KktUpdaterService.BuildDefaultPackages().Single(p => p.Key == key))
                .Select(p => p.Id).Where(ours.Contains).Order().ToArray();
            // The kkt mask covers cashier, kiosk and driver in any letter case, but not the
            // unrelated cashbox.
            Assert.Equal(new[] { cashier.Id, kiosk.Id, driver.Id }.Order(), Found("kkt"));
            Assert.Equal([cashier.Id], Found("cashier"));
            Assert.Equal([kiosk.Id], Found("kiosk"));

            var lines = new List<string>();
            // Releasing for kiosk must close only the kiosk, report it by its display name and log
            // its PID.
            var closed = await KktPortReleaser.CloseHoldersAsync(lines.Add, "kiosk");
            Assert.Equal(["Додо Киоск"], closed);
            Assert.Contains($"Закрываю «Додо Киоск» (DodoKiosk, PID {kiosk.Id})", lines);
            Assert.True(kiosk.WaitForExit(5000));
            Assert.False(cashier.HasExited || driver.HasExited || other.HasExited);
        }
        finally
        {
            foreach (var p in new[] { cashier, kiosk, driver, other })
            {
                // Kill throws for a process that has already exited, as the kiosk has.
                try { p.Kill(); } catch { }
                p.Dispose();
            }
            Directory.Delete(dir, true);
        }
    }
}
