using System.Globalization;
using Lanmerex.Services;
using Xunit;

namespace Lanmerex.Tests;

public class NightUpdateTests
{
    [Fact]
    public void Normalize_DropsBuildMetadataAndATrailingFourthZeroAndIsIdempotent()
    {
        // Spaces, a leading v and +metadata are dropped, and so is a fourth part only when it is
        // zero; null gives an empty string.
        foreach (var (raw, expected) in new[] { (" v1.2.3+abc ", "1.2.3"), ("1.2.3.0", "1.2.3"), ("1.2.3.4", "1.2.3.4"), ((string?)null, "") })
        {
            Assert.Equal(expected, NightUpdate.Normalize(raw));
            // Normalizing an already normalized value changes nothing.
            Assert.Equal(expected, NightUpdate.Normalize(NightUpdate.Normalize(raw)));
        }
    }

    [Fact]
    public async Task TickAsync_InstallsOnlyDifferingInstalledPackagesOncePerNight()
    {
        // The settings, the night state and the KKT removal flag are all overwritten below.
        using var saved = new SavedFiles(NightSettings.FilePath, NightState.FilePath, ModuleRemoval.KktRemovedFlag);
        var rows = new List<long>();
        try
        {
            // The window opened an hour ago, so now lies inside it whatever the time of day.
            new NightSettings { Time = DateTime.Now.AddHours(-1).ToString("HH:mm", CultureInfo.InvariantCulture), AutoUpdate = true }.Save();
            // Clearing UpdateDoneFor lets tonight's window run even if an earlier run marked it
            // done.
            NightState.Update(s => s.UpdateDoneFor = "");
            // A removal flag left on the machine would otherwise keep kktmodule from installing.
            ModuleRemoval.ClearKktRemovedFlag();
            foreach (var (package, version) in new[]
                     {
                         ("agentupdate", NightUpdate.Normalize(MarsBridge.AgentVersion)), // already installed
                         ("kktmodule", "99.0.0"),     // the stand-in module in modules/kkt is older
                         ("scannermodule", "99.0.0"), // not installed here: never put on
                     })
            {
                // Each row id is kept so the finally block deletes it from the shared table.
                rows.Add(await BaserowStandIn.AddRowAsync("MARS_Releases", new Dictionary<string, string>
                {
                    ["Пакет"] = package, ["Версия"] = version,
                    ["URL"] = $"https://updates.example/{package}.exe", ["SHA256"] = new string('e', 64),
                }));
            }
            // The expected calls rest on KKT being installed here and the scanner not.
            Assert.True(KktModuleLoader.IsInstalled);
            Assert.False(ScannerModuleLoader.IsInstalled);

            var calls = new List<string>();
            Task<string?> Install(AgentUpdate.Package p, string url, string sha, string version)
            {
                // Only the pin's length is recorded: it must arrive whole, 64 characters.
                calls.Add($"{p.Command} {url} {sha.Length} {version}");
                return Task.FromResult<string?>(null);
            }
            var sheets = new AgentSheets();
            // The key of the window that now lies in; a finished tick stores it in UpdateDoneFor.
            var key = NightSettings.Load().WindowAt(DateTime.Now)!.Value.Key;

            await NightUpdate.TickAsync(sheets, Install);
            // Only kktmodule: agentupdate already has the installed version, and scannermodule is
            // not installed.
            Assert.Equal(["kktmodule https://updates.example/kktmodule.exe 64 99.0.0"], calls);
            var state = NightState.Load();
            Assert.Equal(key, state.UpdateDoneFor);
            Assert.Contains("99.0.0", state.UpdateResult);

            await NightUpdate.TickAsync(sheets, Install); // the night is done
            Assert.Single(calls);

            // After MARS removed the KKT module, the night update does not bring it back.
            NightState.Update(s => s.UpdateDoneFor = "");
            File.WriteAllText(ModuleRemoval.KktRemovedFlag, "test");
            await NightUpdate.TickAsync(sheets, Install);
            Assert.Single(calls);
            // With KKT removed nothing is left to install, and the result says so.
            Assert.Equal("обновлений нет", NightState.Load().UpdateResult);
        }
        finally
        {
            foreach (var id in rows) await BaserowStandIn.DeleteRowAsync("MARS_Releases", id);
        }
    }
}
