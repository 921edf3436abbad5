using Lanmerex.Services;
using Xunit;

namespace Lanmerex.Tests;

/// <summary>
/// The agent loads the KKT module from modules/kkt beside it (the test build installs the stand-in
/// there). Commands through KktRemoteService can't run here: its finally always syncs the banner,
/// a WPF window.
/// </summary>
public class KktModuleLoaderTests
{
    [Fact]
    public void Module_IsLoadedFromModulesKkt_ThroughItsManifest()
    {
        Assert.True(KktModuleLoader.IsInstalled);
        var module = KktModuleLoader.Module;

        Assert.NotNull(module);
        Assert.Equal("модуль ККТ " + module!.Version + " загружен из modules\\kkt", KktModuleLoader.Status);
        Assert.Same(module, KktModuleLoader.LoadedModule);
    }
}
