/*
 * Handles the moduleremove command for the kkt and scanner modules. Parse turns the argument into
 * a module and a force flag. Prepare checks the module folder, its module.json and its
 * uninstaller, writes a pending marker (and, for kkt, a removed flag), then returns the
 * uninstaller path for LaunchFromAgent to start silently. After a restart, ReportAfterRestartAsync
 * reads the marker, checks whether module.json is gone, and writes the result into column E of
 * that MARS_Commands row. The marker is deleted once the report is written, or once it is older
 * than an hour.
 */
using System.IO;
using System.Text.Json;

namespace Lanmerex.Services;

public static class ModuleRemoval
{
    /// Команда в Листе 1.
    public const string Command = "moduleremove";
    /// Флаг деинсталлятора модуля: /S — тихая деустановка.
    public const string Arguments = "/S";

    public static Module Kkt => new("kkt", "модуль ККТ", KktModuleLoader.ModuleDir, "Uninstall_KktModule.exe");
    public static Module Scanner => new("scanner", "модуль DORVILOR Scanner", ScannerModuleLoader.ModuleDir,
        "Uninstall_ScannerModule.exe");

    /// Флаг «модуль ККТ удалён». Пишется в момент подготовки удаления.
    public static string KktRemovedFlag => AppPaths.Flag("kktmodule-removed.flag");

    /// Разбор параметра: «kkt» / «kkt|force» → модуль.
    public static (Module? module, bool force, string? error) Parse(string? arg)
    {
        // A null or empty argument yields no parts, so the key is empty and falls into the error
        // branch; " KKT | Force " gives key "kkt" and force true.
        var parts = (arg ?? "").Split('|', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        var key = parts.Length > 0 ? parts[0].ToLowerInvariant() : "";
        var force = parts.Skip(1).Any(p => p.Equals("force", StringComparison.OrdinalIgnoreCase)
                                        || p.Equals("force=1", StringComparison.OrdinalIgnoreCase));
        return key switch
        {
            "kkt" => (Kkt, force, null),
            "scanner" => (Scanner, force, null),
            _ => (null, force, $"какой модуль удалить — «kkt» или «scanner», а пришло «{key}»"),
        };
    }

    /// Возвращает путь uninstall.exe; null — запускать нечего
    /// (модуля нет / деинсталлятор не найден) и причину — в Лист 1.
    public static (string? uninstaller, string? error) Prepare(Module module, int row, string machine)
    {
        // A module counts as installed only when both its folder and module.json exist.
        if (!Directory.Exists(module.Dir)
            || !File.Exists(Path.Combine(module.Dir, "module.json")))
            return (null, $"{Cap(module.Title)} на этой машине не установлен — удалять нечего");

        var uninstaller = Path.Combine(module.Dir, module.Uninstaller);
        if (!File.Exists(uninstaller))
            return (null, $"Ошибка: у модуля нет деинсталлятора {module.Uninstaller} "
                        + $"(его ставили не установщиком модуля) — удалите папку modules\\{module.Key} вручную по RustDesk");

        // The marker is written before the uninstaller runs so the outcome can still be reported
        // after a restart; a failed write is only logged and removal goes ahead.
        SaveMarker(new Pending(row, machine, module.Key, DateTime.UtcNow));
        if (module.Key == "kkt")
        {
            // Failures are swallowed; the flag holds the local time in sortable format and stays
            // until ClearKktRemovedFlag deletes it.
            try { AppPaths.EnsureDataDirectory(grantUsersWrite: false); File.WriteAllText(KktRemovedFlag, DateTime.Now.ToString("s")); }
            catch { }
        }
        return (uninstaller, null);
    }

    public static void ClearKktRemovedFlag()
    {
        try { File.Delete(KktRemovedFlag); } catch { }
    }

    public static bool KktRemovedByMars => File.Exists(KktRemovedFlag);

    private static string MarkerPath => Path.Combine(AppPaths.DataDirectory, "module-remove.json");

    private static void SaveMarker(Pending pending)
    {
        try
        {
            AppPaths.EnsureDataDirectory(grantUsersWrite: false);
            File.WriteAllText(MarkerPath, JsonSerializer.Serialize(pending));
        }
        catch (Exception ex) { _log.Warn("Метка удаления модуля не записалась: " + ex.Message); }
    }

    public static void ClearMarker()
    {
        try { File.Delete(MarkerPath); } catch { }
    }

    public static async Task ReportAfterRestartAsync(AgentSheets client)
    {
        Pending? pending;
        // A missing, unreadable or malformed marker is treated as nothing pending.
        try { pending = File.Exists(MarkerPath) ? JsonSerializer.Deserialize<Pending>(File.ReadAllText(MarkerPath)) : null; }
        catch { pending = null; }
        if (pending is null) return;
        // A marker older than one hour is dropped without any report.
        if (DateTime.UtcNow - pending.StartedUtc > TimeSpan.FromHours(1)) { ClearMarker(); return; }  // давняя метка

        // Any stored key other than "scanner" maps to the kkt module.
        var module = pending.Module == "scanner" ? Scanner : Kkt;
        // Success is judged only by module.json being gone, not by the whole folder.
        var removed = !File.Exists(Path.Combine(module.Dir, "module.json"));
        var text = removed ? $"Удалён {module.Title}. DORVILOR ID работает без него" : $"Ошибка: {module.Title} всё ещё на месте — деинсталлятор не справился (папка занята?)";
        _log.Info("Удаление модуля: " + text);

        // A row of zero or less has no sheet cell to report into, so the marker is just cleared.
        if (pending.Row > 0)
        {
            var back = await client.ReadRangeAsync($"MARS_Commands!B{pending.Row}:C{pending.Row}");
            // If the read fails, the marker is kept so a later call can retry.
            if (back is null) return;
            var curMachine = back.FirstOrDefault() is { Count: > 0 } row ? row[0]?.ToString() ?? "" : "";
            var cells = back.FirstOrDefault();
            var curCmd = cells is { Count: > 1 } ? cells[1]?.ToString() ?? "" : "";
            // The report is written only if column B still names the same machine and column C
            // still starts with the command; a failed update returns early and keeps the marker.
            // If the row has changed, the marker is cleared without writing.
            if (curMachine.Equals(pending.Machine, StringComparison.OrdinalIgnoreCase)
                && curCmd.TrimStart().StartsWith(Command, StringComparison.OrdinalIgnoreCase)
                && !await client.UpdateCellAsync($"MARS_Commands!E{pending.Row}",
                    $"{text} ({DateTime.UtcNow:yyyy-MM-dd HH:mm:ss} UTC)"))
                return;
        }
        ClearMarker();
    }

    /// <summary>Запуск из-под Агента: процесс деинсталлятора не завязан на сервис/сессию.</summary>
    public static void LaunchFromAgent(string uninstaller)
    {
        // uninstaller лежит ВНУТРИ удаляемой папки — рабочая папка не она.
        var psi = new System.Diagnostics.ProcessStartInfo(uninstaller, Arguments)
        {
            WorkingDirectory = Path.GetTempPath(),
            UseShellExecute = !ElevationService.IsElevated,
        };
        // When not elevated, the shell "runas" verb asks for elevation; when elevated, the process
        // is started directly.
        if (psi.UseShellExecute) psi.Verb = "runas";
        _log.Info("Удаление модуля: запускаю " + uninstaller + " " + Arguments);
        // The handle is disposed at once; nothing waits for the uninstaller to finish.
        System.Diagnostics.Process.Start(psi)?.Dispose();
    }

    /// <summary>
    /// Uppercases only the first character, e.g. "модуль ККТ" becomes "Модуль ККТ".
    /// </summary>
    private static string Cap(string s) => s.Length == 0 ? s : char.ToUpperInvariant(s[0]) + s[1..];

    private static readonly LogService _log = LogService.Instance;

    /// <summary>
    /// Key also names the folder modules\Key shown in the missing-uninstaller message.
    /// </summary>
    public sealed record Module(string Key, string Title, string Dir, string Uninstaller);
    /// <summary>
    /// The JSON shape stored in module-remove.json.
    /// </summary>
    public sealed record Pending(int Row, string Machine, string Module, DateTime StartedUtc);
}
