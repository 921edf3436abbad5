namespace Lanmerex.Services;

/// <summary>
/// Работы агента и службы — очередь. Общий семафор: одна работа за раз.
/// Меж-процессная сторона: каждая работа выставляет файл-метку занятости, чтобы
/// агент и служба не начинали свои работы одновременно.
/// </summary>
public static class AgentJobs
{
    /// <summary>Метка больше этого возраста считается брошенной (обновляется каждые 30 с).</summary>
    public static readonly TimeSpan FlagMaxAge = TimeSpan.FromMinutes(2);
    /// <summary>
    /// The flag is rewritten every 30 s against a 2-minute age limit, so up to three missed writes
    /// still leave a live flag fresh.
    /// </summary>
    private static readonly TimeSpan FlagRefresh = TimeSpan.FromSeconds(30);
    /// <summary>
    /// After 30 minutes of waiting, the job starts even if the other side's flag is still fresh.
    /// </summary>
    private static readonly TimeSpan OtherSideMaxWait = TimeSpan.FromMinutes(30);
    private static readonly LogService _log = LogService.Instance;

    // Меж-процессная сторона: агент и служба не должны работать одновременно.
    // Правило: своя сторона не начинает, пока ДРУГАЯ сторона работает.
    private const string AgentFlagName = "agent-busy.flag";
    private const string ServiceFlagName = "service-busy.flag";
    /// <summary>
    /// This is read on every flag access, so UseServiceFlag must run before the first RunAsync.
    /// Otherwise the service would write the agent's flag.
    /// </summary>
    private static string _ownFlagName = AgentFlagName;
    private static string OwnFlagPath => AppPaths.Flag(_ownFlagName);
    private static string OtherFlagPath =>
        AppPaths.Flag(_ownFlagName == AgentFlagName ? ServiceFlagName : AgentFlagName);

    /// <summary>Служба ставит свой флаг (в агенте флаг агента уже по умолчанию).</summary>
    public static void UseServiceFlag() => _ownFlagName = ServiceFlagName;

    private static readonly SemaphoreSlim _gate = new(1, 1);

    // «Сейчас выполняется» и очередь ждущих — для строки состояния и проверки очереди.
    private static readonly object _sync = new();
    private static string _currentTitle;
    private static string _currentKey;
    private static readonly List<string> _waiting = new();
    private static System.Threading.Timer _flagTimer;

    /// <summary>Сейчас выполняется какая-то работа в этом процессе.</summary>
    public static bool IsBusy => _currentTitle != null;

    /// <summary>Работа с таким ключом уже выполняется или стоит в очереди.</summary>
    public static bool IsQueued(string key)
    {
        lock (_sync)
        {
            return string.Equals(_currentKey, key, StringComparison.OrdinalIgnoreCase) ||
                _waiting.Contains(key, StringComparer.OrdinalIgnoreCase);
        }
    }

    /// <summary>Краткое описание занятости для строки состояния.</summary>
    public static string DescribeBusy() =>
        _currentTitle
        ?? ReadFlag(OtherFlagPath).title;

    /// <summary>Выполнить работу под общей блокировкой (семафор), с логом и перехватом ошибок.
    /// onWait: агент показывает пользователю, что работа ждёт очереди; служба ждёт тихо.</summary>
    public static async Task RunAsync(string title, string key, Func<Task> body,
        Func<string, Task> onWait = null)
    {
        // The key is listed before waiting on the gate, so IsQueued reports a job that is still
        // waiting for its turn.
        lock (_sync) { _waiting.Add(key); }
        try
        {
            // Wait(0) only tries the gate, so the wait message is logged and shown only when the
            // gate is actually held.
            if (!_gate.Wait(0))
            {
                string other = _currentTitle ?? "другая работа";
                _log.Info($"Работа «{title}» ждёт очереди: сейчас «{other}»");
                if (onWait != null) await onWait($"Ожидает очереди: на машине сейчас «{other}».");
                await _gate.WaitAsync();
            }
        }
        catch   // отмена во время ожидания очереди — снять из ждущих, наверх
        {
            lock (_sync) { _waiting.Remove(key); }
            throw;
        }
        lock (_sync) { _waiting.Remove(key); _currentTitle = title; _currentKey = key; }
        // The time is cut to whole seconds, matching the flag's text format, so it compares
        // exactly with the other side's parsed start. For example, 12:00:05.730 becomes 12:00:05.
        var started = new DateTime(DateTime.UtcNow.Ticks / TimeSpan.TicksPerSecond * TimeSpan.TicksPerSecond, DateTimeKind.Utc);
        try
        {
            // The own flag is written before looking at the other side, so both sides always see
            // each other and the earlier start wins.
            StartFlag(title, started);
            // Если другая сторона начала раньше — ждём, пока её метка уйдёт.
            await WaitForOtherSideAsync(title, started, onWait);
            _log.Info($"Начата работа: {title}");
            // Job errors are logged and not rethrown, so RunAsync completes normally after a
            // failed job.
            try { await body(); }
            catch (Exception ex) { _log.Error($"Работа «{title}» завершилась ошибкой", ex); }
        }
        finally
        {
            lock (_sync) { _currentTitle = null; _currentKey = null; }
            StopFlag();
            _log.Info($"Работа завершена: {title}");
            // The gate is released last. Released earlier, the next job's fresh flag could be
            // deleted by this StopFlag.
            _gate.Release();
        }
    }

    private static async Task WaitForOtherSideAsync(string title, DateTime started, Func<string, Task> onWait)
    {
        var deadline = DateTime.UtcNow + OtherSideMaxWait;
        var told = false;
        while (DateTime.UtcNow < deadline)
        {
            var (other, otherStarted) = ReadFlag(OtherFlagPath);
            if (other == null) return;                                  // другая сторона закончила
            // If both starts fall in the same second, the agent proceeds and the service waits.
            // Without this tie rule, both sides would wait until the deadline.
            if (started < otherStarted || (started == otherStarted && _ownFlagName == AgentFlagName)) return;   // другая сторона начала позже (при равенстве агент первый)
            if (!told) { told = true; _log.Info($"Работа «{title}» ждёт другую сторону: «{other}»"); if (onWait != null) await onWait("Ожидает очереди: на машине сейчас «" + other + "»."); }
            // The other side's flag is polled every 5 s.
            await Task.Delay(TimeSpan.FromSeconds(5));
        }
        _log.Warn($"Работа «{title}»: другая сторона занята слишком долго — начинаю всё равно");
    }

    private static void StartFlag(string title, DateTime started)
    {
        WriteFlag(title, started);
        _flagTimer?.Dispose();
        // The timer rewrites the flag only while a job is running here. Any previous timer is
        // disposed first, so only one timer refreshes the file.
        _flagTimer = new System.Threading.Timer(_ => { if (IsBusy) WriteFlag(title, started); },
            null, FlagRefresh, FlagRefresh);
    }

    private static void StopFlag()
    {
        _flagTimer?.Dispose();
        _flagTimer = null;
        try
        {
            var own = OwnFlagPath;
            if (File.Exists(own)) File.Delete(own);
        }
        catch (Exception ex) { _log.Warn("Не удалось снять метку занятости: " + ex.Message); }
    }

    private static void WriteFlag(string title, DateTime startedUtc)
    {
        try
        {
            AppPaths.EnsureDataDirectory(false);
            File.WriteAllText(OwnFlagPath,
                $"{startedUtc:yyyy-MM-dd HH:mm:ss}|{title}{Environment.NewLine}" +
                $"Пока метка свежая, вторая сторона (агент или служба) свою работу не начинает.{Environment.NewLine}",
                System.Text.Encoding.UTF8);
        }
        catch (Exception ex) { _log.Warn("Не удалось поставить метку занятости: " + ex.Message); }
    }

    private static (string title, DateTime started) ReadFlag(string path)
    {
        try
        {
            var info = new FileInfo(path);
            // A missing flag, or one not rewritten for over 2 minutes, counts as no work on the
            // other side, so a crashed process cannot block for good.
            if (!info.Exists || DateTime.UtcNow - info.LastWriteTimeUtc > FlagMaxAge) return (null, default);
            // The first line is "start|title". Splitting into at most 2 parts keeps any '|' inside
            // the title.
            var fields = (File.ReadLines(path, System.Text.Encoding.UTF8).FirstOrDefault() ?? "").Split('|', 2);
            var title = fields.Length > 1 && fields[1].Trim().Length > 0 ? fields[1].Trim() : "работа на машине";
            // Время начала — в той же инвариантной UTC-форме, что при записи.
            DateTime.TryParseExact(fields[0].Trim(), "yyyy-MM-dd HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.AssumeUniversal | System.Globalization.DateTimeStyles.AdjustToUniversal, out var started);
            // If the start does not parse, it stays DateTime.MinValue. The other side then counts
            // as earlier, and this side waits.
            return (title, started);
        }
        catch { return (null, default); }
    }

    /// <summary>Убрать метку своей стороны.</summary>
    public static void ClearOwnFlag() { try { var own = OwnFlagPath; if (File.Exists(own)) File.Delete(own); } catch { } }
}
