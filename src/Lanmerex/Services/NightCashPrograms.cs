using System.Diagnostics;
using System.Management;
using System.Runtime.InteropServices;
using System.Text;

namespace Lanmerex.Services;

/// <summary>Закрытие кассовых программ перед ночными работами и их запуск обратно.</summary>
/// <remarks>
/// Закрываются только процессы из <see cref="CashProcessPatterns"/> в сеансе этого процесса.
/// Программы из <see cref="NoRestartPrefixes"/> закрываются, но обратно не запускаются.
/// </remarks>
public static class NightCashPrograms
{
    /// <summary>Сколько ждать мягкого закрытия.</summary>
    public static readonly TimeSpan GracefulWait = TimeSpan.FromSeconds(20);

    /// <summary>
    /// Чем узнаётся процесс: начало имени файла (без учёта регистра) и как
    /// зовётся в журнале.
    /// </summary>
    internal static readonly (string Prefix, string Display)[] CashProcessPatterns =
    [
        ("1cv8",            "1С:Предприятие"),
        ("1cestart",        "1С:Предприятие (запуск)"),
        ("frontol",         "Frontol"),
        ("xpos",            "Frontol xPOS"),
        ("dto",             "Драйвер торгового оборудования АТОЛ"),
        ("dpos",            "платёжный драйвер кассы (dpos)"),
        ("iikofront",       "iikoFront"),
        ("rk7",             "r_keeper 7"),
        ("tillypad",        "Tillypad"),
        ("domino",          "Домино"),
        ("fptr10",          "Тест драйвера ККТ"),            // не перезапускаем: см. NoRestartPrefixes
        ("Norlalor.Cashier",    "Додо Кассир"),
        ("NorlalorCashier",     "Додо Кассир"),
        ("dodocash",        "Додо Кассир"),
        ("Norlalor.Kiosk",      "Додо Киоск"),
        ("NorlalorKiosk",       "Додо Киоск"),
        ("dodokiosk",       "Додо Киоск"),
    ];

    /// <summary>
    /// Программы, которые только закрываем, но обратно не запускаем.
    /// </summary>
    private static readonly string[] NoRestartPrefixes = ["fptr10", "dto"];

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern IntPtr OpenProcess(uint access, bool inherit, int pid);

    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool QueryFullProcessImageName(IntPtr process, int flags, StringBuilder name, ref int size);

    [DllImport("kernel32.dll")]
    private static extern bool CloseHandle(IntPtr handle);

    private const uint PROCESS_QUERY_LIMITED_INFORMATION = 0x1000;

    /// <summary>
    /// Закрывает всё, что похоже на кассовую программу, и возвращает список закрытых
    /// (путь + аргументы) — чтобы <see cref="RestartAll"/> запустил их так же.
    /// </summary>
    public static async Task<IReadOnlyList<ClosedCashProgram>> CloseAllAsync(Action<string> log, CancellationToken ct)
    {
        // Only matching processes in this process's session are returned; this process itself,
        // session 0 and other users' sessions are left out.
        var found = FindInCurrentSession(log);
        if (found.Count == 0)
        {
            log("кассовых программ не запущено.");
            return [];
        }

        // Дочерние процессы закрываем, но обратно не запускаем: их поднимет родитель.
        // Одинаковые (тот же файл и те же аргументы) запускаем обратно один раз.
        var pids = found.Select(f => f.Pid).ToHashSet();
        // The restart list is built before anything is closed, because parent ids and command
        // lines can't be read once the processes are gone. Children of a process also being closed
        // are skipped, as are entries with no known path. Duplicates are grouped by lower-cased
        // path plus full command line, so two copies with identical arguments come back once.
        var toRestart = found
            .Where(f => !pids.Contains(f.ParentPid) && !string.IsNullOrEmpty(f.ExePath))
            // dto и fptr10 — только закрываем.
            .Where(f => !NoRestartPrefixes.Any(p => f.Name.StartsWith(p, StringComparison.OrdinalIgnoreCase)))
            .GroupBy(f => (Path: f.ExePath.ToLowerInvariant(), Args: (f.CommandLine ?? "").ToLowerInvariant()))
            .Select(g => g.First())
            .Select(f => new ClosedCashProgram(
                f.Display, f.Name, f.ExePath, ExtractArguments(f.CommandLine, f.ExePath),
                Path.GetDirectoryName(f.ExePath) ?? ""))
            .ToList();

        log("закрываю " + string.Join(", ", found.Select(f => $"{f.Name} (pid {f.Pid})")));

        // 0) Сначала просим закрыться по-хорошему: закрываем главное окно.
        foreach (var f in found)
        {
            try
            {
                // The process may already have exited since listing; the exception is swallowed.
                // CloseMainWindow only posts a close request, and a process with no main window
                // ignores it, waits out the grace period and is then killed.
                using var live = Process.GetProcessById(f.Pid);
                live.CloseMainWindow();
            }
            catch { }
        }

        // 1) Даём время сохраниться и закрыться саму.
        var until = DateTime.UtcNow + GracefulWait;
        // Polls every 500 ms for up to GracefulWait (20 s). Cancellation throws out of the method,
        // so nothing is force-closed and the caller gets no restart list.
        while (DateTime.UtcNow < until && found.Any(f => IsAlive(f.Pid)))
            await Task.Delay(500, ct).ConfigureAwait(false);

        // 2) Что не ушло — добиваем. Это единственное, что обрывает работу насильно, и
        //    в журнале об этом написано явно.
        foreach (var f in found.Where(f => IsAlive(f.Pid)))
        {
            try
            {
                using var p = Process.GetProcessById(f.Pid);
                // Kill(true) ends the whole process tree, not just the matched process.
                p.Kill(true);
                p.WaitForExit(5000);
                log($"{f.Name} (pid {f.Pid}) закрыт принудительно.");
            }
            catch (Exception ex)
            {
                log($"{f.Name} (pid {f.Pid}) закрыть не удалось: {ex.Message}");
            }
        }

        // Дадим файлам освободиться, прежде чем их перезапускать и накатывать.
        await Task.Delay(2000, ct).ConfigureAwait(false);
        // This holds only the top-level entries computed above, not everything that was closed.
        return toRestart;
    }

    /// <summary>
    /// Запускает закрытые программы обратно.
    /// </summary>
    /// <remarks>
    /// Если этот процесс повышен, программа без аргументов запускается через explorer,
    /// чтобы она не унаследовала права администратора.
    /// </remarks>
    public static void RestartAll(IReadOnlyList<ClosedCashProgram> programs, Action<string> log)
    {
        foreach (var p in programs)
        {
            try
            {
                // The file may have been moved or replaced during the night, so it is checked
                // right before starting.
                if (!File.Exists(p.ExePath))
                {
                    log($"{p.DisplayName} — файл не найден, не запускаю: {p.ExePath}");
                    continue;
                }

                ProcessStartInfo info;
                // Explorer receives only the path, so only programs without arguments can take
                // this route. Programs with arguments start directly and inherit this process's
                // rights.
                if (ElevationService.IsElevated && p.Arguments.Length == 0 && ExplorerLauncher.IsRunning())
                {
                    // Явный путь к explorer.exe в каталоге Windows, а не поиск по PATH.
                    info = new ProcessStartInfo(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "explorer.exe"), "\"" + p.ExePath + "\"")
                    {
                        UseShellExecute = false,
                        WorkingDirectory = p.WorkingDirectory,
                    };
                    Process.Start(info)?.Dispose();
                }
                else
                {
                    info = new ProcessStartInfo(p.ExePath, p.Arguments)
                    {
                        UseShellExecute = true,
                        WorkingDirectory = p.WorkingDirectory,
                    };
                    Process.Start(info)?.Dispose();
                }
                log($"{p.DisplayName} запущен обратно ({p.ExePath} {p.Arguments}).");
            }
            catch (Exception ex)
            {
                log($"{p.DisplayName} — не удалось запустить обратно: {ex.Message}");
            }
        }
    }

    /// <summary>
    /// Ищет кассовые программы в сеансе этого процесса.
    /// </summary>
    /// <remarks>
    /// Процессы сеанса 0 (службы) и других сеансов пользователей не трогаются.
    /// </remarks>
    private static List<Found> FindInCurrentSession(Action<string> log)
    {
        var found = new List<Found>();
        var self = Environment.ProcessId;
        // -1 means the session is unknown; then only the session-0 check filters processes.
        int mySession;
        try { mySession = Process.GetCurrentProcess().SessionId; }
        catch { mySession = -1; }

        // Parent pid and command line come from WMI because Process does not expose them. If WMI
        // fails, the map stays empty. Entries then get parent 0 and a null command line, and
        // restart without arguments.
        var wmi = new Dictionary<int, (int Parent, string? CommandLine, string? ExecutablePath)>();
        try
        {
            using var searcher = new ManagementObjectSearcher("SELECT ProcessId, ParentProcessId, CommandLine, ExecutablePath FROM Win32_Process");
            foreach (ManagementObject o in searcher.Get())
            {
                using (o)
                {
                    var pid = Convert.ToInt32(o["ProcessId"]);
                    wmi[pid] = (Convert.ToInt32(o["ParentProcessId"]), o["CommandLine"] as string, o["ExecutablePath"] as string);
                }
            }
        }
        catch (Exception e) { log($"WMI недоступен ({e.Message}) — программы закрою, но перезапуск может не сработать."); }

        Process[] all;
        try { all = Process.GetProcesses(); }
        catch (Exception e) { log($"список процессов не получен: {e.Message}"); return found; }

        foreach (var p in all)
        using (p)
        {
            try
            {
                // This process is never closed, even if its name matches a prefix.
                if (p.Id == self) continue;
                var name = p.ProcessName ?? "";
                // The first matching entry in array order supplies the display name.
                var pattern = CashProcessPatterns.FirstOrDefault(x => name.StartsWith(x.Prefix, StringComparison.OrdinalIgnoreCase));
                // A default tuple with a null Prefix means no pattern matched.
                if (pattern.Prefix is null) continue;

                if (p.SessionId == 0)
                {
                    log($"{name} — служба Windows, не трогаю.");
                    continue;
                }
                if (mySession >= 0 && p.SessionId != mySession)
                {
                    log($"{name} — в другом сеансе пользователя, не трогаю.");
                    continue;
                }

                // On a miss the tuple stays default: parent 0, null command line and path.
                wmi.TryGetValue(p.Id, out var info);
                found.Add(new Found
                {
                    Pid = p.Id,
                    ParentPid = info.Parent,
                    Name = name,
                    Display = pattern.Display,
                    ExePath = info.ExecutablePath ?? TryGetImagePath(p.Id),
                    CommandLine = info.CommandLine,
                });
            }
            catch { }
        }
        return found;
    }

    private sealed class Found
    {
        public int Pid { get; init; }
        public int ParentPid { get; init; }
        public string Name { get; init; } = "";
        public string Display { get; init; } = "";
        public string? ExePath { get; init; }
        public string? CommandLine { get; init; }
    }

    private static bool IsAlive(int pid)
    {
        // Any failure, including a pid that no longer exists, counts as not running.
        try { using var p = Process.GetProcessById(pid); return !p.HasExited; }
        catch { return false; }
    }

    /// <summary>
    /// Аргументы из командной строки процесса: всё после пути к файлу.
    /// </summary>
    internal static string ExtractArguments(string? commandLine, string exePath)
    {
        var cl = (commandLine ?? "").Trim();
        if (cl.Length == 0) return "";
        // Example: "C:\a b\x.exe" /p 1 gives /p 1. An opening quote with no closing quote gives an
        // empty string.
        if (cl[0] == '"')
        {
            var close = cl.IndexOf('"', 1);
            return close < 0 ? "" : cl[(close + 1)..].Trim();
        }
        // Example: C:\x\y.exe -z gives -z when the path matches case-insensitively.
        if (cl.StartsWith(exePath, StringComparison.OrdinalIgnoreCase))
            return cl[exePath.Length..].Trim();

        // Fallback: everything after the first space, or empty when there is none.
        var space = cl.IndexOf(' ');
        return space < 0 ? "" : cl[(space + 1)..].Trim();
    }

    /// <summary>Полный путь к исполняемому файлу процесса — с минимальными правами доступа.</summary>
    internal static string? TryGetImagePath(int pid)
    {
        // Достаточно права на чтение сведений об образе, без чтения памяти процесса.
        var handle = OpenProcess(PROCESS_QUERY_LIMITED_INFORMATION, false, pid);
        if (handle == IntPtr.Zero) return null;
        try
        {
            // On success, size is updated to the number of characters written. A path longer than
            // 1024 characters makes the call fail, and null is returned.
            var sb = new StringBuilder(1024);
            int size = sb.Capacity;
            return QueryFullProcessImageName(handle, 0, sb, ref size) ? sb.ToString(0, size) : null;
        }
        finally
        {
            // The handle is released even if the query throws.
            CloseHandle(handle);
        }
    }
}
