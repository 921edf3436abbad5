using Lanmerex.Services;
using Dorvilor.Baserow;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using System.Diagnostics;

namespace Lanmerex.Service;

/// <summary>
/// Фоновая Windows-служба: держит агента запущенным в сеансе пользователя, выполняет
/// плановые и ночные обновления и команды MARS, которым нужны права SYSTEM.
/// </summary>
public sealed class Worker : BackgroundService
{
    private const string LanmerexProcessName = "Lanmerex";
    private const string ClaimMark = "seen:svc";
    /// <summary>Предел паузы опроса при недоступности листа команд.</summary>
    private static readonly TimeSpan PollBackoffMax = TimeSpan.FromMinutes(5);

    private readonly ILogger<Worker> _log;
    private readonly LogService _file = LogService.Instance;
    private readonly int _intervalSeconds;
    private readonly int _commandsPollSeconds;
    private readonly TweakService _tweaks = new();
    private readonly DiskService _disks = new();
    private readonly ScheduleService _schedules = new();
    private readonly CleanupService _cleanup = new();
    private readonly AppRefreshService _refresh = new();
    private AgentSheets? _sheets;
    private readonly AppInstallerService _installer = new();
    private string? _noElevationSessionKey;
    /// <summary>Сколько после планового времени обновление оставляется агенту пользователя.</summary>
    internal static readonly TimeSpan RefreshHandover = TimeSpan.FromMinutes(5);
    /// <summary>Ближайший разрешённый опрос MARS_Commands (UTC).</summary>
    private DateTime _nextPollUtc = DateTime.MinValue;
    /// <summary>Пауза опроса: 0 — в норме, растёт при провалах.</summary>
    private TimeSpan _pollBackoff = TimeSpan.Zero;
    private DateTime _lastPollWarnUtc = DateTime.MinValue;

    public Worker(ILogger<Worker> log, IConfiguration config)
    {
        _log = log;
        // A missing key gives 10 s, and smaller or negative values are raised to 3 s.
        _intervalSeconds = Math.Max(3, config.GetValue<int?>("CheckIntervalSeconds") ?? 10);
        // A missing key gives 30 s, with a floor of 10 s. Polls run inside the watchdog loop, so
        // the real gap rounds up to whole watchdog cycles. For example, 30 s polling with a 10 s
        // watchdog gives about 30–40 s.
        _commandsPollSeconds = Math.Max(10, config.GetValue<int?>("CommandsPollSeconds") ?? 30);
    }

    private void LogInfo(string message)
    {
        // The message goes in as a template argument, so braces inside it are not parsed as
        // placeholders.
        _log.LogInformation("{Message}", message);
        _file.Info("[служба] " + message);
    }

    private void LogWarn(string message)
    {
        _log.LogWarning("{Message}", message);
        _file.Warn("[служба] " + message);
    }
    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        try
        {
            await RunAsync(stoppingToken);
        }
        catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested)
        {
            // Штатная остановка службы — не авария, перезапуск не нужен.
        }
        catch (Exception ex)
        {
            // Необработанное исключение в фоновой задаче хоста глотает остановку службы целиком:
            // НЕ падаем молча — пишем в лог и завершаем процесс, чтобы SCM перезапустил его.
            try
            {
                _log.LogError(ex, "Служба наблюдения упала");
                _file.Error("[служба] Служба наблюдения упала", ex);
            }
            catch
            {
                // лог уже недоступен — завершения с известным кодом достаточно
            }
            // Exiting with a non-zero code lets the service manager's recovery restart the
            // process. Only cancellations from stoppingToken count as a normal stop.
            Environment.Exit(1);
            throw;
        }
    }

    private async Task RunAsync(CancellationToken stoppingToken)
    {
        LogInfo($"Служба наблюдения запущена (сторож {_intervalSeconds} c, опрос команд {_commandsPollSeconds} c)");

        try
        {
            var warning = AppPaths.EnsureDataDirectory(true);
            if (warning is not null)
            {
                LogWarn("Папка данных: " + warning);
            }
        }
        catch (Exception ex)
        {
            LogWarn("Не удалось подготовить папку данных: " + ex.Message);
        }

        var serviceFlagReady = false;
        try
        {
            AgentJobs.UseServiceFlag();
            serviceFlagReady = true;
        }
        catch (Exception ex)
        {
            LogWarn("Не удалось переключить метку занятости на службу: " + ex.Message);
        }
        // The stale flag is cleared only after the switch succeeded, so the clear applies to the
        // service's own flag.
        if (serviceFlagReady)
        {
            try
            {
                // При старте службы её собственная метка может остаться только от прошлого запуска.
                AgentJobs.ClearOwnFlag();
            }
            catch (Exception ex)
            {
                LogWarn("Не удалось снять метку занятости прошлого запуска: " + ex.Message);
            }
        }

        // The stop flag is cleared once at startup so a reboot always brings the agent back. In
        // the loop, EnsureLanmerexRunning honours it only until it expires.
        if (AgentStopFlag.IsSet)
        {
            LogInfo("Метка «агент закрыт пользователем» осталась с прошлого сеанса — снимаю: после перезагрузки агент должен работать");
            AgentStopFlag.Clear();
        }

        try
        {
            AgentResumeTask.Delete();
        }
        catch (Exception ex)
        {
            LogWarn("Не удалось снять задачу возврата агента: " + ex.Message);
        }

        try
        {
            UpdateGuard.ClearIfDone(MarsBridge.AgentVersion);
        }
        catch (Exception ex)
        {
            LogWarn("Не удалось проверить страховку обновления: " + ex.Message);
        }

        try
        {
            _schedules.MigrateLegacyTasks();
        }
        catch (Exception ex)
        {
            LogWarn("Не удалось перевести старые расписания: " + ex.Message);
        }

        // Each step has its own try, so a failure in one doesn't skip the rest of the cycle.
        // Order: keep the agent alive, planned refresh, night update, then the command poll.
        while (!stoppingToken.IsCancellationRequested)
        {
            try
            {
                EnsureLanmerexRunning();
            }
            catch (Exception ex)
            {
                LogWarn("Ошибка в цикле наблюдения: " + ex.Message);
            }

            try
            {
                CheckRefreshPlan();
            }
            catch (Exception ex)
            {
                LogWarn("Ошибка проверки планового обновления: " + ex.Message);
            }

            try
            {
                // Created on first use. If the constructor throws, it is tried again on the next
                // cycle.
                _sheets ??= new AgentSheets();
                await Lanmerex.Services.NightUpdate.TickAsync(_sheets, InstallFromNightAsync);
            }
            catch (Exception ex)
            {
                LogWarn("Ошибка ночного обновления: " + ex.Message);
            }

            // _nextPollUtc starts at DateTime.MinValue, so the first cycle polls immediately.
            if (DateTime.UtcNow >= _nextPollUtc)
            {
                var ok = false;
                try
                {
                    ok = await PollPrivilegedAsync();
                }
                catch (Exception ex)
                {
                    LogWarn("Ошибка опроса привилегированных команд: " + ex.Message);
                }
                // An exception leaves ok false, so it is treated like an unreadable sheet and
                // triggers backoff.
                ScheduleNextPoll(ok);
            }

            try
            {
                await Task.Delay(TimeSpan.FromSeconds(_intervalSeconds), stoppingToken);
            }
            catch (TaskCanceledException)
            {
                // Task.Delay throws on cancellation. Breaking here lets the stop message be
                // logged.
                break;
            }
        }

        LogInfo("Служба наблюдения остановлена");
    }

    /// <summary>
    /// Лист команд недоступен — пауза опроса растёт: удвоенный период, затем удвоение
    /// до 5 мин. Предупреждение пишется не чаще раза в минуту; когда лист снова читается,
    /// служба пишет об этом и возвращается к обычному периоду.
    /// </summary>
    private void ScheduleNextPoll(bool ok)
    {
        var period = TimeSpan.FromSeconds(_commandsPollSeconds);
        if (ok)
        {
            if (_pollBackoff > TimeSpan.Zero)
            {
                LogInfo("Лист команд снова читается — обычный период опроса");
            }
            _pollBackoff = TimeSpan.Zero;
            // A successful read resets the backoff completely, so the next failure starts again
            // from twice the period.
            _nextPollUtc = DateTime.UtcNow + period;

            return;
        }
        // Backoff grows from twice the poll period, doubles on each failure and stops at
        // PollBackoffMax. With a 30 s period it goes 60, 120, 240 s, then stays at 300 s.
        _pollBackoff = TimeSpan.FromTicks(Math.Min((_pollBackoff == TimeSpan.Zero ? period + period : _pollBackoff + _pollBackoff).Ticks, PollBackoffMax.Ticks));
        _nextPollUtc = DateTime.UtcNow + _pollBackoff;
        // _lastPollWarnUtc starts at DateTime.MinValue, so the first failure always logs. After
        // that a warning is written at most once a minute, even while failures keep the backoff
        // growing.
        if (DateTime.UtcNow - _lastPollWarnUtc >= TimeSpan.FromMinutes(1))
        {
            _lastPollWarnUtc = DateTime.UtcNow;
            LogWarn($"Лист команд не прочитался — следующий опрос через {_pollBackoff.TotalSeconds:0} c");
        }
    }

    /// <summary>
    /// Опрос MARS_Commands: невыполненные команды этой машины (по имени или по своему
    /// RustDesk-ID из колонки ID). Служба берёт только то, что нужно выполнять с правами,
    /// остальное оставляет агенту.
    /// Результат: true — лист прочитан; false — лист недоступен, служба сбавит частоту опроса.
    /// </summary>
    private async Task<bool> PollPrivilegedAsync()
    {
        _sheets ??= new AgentSheets();

        // Row 1 is the header. Entry i of the result is sheet row i + 2, which SheetRow below is
        // built from.
        var rows = await _sheets.ReadRowsAsync("MARS_Commands!A2:F");
        if (rows is null)
        {
            return false;
        }

        var machine = Environment.MachineName;
        string? myId = null;
        var myIdRead = false;

        for (var i = 0; i < rows.Count; i++)
        {
            var (rowId, row) = rows[i];
            // Missing or null cells read as "", so short rows don't throw. Columns used: 0 time, 1
            // target, 2 command, 3 mark, 4 answer, 5 ID.
            string Cell(int index) => row.Count <= index ? "" : row[index]?.ToString() ?? "";

            // The ID is read at most once per pass, and only when some row fills the ID column. If
            // it can't be read, myId stays null for every row in this pass.
            if (Cell(5).Trim().Length > 0 && !myIdRead)
            {
                // Свой RustDesk-ID читается один раз за опрос и только когда он нужен.
                myIdRead = true;
                try
                {
                    myId = ConfigManager.ReadIdForService();
                }
                catch (Exception ex)
                {
                    LogWarn("RustDesk ID для сверки команд не прочитан: " + ex.Message);
                }
                if (string.IsNullOrEmpty(myId))
                {
                    LogWarn("RustDesk ID этой машины не найден — команды с колонкой «ID» служба не берёт");
                }
            }

            // Column D starting with "seen" (any case) means some side already claimed the row.
            // This includes ClaimMark, so a row the service marked is never picked up again.
            if (!CommandTargetRules.IsOurs(Cell(1), Cell(5), machine, myId)
                || Cell(3).StartsWith("seen", StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            var cmd = Cell(2).Trim();
            var rowNum = new SheetRow(i + 2, rowId);
            var (action, arg) = AgentCommandText.SplitAction(cmd);

            // The service never runs kktupdate itself. It only answers when there is no user
            // session, the command is at least 90 s old and the claim succeeds. This leaves the
            // agent the first 90 s and keeps the error from being written twice.
            if (action == "kktupdate")
            {
                // Драйвер ставится через окно мастера — без сеанса пользователя обновление невозможно.
                if (SessionLauncher.GetActiveSessionId() < 0
                    && CommandAge(Cell(0)) >= TimeSpan.FromSeconds(90)
                    && await ClaimRowAsync(rowNum))
                {
                    LogWarn("kktupdate: нет активного сеанса пользователя — обновление невозможно");
                    await _sheets.UpdateCellAsync($"MARS_Commands!E{rowNum}",
                        "Ошибка: на машине нет активного сеанса пользователя. Драйвер ККТ ставится через окно мастера — войдите в систему на кассе и повторите команду. "
                        + $"({DateTime.UtcNow:yyyy-MM-dd HH:mm:ss} UTC)");
                }

                continue;
            }

            // «kkt» выполняет GUI-агент пользователя. Если сеанса нет — краткий ответ:
            if (action == "kkt")
            {
                if (SessionLauncher.GetActiveSessionId() < 0
                    && CommandAge(Cell(0)) >= TimeSpan.FromSeconds(90)
                    && await ClaimRowAsync(rowNum))
                {
                    LogWarn("kkt: нет активного сеанса пользователя — работа с ККМ невозможна");
                    await _sheets.UpdateCellAsync($"MARS_Commands!E{rowNum}",
                        "KKTERR:на машине нет активного сеанса пользователя. Работу с ККМ ведёт окно агента — войдите в систему на кассе и повторите команду. "
                        + $"({DateTime.UtcNow:yyyy-MM-dd HH:mm:ss} UTC)");
                }

                continue;
            }

            var kind = PrivilegedCommandRouter.Route(action, arg);
            if (kind == PrivilegedKind.None)
            {
                continue;
            }

            var software = PrivilegedCommandRouter.IsSoftware(kind);
            var needsRights = software || PrivilegedCommandRouter.IsSystem(kind);
            // The 25 s grace gives the user agent first chance at privileged commands. After that
            // the service takes over. Commands with an unreadable time skip the grace (see
            // CommandAge).
            if (needsRights && CommandAge(Cell(0)) < TimeSpan.FromSeconds(25))
            {
                // Свежую команду сначала может взять агент; устаревшую берёт служба.
                continue;
            }
            // Software commands whose programs are not visible under SYSTEM are left unclaimed, so
            // the agent can still pick them up.
            if (software && !CanHandleUnderSystem(cmd))
            {
                continue;
            }

            var isRename = kind == PrivilegedKind.Rename; // требует заодно помечать строку
            // Права отправителя сверяются до выполнения команды.
            Lanmerex.Services.CommandGate.Result? gate = null;
            if (needsRights || isRename)
            {
                // The gate is checked before claiming, so a denied command is never executed. The
                // denial text is written only if this side wins the claim.
                gate = Lanmerex.Services.CommandGate.Check(Cell(3), Cell(0), Cell(2));
                if (!gate.Allow)
                {
                    if (await ClaimRowAsync(rowNum))
                    {
                        await _sheets.UpdateCellAsync($"MARS_Commands!E{rowNum}",
                            $"Не выполнена: {gate.Reason} ({DateTime.UtcNow:yyyy-MM-dd HH:mm:ss} UTC)");
                    }
                    continue;
                }
            }
            // Rename is gated but not claimed here unless it also counts as needing rights. The D
            // mark below is its only protection against running twice.
            if (needsRights && !await ClaimRowAsync(rowNum))
            {
                // Агент заметил команду и успел занять — выполняет он.
                LogInfo("Команду уже взял агент, пропускаю: " + cmd);
                continue;
            }
            // If the mark can't be written, the row stays untouched and is tried again on the next
            // poll.
            if (isRename && !await _sheets.UpdateCellAsync($"MARS_Commands!D{rowNum}", ClaimMark))
            {
                // Переименование нельзя выполнить без отметки: между опросами агент мог
                // заметить ту же строку и переименовать ПК второй раз.
                LogWarn("Не удалось пометить команду в листе — не выполняю, повторю на следующем опросе");
                continue;
            }
            if (gate is not null)
            {
                // Recorded only after the row is ours. A row lost to the agent, or a rename that
                // could not be marked, leaves the gate result unused.
                Lanmerex.Services.CommandGate.MarkUsed(gate);
            }

            // Handler results: null means the service declined the row. "" means a background job
            // will write column E. Any other text is written to E now with a UTC stamp.
            var answer = kind switch
            {
                PrivilegedKind.Rename => HandleRename(arg),
                PrivilegedKind.SleepNow => HandleSleepNow(cmd),
                PrivilegedKind.Tweak => HandleTweak(cmd),
                PrivilegedKind.DiskCheck => HandleDiskCheck(cmd, rowNum),
                PrivilegedKind.Cleanup => HandleCleanup(cmd, rowNum),
                PrivilegedKind.AppUpdate => HandleAppUpdate(arg),
                PrivilegedKind.Timeout => HandleTimeout(cmd),
                PrivilegedKind.Schedule => HandleSchedule(cmd),
                PrivilegedKind.Uninstall => HandleUninstall(cmd, rowNum),
                PrivilegedKind.Install => HandleInstall(cmd, rowNum),
                PrivilegedKind.FonmixRepair => HandleFonmixRepair(arg, rowNum),
                PrivilegedKind.RemoveEntry => HandleRemoveEntry(arg),
                PrivilegedKind.AgentUpdate => HandleAgentUpdate(AgentUpdate.Agent, arg, rowNum),
                PrivilegedKind.KktModule => HandleAgentUpdate(AgentUpdate.KktModule, arg, rowNum),
                PrivilegedKind.ScannerModule => HandleAgentUpdate(AgentUpdate.ScannerModule, arg, rowNum),
                PrivilegedKind.ModuleRemove => HandleModuleRemove(arg, rowNum),
                _ => (string?)null,
            };

            if (answer is null)
            {
                // Служба не взялась — отметку снимает тот, кто её поставил.
                if (needsRights)
                {
                    // Only rows claimed by ClaimRowAsync get their mark removed, so the agent can
                    // take the declined command.
                    await _sheets.UpdateCellAsync($"MARS_Commands!D{rowNum}", "");
                }
                continue;
            }
            if (answer.Length > 0)
            {
                await _sheets.UpdateCellAsync($"MARS_Commands!E{rowNum}",
                    $"{answer} ({DateTime.UtcNow:yyyy-MM-dd HH:mm:ss} UTC)");
            }
        }
        // An exception from any sheet write above leaves the pass early. The caller then counts it
        // as a failed read and backs off.
        return true;
    }

    /// <summary>«Принудительное удаление из реестра» имени, которого нет в системе — под системой.</summary>
    private string HandleRemoveEntry(string displayName)
    {
        if (displayName.Length == 0)
        {
            return "Removeentry: не указано имя программы";
        }
        var (_, answer) = _installer.RemoveOrphanEntry(displayName);
        LogInfo(answer);
        return answer;
    }

    /// <summary>
    /// Плановое обновление кассового ПО: служба берёт его сама, если агент пользователя
    /// не взялся за него в первые минуты после планового времени или сеанса нет.
    /// </summary>
    private void CheckRefreshPlan()
    {
        var plan = AppRefreshService.Read();
        if (plan is null)
        {
            return;
        }
        if (AppRefreshService.MarkStaleFailed(plan))
        {
            return;
        }
        if (!AppRefreshService.IsDue(plan, out var missed))
        {
            if (missed)
            {
                AppRefreshService.Miss(plan);
            }
            return;
        }
        // Handover example: a plan due at 02:00 with a user logged on is left to the agent until
        // 02:05. With no session the service takes it at once. RunAt is compared with local time.
        if (DateTime.Now < plan.RunAt + RefreshHandover && SessionLauncher.GetActiveSessionId() >= 0)
        {
            // В первые минуты после планового времени обновление выполняет агент пользователя.
            return;
        }
        // The running state is saved before the job is queued, so it is on disk even if the job
        // never reports back.
        plan.State = "running";
        plan.StartedAtUtc = DateTime.UtcNow;
        AppRefreshService.Save(plan);

        LogInfo("Плановое обновление берёт служба: " + plan.Describe());
        // No sheet row belongs to a plan, so the cell is "" and SafeUpdateCellAsync writes
        // nothing. The key "appupdate:" + AppKey stops a second run of the same plan while one is
        // queued.
        _ = RunJobAsync($"Обновление «{plan.Title}»", "appupdate:" + plan.AppKey, "", async () =>
        {
            try
            {
                var (success, answer) = await _refresh.RunAsync(plan, text =>
                {
                    LogInfo("  " + text);
                    return Task.CompletedTask;
                });
                AppRefreshService.Finish(plan, success, answer);
                LogInfo(answer);
            }
            catch (Exception ex)
            {
                LogWarn("Обновление кассового ПО не удалось: " + ex.Message);
                AppRefreshService.Finish(plan, false, ex.Message);
            }
        });
    }

    private string HandleSchedule(string cmd)
    {
        var arg = cmd.Substring("schedule:".Length);
        var (_, answer) = _schedules.Execute(arg);
        LogInfo(answer);
        return answer;
    }

    /// <summary>
    /// Усыпить кассу под SYSTEM. Без «force» сон отменяется, если идёт работа с кассой
    /// или другая работа агента.
    /// Формат: sleep:now[:сек][|force], сек ≤ 600 (по умолчанию 10).
    /// </summary>
    private string HandleSleepNow(string cmd)
    {
        // Parse example: "sleep:now:30|force" leaves "30|force", giving 30 s, forced. "sleep:now"
        // leaves "" and falls back to 10 s.
        var parts = cmd.Substring("sleep:now".Length).TrimStart(':', ' ').Split('|', StringSplitOptions.TrimEntries);
        var raw = parts.Length > 0 ? parts[0] : "";
        int seconds;
        if (raw.Length > 0 && int.TryParse(raw, out var parsed) && parsed >= 0)
        {
            // Negative or non-numeric seconds fall back to 10. Values above 600 are cut to 600, so
            // 900 becomes 600.
            seconds = Math.Min(parsed, 600);
        }
        else
        {
            seconds = 10;
        }

        // "force" is accepted in any pipe-separated part, in any case.
        if (!parts.Any(x => x.Equals("force", StringComparison.OrdinalIgnoreCase)))
        {
            if (Lanmerex.Services.KktSession.IsBusyByFlag())
            {
                return "Занято: сон отменён — на машине идёт работа с кассой. Дождитесь окончания или повторите с «всё равно».";
            }
            var busy = AgentJobs.DescribeBusy();
            if (busy is not null)
            {
                return "Занято: сон отменён — на машине идёт «" + busy + "». Дождитесь окончания или повторите с «всё равно».";
            }
        }
        var (_, answer) = _tweaks.Suspend(seconds);
        LogInfo(answer);
        return answer;
    }

    /// <summary>Настройка Windows: tweak:&lt;настройка&gt;:&lt;on|off&gt; или sleep:&lt;on|off&gt;.</summary>
    private string HandleTweak(string cmd)
    {
        var parts = cmd.Split(':');
        var isSleep = parts[0].Trim().Equals("sleep", StringComparison.OrdinalIgnoreCase);
        var id = isSleep ? "sleep" : parts.Length > 1 ? parts[1].Trim() : "";
        // "sleep:off" gives id "sleep" and state "off". "tweak:x:on" gives id "x" and state "on".
        // Any other state word makes want null and the command is rejected.
        var stateRaw = (isSleep ? parts.Length > 1 ? parts[1].Trim() : "" : parts.Length > 2 ? parts[2].Trim() : "").ToLowerInvariant();
        bool? want = stateRaw switch
        {
            "on" or "true" or "вкл" or "1" => true,
            "off" or "выкл" or "false" or "0" => false,
            _ => null,
        };
        if (id.Length == 0 || want is null)
        {
            return isSleep ? "Ошибка: ожидалось sleep:on или sleep:off" : "Ошибка: ожидалось tweak:<настройка>:<on|off>";
        }
        if (TweakService.Find(id) is null)
        {
            return "Ошибка: настройки «" + id + "» нет. Доступные: " + string.Join(", ", TweakService.All.Select(t => t.Id));
        }
        var (_, answer) = _tweaks.SetState(id, want.Value);
        LogInfo(answer);
        return answer;
    }

    private string HandleTimeout(string cmd)
    {
        var (raw, minutes, error) = MarsBridge.ParseTimeout(cmd.Substring("timeout:".Length));
        if (error is not null)
        {
            return "Ошибка: " + error;
        }

        var (_, answer) = _tweaks.SetTimeoutMinutes(raw, minutes);
        LogInfo(answer);
        return answer;
    }

    /// <summary>
    /// Фоновая работа службы через общую очередь: повтор той же команды, пока она
    /// выполняется, пропускается с ответом в ячейке.
    /// </summary>
    private Task RunJobAsync(string title, string key, string cell, Func<Task> body)
    {
        // The key decides what counts as the same command. The duplicate answer is written only
        // when a cell is given.
        if (AgentJobs.IsQueued(key))
        {
            LogInfo("Команда «" + title + "» уже в очереди — повтор пропущен");
            return SafeUpdateCellAsync(cell,
                "Такая же команда уже выполняется на машине — повтор пропущен " +
                $"({DateTime.UtcNow:yyyy-MM-dd HH:mm:ss} UTC)");
        }
        return AgentJobs.RunAsync(title, key, body, text => SafeUpdateCellAsync(cell, text));
    }

    private async Task SafeUpdateCellAsync(string cell, string value)
    {
        // An empty cell means the job has no sheet row, as with planned refreshes.
        if (string.IsNullOrEmpty(cell))
        {
            return;
        }
        try
        {
            if (_sheets is not null)
            {
                await _sheets.UpdateCellAsync(cell, value);
            }
        }
        catch (Exception ex)
        {
            LogWarn("Не удалось обновить " + cell + ": " + ex.Message);
        }
    }

    private string HandleDiskCheck(string cmd, SheetRow rowNum)
    {
        var parts = cmd.Split(':', 2);
        // With no volume given, the root of the system directory is used, for example "C:\".
        var root = parts.Length > 1 && parts[1].Trim().Length > 0
            ? parts[1].Trim()
            : Path.GetPathRoot(Environment.SystemDirectory) ?? "C:\\";

        LogInfo("Проверка тома " + root + " по команде MARS");
        var cell = $"MARS_Commands!E{rowNum}";
        // The key holds the volume, so checks of different volumes can be queued side by side.
        _ = RunJobAsync("Проверка диска " + root, "diskcheck:" + root, cell, async () =>
        {
            var lastWrite = DateTime.MinValue;
            try
            {
                var result = await _disks.CheckAsync(root, line =>
                {
                    // Progress lines reach the sheet at most once per 15 s. The first line goes
                    // out at once because lastWrite starts at MinValue.
                    if (DateTime.UtcNow - lastWrite >= TimeSpan.FromSeconds(15))
                    {
                        lastWrite = DateTime.UtcNow;
                        _ = _sheets!.UpdateCellAsync(cell, line);
                    }
                });
                LogInfo("Проверка тома завершена: " + result.Summary);
                await _sheets!.UpdateCellAsync(cell, $"{result.Summary} ({DateTime.UtcNow:yyyy-MM-dd HH:mm:ss} UTC)");
            }
            catch (Exception ex)
            {
                LogWarn("Проверка тома " + root + " не удалась: " + ex.Message);
                try
                {
                    await _sheets!.UpdateCellAsync(cell, "Ошибка проверки диска: " + ex.Message);
                }
                catch (Exception writeError)
                {
                    LogWarn("Итог проверки тома не записан в " + cell + ": " + writeError.Message);
                }
            }
        });
        return ""; // ответ в E запишет фоновая задача
    }

    /// <summary>Команда очистки: clean или cleanscan.</summary>
    internal static bool IsCleanupCommand(string cmd)
    {
        var action = cmd.Split(':', 2)[0].Trim();

        return action.Equals("clean", StringComparison.OrdinalIgnoreCase)
            || action.Equals("cleanscan", StringComparison.OrdinalIgnoreCase);
    }

    private string HandleCleanup(string cmd, SheetRow rowNum)
    {
        var parts = cmd.Split(':', 2);
        var dryRun = parts[0].Trim().Equals("cleanscan", StringComparison.OrdinalIgnoreCase);

        var (targets, cutoff, error) = MarsBridge.ParseCleanCommand(parts.Length > 1 ? parts[1].Trim() : "");
        if (error is not null)
        {
            LogWarn("Команда очистки отклонена: " + error);
            return "Очистка не выполнена: " + error;
        }

        var what = dryRun ? "Подсчёт мусора" : "Очистка места";
        LogInfo($"{what} по команде MARS: {string.Join(", ", targets)}, {CleanupService.DescribeAge(cutoff)}");

        var cell = $"MARS_Commands!E{rowNum}";
        // The key joins the targets in command order, so the same targets listed in another order
        // count as a different job.
        _ = RunJobAsync(what, (dryRun ? "cleanscan:" : "clean:") + string.Join(";", targets), cell, async () =>
        {
            try
            {
                // Перед закрытием приложений пользователь получает сообщение в своём сеансе.
                string? prefix = null;
                // Apps are closed only for a real cleanup. cleanscan just counts and leaves
                // running programs alone.
                if (!dryRun)
                {
                    prefix = await _cleanup.CloseAppsAsync(targets,
                        names => CleanupService.WarnViaMessageAsync(names),
                        line => _sheets!.UpdateCellAsync(cell, line));
                }

                var lastWrite = DateTime.MinValue;
                var result = await Task.Run(() => _cleanup.Run(targets, cutoff, dryRun, line =>
                {
                    if (DateTime.UtcNow - lastWrite < TimeSpan.FromSeconds(15))
                    {
                        return;
                    }
                    lastWrite = DateTime.UtcNow;
                    _ = _sheets!.UpdateCellAsync(cell, line);
                }));
                // Final text layout: summary, then the close-apps prefix, then the warnings,
                // separated by " | ".
                var finalText = result.Summary;
                if (prefix is not null)
                {
                    finalText = $"{finalText} | {prefix}";
                }
                if (result.Warnings.Count > 0)
                {
                    finalText = $"{finalText} | {string.Join(" | ", result.Warnings)}";
                }
                LogInfo($"{what} завершён: {result.Summary}");
                await _sheets!.UpdateCellAsync(cell, $"{finalText} ({DateTime.UtcNow:yyyy-MM-dd HH:mm:ss} UTC)");
            }
            catch (Exception ex)
            {
                LogWarn($"{what} не удалась: {ex.Message}");
                try
                {
                    await _sheets!.UpdateCellAsync(cell, $"{what} не удалась: {ex.Message}");
                }
                catch (Exception writeError)
                {
                    LogWarn($"Итог «{what}» не записан в {cell}: {writeError.Message}");
                }
            }
        });
        return "";
    }

    private string HandleAppUpdate(string arg)
    {
        var action = arg.Split('|', 2)[0].Trim();

        if (action.Equals("status", StringComparison.OrdinalIgnoreCase))
        {
            return AppRefreshService.Read()?.Describe() ?? "Обновление не назначено";
        }
        if (action.Equals("cancel", StringComparison.OrdinalIgnoreCase))
        {
            var (cancelled, answer) = AppRefreshService.Cancel();
            LogInfo("Снятие плана обновления: " + answer);
            return cancelled ? answer : "Ошибка: " + answer;
        }
        if (action.Equals("now", StringComparison.OrdinalIgnoreCase))
        {
            // "now" is not run under the service. Only the user agent handles it.
            return "Немедленное обновление выполняет окно агента — на машине оно сейчас недоступно";
        }

        // "MARS (служба)" is stored as the source of the plan.
        var (plan, error) = AppRefreshService.ParsePlanCommand(arg, "MARS (служба)");
        if (error is not null)
        {
            LogWarn("Команда appupdate отклонена: " + error);
            return "План не принят: " + error;
        }

        var (ok, saveAnswer) = AppRefreshService.Save(plan!);
        LogInfo("Назначено обновление: " + saveAnswer);
        return ok ? $"Назначено: {saveAnswer}" : "Ошибка: " + saveAnswer;
    }

    /// <summary>Занять строку меткой и убедиться, что агент команду не забрал первым.</summary>
    private async Task<bool> ClaimRowAsync(SheetRow rowNum)
    {
        // Claim protocol: write the service mark into column D, wait, then read the cell back. If
        // the agent wrote its own mark in the meantime, the read-back differs and the service
        // backs off.
        await _sheets!.UpdateCellAsync($"MARS_Commands!D{rowNum}", ClaimMark);
        // The 2 s pause gives a competing writer time to overwrite D. Without it the read-back
        // would nearly always see our own fresh write.
        await Task.Delay(TimeSpan.FromSeconds(2));
        var claimed = await _sheets.ReadRangeAsync($"MARS_Commands!D{rowNum}:D{rowNum}");
        var value = claimed?.FirstOrDefault()?.FirstOrDefault()?.ToString() ?? "";

        // An unreadable range or an empty cell gives "", which counts as not claimed.
        return value.Equals(ClaimMark, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Берёт ли служба команду ПО под SYSTEM: деинсталляторы ищутся в HKLM; программы,
    /// установленные для пользователя, служба не видит — такие команды остаются GUI-агенту.
    /// </summary>
    private bool CanHandleUnderSystem(string cmd)
    {
        if (cmd.StartsWith("uninstall", StringComparison.OrdinalIgnoreCase))
        {
            var batches = ParseUninstallKeywordSets(cmd);
            if (batches is null)
            {
                // An uninstall command that can't be parsed is still taken, so HandleUninstall
                // writes the parse error into the row.
                return true;
            }
            // Every keyword set must be visible under SYSTEM. If even one is not, the whole
            // command is left to the agent.
            if (batches.All(keywords => _installer.IsInstalled(keywords)))
            {
                return true;
            }
            LogInfo("Не все программы из команды видны под SYSTEM (вероятно, установлены для пользователя) — оставляю команду GUI-агенту: " + cmd);
            return false;
        }

        if (cmd.StartsWith("removeentry:", StringComparison.OrdinalIgnoreCase))
        {
            var name = cmd.Substring("removeentry:".Length).Trim();
            // An empty name is taken so HandleRemoveEntry can answer that the name is missing.
            if (name.Length == 0 || _installer.HasUninstallEntry(name))
            {
                return true;
            }
            LogInfo("Запись «" + name + "» не видна под SYSTEM — оставляю команду GUI-агенту");
            return false;
        }
        return true;
    }

    private static List<string[]>? ParseUninstallKeywordSets(string cmd)
    {
        // "uninstallname:" is tested first because it also starts with "uninstall".
        var prefix = cmd.StartsWith("uninstallname:", StringComparison.OrdinalIgnoreCase) ? "uninstallname" : "uninstall";
        // A command like "uninstallx" without the colon gives null, which CanHandleUnderSystem
        // treats as take.
        if (!cmd.StartsWith(prefix + ":", StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }
        var (requests, error) = AppInstallerService.ParseUninstallCommand(prefix, cmd.Substring((prefix + ":").Length));
        return error is null ? requests.Select(r => r.Keywords).ToList() : null;
    }

    /// <summary>Возраст ISO-времени команды; нечитаемое время = давно (выполняем).</summary>
    internal static TimeSpan CommandAge(string rawTime)
    {
        // The sheet time has no zone and is taken as UTC. AssumeUniversal without
        // AdjustToUniversal returns local time, which ToUniversalTime converts back.
        if (DateTime.TryParseExact(rawTime, "yyyy-MM-dd HH:mm:ss",
            System.Globalization.CultureInfo.InvariantCulture,
            System.Globalization.DateTimeStyles.AssumeUniversal, out var time))
        {
            return DateTime.UtcNow - time.ToUniversalTime();
        }
        // An unparseable or empty time counts as infinitely old, so every age check passes and the
        // command is handled at once. A time in the future gives a negative age, which counts as
        // fresh.
        return TimeSpan.MaxValue;
    }

    /// <summary>Переименование компьютера под SYSTEM (Rename-Computer).</summary>
    private string HandleRename(string newName)
    {
        // Validation has to come first: the name is placed inside a single-quoted PowerShell
        // argument in RunRename.
        if (!IsValidHostName(newName))
        {
            return "Rename: некорректное имя";
        }
        LogInfo("Переименование ПК в «" + newName + "»");
        var ok = RunRename(newName);
        if (ok)
        {
            // The user is warned only after a successful rename. The new name applies after a
            // reboot.
            NotifyUser("Внимание! Компьютер будет переименован в «" + newName + "» по команде IT-поддержки. Имя вступит в силу после перезагрузки.");
        }

        return !ok ? "Переименование не удалось" : ($"Переименован в «{newName}» (нужна перезагрузка)");
    }

    /// <summary>
    /// Починка Fonmix под SYSTEM. Формат: fonmix:repair[|cache=1].
    /// Пакетный файл починки запускается в сеансе пользователя.
    /// </summary>
    private string HandleFonmixRepair(string arg, SheetRow rowNum)
    {
        // null means the argument is malformed. true or false says whether the cache is reset.
        var resetCache = FonmixRepairService.ParseResetCache(arg);
        if (resetCache is null)
        {
            return "Ошибка: ожидается fonmix:repair или fonmix:repair|cache=1";
        }

        LogInfo("Починка Fonmix под SYSTEM" + (resetCache.Value ? " со сбросом кеша" : ""));
        var cell = $"MARS_Commands!E{rowNum}";
        // The key is fixed, so a repair with or without the cache reset counts as the same job.
        _ = RunJobAsync("Починка Fonmix", "fonmix:repair", cell, async () =>
        {
            try
            {
                var repair = new FonmixRepairService();
                var (_, answer) = await repair.RepairAsync(resetCache.Value, bat =>
                {
                    var sessionId = SessionLauncher.GetActiveSessionId();
                    if (sessionId < 0)
                    {
                        return "никто не вошёл в систему на кассе";
                    }
                    var cmd = Path.Combine(Environment.SystemDirectory, "cmd.exe");
                    // cmd /c strips the outer pair of quotes, so ""path"" keeps the batch path
                    // quoted even when it contains spaces. The callback returns null on success,
                    // otherwise the error text.
                    return SessionLauncher.LaunchInSession((uint)sessionId, cmd, $"/c \"\"{bat}\"\"", out var error, false, false)
                        ? null : error;
                }, text => SafeUpdateCellAsync(cell, text));
                await SafeUpdateCellAsync(cell, $"{answer} ({DateTime.UtcNow:yyyy-MM-dd HH:mm:ss} UTC)");
            }
            catch (Exception ex)
            {
                LogWarn("Починка Fonmix не удалась: " + ex.Message);
                await SafeUpdateCellAsync(cell, $"Ошибка починки Fonmix: {ex.Message} ({DateTime.UtcNow:yyyy-MM-dd HH:mm:ss} UTC)");
            }
        });
        return ""; // ответ в E запишет фоновая задача
    }

    private string? HandleInstall(string cmd, SheetRow rowNum)
    {
        var byUrl = cmd.StartsWith("installurl:", StringComparison.OrdinalIgnoreCase);
        var prefix = byUrl ? "installurl" : "install";
        var (requests, error) = AppInstallerService.ParseInstallCommand(prefix, cmd.Substring((prefix + ":").Length));
        if (error is not null)
        {
            LogWarn("Команда " + prefix + ": " + error);
            return "Ошибка: " + error;
        }

        var title = string.Join(", ", requests.Select(r => r.Title));
        LogInfo($"Установка под SYSTEM ({requests.Count} шт.): {title}");
        StartInstall(requests, rowNum);

        return ""; // ответ в E запишет фоновая задача
    }

    /// <summary>
    /// Скачивание и установка программ по очереди; ход — в E, итог — после того как все
    /// установщики завершились. Если тихая установка не удалась, окно установщика
    /// открывается на экране пользователя.
    /// </summary>
    private void StartInstall(List<AppInstallerService.InstallRequest> items, SheetRow rowNum)
    {
        var cell = $"MARS_Commands!E{rowNum}";
        var title = string.Join(", ", items.Select(r => r.Title));
        // The key is built from the joined titles. Repeating the same list while it runs is
        // skipped.
        _ = RunJobAsync("Установка ПО: " + title, "install:" + title, cell, async () =>
        {
            var results = new List<string>(items.Count);
            for (var i = 0; i < items.Count; i++)
            {
                var (keywords, slug, itemTitle, url) = items[i];
                // The tag appears only for multi-item commands, for example "[2/3] ".
                var tag = items.Count > 1 ? $"[{i + 1}/{items.Count}] " : "";
                try
                {
                    var lastWrite = DateTime.MinValue;
                    var progress = new Progress<(long Done, long Total)>(p =>
                    {
                        // Download progress is written at most once every 5 s.
                        if ((DateTime.UtcNow - lastWrite).TotalSeconds < 5)
                        {
                            return;
                        }
                        lastWrite = DateTime.UtcNow;
                        // Example: 52428800 of 209715200 bytes shows 25%. With an unknown total,
                        // 3145728 bytes shows "3.0 МБ" (1048576 bytes per MB).
                        var text = p.Total > 0
                            ? $"{tag}Скачивание «{itemTitle}»: {p.Done * 100 / p.Total}%"
                            : $"{tag}Скачивание «{itemTitle}»: {p.Done / 1048576.0:0.0} МБ";
                        _ = _sheets!.UpdateCellAsync(cell, text);
                    });
                    var path = await _installer.DownloadAsync(keywords, slug, progress, default, url);
                    await _sheets!.UpdateCellAsync(cell, $"{tag}Скачано. Устанавливаю «{itemTitle}»…");
                    var (ok, message) = await _installer.InstallAndWaitAsync(path, itemTitle, false, async text =>
                    {
                        await _sheets!.UpdateCellAsync(cell, tag + text);
                    });
                    // When the silent install fails, the same file is opened on the user's screen.
                    // The item's message is kept either way, and later items still run.
                    if (!ok)
                    {
                        if (TryOpenOnUserDesktop(path, out var openError))
                        {
                            var notice = "Открыто окно установки: " + itemTitle + ". Завершите установку в нём.";
                            NotifyUser(notice);
                            message += " Окно установщика открыто на экране машины — завершите установку по RustDesk.";
                        }
                        else
                        {
                            message += $" Открыть окно на экране не удалось ({openError}).";
                        }
                    }
                    results.Add(message);
                }
                catch (Exception ex)
                {
                    LogWarn("Установка «" + itemTitle + "» не удалась: " + ex.Message);
                    results.Add($"Ошибка установки «{itemTitle}»: {ex.Message}");
                }
            }
            try
            {
                await _sheets!.UpdateCellAsync(cell, $"{string.Join(" | ", results)} ({DateTime.UtcNow:yyyy-MM-dd HH:mm:ss} UTC)");
            }
            catch (Exception ex)
            {
                LogWarn("Итог команды не записан в " + cell + ": " + ex.Message);
            }
        });
    }

    /// <summary>
    /// Обновление агента или установка модуля (ККТ, сканер): скачивание с проверкой sha256,
    /// затем установщик в сеансе пользователя, а если нельзя — под SYSTEM. Без «всё равно»
    /// команда отменяется, пока идёт работа с кассой или другая работа агента.
    /// </summary>
    private string HandleAgentUpdate(AgentUpdate.Package package, string arg, SheetRow rowNum)
    {
        var request = AgentUpdate.ParseRequest(package, arg);
        var url = request.Url;
        var force = request.Force;
        if (request.Error is not null)
        {
            return "Ошибка: " + request.Error;
        }
        // "force" skips both busy checks: work with the till, and other queued agent work.
        if (!force)
        {
            if (Lanmerex.Services.KktSession.IsBusyByFlag())
            {
                return $"Занято: {package.Action} отменено — на машине идёт работа с кассой. Дождитесь окончания или повторите с «всё равно».";
            }
            var busy = AgentJobs.DescribeBusy();
            if (busy is not null)
            {
                return $"Занято: {package.Action} отменено — на машине идёт «{busy}». " +
                       $"Дождитесь окончания или повторите с «всё равно».";
            }
        }
        LogInfo($"Установка ({package.Title}) под службой: {url}");
        var cell = $"MARS_Commands!E{rowNum}";
        var isModule = package != AgentUpdate.Agent;
        _ = RunJobAsync(isModule ? "Установка: " + package.Title : "Обновление агента DORVILOR ID", package.Command, cell, async () =>
        {
            try
            {
                var progress = AgentUpdate.ProgressWriter(package, text => SafeUpdateCellAsync(cell, text));
                // DownloadAsync is given the expected sha256. An exception from it lands in the
                // catch, which clears the marker.
                var (path, toVersion) = await AgentUpdate.DownloadAsync(package, _installer, url, progress,
                    request.Sha256);
                var fromVersion = isModule ? "" : MarsBridge.AgentVersion;
                var thenCommand = request.Then;
                // The marker holds the row, both versions and the follow-up command, and is saved
                // before anything is installed. Row number 0 would mean no sheet row (see the
                // night update).
                AgentUpdate.SaveMarker(new AgentUpdate.Pending(
                    rowNum.Num, Environment.MachineName, fromVersion, toVersion, DateTime.UtcNow,
                    package.Command, thenCommand));
                await SafeUpdateCellAsync(cell, isModule
                    ? "Скачано. Ставлю " + package.Title + " " + (toVersion.Length > 0 ? toVersion : "") + " — агент перезапустится сам"
                    : $"Скачано. Ставлю DORVILOR ID {(toVersion.Length > 0 ? toVersion : "новой версии")} " +
                      $"(сейчас {fromVersion}) — агент перезапустится сам");
                // После записи в лист и до запуска установщика. Так если страховка убьёт процесс
                // во время переустановки, автозапуск сможет вернуть агента, и он запишет
                // итог и удалит взведённый файл.
                AgentUpdate.ArmGuard(package, path, MarsBridge.AgentVersion, toVersion);

                // Установщик — в сеансе пользователя, если там есть права администратора, иначе — под SYSTEM.
                var sessionId = SessionLauncher.GetActiveSessionId();
                // The default reason covers both ways of reaching the SYSTEM launch: no session,
                // or a session without elevation.
                var where = sessionId < 0 ? "никто не вошёл" : "у пользователя нет прав администратора";
                // Only an explicit true from CanElevate uses the user's session. false or null
                // goes straight to SYSTEM.
                if (sessionId >= 0 && SessionLauncher.CanElevate((uint)sessionId) == true)
                {
                    if (SessionLauncher.LaunchInSession((uint)sessionId, path, AgentUpdate.InstallerArguments, out var launchError, false, true))
                    {
                        LogInfo($"Самообновление: установщик запущен в сеансе {sessionId}");
                        // The job ends once the installer has started. The sheet keeps the
                        // "Скачано…" text from above.
                        return;
                    }
                    where = "в сеансе пользователя не запустился: " + launchError;
                }

                LogInfo($"Самообновление: запускаю установщик под SYSTEM ({where})");
                var psi = new ProcessStartInfo(path, AgentUpdate.InstallerArguments)
                {
                    WorkingDirectory = Path.GetDirectoryName(path)!,
                    UseShellExecute = false,
                    CreateNoWindow = true,
                };
                Process.Start(psi)?.Dispose();
            }
            catch (Exception ex)
            {
                // Any failure before or during launch removes the marker, so no one waits for an
                // install that never started.
                AgentUpdate.ClearMarker();
                LogWarn("Установка (" + package.Title + ") не удалась: " + ex.Message);
                await SafeUpdateCellAsync(cell, $"Ошибка ({package.Action}): {ex.Message} ({DateTime.UtcNow:yyyy-MM-dd HH:mm:ss} UTC)");
            }
        });
        return ""; // ответ запишется после запуска установщика
    }

    /// <summary>
    /// Ночное обновление: та же загрузка и тот же запуск установщика, без строки в листе команд.
    /// Возвращает null при успешном запуске, иначе — причину неудачи.
    /// </summary>
    private async Task<string?> InstallFromNightAsync(AgentUpdate.Package package, string url, string sha256, string version)
    {
        try
        {
            var progress = AgentUpdate.ProgressWriter(package, _ => { });
            var (path, fileVersion) = await AgentUpdate.DownloadAsync(package, _installer, url, progress, sha256);
            // The version is checked before the marker and guard are set, so a mismatched file is
            // never armed or run.
            if (Lanmerex.Services.NightUpdate.Normalize(fileVersion) != version)
            {
                return "в установщике версия " + fileVersion + ", а выпущена " + version;
            }

            var fromVersion = package == AgentUpdate.KktModule
                ? Lanmerex.Services.NightUpdate.InstalledKktModuleVersion()
                : package == AgentUpdate.ScannerModule
                    ? ScannerModuleLoader.InstalledVersion()
                    : MarsBridge.AgentVersion;
            // Row 0 and an empty follow-up command mark a night update that has no line in the
            // command sheet.
            AgentUpdate.SaveMarker(new AgentUpdate.Pending(
                0, Environment.MachineName, fromVersion, version, DateTime.UtcNow, package.Command, ""));
            AgentUpdate.ArmGuard(package, path, MarsBridge.AgentVersion, version);

            var sessionId = SessionLauncher.GetActiveSessionId();
            // Same order as HandleAgentUpdate: user session only when elevation is certain,
            // otherwise SYSTEM.
            if (sessionId >= 0
                && SessionLauncher.CanElevate((uint)sessionId) == true
                && SessionLauncher.LaunchInSession((uint)sessionId, path, AgentUpdate.InstallerArguments, out _, false, true))
            {
                LogInfo($"Ночное обновление: установщик {package.Title} {version} запущен в сеансе {sessionId}");
                return null;
            }

            LogInfo($"Ночное обновление: запускаю установщик {package.Title} {version} под SYSTEM");
            var psi = new ProcessStartInfo(path, AgentUpdate.InstallerArguments)
            {
                WorkingDirectory = Path.GetDirectoryName(path)!,
                UseShellExecute = false,
                CreateNoWindow = true,
            };
            Process.Start(psi)?.Dispose();
            // null means the installer was started, not that the install finished.
            return null;
        }
        catch (Exception ex)
        {
            AgentUpdate.ClearMarker();
            return ex.Message;
        }
    }

    /// <summary>
    /// Удаление модуля: деинсталлятор запускается в сеансе пользователя, а если нельзя —
    /// под SYSTEM. Без «всё равно» команда отменяется, пока идёт работа с кассой или
    /// другая работа агента.
    /// </summary>
    private string HandleModuleRemove(string arg, SheetRow rowNum)
    {
        var (module, forced, error) = ModuleRemoval.Parse(arg);
        if (module is null)
        {
            return "Ошибка: " + error;
        }
        if (!forced)
        {
            if (Lanmerex.Services.KktSession.IsBusyByFlag())
            {
                return "Занято: удаление модуля отменено — на машине идёт работа с кассой. Повторите позже или «всё равно».";
            }
            var busy = AgentJobs.DescribeBusy();
            if (busy is not null)
            {
                return $"Занято: удаление модуля отменено — на машине идёт «{busy}».";
            }
        }
        // A null deinstaller means preparation failed, and deError carries the answer. The marker
        // cleared in the catch below is the one Prepare leaves behind.
        var (deinstaller, deError) = ModuleRemoval.Prepare(module, rowNum.Num, Environment.MachineName);
        if (deinstaller is null)
        {
            return deError!;
        }
        LogInfo($"Удаление ({module.Title}) под службой: {deinstaller}");
        var sessionId = SessionLauncher.GetActiveSessionId();
        // A failed launch in the session falls through to the SYSTEM launch below.
        if (sessionId >= 0
            && SessionLauncher.CanElevate((uint)sessionId) == true
            && SessionLauncher.LaunchInSession((uint)sessionId, deinstaller, "/S", out _, false, true))
        {
            return $"Удаляю {module.Title} — агент перезапустится сам";
        }
        try
        {
            var psi = new ProcessStartInfo(deinstaller, "/S")
            {
                WorkingDirectory = Path.GetTempPath(),
                UseShellExecute = false,
                CreateNoWindow = true,
            };
            Process.Start(psi)?.Dispose();
            return $"Удаляю {module.Title} — агент перезапустится сам";
        }
        catch (Exception ex)
        {
            ModuleRemoval.ClearMarker();
            return "Ошибка: деинсталлятор не запустился — " + ex.Message;
        }
    }

    /// <summary>Открывает установщик на экране пользователя, чтобы установку завершили в его окне.</summary>
    private bool TryOpenOnUserDesktop(string exePath, out string error)
    {
        error = "";
        try
        {
            var sessionId = SessionLauncher.GetActiveSessionId();
            if (sessionId < 0)
            {
                error = "никто не вошёл в систему";
                return false;
            }
            // No arguments are passed, so the installer opens its normal interactive window.
            var opened = SessionLauncher.LaunchInSession((uint)sessionId, exePath, "", out error, true, true);
            if (!opened)
            {
                LogWarn("Не удалось открыть окно на экране: " + error);
            }
            return opened;
        }
        catch (Exception ex)
        {
            error = ex.Message;
            return false;
        }
    }

    private string HandleUninstall(string cmd, SheetRow rowNum)
    {
        var prefix = cmd.StartsWith("uninstallname:", StringComparison.OrdinalIgnoreCase) ? "uninstallname" : "uninstall";
        var (requests, error) = AppInstallerService.ParseUninstallCommand(prefix, cmd.Substring((prefix + ":").Length));
        if (error is not null)
        {
            LogWarn("Команда " + prefix + ": " + error);
            return "Ошибка: " + error;
        }

        var title = string.Join(", ", requests.Select(r => r.Title));
        LogInfo($"Удаление под SYSTEM ({requests.Count} шт.): {title}");
        StartUninstall(requests, rowNum);

        return ""; // ответ запишется после завершения
    }

    /// <summary>
    /// Удаление всех найденных по ключевым словам программ; ответ в E — когда все
    /// деинсталляторы завершились.
    /// </summary>
    private void StartUninstall(List<AppInstallerService.UninstallRequest> requests, SheetRow rowNum)
    {
        var cell = $"MARS_Commands!E{rowNum}";
        var title = string.Join(", ", requests.Select(r => r.Title));
        // Keywords are matched one request at a time. A failing request is recorded and the rest
        // still run.
        _ = RunJobAsync("Удаление ПО: " + title, "uninstall:" + title, cell, async () =>
        {
            var results = new List<string>(requests.Count);
            for (var i = 0; i < requests.Count; i++)
            {
                var (keywords, uninstallTitle) = requests[i];
                var tag = requests.Count > 1 ? $"[{i + 1}/{requests.Count}] " : "";
                try
                {
                    var (outcome, message) = await _installer.UninstallAndWaitAsync(keywords, uninstallTitle, async text =>
                    {
                        await _sheets!.UpdateCellAsync(cell, tag + text);
                    });
                    if (outcome == AppInstallerService.UninstallOutcome.NeedsUser)
                    {
                        // Деинсталлятор ждёт подтверждения — открываем его на экране пользователя.
                        if (TryOpenUninstallerOnUserDesktop(keywords, out var openError))
                        {
                            var notice = "Открыто окно удаления программы: " + uninstallTitle +
                                         ". Подтвердите удаление в появившемся окне.";
                            NotifyUser(notice);
                            message += " Окно деинсталлятора открыто на экране машины — подтвердите удаление по RustDesk.";
                        }
                        else
                        {
                            message += $" Открыть окно на экране не удалось ({openError}). Удалите программу вручную по RustDesk.";
                        }
                    }
                    results.Add(message);
                }
                catch (Exception ex)
                {
                    LogWarn("Удаление «" + uninstallTitle + "» не удалось: " + ex.Message);
                    results.Add($"Ошибка удаления «{uninstallTitle}»: {ex.Message}");
                }
            }
            try
            {
                await _sheets!.UpdateCellAsync(cell, $"{string.Join(" | ", results)} ({DateTime.UtcNow:yyyy-MM-dd HH:mm:ss} UTC)");
            }
            catch (Exception ex)
            {
                LogWarn("Итог команды не записан в " + cell + ": " + ex.Message);
            }
        });
    }

    /// <summary>
    /// Запускает найденный по ключевым словам деинсталлятор в сеансе пользователя, чтобы
    /// тот мог подтвердить удаление в его окне.
    /// </summary>
    private bool TryOpenUninstallerOnUserDesktop(string[] keywords, out string error)
    {
        error = "";
        try
        {
            // null means no uninstall command is registered for these keywords.
            var command = _installer.GetUninstallerCommand(keywords);
            if (command is null)
            {
                error = "деинсталлятор не найден";
                return false;
            }
            var sessionId = SessionLauncher.GetActiveSessionId();
            if (sessionId < 0)
            {
                error = "никто не вошёл в систему";
                return false;
            }
            var (file, arguments) = command.Value;
            var opened = SessionLauncher.LaunchInSession((uint)sessionId, file, arguments, out error, true, true);
            if (!opened)
            {
                LogWarn("Не удалось открыть деинсталлятор на экране: " + error);
            }
            return opened;
        }
        catch (Exception ex)
        {
            error = ex.Message;
            return false;
        }
    }

    /// <summary>
    /// Переименование через Rename-Computer в PowerShell; ожидание не дольше 15 с.
    /// </summary>
    private bool RunRename(string newName)
    {
        try
        {
            // With -ErrorAction Stop a failed rename becomes a terminating error, so powershell
            // exits non-zero.
            using var p = Process.Start(new ProcessStartInfo
            {
                FileName = "powershell.exe",
                UseShellExecute = false,
                CreateNoWindow = true,
                ArgumentList = { "-NoProfile", "-Command", $"Rename-Computer -NewName '{newName}' -Force -ErrorAction Stop" },
            });
            if (p is null)
            {
                return false;
            }
            if (!p.WaitForExit(15000))
            {
                // Зависший процесс не должен держать службу: снимаем его, переименование не подтверждено.
                try
                {
                    p.Kill(entireProcessTree: true);
                }
                catch
                {
                    // уже ушёл
                }
                LogWarn("Rename-Computer не завершился за 15 c — процесс снят, переименование не подтверждено");
                return false;
            }
            // Exit code 0 is the only sign of success the service checks.
            return p.ExitCode == 0;
        }
        catch (Exception ex)
        {
            LogWarn("Rename-Computer не удался: " + ex.Message);
            return false;
        }
    }

    private static void NotifyUser(string text)
    {
        // Всем сеансам с пользователем.
        CleanupService.NotifyAllSessions(text, 60);
    }

    /// <summary>Имя компьютера: 1–15 символов, латинские буквы, цифры и дефис.</summary>
    private static bool IsValidHostName(string name)
    {
        // Fifteen characters is the NetBIOS limit for a computer name.
        if (string.IsNullOrWhiteSpace(name) || name.Length > 15)
        {
            return false;
        }
        foreach (var c in name)
        {
            // Only ASCII letters, digits and hyphen pass. A quote can never reach the
            // Rename-Computer command line.
            if (!((c >= 'a' && c <= 'z') || (c >= 'A' && c <= 'Z') || (c >= '0' && c <= '9') || c == '-'))
            {
                return false;
            }
        }
        return true;
    }

    /// <summary>
    /// Держит агента запущенным в активном сеансе пользователя, по возможности с правами
    /// администратора. Метка «агент закрыт пользователем» уважается до истечения её срока.
    /// </summary>
    private void EnsureLanmerexRunning()
    {
        if (AgentStopFlag.IsSet)
        {
            if (AgentStopFlag.IsExpired)
            {
                LogInfo("Срок «Выхода» (" + AgentStopFlag.DescribeResumeAfter() + ") вышел — снимаю метку и поднимаю агента");
                AgentStopFlag.Clear();
            }
            else
            {
                _file.InfoIfChanged("agent-stopped", "[служба] Агент закрыт пользователем — не поднимаю. " + AgentStopFlag.Describe());
                return;
            }
        }

        var sessionId = SessionLauncher.GetActiveSessionId();
        if (sessionId < 0)
        {
            return; // сеанса с пользователем нет — агента поднимем после входа
        }

        // The agent is started from the service's own executable with "--minimized".
        var path = Process.GetCurrentProcess().MainModule?.FileName;
        if (string.IsNullOrEmpty(path))
        {
            LogWarn("Не удалось определить путь к собственному exe");
            return;
        }

        // Учётная запись пользователя сессии — в ключе однократного предупреждения: переключение
        // на другую учётку даёт новую диагностику.
        var sessionKey = $"{sessionId}:{SessionLauncher.GetActiveUserSid() ?? "?"}";
        // The warn-once key is dropped when the session or its user changes, so the new account
        // gets its own diagnostic.
        if (_noElevationSessionKey is not null && _noElevationSessionKey != sessionKey)
        {
            _noElevationSessionKey = null;
        }

        var existing = FindLanmerexInSession((uint)sessionId);
        if (existing is not null)
        {
            // Не админ в сессии, где повышение возможно, — переподнимем. Если повышения в сессии
            // нет (CanElevate == false: обычный пользователь) — перезапуск даст тот же агент без прав.
            if (SessionLauncher.IsProcessElevated(existing.Value.Id) == false)
            {
                if (_noElevationSessionKey == sessionKey)
                {
                    return;
                }
                // Only an explicit false stops the restart. A null result from CanElevate lets the
                // agent be killed and relaunched.
                if (SessionLauncher.CanElevate((uint)sessionId) == false)
                {
                    _noElevationSessionKey = sessionKey;
                    LogWarn($"DORVILOR ID работает без прав администратора (PID {existing.Value.Id}), " +
                        "а повысить в этой сессии нечем: пользователь не администратор. " +
                        "Оставляю как есть; команды с правами будет выполнять служба.");
                    return;
                }
                // Restarting for rights is put off while work with the till or other queued agent
                // work is running. The next cycle tries again.
                if (Lanmerex.Services.KktSession.IsBusyByFlag())
                {
                    _file.InfoIfChanged("kkt-busy", "[служба] Агент без прав администратора, но идёт работа с кассой — перезапуск отложен.");
                    return;
                }
                var busy = AgentJobs.DescribeBusy();
                if (busy is not null)
                {
                    _file.InfoIfChanged("agent-busy", $"[служба] Агент без прав администратора, но на машине идёт «{busy}» — перезапуск отложен.");
                    return;
                }
                LogInfo($"DORVILOR ID работает без прав администратора (PID {existing.Value.Id}) — " +
                        "перезапускаю с полными правами");
                try
                {
                    // After the kill, control falls through to the launch below, which starts the
                    // agent again with rights.
                    using var old = Process.GetProcessById(existing.Value.Id);
                    old.Kill();
                }
                catch (Exception ex)
                {
                    LogWarn("Не удалось остановить агент: " + ex.Message);
                    return;
                }
            }
            else
            {
                // Also reached when IsProcessElevated returns null, so an agent of unknown
                // elevation is never restarted.
                return; // уже запущен и с правами
            }
        }
        else
        {
            // Без вошедшего пользователя агента не запускаем.
            if (!SessionLauncher.HasUserToken((uint)sessionId))
            {
                // No user token means nobody is logged on in this session yet, so there is nothing
                // to launch into.
                _file.InfoIfChanged("no-user-token", $"[служба] В сессии {sessionId} пользователь не вошёл — агента запущу после входа");
                return;
            }
            LogInfo($"DORVILOR ID не запущен в сессии {sessionId} — запускаю окно агента (в трее)");
        }

        // Запуск агента свёрнутым в трей, с правами администратора, если они есть у пользователя.
        if (SessionLauncher.LaunchInSession((uint)sessionId, path, "--minimized", out var error, out var elevated, false, true))
        {
            // A launch that works but without elevation is warned about once per session key, not
            // on every cycle.
            if (!elevated && _noElevationSessionKey != sessionKey)
            {
                _noElevationSessionKey = sessionKey; // одно предупреждение, не при каждом цикле
                LogWarn("DORVILOR ID запущен без прав администратора: у пользователя сессии нет связанного админского " +
                    "токена. Перезапускать ради прав не буду.");
            }
            return;
        }

        // The fallback starts the agent without elevation. Commands that need rights are then left
        // to the service.
        LogWarn("Не удалось запустить DORVILOR ID с правами: " + error);
        // Последний вариант — агент без admin, дальше служба выполнит команду с правами сама.
        if (!SessionLauncher.LaunchInSession((uint)sessionId, path, "--minimized", out var fallbackError, false, false))
        {
            LogWarn("Не удалось запустить DORVILOR ID: " + fallbackError);
        }
    }

    /// <summary>DORVILOR ID уже работает в указанной сессии?</summary>
    private static (int Id, uint Session)? FindLanmerexInSession(uint sessionId)
    {
        (int Id, uint Session)? found = null;
        foreach (var process in Process.GetProcessesByName(LanmerexProcessName))
        {
            try
            {
                // Reading SessionId can throw for a process that has already exited. That process
                // is skipped. After a match the loop goes on only to dispose the rest.
                if (found == null && process.SessionId == (int)sessionId)
                {
                    found = (process.Id, sessionId);
                }
            }
            catch
            {
                // не прочиталась сессия процесса
            }
            finally
            {
                // Every Process from GetProcessesByName is disposed, including the match. Only its
                // id and session are returned.
                process.Dispose();
            }
        }
        return found;
    }
}
