using Lanmerex.Services;
using Xunit;

namespace Lanmerex.Tests;

public class AppInstallerServiceTests
{
    [Fact]
    public void ParseInstallCommand_TakesKnownProgramsOrAnAllowedLink()
    {
        // Items are split on ';' and the title follows '|'. A known slug with no title gets its
        // own default title.
        var (requests, error) = AppInstallerService.ParseInstallCommand("install", "cashier ; киоск|Киоск в зале");
        Assert.Null(error);
        Assert.Equal(new[] { ("cashier", "Касса Norlalor (ресторан и доставка)"), ("kiosk", "Киоск в зале") },
            requests.Select(r => (r.Slug, r.Title)));
        Assert.All(requests, r => Assert.Null(r.Url));

        var (byLink, linkError) = AppInstallerService.ParseInstallCommand("installurl", "https://updates.example/files/App_Setup.msi|Приложение");
        Assert.Null(linkError);
        // The slug is the file name without its extension.
        Assert.Equal(("App_Setup", "Приложение", "https://updates.example/files/App_Setup.msi"),
            (byLink[0].Slug, byLink[0].Title, byLink[0].Url));

        // An item without keywords and a foreign link: WorkerCommandErrorsTests.
        Assert.NotNull(AppInstallerService.ParseInstallCommand("install", " ").Error);
        // A name that matches no known program, with no link, is refused.
        Assert.NotNull(AppInstallerService.ParseInstallCommand("install", "notepad").Error);
    }

    [Fact]
    public void ParseUninstallCommand_SplitsItemsAndRefusesEmptyOrShortWords()
    {
        var (requests, error) = AppInstallerService.ParseUninstallCommand("uninstall", "chrome, хром|Chrome;7-zip");
        Assert.Null(error);
        // Keywords within one item are split on ','.
        Assert.Equal(new[] { "chrome", "хром" }, requests[0].Keywords);
        Assert.Equal(("Chrome", "7-zip"), (requests[0].Title, requests[1].Title));

        var (byName, nameError) = AppInstallerService.ParseUninstallCommand("uninstallname", "Foo App|Foo App");
        Assert.Null(nameError);
        // uninstallname keeps the whole name as a single keyword marked with '='.
        Assert.Equal(new[] { "=Foo App" }, byName.Single().Keywords);

        // An unsafe name for uninstallname: WorkerCommandErrorsTests.
        Assert.NotNull(AppInstallerService.ParseUninstallCommand("uninstall", "").Error);
        // Shell operators such as "&&" make the item an error.
        Assert.NotNull(AppInstallerService.ParseUninstallCommand("uninstall", "chrome&&edge").Error);
    }

    [Fact]
    public void IsAllowedUrl_TakesSubdomainsOfAllowedHostsOnly()
    {
        // http and a foreign host: AgentUpdateTests and WorkerCommandErrorsTests.
        Assert.True(AppInstallerService.IsAllowedUrl("https://m.updates.example/agent/Lanmerex_Setup.exe"));
        // The host only ends with an allowed host's text and is not a subdomain of it, so it
        // fails.
        Assert.False(AppInstallerService.IsAllowedUrl("https://evilupdates.example/a.exe"));
        Assert.False(AppInstallerService.IsAllowedUrl(""));
    }

    [Fact]
    public async Task InstallAndWaitAsync_PicksSilentSwitchesByKindAndJudgesExitCodes()
    {
        if (OperatingSystem.IsWindows()) return; // the stand-in installers are shell scripts
        var dir = Directory.CreateTempSubdirectory("installer-scripts").FullName;
        try
        {
            var installer = new AppInstallerService();
            string Script(string name, string signature, int code)
            {
                var path = Path.Combine(dir, name);
                // The comment line carries the signature the installer kind is detected from. The
                // script records its arguments in "<path>.args".
                File.WriteAllText(path, $"#!/bin/sh\n# {signature}\necho \"$@\" > \"{path}.args\"\nexit {code}\n");
                // Without the execute bit the script could not be started as a process.
                File.SetUnixFileMode(path, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
                return path;
            }
            Task Ignore(string _) => Task.CompletedTask;

            var nsis = Script("nsis.exe", "Nullsoft", 0);
            var (ok, message) = await installer.InstallAndWaitAsync(nsis, "A", false, Ignore);
            Assert.True(ok, message);
            Assert.Equal("/S", File.ReadAllText(nsis + ".args").Trim());

            var inno = Script("inno.exe", "Inno Setup", 5);
            (ok, message) = await installer.InstallAndWaitAsync(inno, "B", false, Ignore);
            Assert.False(ok);
            // A nonzero exit code is a failure, and the message names the code.
            Assert.Contains("5", message);
            Assert.StartsWith("/VERYSILENT", File.ReadAllText(inno + ".args"));

            var unknown = Script("other.exe", "something else", 0);
            (ok, _) = await installer.InstallAndWaitAsync(unknown, "C", false, Ignore);
            Assert.False(ok);
            // An unrecognised installer is never started, so no args file appears.
            Assert.False(File.Exists(unknown + ".args"));
        }
        finally
        {
            Directory.Delete(dir, true);
        }
    }
}
