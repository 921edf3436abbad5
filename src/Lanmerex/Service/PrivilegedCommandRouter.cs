namespace Lanmerex.Service;

/// <summary>
/// Какие команды MARS служба выполняет сама и каким обработчиком. Слово команды — в нижнем
/// регистре (AgentCommandText.SplitAction). «kkt», «kktupdate» и прочее — None: их ведёт агент.
/// </summary>
public static class PrivilegedCommandRouter
{
    public static PrivilegedKind Route(string action, string arg)
    {
        // SplitAction gives the same empty arg for "schedule" and "schedule:". These handlers cut
        // the command at "word:", so without an argument a colon-less row would throw after the
        // claim: such rows are not routed.
        var hasArg = arg.Length > 0;
        return action switch
        {
            "rename" => PrivilegedKind.Rename,
            "sleep" => IsSleepNow(arg) ? PrivilegedKind.SleepNow : PrivilegedKind.Tweak,
            "tweak" => PrivilegedKind.Tweak,
            "diskcheck" => PrivilegedKind.DiskCheck,
            _ when Worker.IsCleanupCommand(action) => PrivilegedKind.Cleanup,
            "appupdate" => PrivilegedKind.AppUpdate,
            "timeout" when hasArg => PrivilegedKind.Timeout,
            "schedule" when hasArg => PrivilegedKind.Schedule,
            "uninstall" or "uninstallname" when hasArg => PrivilegedKind.Uninstall,
            "install" or "installurl" when hasArg => PrivilegedKind.Install,
            "fonmix" => PrivilegedKind.FonmixRepair,
            "removeentry" => PrivilegedKind.RemoveEntry,
            "agentupdate" => PrivilegedKind.AgentUpdate,
            "kktmodule" => PrivilegedKind.KktModule,
            "scannermodule" => PrivilegedKind.ScannerModule,
            "moduleremove" => PrivilegedKind.ModuleRemove,
            _ => PrivilegedKind.None,
        };
    }

    /// <summary>Команды ПО: программы, поставленные для пользователя, SYSTEM может не видеть.</summary>
    public static bool IsSoftware(PrivilegedKind kind)
        => kind is PrivilegedKind.Uninstall or PrivilegedKind.Install or PrivilegedKind.RemoveEntry;

    /// <summary>Команды, которым нужны права SYSTEM. Rename проверяется и помечается отдельно.</summary>
    public static bool IsSystem(PrivilegedKind kind)
        => kind is not (PrivilegedKind.None or PrivilegedKind.Rename) && !IsSoftware(kind);

    /// <summary>sleep:now[:сек][|force] — усыпить сейчас; остальное под «sleep» — переключатель сна.</summary>
    private static bool IsSleepNow(string arg)
        => arg.Split(':', '|')[0].Trim().Equals("now", StringComparison.OrdinalIgnoreCase);
}
