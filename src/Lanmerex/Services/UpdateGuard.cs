/*
 * Builds and runs the safety net around self-update. Before an install, PreservePrevious may copy
 * the setup file sitting in the updates folder to previous-setup.exe. Arm then writes guard.json
 * and a cmd script, and registers a SYSTEM scheduled task that runs the script after
 * UpdateGuardRules.Delay. On a normal start, ClearIfDone removes the task, script and state once
 * the rules say the update went through. When the task starts the agent in guard mode, RunGuard
 * logs the outcome, restores the watchdog service's auto start and failure actions, starts the
 * service and removes the guard. All decisions come from UpdateGuardRules, and PreservePrevious,
 * Arm and ClearIfDone log failures without throwing.
 */
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Text.Json;
using Lanmerex.Service;

namespace Lanmerex.Services;

/// <summary>
/// Страховка самообновления.
/// Перед установкой ставится задача планировщика под SYSTEM, которая через 15 минут
/// запускает агент в режиме страховки. Если версия не выросла, значит установка оборвалась
/// или откатилась, и страховка возвращает службу наблюдения к жизни.
/// </summary>
public static class UpdateGuard
{
    /// <summary>
    /// The same name as WatchdogControl.DefaultName; both the script and RunGuardCore pass it to
    /// sc.exe.
    /// </summary>
    private const string ServiceName = "LanmerexWatchdog";
    private const string ScriptName = "update-guard.cmd";
    private const string StateName = "guard.json";
    /// <summary>
    /// The backup is written next to the setup in updatesDir, not in the guard directory.
    /// </summary>
    private const string PreviousSetupName = "previous-setup.exe";

    private static readonly LogService _log = LogService.Instance;

    /// <summary>
    /// Arm writes these two files, ReadState reads the state file and Remove deletes both.
    /// </summary>
    private static string StatePath => Path.Combine(AppPaths.GuardDirectory, StateName);
    private static string ScriptPath => Path.Combine(AppPaths.GuardDirectory, ScriptName);

    /// <summary>
    /// Сохраняет лежащий установщик как previous-setup.exe, если его версия совпадает
    /// с работающей. Установщик другой версии в резервную копию не попадает.
    /// Возвращает путь к файлу, который страховка сможет запустить при откате,
    /// или пустую строку.
    /// </summary>
    public static string PreservePrevious(string updatesDir, string setupFileName, string currentVersion)
    {
        try
        {
            var currentSetup = Path.Combine(updatesDir, setupFileName);
            var previous = Path.Combine(updatesDir, PreviousSetupName);

            // With no setup file on disk, an earlier backup is still returned, so a rollback
            // target from a past update survives.
            if (!File.Exists(currentSetup))
            {
                if (File.Exists(previous)) return previous;
                _log.Info($"Страховка обновления: прежнего установщика нет — откатываться будет не на что (работает {currentVersion})");
                return "";
            }

            var existingVersion = FileVersionInfo.GetVersionInfo(currentSetup).ProductVersion?.Trim() ?? "";
            if (!UpdateGuardRules.ShouldKeepAsPrevious(existingVersion, currentVersion))
            {
                _log.Info($"Страховка обновления: лежащий установщик версии «{existingVersion}», а работает {currentVersion} — " +
                          "как previous-setup.exe не сохраняю" + (File.Exists(previous) ? " (остаётся прежний)" : ""));
                return File.Exists(previous) ? previous : "";
            }

            // Overwrites any older backup with the setup for the running version.
            File.Copy(currentSetup, previous, overwrite: true);
            _log.Info($"Страховка обновления: установщик {existingVersion} сохранён как {previous}");
            return previous;
        }
        catch (Exception ex)
        {
            // On failure "" is returned, so Arm builds a script without the step that runs the
            // previous installer.
            _log.Warn($"Страховка обновления: прежний установщик не сохранён: {ex.Message}");
            return "";
        }
    }

    /// <summary>
    /// Ставит страховку перед установкой. Страховка не должна мешать
    /// обновлению: любой сбой в ней записывается, но не прерывает установку.
    /// </summary>
    public static void Arm(string kind, string fromVersion, string toVersion, string previousSetup)
    {
        try
        {
            // A null directory means the guard cannot be written; an empty cause is reported as
            // missing administrator rights.
            var dir = AppPaths.TryGetGuardDirectory(out var cause);
            if (dir is null)
            {
                _log.Warn($"Страховка обновления не поставлена: {(cause.Length > 0 ? cause : "нет прав администратора")}");
                return;
            }

            // The script runs this path only if the file exists at trigger time; otherwise it
            // takes the sc.exe fallback.
            var agentExe = Path.Combine(AgentUpdate.InstallDirectory, "Lanmerex.exe");
            // StartedUtc is the reference for ShouldClearOnStartup: the kktmodule process-start
            // check and the two-day MaxAge.
            var state = new UpdateGuardRules.State(kind, fromVersion, toVersion, DateTime.UtcNow, previousSetup);
            var script = UpdateGuardRules.BuildScript(
                Environment.SystemDirectory, agentExe, previousSetup, ServiceName, DateTime.Now);

            // The state is written before the script and both before the task, so the task never
            // exists without its files. UTF-8 without a BOM keeps cmd.exe from reading stray bytes
            // before @echo off.
            WriteFresh(StatePath, JsonSerializer.Serialize(state), new UTF8Encoding(false));
            WriteFresh(ScriptPath, script, new UTF8Encoding(false));

            // A temporary file that only feeds schtasks /XML; the finally below deletes it.
            var xmlPath = Path.Combine(dir, "guard-task.xml");
            // The trigger uses local time, now plus 15 minutes, and runs as SYSTEM; PT1H limits
            // one run to an hour.
            var xml = AgentResumeTask.BuildXml(
                at: DateTime.Now + UpdateGuardRules.Delay,
                asSystem: true,
                command: Path.Combine(Environment.SystemDirectory, "cmd.exe"),
                arguments: $"/c \"{ScriptPath}\"",
                description: "Страховка самообновления DORVILOR ID: вернуть службу, если установка оборвалась",
                executionLimit: "PT1H");
            // Written as UTF-16 little-endian with a byte order mark for schtasks /XML.
            WriteFresh(xmlPath, xml, new UnicodeEncoding(bigEndian: false, byteOrderMark: true));

            try
            {
                var schtasks = Path.Combine(Environment.SystemDirectory, "schtasks.exe");
                // /F replaces an existing task of the same name, so arming again pushes the
                // deadline forward.
                var (code, error) = AgentResumeTask.RunConsole(
                    $"\"{schtasks}\" /Create /TN \"{UpdateGuardRules.TaskName}\" /XML \"{xmlPath}\" /F");

                if (code == 0)
                    _log.Info($"Страховка обновления поставлена: задача «{UpdateGuardRules.TaskName}» через {UpdateGuardRules.Delay.TotalMinutes:0} мин ({kind}, {fromVersion} → {toVersion})");
                else
                    _log.Warn($"Страховка обновления: задача не создана (код {code}): {error}");
            }
            finally
            {
                // The XML is removed whether or not the task was created, and a failed delete is
                // ignored.
                try { File.Delete(xmlPath); } catch { }
            }
        }
        catch (Exception ex)
        {
            // Nothing escapes Arm, so the install that follows it always proceeds.
            _log.Warn($"Страховка обновления не поставлена: {ex.Message}");
        }
    }

    private static void WriteFresh(string path, string text, Encoding encoding)
    {
        // Delete followed by CreateNew replaces the old file; CreateNew throws if the file
        // reappears in between.
        if (File.Exists(path)) File.Delete(path);
        using var fs = new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.None);
        using var writer = new StreamWriter(fs, encoding);
        writer.Write(text);
    }

    private static UpdateGuardRules.State? ReadState()
    {
        try
        {
            // A missing or unreadable file gives null, which the rules treat as "no state".
            return File.Exists(StatePath)
                ? JsonSerializer.Deserialize<UpdateGuardRules.State>(File.ReadAllText(StatePath))
                : null;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>Обновление прошло — страховку больше не нужно.</summary>
    public static void ClearIfDone(string currentVersion)
    {
        try
        {
            // A process without elevation leaves the guard in place, and the task still fires
            // later.
            if (!ElevationService.IsElevated) return;
            var state = ReadState();
            if (state is null) return;

            // The process start time lets a kktmodule guard be cleared only by a process launched
            // after arming, not by the one that armed it.
            using var proc = Process.GetCurrentProcess();
            var startedUtc = proc.StartTime.ToUniversalTime();
            if (!UpdateGuardRules.ShouldClearOnStartup(state, currentVersion, startedUtc, DateTime.UtcNow)) return;

            Remove();
            _log.Info($"Страховка обновления снята: работает DORVILOR ID {currentVersion} ({state.Kind}, было {state.FromVersion})");
        }
        catch (Exception ex)
        {
            _log.Warn($"Страховку обновления снять не удалось: {ex.Message}");
        }
    }

    /// <summary>
    /// The schtasks result is not checked and delete errors are ignored, so cleanup can be partial
    /// without any error.
    /// </summary>
    private static void Remove()
    {
        var schtasks = Path.Combine(Environment.SystemDirectory, "schtasks.exe");
        AgentResumeTask.RunConsole($"\"{schtasks}\" /Delete /TN \"{UpdateGuardRules.TaskName}\" /F");
        try { File.Delete(ScriptPath); } catch { }
        try { File.Delete(StatePath); } catch { }
    }

    /// <summary>
    /// Точка входа режима страховки: проверяет версию и службу наблюдения, затем убирает задачу.
    /// </summary>
    public static int RunGuard(string currentVersion)
    {
        try
        {
            return RunGuardCore(currentVersion);
        }
        finally
        {
            // The log service is disposed even if RunGuardCore throws, because this process exits
            // right after guard mode.
            LogService.Instance.Dispose();
        }
    }

    private static int RunGuardCore(string currentVersion)
    {
        var state = ReadState();
        // The outcome only chooses the log text; the service steps below run for every outcome.
        var outcome = UpdateGuardRules.Decide(state, currentVersion);

        var description = outcome switch
        {
            UpdateGuardRules.Outcome.Updated =>
                $"[страховка] Обновление прошло: работает {currentVersion} (было {state!.FromVersion}) — проверяю службу",
            UpdateGuardRules.Outcome.NotUpdated =>
                $"[страховка] Версия не выросла ({currentVersion}, ожидалась {state!.ToVersion}) — установка оборвалась " +
                "или откатилась; возвращаю службе автозапуск и запускаю её",
            UpdateGuardRules.Outcome.ModuleCheck =>
                "[страховка] Ставился модуль ККТ — проверяю, что служба работает",
            _ => "[страховка] Состояния нет — проверяю службу и убираю задачу",
        };
        _log.Info(description);

        var sc = Path.Combine(Environment.SystemDirectory, "sc.exe");
        // These match the script's fallback: auto start, restarts after 5, 15 and 60 seconds with
        // the failure count reset after 3600 seconds, and failureflag 1 so the actions also apply
        // when the service stops with an error.
        AgentResumeTask.RunConsole($"\"{sc}\" config {ServiceName} start= auto");
        AgentResumeTask.RunConsole($"\"{sc}\" failure {ServiceName} reset= 3600 actions= restart/5000/restart/15000/restart/60000");
        AgentResumeTask.RunConsole($"\"{sc}\" failureflag {ServiceName} 1");

        var (startCode, startError) = AgentResumeTask.RunConsole($"\"{sc}\" start {ServiceName}");
        // 0 — запустилась; 1056 — уже запущена
        var serviceUp = startCode == 0 || startCode == 1056;

        if (serviceUp)
            _log.Info("[страховка] Служба наблюдения работает");
        else
            _log.Warn($"[страховка] Службу запустить не удалось (код {startCode}): {startError}");

        // The guard is removed even when the service did not start, so the task does not fire
        // again.
        Remove();

        // Through the script's bare exit /b, this value becomes the task's result.
        return serviceUp ? 0 : 1;
    }
}
