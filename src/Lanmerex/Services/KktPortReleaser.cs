using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace Lanmerex.Services;

/// <summary>
/// Команда «освободить порт ККМ» — снять с кассы программы, которые держат серийный порт ККТ
/// (Додо Кассир, Додо Киоск, тест драйвера), чтобы с ККТ мог работать агент.
///
/// Закрываем не жёстко, а сначала просим окно закрыться — ровно как пользователь крестиком
/// (CloseMainWindow), даём время себя закрыться, и только потом, если что-то
/// осталось, снимаем принудительно.
/// </summary>
public static class KktPortReleaser
{
    /// <summary>Сколько ждём, пока программа закроется сама, перед принудительным снятием.</summary>
    private static readonly TimeSpan GracefulWait = TimeSpan.FromSeconds(8);

    /// <summary>
    /// One shared logger for the engineer-facing report lines and the agent log.
    /// </summary>
    private static readonly LogService _log = LogService.Instance;

    /// <summary>
    /// Guards _toRestore: a connect can record programs while a closed session is already restoring
    /// them.
    /// </summary>
    private static readonly object _restoreLock = new();

    /// <summary>Закрытые программы, которые нужно поднять обратно: имя и путь к файлу.</summary>
    private static readonly List<(string Who, string Path)> _toRestore = new();

    /// <summary>Имя киоска в отчётах.</summary>
    private const string KioskName = "Додо Киоск";

    /// <summary>Имя кассира в отчётах.</summary>
    private const string CashierName = "Додо Кассир";

    /// <summary>Тест драйвера ККТ (DtoTest / fptr10): его окно тоже держит серийный порт ККТ.</summary>
    private const string DriverTestMask = "^(fptr10|DTO10|DtoTest)";

    /// <summary>
    /// Закрыть программы, занимающие порт ККМ. При restoreLater закрытые кассир и киоск запоминаются
    /// для <see cref="RestoreClosedAsync"/>.
    /// Возвращает, что закрыли, — для отчёта.
    /// </summary>
    public static async Task<IReadOnlyList<string>> CloseHoldersAsync(
        Action<string> log, string? what = null, bool restoreLater = false)
    {
        // Holds friendly names without repeats, so two processes of the cashier appear in the
        // report once.
        var closed = new List<string>();
        try
        {
            // Одна явная цель (например driver) закрывает только её. Без цели — все, кто держит порт.
            var mask = HoldersMask(what);
            var running = FindHolders(mask);

            // Paths are recorded before anything is closed, because the exe path can only be read
            // from a live process.
            if (restoreLater)
            {
                RememberForRestore(running);
            }

            if (running.Count == 0)
            {
                log(what is null or "" or "all"
                    ? "Порт кассы свободен: программ, держащих ККМ, не запущено."
                    : $"«{TargetName(what)}» на кассе не запущен.");

                // Маска могла пройти мимо нужного процесса — перечислим похожие по имени.
                var similar = FindSimilar();
                if (similar.Count > 0)
                {
                    var line = $"похожие процессы, не попавшие под маску: {string.Join(", ", similar)}";
                    log(line);
                    _log.Info($"ККМ: {line} (маска: {mask})");
                }

                return closed;
            }

            // CloseMainWindow only posts a close request and does not wait, so all holders get the
            // request before the single shared wait.
            foreach (var p in running)
            {
                var name = FriendlyName(p);
                if (!closed.Contains(name))
                {
                    closed.Add(name);
                }
                log($"Закрываю «{name}» ({ProcessMatcher.Describe(p)}, PID {p.Id})");
                try
                {
                    // Как нажатие крестика: окно получает команду Close, программа закрывается сама.
                    p.CloseMainWindow();
                }
                catch
                {
                    // окна нет — ждём завершения, дальше снимем принудительно
                }
            }

            // Даём им время закрыться штатно, не рвём сразу.
            await Task.Delay(GracefulWait);

            // The holders are looked up again with the same mask, so only those still running
            // after the wait are killed. A holder that started during the wait is killed too.
            foreach (var p in FindHolders(mask))
            {
                try
                {
                    _log.Warn($"ККМ: «{p.ProcessName}» не закрылся сам — снимаю (PID {p.Id})");
                    log($"  принудительно: {p.ProcessName} (PID {p.Id})");
                    // The whole tree is killed so that child processes of the holder do not keep
                    // the port open.
                    p.Kill(entireProcessTree: true);
                }
                catch (Exception ex)
                {
                    log($"  не снялся {p.ProcessName}: {ex.Message}");
                }
            }

            // Порт отпускается не мгновенно: даём запаса, чтобы следующий вызов ККМ открыл порт.
            await Task.Delay(TimeSpan.FromSeconds(2));

            _log.Info($"ККМ: освобождён порт кассы, закрыто — {string.Join(", ", closed)}");
        }
        catch (Exception ex)
        {
            _log.Warn($"Не удалось освободить порт кассы: {ex.Message}");
            log($"CloseHolders EX: {ex.Message}");
        }

        return closed;
    }

    /// <summary>
    /// Запоминает закрываемых кассира и киоск, чтобы после работы с ККМ поднять их обратно.
    /// Тест драйвера не восстанавливается.
    /// </summary>
    private static void RememberForRestore(IEnumerable<System.Diagnostics.Process> running)
    {
        lock (_restoreLock)
        {
            foreach (var p in running)
            {
                var who = FriendlyName(p);
                // Only the cashier and kiosk are brought back. The driver test and other holders
                // are not.
                if (who != CashierName && who != KioskName)
                {
                    continue;
                }

                // A process whose path cannot be read is not remembered. Paths are compared
                // case-insensitively, so repeated connects never queue the same file twice.
                var path = ProcessMatcher.TryGetExePath(p);
                if (path is not null
                    && !_toRestore.Any(r => r.Path.Equals(path, StringComparison.OrdinalIgnoreCase)))
                {
                    _toRestore.Add((who, path));
                }
            }
        }
    }

    /// <summary>
    /// Поднимает обратно то, что <see cref="RememberForRestore"/> запомнил.
    /// Возвращает, кого подняли.
    /// </summary>
    public static async Task<IReadOnlyList<string>> RestoreClosedAsync(Action<string> log)
    {
        List<(string Who, string Path)> wanted;
        lock (_restoreLock)
        {
            // The list is taken and cleared under the lock, so a concurrent second call gets
            // nothing and no program is started twice. The starts themselves run outside the lock.
            wanted = _toRestore.ToList();
            _toRestore.Clear();
        }

        var started = new List<string>();
        if (wanted.Count == 0)
        {
            return started;
        }

        // Порт ККТ освобождается не мгновенно: даём драйверу время его отпустить.
        await Task.Delay(TimeSpan.FromSeconds(2));

        foreach (var (who, path) in wanted)
        {
            try
            {
                // The user or the program itself may have started it again in the meantime.
                if (IsRunning(path))
                {
                    log($"«{who}» уже запущен — повторно не поднимаю.");
                    continue;
                }

                StartAsShellUser(path);
                started.Add(who);
                log($"Поднял «{who}» ({path}).");
            }
            catch (Exception ex)
            {
                _log.Warn($"ККМ: не удалось поднять «{who}» ({path}): {ex.Message}");
                log($"Не удалось поднять «{who}»: {ex.Message}");
            }
        }

        if (started.Count > 0)
        {
            _log.Info($"ККМ: после работы с кассой подняты — {string.Join(", ", started)}");
        }

        return started;
    }

    /// <summary>Запущен ли процесс из этого файла, — чтобы не поднять программу второй раз.</summary>
    private static bool IsRunning(string exePath)
    {
        var running = false;
        foreach (var p in System.Diagnostics.Process.GetProcesses())
        {
            try
            {
                // After a match the loop goes on only to dispose the rest of the snapshot.
                if (!running && string.Equals(ProcessMatcher.TryGetExePath(p), exePath, StringComparison.OrdinalIgnoreCase))
                {
                    running = true;
                }
            }
            catch
            {
                // процесс ушёл между снимком списка и этим заходом
            }
            finally
            {
                // Every Process from the snapshot is disposed, including the one that matched.
                p.Dispose();
            }
        }

        return running;
    }

    /// <summary>
    /// Запускает программу в сеансе пользователя: с повышенными правами и при работающем Проводнике —
    /// через explorer.exe, иначе напрямую.
    /// </summary>
    private static void StartAsShellUser(string exePath)
    {
        // GetDirectoryName returns null for a root path. An empty working directory then leaves
        // the current one.
        var workDir = Path.GetDirectoryName(exePath) ?? "";

        // An elevated agent starting the file directly would pass its own rights on. Handing the
        // quoted path to the running explorer.exe makes the shell start it instead.
        if (ElevationService.IsElevated && ExplorerLauncher.IsRunning())
        {
            var psi = new System.Diagnostics.ProcessStartInfo(
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "explorer.exe"),
                "\"" + exePath + "\"")
            {
                UseShellExecute = false,
                WorkingDirectory = workDir
            };
            System.Diagnostics.Process.Start(psi)?.Dispose();
            return;
        }

        // When not elevated, or when there is no shell to hand over to, the file is opened
        // directly through the shell.
        var direct = new System.Diagnostics.ProcessStartInfo(exePath)
        {
            UseShellExecute = true,
            WorkingDirectory = workDir
        };
        System.Diagnostics.Process.Start(direct)?.Dispose();
    }

    /// <summary>Закрыли ли киоск среди прочего.</summary>
    public static bool KioskClosed(IReadOnlyList<string> closed) => closed.Contains(KioskName);

    /// <summary>Затрагивает ли закрытие киоск — явно или через цель kiosk / all / пустую.</summary>
    public static bool KioskInvolved(IReadOnlyList<string> closed, string? what)
        => KioskClosed(closed) || (what ?? "").Trim().ToLowerInvariant() is "kiosk" or "all" or "";

    /// <summary>
    /// Если затронут киоск, проверяет, что на кассе есть оболочка (Проводник с панелью задач),
    /// и при необходимости поднимает её. Возвращает заметку для отчёта.
    /// </summary>
    public static async Task<string> EnsureShellAsync(
        IReadOnlyList<string> closed, string? what, Action<string> log)
    {
        // Nothing is checked when the target is cashier or driver and the kiosk did not actually
        // close.
        if (!KioskInvolved(closed, what))
        {
            return "";
        }

        if (ExplorerLauncher.IsRunning())
        {
            log("Оболочка на месте: панель задач есть, Проводник запускать не нужно.");
            // The note goes to the report only if the kiosk really was closed. An untouched kiosk
            // adds nothing.
            return KioskClosed(closed) ? "Проводник на месте, экран не пустой." : "";
        }

        log("Панели задач нет — экран кассы пуст, поднимаю Проводник.");
        var (ok, note) = await ExplorerLauncher.StartAsync(log);
        return ok ? note : "Проводник не запущен: " + note;
    }

    /// <summary>
    /// Человеческое имя цели — для сообщения инженеру.
    /// Бросает <see cref="InvalidOperationException"/> на неизвестную цель.
    /// </summary>
    public static string TargetName(string? what) => (what ?? "").Trim().ToLowerInvariant() switch
    {
        "" or "all" => "программы, держащие кассу",
        "cashier" => CashierName,
        "kiosk" => KioskName,
        "driver" => "Тест драйвера ККТ",
        _ => throw new InvalidOperationException("неизвестная цель «" + (what ?? "").Trim().ToLowerInvariant() + "»: ожидается cashier, kiosk, driver или all.")
    };

    private static string HoldersMask(string? what)
    {
        // Masks come from the package list, so a missing "kkt", "cashier" or "kiosk" key makes
        // First throw.
        var packages = KktUpdaterService.BuildDefaultPackages();
        return (what ?? "").Trim().ToLowerInvariant() switch
        {
            "" or "all" => packages.First(p => p.Key == "kkt").ProcMask,
            "cashier" => packages.First(p => p.Key == "cashier").ProcMask,
            "kiosk" => packages.First(p => p.Key == "kiosk").ProcMask,
            "driver" => DriverTestMask,
            _ => throw new InvalidOperationException("неизвестная цель «" + (what ?? "").Trim().ToLowerInvariant() + "»: ожидается cashier, kiosk, driver или all.")
        };
    }

    private static List<System.Diagnostics.Process> FindHolders(string mask)
    {
        // The agent never matches itself, even if its own name fits the mask.
        var self = Environment.ProcessId;
        // The returned Process objects are not disposed here, because the caller still uses them
        // for CloseMainWindow and Kill.
        return System.Diagnostics.Process.GetProcesses()
            .Where(p =>
            {
                if (p.Id == self)
                {
                    // свой процесс не трогаем
                    return false;
                }

                try
                {
                    return ProcessMatcher.Matches(p, mask);
                }
                catch
                {
                    // процесс ушёл между снимком списка и этим заходом, или нет доступа к его имени —
                    // не закрываем
                    return false;
                }
            })
            .ToList();
    }

    /// <summary>
    /// Процессы, похожие по имени на программы ККМ, — для диагностики, когда маска ничего не нашла.
    /// </summary>
    private static List<string> FindSimilar()
    {
        var self = Environment.ProcessId;
        // Case-insensitive sorted set: repeated descriptions collapse and the hint comes out in
        // order.
        var seen = new SortedSet<string>(StringComparer.OrdinalIgnoreCase);

        foreach (var p in System.Diagnostics.Process.GetProcesses())
        {
            try
            {
                if (p.Id == self)
                {
                    continue;
                }

                // The wide pattern is used for the hint only. Nothing found by it is closed.
                if (ProcessMatcher.Matches(p, "norlalor|cash|kiosk|fptr|dto|atol|касс|киоск"))
                {
                    seen.Add(ProcessMatcher.Describe(p));
                }
            }
            catch
            {
                // процесс ушёл или недоступен — пропускаем
            }
            finally
            {
                p.Dispose();
            }
        }

        return seen.ToList();
    }

    /// <summary>Человеческое имя программы — для записи в лог.</summary>
    private static string FriendlyName(System.Diagnostics.Process p)
    {
        // The first match wins, so a name containing both "cash" and "kiosk" counts as the
        // cashier. These names decide what is restored and whether the shell check runs.
        if (ProcessMatcher.Matches(p, "cash"))
        {
            return CashierName;
        }

        if (ProcessMatcher.Matches(p, "kiosk"))
        {
            return KioskName;
        }

        if (ProcessMatcher.Matches(p, "fptr|dto|dtotest|drivertest"))
        {
            return "Тест драйвера ККТ";
        }

        // ProcessName throws once the process has exited.
        try
        {
            return p.ProcessName;
        }
        catch
        {
            return "?";
        }
    }
}
