namespace Lanmerex.Service;

/// <summary>
/// Виды привилегированных запросов к службе.
/// </summary>
public enum PrivilegedKind
{
    /// <summary>
    /// None is 0, the default. Inserting a member renumbers those after it.
    /// </summary>
    None,
    Rename,
    SleepNow,
    Tweak,
    DiskCheck,
    Cleanup,
    AppUpdate,
    Timeout,
    Schedule,
    Uninstall,
    Install,
    FonmixRepair,
    RemoveEntry,
    AgentUpdate,
    KktModule,
    ScannerModule,
    ModuleRemove,
}
