using System.Diagnostics;
using System.Globalization;
using System.Reflection;

namespace Lanmerex.Services;

/// <summary>
/// «Ночной прогон ККТ». Раз в минуту смотрит часы: если сейчас ночное окно, настройка включена, касса не занята
/// и прогон этой ночью ещё не делали — закрывает кассовые программы, выполняет ночную команду модуля ККТ и возвращает программы.
/// Вне ночного окна раз в минуту прозванивает ККМ.
/// </summary>
public sealed class KktNightService : IDisposable
{
    private static readonly TimeSpan TickPeriod = TimeSpan.FromSeconds(60);
    private static readonly TimeSpan RetryPause = TimeSpan.FromMinutes(10);
    private static readonly TimeSpan KkmPollPeriod = TimeSpan.FromMinutes(1);
    private static readonly TimeSpan UpdateWaitBeforeShutdown = TimeSpan.FromMinutes(60);
    private const int ShutdownChecks = 3;                   // столько проверок подряд касса должна быть свободна
    private readonly LogService _log = LogService.Instance;

    private System.Threading.Timer? _timer;
    private int _ticking;
    private DateTime _lastAttempt = DateTime.MinValue;      // чтобы не повторять попытки, пока касса занята
    private string _attemptsFor = "";
    private DateTime _lastKkmPoll = DateTime.MinValue;      // прозвон приёма ОФД — не чаще раза в минуту
    private DateTime _windowSeenStart = DateTime.MinValue;
    private volatile bool _running;
    private volatile bool _shutdownRunning;

    public bool IsRunning => _running;

    /// <summary>
    /// The first tick comes 90 seconds after start, then one every minute. The task is discarded,
    /// so TickAsync must catch everything itself.
    /// </summary>
    public void Start() => _timer = new System.Threading.Timer(_ => _ = TickAsync(), null, TimeSpan.FromSeconds(90), TickPeriod);

    public void Dispose() => _timer?.Dispose();

    private async Task TickAsync()
    {
        // The timer keeps firing every minute while a night run can take far longer. This guard
        // drops any tick that starts while the previous one is still working, and the finally
        // block always releases it.
        if (Interlocked.Exchange(ref _ticking, 1) == 1) return;
        try
        {
            var settings = NightSettings.Load();
            var now = DateTime.Now;
            var window = settings.WindowAt(now);
            if (window is { } w)
            {
                if (settings.Enabled && !LiteTakeover.IsLiteActive)
                {
                    await MaybeRunAsync(settings, w.Start, w.Key, manual: false);
                    MaybeShutdown(settings, w.Start, w.End, w.Key);
                }
            }
            else
            {
                await MaybePollKkmAsync();
            }
        }
        catch (Exception ex)
        {
            _log.Warn($"Ночь на кассе: {ex.Message}");
        }
        finally
        {
            Interlocked.Exchange(ref _ticking, 0);
        }
    }

    private async Task MaybeRunAsync(NightSettings settings, DateTime start, string key, bool manual)
    {
        if (_running) return;
        if (NightState.Load().RunDoneFor == key) return;            // за эту ночь уже было

        // Each new night key resets the retry clock, so the first attempt of a new night is never
        // delayed by the pause from the night before.
        if (_attemptsFor != key) { _attemptsFor = key; _lastAttempt = DateTime.MinValue; }
        if (DateTime.Now - _lastAttempt < RetryPause) return;
        // The time is stamped before the busy check. An attempt that finds the register busy still
        // waits the full 10 minutes before the next one.
        _lastAttempt = DateTime.Now;

        // Забытое окно ККТ закрываем сами — пока оно открыто, касса занята.
        await CloseIdleKktWindowAsync();

        var busy = Busy();
        if (busy is not null) { _log.Info($"Ночной прогон: касса занята ({busy}) — попробую через {RetryPause.TotalMinutes:0} мин"); return; }

        await RunAsync(settings, key, manual);
    }

    /// <summary>
    /// Закрывает открытое окно ККТ, если в нём не идёт операция с кассой.
    /// </summary>
    private async Task CloseIdleKktWindowAsync()
    {
        var module = KktModuleLoader.LoadedModule;
        if (module is null || module.CurrentWindow is null) return;
        // В окне идёт операция с кассой — такое окно ночью не закрываем.
        if (KktSession.IsOperationRunning)
        {
            _log.Info("Ночной прогон: в окне ККТ идёт операция с кассой — окно не закрываю, подожду");
            return;
        }
        try
        {
            // Without a WPF application there is no dispatcher, so the window is left open. The
            // close itself runs on the UI thread.
            var dispatcher = System.Windows.Application.Current?.Dispatcher;
            if (dispatcher is null) return;
            await dispatcher.InvokeAsync((Action)module.CloseWindowForced);
            // Pauses 3 seconds before the busy check that follows.
            await Task.Delay(TimeSpan.FromSeconds(3));
            _log.Info("Ночной прогон: окно ККТ было открыто — закрыто, чтобы освободить кассу");
        }
        catch (Exception ex) { _log.Warn($"Ночной прогон: окно ККТ не закрылось — {ex.Message}"); }
    }

    private static string? Busy()
    {
        if (!KktModuleLoader.IsInstalled) return "модуль ККТ не установлен";
        var module = KktModuleLoader.Module;
        if (module is null) return "модуль ККТ не загрузился";
        if (module.CurrentWindow is not null) return "открыто окно ККТ";
        if (KktRemoteService.IsConnected || KktRemoteService.IsBusy) return "идёт работа с кассой из MARS";
        var agentJob = AgentJobs.DescribeBusy();
        if (agentJob is not null) return $"идёт «{agentJob}»";
        return null;
    }

    /// <summary>Прогон: закрыть кассовые программы, выполнить команду «night» в модуле ККТ и запустить программы обратно.</summary>
    public async Task<string> RunAsync(NightSettings settings, string key, bool manual)
    {
        if (_running) return "NIGHT:result=busy|note=ночной прогон уже идёт";
        // RunAsync is public and is also called manually, so it checks for a busy register on its
        // own.
        var busy = Busy();
        if (busy is not null) return "NIGHT:result=busy|note=" + Clean(busy);

        _running = true;
        var started = DateTime.Now;
        var steps = new List<string>();
        // Starts empty so the finally block has nothing to restart if closing the programs throws.
        IReadOnlyList<ClosedCashProgram> closed = [];
        string answer = "";
        bool ok = false, connected = false, captured = false;
        void Step(string text) { steps.Add(text); _log.Info($"Ночной прогон: {text}"); }

        try
        {
            _log.Info($"Ночной прогон {(manual ? "(вручную из MARS)" : $"(ночь {key}, с {settings.Time})")} начат");
            NightState.Update(s => s.LastStarted = started.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture));

            closed = await NightCashPrograms.CloseAllAsync(t => _log.Info($"Ночной прогон: {t}"), CancellationToken.None);
            Step(closed.Count == 0 ? "кассовых программ не было" : $"закрыто программ: {closed.Count}");

            answer = await KktRemoteService.ExecuteAsync($"night|budget={settings.BudgetMinutes}", t => _log.Info($"Ночной прогон: {t}"),
                () => Task.FromResult<string?>(null), _ => Task.FromResult(false));
            var fields = KktMonitorService.ParseFields(answer);
            if (answer.StartsWith("KKTNIGHT:", StringComparison.Ordinal))
            {
                captured = true;
                ok = fields.GetValueOrDefault("result") == "ok";
                connected = fields.GetValueOrDefault("connected") == "1";
                // Falls back to the raw answer when the module sends no steps.
                Step(fields.GetValueOrDefault("steps") is { Length: > 0 } s ? s : answer);
            }
            else Step($"модуль ККТ: {answer}");
        }
        catch (Exception ex)
        {
            Step($"ошибка: {ex.Message}");
            _log.Error("Ночной прогон не выполнен", ex);
        }
        finally
        {
            // Возвращаем кассовые программы на место.
            try { NightCashPrograms.RestartAll(closed, t => _log.Info($"Ночной прогон: {t}")); if (closed.Count > 0) Step($"запущено обратно программ: {closed.Count}"); }
            catch (Exception ex) { Step($"запуск кассовых программ: {ex.Message}"); }

            var spent = DateTime.Now - started;
            var summary = $"{(manual ? "вручную" : "ночь")} {started:dd.MM HH:mm}, {(int)spent.TotalMinutes} мин: " + string.Join("; ", steps);
            NightState.Update(s =>
            {
                // Only a scheduled run whose answer starts with "KKTNIGHT:" marks the night as
                // done. It counts even when the result is not ok. A manual run, or one with no
                // module answer, leaves the night open for another attempt.
                if (!manual && captured) s.RunDoneFor = key;
                s.LastFinished = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
                s.LastOk = ok;
                s.LastConnected = connected;
                s.LastResult = summary;
            });
            _log.Info($"Ночной прогон завершён {(ok ? "без ошибок" : "с ошибками")}: {summary}");
            // The flag is cleared last, after the programs are restarted and the state is saved.
            // Until then, Busy checks and shutdown still see a run in progress.
            _running = false;
        }

        return $"NIGHT:result={(ok ? "ok" : "fail")}|connected={(connected ? 1 : 0)}|summary={Clean(string.Join("; ", steps))}"
            + (answer.Length > 0 ? "|kkt=" + Clean(answer) : "");
    }

    /// <summary>
    /// Ночное выключение компьютера: после настроенного момента, когда прогон этой ночи прошёл и к кассе подключились,
    /// а при автообновлении — после обновления (но не дольше часа ожидания).
    /// </summary>
    private void MaybeShutdown(NightSettings settings, DateTime start, DateTime end, string key)
    {
        if (!settings.Shutdown || _shutdownRunning || _running) return;
        var now = DateTime.Now;
        if (now < settings.ShutdownMoment(start)) return;
        // Example: for a window ending at 07:00, nothing is shut down after 06:00.
        if (now > end.AddHours(-1)) return;                 // до конца ночного окна меньше часа — не выключаем

        var state = NightState.Load();
        if (state.ShutdownDoneFor == key) return;
        if (state.RunDoneFor != key) return;                // выключаем только после прогона этой ночи
        // За эту ночь к кассе не подключились — компьютер не выключаем, ночь отмечаем.
        if (!state.LastConnected)
        {
            // Marks the shutdown as handled so this night is not checked again on later ticks.
            NightState.Update(s => s.ShutdownDoneFor = key);
            _log.Info("Ночное выключение: к ККМ этой ночью не подключились (касса выключена?) — компьютер не выключаю");
            return;
        }
        // With auto-update on, shutdown waits for this night's update for at most an hour.
        // Example: shutdown moment 02:00, so the wait ends at 03:00 and shutdown goes ahead even
        // without the update.
        if (settings.AutoUpdate && state.UpdateDoneFor != key && now < settings.ShutdownMoment(start) + UpdateWaitBeforeShutdown)
            return;                                         // ждём обновления этой ночи

        _shutdownRunning = true;
        _ = ShutdownAsync(key, end);
    }

    private async Task ShutdownAsync(string key, DateTime giveUpAt)
    {
        try
        {
            var passed = 0;
            // The register must be free on 3 checks in a row, 10 seconds apart (about 20 seconds).
            // Any busy check resets the count and waits 30 seconds. Waiting stops at the end of
            // the window.
            while (passed < ShutdownChecks)
            {
                var block = Busy();
                // A missing or unloaded module does not block shutdown. A night run still in
                // progress does.
                var readyBlock = block is not null && block != "модуль ККТ не установлен" && block != "модуль ККТ не загрузился"
                    ? block : (_running ? "идёт ночной прогон" : null);     // без модуля ККТ касса выключению не мешает
                if (readyBlock is null)
                {
                    passed++;
                    if (passed < ShutdownChecks) await Task.Delay(TimeSpan.FromSeconds(10));
                    continue;
                }

                passed = 0;
                if (DateTime.Now >= giveUpAt)
                {
                    _log.Info($"Ночное выключение: до утра касса не освободилась ({readyBlock}) — компьютер не выключаю");
                    NightState.Update(s => s.ShutdownDoneFor = key);
                    return;
                }
                await Task.Delay(TimeSpan.FromSeconds(30));
            }

            // Saved before shutdown.exe is called, so a failed or cancelled shutdown is not tried
            // again this night.
            NightState.Update(s => s.ShutdownDoneFor = key);   // не переспрашиваем до утра, даже если выключение отменят
            _log.Info("Ночное выключение: работа закончена — выключаю компьютер через 60 секунд (отмена: shutdown /a)");
            Process.Start(new ProcessStartInfo("shutdown.exe", "/s /t 60 /c \"DORVILOR ID: ночная работа закончена, компьютер выключается. Отмена: shutdown /a\"")
            { CreateNoWindow = true, UseShellExecute = false })?.Dispose();
        }
        catch (Exception ex) { _log.Warn($"Ночное выключение не выполнено: {ex.Message}"); }
        finally { _shutdownRunning = false; }
    }

    private async Task MaybePollKkmAsync()
    {
        // The stamp is taken a moment into a tick, so the next tick comes a little under a period
        // later; a few seconds' slack keeps every tick's poll.
        if (DateTime.Now - _lastKkmPoll < KkmPollPeriod - TimeSpan.FromSeconds(5)) return;
        if (LiteTakeover.IsLiteActive) return;
        if (KktModuleLoader.LoadedModule is null) return;          // модуль не загружен — ради прозвона не подгружаем
        if (KktRemoteService.IsBusy) return;                       // идёт работа с кассой из MARS
        // Stamped before the call, so failing polls are also limited to one a minute.
        _lastKkmPoll = DateTime.Now;
        var answer = await KktRemoteService.ExecuteAsync("kkm-poll", _ => { }, () => Task.FromResult<string?>(null), _ => Task.FromResult(false));
        var state = KktMonitorService.ParseFields(answer).GetValueOrDefault("state", "");
        // These four states are normal answers and are not logged. Any other answer ends up as a
        // warning.
        if (answer.StartsWith("KKTKKM:", StringComparison.Ordinal) && state is "online" or "off" or "notoken" or "notbound") return;

        // Модуль в этой сборке ещё не знает команду — откладываем прозвон на 6 часов.
        if (answer.Contains("неизвестная команда", StringComparison.OrdinalIgnoreCase))
        {
            // Setting the stamp 6 hours ahead makes the elapsed time negative. The next poll then
            // comes in about 6 h 1 min.
            _lastKkmPoll = DateTime.Now.AddHours(6);
            return;
        }

        _log.Warn($"Сервис ККМ: {answer}");
    }

    /// <summary>Одна строка о ночном прогоне и его расписании: настройки, итог последнего прогона и обновления.</summary>
    public string Describe()
    {
        var settings = NightSettings.Load();
        var state = NightState.Load();
        return "NIGHT:" + settings.Describe() + $"|running={(_running ? 1 : 0)}|lite={LiteTakeover.StateCode}"
            + $"|last={Clean(state.LastFinished)}|lastok={(state.LastOk ? 1 : 0)}|result={Clean(state.LastResult)}"
            + "|updres=" + Clean(state.UpdateResult);
    }

    /// <summary>
    /// The answer format uses '|' and '=' as separators, so they are replaced inside values and
    /// line breaks are flattened. Null becomes an empty string.
    /// </summary>
    private static string Clean(string v) => (v ?? "").Replace('|', '/').Replace('=', ':').Replace('\r', ' ').Replace('\n', ' ').Trim();
}
