/*
 * Finds and controls the agent's Windows services. FindOwnServices scans the registry Services key
 * for names starting with "Lanmerex" or an ImagePath that contains this process's path or file
 * name, and adds the watchdog if the service manager knows it. AnyRunning, StartStopped and
 * StopAll each repeat that scan and act on every match through ServiceController, logging a
 * failure per service and moving on. StopElevated instead joins sc stop and extra commands into
 * one cmd line and launches it through a runas prompt.
 */
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.ServiceProcess;
using Microsoft.Win32;

namespace Lanmerex.Services;

/// <summary>
/// Управление службами агента, в том числе службой наблюдения (LanmerexWatchdog).
/// </summary>
public static class WatchdogControl
{
    /// <summary>Имя службы по умолчанию.</summary>
    public const string DefaultName = "LanmerexWatchdog";

    private static readonly LogService _log = LogService.Instance;
    /// <summary>
    /// Also used as the wait for a start in StartStopped and for the elevated cmd in StopElevated.
    /// </summary>
    private static readonly TimeSpan StopTimeout = TimeSpan.FromSeconds(20);
    /// <summary>
    /// StopElevated drops names containing any of these characters, since they would change the
    /// meaning of the cmd line.
    /// </summary>
    private static readonly char[] CmdSpecial = { '"', '&', '|', '<', '>', '^', '%', '\r', '\n' };

    /// <summary>
    /// Все службы DORVILOR ID: по префиксу имени «Lanmerex» или по ImagePath,
    /// указывающему на этот исполняемый файл.
    /// </summary>
    public static List<string> FindOwnServices()
    {
        var found = new List<string>();
        try
        {
            // ProcessPath can be null; the empty string then disables both path matches through
            // the length checks.
            string self = Environment.ProcessPath ?? "";
            string exe = Path.GetFileName(self);

            // Opened read-only, so the scan needs only read access to HKLM.
            using var root = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Services", false);
            if (root is null) return found;

            foreach (string name in root.GetSubKeyNames())
            {
                // A per-key try keeps one unreadable service key from ending the scan.
                try
                {
                    bool byName = name.StartsWith("Lanmerex", StringComparison.OrdinalIgnoreCase);
                    using var key = root.OpenSubKey(name, false);
                    string path = key?.GetValue("ImagePath") as string ?? "";
                    bool byPath = self.Length > 0 && path.Contains(self, StringComparison.OrdinalIgnoreCase);
                    bool byExe = exe.Length > 0 && path.Contains(exe, StringComparison.OrdinalIgnoreCase);

                    if (byName || byPath || byExe)
                        found.Add(name);
                }
                catch { }
            }
        }
        catch (Exception ex)
        {
            // Whatever was found before the failure is still returned.
            _log.Warn("Не удалось перечислить службы DORVILOR ID: " + ex.Message);
        }

        // Служба наблюдения известна всегда — даже если её запись не найдена
        if (!found.Contains(DefaultName, StringComparer.OrdinalIgnoreCase))
        {
            try
            {
                // Reading Status throws for a service that does not exist, so the watchdog is
                // added only when the service manager knows it.
                using var c = new ServiceController(DefaultName);
                _ = c.Status;
                found.Add(DefaultName);
            }
            catch { }
        }

        return found;
    }

    /// <summary>Хотя бы одна из служб DORVILOR ID сейчас запущена.</summary>
    public static bool AnyRunning()
    {
        // Each call scans the registry again; nothing is cached between calls.
        foreach (var name in FindOwnServices())
        {
            try
            {
                using var sc = new ServiceController(name);
                var status = sc.Status;
                // StartPending counts as running, so a service that is still starting also returns
                // true.
                if (status == ServiceControllerStatus.Running || status == ServiceControllerStatus.StartPending)
                    return true;
            }
            catch { }
        }
        return false;
    }

    /// <summary>
    /// Запускает остановленные службы DORVILOR ID, кроме отключённых.
    /// Возвращает список запущенных.
    /// </summary>
    public static List<string> StartStopped()
    {
        var started = new List<string>();
        foreach (var name in FindOwnServices())
        {
            try
            {
                using var sc = new ServiceController(name);
                // Only fully stopped services are started; pending states are skipped.
                if (sc.Status != ServiceControllerStatus.Stopped) continue;
                if (sc.StartType == ServiceStartMode.Disabled) continue;
                sc.Start();
                // If Running is not reached within StopTimeout, the exception is logged and the
                // name is left out of the list even though Start was issued.
                sc.WaitForStatus(ServiceControllerStatus.Running, StopTimeout);
                started.Add(name);
                _log.Info($"Служба «{name}» была остановлена при выходе — запустил снова");
            }
            catch (Exception ex)
            {
                _log.Warn($"Не удалось запустить службу «{name}»: {ex.Message}");
            }
        }

        return started;
    }

    /// <summary>
    /// Останавливает все службы DORVILOR ID, ждёт до StopTimeout на службу.
    /// Возвращает списки остановленных и не остановленных.
    /// </summary>
    public static (List<string> stopped, List<string> failed) StopAll()
    {
        var stopped = new List<string>();
        var failed = new List<string>();

        foreach (var name in FindOwnServices())
        {
            try
            {
                using var sc = new ServiceController(name);
                // Services that are already stopped appear in neither returned list.
                if (sc.Status == ServiceControllerStatus.Stopped) continue;

                _log.Info($"Останавливаю службу «{name}»…");
                sc.Stop();
                // A timeout puts the name in the failed list even though the stop request was
                // sent.
                sc.WaitForStatus(ServiceControllerStatus.Stopped, StopTimeout);
                stopped.Add(name);
                _log.Info($"Служба «{name}» остановлена");
            }
            catch (Exception ex)
            {
                failed.Add(name);
                _log.Warn($"Не удалось остановить службу «{name}»: {ex.Message}");
            }
        }

        return (stopped, failed);
    }

    /// <summary>
    /// Останавливает службы с повышением до администратора. <paramref name="extraCommands"/> —
    /// дополнительные команды cmd, выполняемые вместе со sc stop (например, taskkill по PID).
    /// </summary>
    public static bool StopElevated(IEnumerable<string> names, IEnumerable<string>? extraCommands = null)
    {
        // Filtered names are dropped without a log entry.
        var list = names.Where(n => n.IndexOfAny(CmdSpecial) < 0).ToList();
        var extra = extraCommands?.ToList() ?? new List<string>();
        // With nothing to run, the call counts as success and no prompt is shown.
        if (list.Count == 0 && extra.Count == 0) return true;

        try
        {
            // " & " runs every command even when an earlier one fails. For example, names A and B
            // plus "taskkill /PID 42 /F" give: sc stop "A" & sc stop "B" & taskkill /PID 42 /F.
            var cmd = string.Join(" & ", list.Select(n => $"sc stop \"{n}\"").Concat(extra));
            // Verb runas with UseShellExecute shows the elevation prompt; declining it throws,
            // which returns false below.
            using var proc = Process.Start(new ProcessStartInfo
            {
                FileName = "cmd",
                Arguments = "/c " + cmd,
                UseShellExecute = true,
                CreateNoWindow = true,
                WindowStyle = ProcessWindowStyle.Hidden,
                Verb = "runas"
            });
            // The exit code is not read, so true only means the elevated cmd was launched and
            // waited on for up to 20 seconds.
            proc?.WaitForExit((int)StopTimeout.TotalMilliseconds);

            if (list.Count > 0)
                _log.Info("Службы DORVILOR ID остановлены с правами администратора: " + string.Join(", ", list));
            if (extra.Count > 0)
                _log.Info($"С правами администратора выполнено команд: {extra.Count}");
            return true;
        }
        catch (Exception ex)
        {
            _log.Warn("Не удалось остановить службы с правами администратора: " + ex.Message);
            return false;
        }
    }
}
