using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using Microsoft.Win32;

namespace Lanmerex.Services;

/// <summary>
/// Запуск Проводника — оболочки Windows с панелью задач.
/// <para>
/// Если в реестре оболочкой прописан не Проводник, на время запуска значение
/// Winlogon\Shell в пользовательском улье подменяется на explorer.exe, а после запуска
/// возвращается обратно (маркер подмены хранится в папке флагов).
/// </para>
/// <para>
/// Перед запуском снимаются процессы explorer.exe текущей сессии без оболочки —
/// иначе новый запуск выходит тихо, а панель задач не появляется.
/// </para>
/// </summary>
public static class ExplorerLauncher
{
    /// <summary>Ключ реестра с настройкой оболочки входа.</summary>
    private const string WinlogonKey = @"Software\Microsoft\Windows NT\CurrentVersion\Winlogon";

    /// <summary>Значение маркера, если откатывать было нечего (оболочки в пользовательском улье не было).</summary>
    private const string NoShellMarker = "<none>";

    [DllImport("user32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern IntPtr FindWindow(string lpClassName, string? lpWindowName);

    [DllImport("user32.dll")]
    private static extern IntPtr GetShellWindow();

    /// <summary>Есть ли на экране оболочка Проводника.</summary>
    public static bool IsRunning() => ShellPresent();

    /// <summary>
    /// Запускает Проводник и ждёт появления панели задач.
    /// </summary>
    public static async Task<(bool ok, string message)> StartAsync(Action<string> log)
    {
        // When a shell window already exists, no process is killed and the registry is not
        // changed.
        if (ShellPresent()) return (true, "Проводник уже запущен на кассе (панель задач на месте).");

        var windowsDir = Environment.GetFolderPath(Environment.SpecialFolder.Windows);
        var explorerPath = Path.Combine(windowsDir, "explorer.exe");
        if (!File.Exists(explorerPath))
            return (false, $"не найден {explorerPath}.");

        // Проводники сессии без оболочки мешают новому запуску — снимаем их.
        var steps = new System.Collections.Generic.List<string>();
        // This runs only when no shell window was found, so every explorer.exe in this session is
        // treated as shell-less and killed.
        var stray = KillStrayExplorers(log);
        if (stray > 0) steps.Add($"снято окон Проводника без оболочки: {stray}");

        // Какая оболочка прописана: в HKCU — приоритетнее, затем в HKLM.
        var configuredShell = ConfiguredShell(out var fromUserHive);
        // This is set only after TrySetUserShell has written both the marker and the registry, so
        // the finally block restores only a change that was actually made.
        var shellOverridden = false;
        string? previousUserShell = null;
        // The override happens only when a non-empty shell without "explorer" is configured. An
        // empty result, meaning unset or unreadable in both hives, leaves the registry alone.
        if (configuredShell.Length > 0 && !configuredShell.Contains("explorer", StringComparison.OrdinalIgnoreCase))
        {
            steps.Add($"оболочкой в реестре прописан «{configuredShell}»{(fromUserHive ? " (HKCU)" : " (HKLM)")}");
            // The override is always written to HKCU, even when the other shell came from HKLM,
            // because the HKCU value is read first.
            if (TrySetUserShell("explorer.exe", out previousUserShell, log))
            {
                shellOverridden = true;
                steps.Add("на время запуска подменён на explorer.exe");
            }
            else steps.Add("подменить не удалось — Проводник может открыться окном папки");
        }

        var rights = ElevationService.IsElevated
            ? "с правами администратора"
            : "без прав администратора (агент запущен без них)";
        log($"Запускаю Проводник {rights}: {explorerPath}");

        bool shellUp;
        try
        {
            // If the launch fails, the method returns early, but the finally block still restores
            // the shell.
            try
            {
                var psi = new System.Diagnostics.ProcessStartInfo
                {
                    FileName = explorerPath,
                    WorkingDirectory = windowsDir,
                    UseShellExecute = false,
                };
                using var _ = System.Diagnostics.Process.Start(psi);
            }
            catch (Exception ex)
            {
                _log.Warn($"Проводник не запустился: {ex.Message}");
                return (false, $"не удалось запустить Проводник: {ex.Message}");
            }

            // До 10 с ждём появления оболочки.
            for (var i = 0; i < 20 && !ShellPresent(); i++) await Task.Delay(TimeSpan.FromMilliseconds(500));

            // The check runs once more after the loop, since the loop can stop right after its
            // last delay.
            shellUp = ShellPresent();
        }
        finally
        {
            // Откат подмены — всегда.
            if (shellOverridden) RestoreUserShell(previousUserShell, log);
        }

        var trail = steps.Count > 0 ? $" ({string.Join("; ", steps)})" : "";

        if (!shellUp)
        {
            _log.Warn($"Проводник запущен, но панель задач не появилась{trail}");
            return (false, $"Проводник запущен, но панель задач так и не появилась{trail}.");
        }
        _log.Info($"Проводник запущен {rights}{trail}");
        return (true, $"Проводник запущен {rights}{trail}.");
    }

    /// <summary>Служебные окна оболочки: панель задач (<c>Shell_TrayWnd</c>) либо рабочий стол оболочки.</summary>
    private static bool ShellPresent()
    {
        try
        {
            // Either the taskbar window or the shell desktop window counts as a running shell.
            return FindWindow("Shell_TrayWnd", null) != IntPtr.Zero || GetShellWindow() != IntPtr.Zero;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Снимает процессы explorer.exe текущей сессии — иначе новый запуск выходит тихо,
    /// а панель задач не появляется.
    /// </summary>
    private static int KillStrayExplorers(Action<string> log)
    {
        int sessionId;
        // If the session id cannot be read, nothing is killed, so processes in other sessions are
        // never touched.
        try { sessionId = System.Diagnostics.Process.GetCurrentProcess().SessionId; }
        catch { return 0; }

        var killed = 0;
        var all = System.Diagnostics.Process.GetProcessesByName("explorer");
        try
        {
            foreach (var candidate in all)
            {
                try
                {
                    if (candidate.SessionId != sessionId) continue;
                    log($"explorer.exe (PID {candidate.Id}) без панели задач — снимаю, иначе оболочка не поднимется");
                    candidate.Kill();
                    // The wait is up to 3 s per process, so the new explorer does not start while
                    // an old one is still exiting. A process is counted even if it did not exit
                    // within the wait.
                    candidate.WaitForExit(3000);
                    killed++;
                }
                catch (Exception ex)
                {
                    log($"  не снялся explorer.exe (PID {candidate.Id}): {ex.Message}");
                }
            }
        }
        finally
        {
            // Every Process object is disposed, including the skipped ones.
            foreach (var p in all) p.Dispose();
        }
        return killed;
    }

    /// <summary>Какая оболочка прописана: сначала в пользовательском улье, затем в машинном.</summary>
    private static string ConfiguredShell(out bool fromUserHive)
    {
        fromUserHive = false;
        try
        {
            using var userKey = Registry.CurrentUser.OpenSubKey(WinlogonKey);
            var fromUser = userKey?.GetValue("Shell") as string;
            if (!string.IsNullOrWhiteSpace(fromUser))
            {
                fromUserHive = true;
                // The value is trimmed, and a whitespace-only value counts as unset.
                return fromUser.Trim();
            }

            using var machineKey = Registry.LocalMachine.OpenSubKey(WinlogonKey);
            var fromMachine = machineKey?.GetValue("Shell") as string;
            return string.IsNullOrWhiteSpace(fromMachine) ? "" : fromMachine.Trim();
        }
        catch
        {
            return "";
        }
    }

    /// <summary>
    /// Маркер подмены оболочки переживает падение процесса: по нему при следующем старте
    /// прежнее значение Winlogon\Shell возвращается на место.
    /// </summary>
    private static string ShellMarkerPath
    {
        get
        {
            // Characters that are invalid in file names are removed, so each user name maps to its
            // own marker file.
            var safeName = string.Concat(Environment.UserName.Split(Path.GetInvalidFileNameChars()));
            return AppPaths.Flag($"shell-override-{safeName}.marker");
        }
    }

    private static bool TrySetUserShell(string shell, out string? previous, Action<string> log)
    {
        previous = null;
        try
        {
            using var key = Registry.CurrentUser.CreateSubKey(WinlogonKey, true);
            if (key == null) return false;
            // This is null when the value is absent or not a string, and null is written to the
            // marker as NoShellMarker.
            previous = key.GetValue("Shell") as string;
            // Без маркера подмену не делаем: иначе вернуть будет нечем.
            try
            {
                AppPaths.EnsureDataDirectory(grantUsersWrite: false);
                // The marker is written before the registry, so a crash between the two leaves a
                // marker but never an unrecorded override.
                File.WriteAllText(ShellMarkerPath, previous ?? NoShellMarker);
            }
            catch (Exception mex)
            {
                log($"Не удалось записать маркер подмены оболочки — подмену не делаю: {mex.Message}");
                return false;
            }
            key.SetValue("Shell", shell, RegistryValueKind.String);
            log($"Winlogon\\Shell (HKCU): «{previous ?? "<нет>"}» → «{shell}» на время запуска");
            return true;
        }
        catch (Exception ex)
        {
            log($"Не удалось подменить Winlogon\\Shell: {ex.Message}");
            return false;
        }
    }

    private static void RestoreUserShell(string? previous, Action<string> log)
    {
        try
        {
            using var key = Registry.CurrentUser.OpenSubKey(WinlogonKey, true);
            if (key == null) return;
            // Null means HKCU had no value before, and deleting it lets the HKLM setting apply
            // again.
            if (previous == null) key.DeleteValue("Shell", throwOnMissingValue: false);
            else key.SetValue("Shell", previous, RegistryValueKind.String);
            log($"Winlogon\\Shell (HKCU) возвращён: «{previous ?? "<нет>"}»");
            // The marker is removed only after the registry has been restored. If restoring
            // throws, the marker stays for RestoreShellIfLeftOver.
            try { File.Delete(ShellMarkerPath); } catch (Exception rex) { _log.Warn($"Не удалось удалить маркер подмены оболочки: {rex.Message}"); }
        }
        catch (Exception ex)
        {
            _log.Warn($"Не удалось вернуть Winlogon\\Shell после запуска Проводника: {ex.Message}");
            log($"Не удалось вернуть Winlogon\\Shell: {ex.Message}");
        }
    }

    /// <summary>
    /// Если прошлый запуск не вернул подмену оболочки, возвращает прежнее значение.
    /// Если в HKCU\Winlogon\Shell прописан explorer.exe — значение восстанавливается по маркеру;
    /// иначе реестр не трогается. Маркер в обоих случаях удаляется.
    /// </summary>
    public static void RestoreShellIfLeftOver()
    {
        try
        {
            var marker = ShellMarkerPath;
            if (!File.Exists(marker)) return;
            var previous = File.ReadAllText(marker).Trim();
            var restore = previous == NoShellMarker ? null : previous;
            using var key = Registry.CurrentUser.OpenSubKey(WinlogonKey, true);
            var current = (key?.GetValue("Shell") as string)?.Trim() ?? "";
            // The old value is restored only while explorer.exe is still set. A value changed by
            // someone else since then is kept.
            if (key != null && current.Equals("explorer.exe", StringComparison.OrdinalIgnoreCase))
            {
                if (restore == null) key.DeleteValue("Shell", throwOnMissingValue: false);
                else key.SetValue("Shell", restore, RegistryValueKind.String);
                _log.Warn($"Прошлый запуск не вернул Winlogon\\Shell после запуска Проводника — возвращаю «{restore ?? "<нет>"}»");
            }
            else _log.Info("Найден маркер подмены оболочки, но Shell уже не explorer.exe — маркер снят, реестр не трогаю");
            // A read or registry error skips this delete, so the marker is checked again on the
            // next run.
            File.Delete(marker);
        }
        catch (Exception ex)
        {
            _log.Warn($"Проверка маркера подмены оболочки не удалась: {ex.Message}");
        }
    }

    private static readonly LogService _log = LogService.Instance;
}
