using System.Reflection;

namespace Lanmerex.Services;

/// <summary>
/// Связь агента с MARS через лист команд и разбор аргументов команд, общих для агента и службы.
/// Форматы: <c>timeout:&lt;screenoff|sleep&gt;:&lt;минуты&gt;</c> (0 — никогда);
/// <c>clean:&lt;цель;цель…&gt;[|age=&lt;отбор&gt;]</c> и <c>cleanscan:</c> так же
/// (цели — CleanupService, без целей — цели по умолчанию; отбор — CleanupService.ParseAge).
/// </summary>
public static class MarsBridge
{
    /// <summary>
    /// Версия продукта этого exe. Берётся из атрибутов сборки без чтения файла: --update-guard
    /// читает её раньше всего остального.
    /// </summary>
    public static string AgentVersion { get; } = ReadAgentVersion();

    private static string ReadAgentVersion()
    {
        var assembly = typeof(MarsBridge).Assembly;
        var version = assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion
            ?? assembly.GetName().Version?.ToString() ?? "";
        // The SDK appends "+<commit>" to the informational version; the product version is the part before it.
        return version.Split('+', 2)[0].Trim();
    }

    /// <summary>Разбор «screenoff:15» → (срок, минуты, ошибка).</summary>
    public static (string Id, int Minutes, string? Error) ParseTimeout(string arg)
    {
        var parts = arg.Split(':', 2);
        var id = parts[0].Trim().ToLowerInvariant();
        var raw = parts.Length > 1 ? parts[1].Trim() : "";
        if (id.Length == 0 || !int.TryParse(raw, out var minutes) || minutes < 0)
        {
            return (id, 0, $"ожидалось timeout:<screenoff|sleep>:<минуты> (0 — никогда), получено «{arg}»");
        }
        return (id, minutes, null);
    }

    /// <summary>Разбор «google;edge|age=30d» → (цели, граница по дате в UTC, ошибка).</summary>
    public static (string[] Targets, DateTime? OlderThanUtc, string? Error) ParseCleanCommand(string arg)
    {
        var parts = arg.Split('|', StringSplitOptions.TrimEntries);
        var targets = parts[0].Split(';', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries);
        var unknown = targets.Where(t => CleanupService.Find(t) is null).ToArray();
        if (unknown.Length > 0)
        {
            return (targets, null, $"неизвестная цель очистки «{string.Join(", ", unknown)}». Доступные: "
                + string.Join(", ", CleanupService.All.Select(t => t.Id)));
        }
        if (targets.Length == 0)
        {
            targets = CleanupService.DefaultTargets;
        }
        DateTime? cutoff = null;
        foreach (var option in parts.Skip(1).Where(p => p.Length > 0))
        {
            var pair = option.Split('=', 2, StringSplitOptions.TrimEntries);
            if (pair.Length < 2 || !pair[0].Equals("age", StringComparison.OrdinalIgnoreCase))
            {
                return (targets, null, $"неизвестный параметр очистки «{option}»: ожидается age=<30d|12h|all|дата>");
            }
            var (olderThan, error) = CleanupService.ParseAge(pair[1]);
            if (error is not null)
            {
                return (targets, null, error);
            }
            cutoff = olderThan;
        }
        return (targets, cutoff, null);
    }

    // ---------------------------------------------------------------- опрос MARS_Commands агентом
    //
    // Агент берёт то, что может только он, в сеансе пользователя: kkt:<sub>[|значение] (модуль ККТ),
    // kktupdate:<url>[|название][|force][|warn=N][|reboot][|sha256=…] (драйвер ставится через окно мастера),
    // lite:<restore|status|check>, night:<status|run|set|ключ=значение…> (настройки — NightSettings.Apply),
    // appupdate:now, business:<номер> (бизнес машины, номер NorlalorBusiness — в settings.json через ConfigManager)
    // и uninstall:/uninstallname:/removeentry:, которые служба оставила (программы и записи
    // видны только пользователю). Строка занимается меткой seen:agent (служба ставит seen:svc),
    // ход работы и ответ с временем UTC пишутся в E. Данных команды (payload) в листе нет: модуль ККТ
    // получает null, как у мониторинга и ночного прогона.

    private const string AgentClaimMark = "seen:agent";

    /// <summary>Чаще службы: свежие команды с правами служба оставляет агенту только на 25 с.</summary>
    private static readonly TimeSpan AgentPollPeriod = TimeSpan.FromSeconds(10);

    /// <summary>
    /// Служба берёт удаление после 25 с и опрашивает раз в 30–40 с: строка старше этого ею оставлена.
    /// </summary>
    private static readonly TimeSpan UninstallLeftByService = TimeSpan.FromSeconds(90);

    private static System.Threading.Timer? _agentTimer;
    private static LiteTakeover? _lite;
    private static KktNightService? _night;
    private static AgentSheets? _agentSheets;
    private static int _agentPolling;

    /// <summary>Запускает опрос листа команд агентом (главное окно, при старте).</summary>
    public static void StartAgentPoll(LiteTakeover lite, KktNightService night)
    {
        _lite = lite;
        _night = night;
        _agentTimer?.Dispose();
        _agentTimer = new System.Threading.Timer(_ => _ = AgentTickAsync(), null, TimeSpan.FromSeconds(5), AgentPollPeriod);
    }

    public static void StopAgentPoll()
    {
        _agentTimer?.Dispose();
        _agentTimer = null;
    }

    /// <summary>Публикация мониторинга ККМ: готовая строка kkt:health в MARS_Commands.</summary>
    public static Task<bool> PublishMonitorAsync(string text) =>
        (_agentSheets ??= new AgentSheets()).AppendRowAsync("MARS_Commands",
        [
            DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture),
            Environment.MachineName, "kkt:health", AgentClaimMark, text, ReadOwnId() ?? "",
        ]);

    private static string? ReadOwnId()
    {
        try
        {
            return ConfigManager.ReadIdForService();
        }
        catch (Exception ex)
        {
            LogService.Instance.Warn("RustDesk ID для сверки команд не прочитан: " + ex.Message);
            return null;
        }
    }

    private static async Task AgentTickAsync()
    {
        // A pass still claiming rows (2 s per claim) makes the next tick skip.
        if (Interlocked.Exchange(ref _agentPolling, 1) == 1)
        {
            return;
        }
        try
        {
            CheckAgentRefreshPlan();
            await PollAgentCommandsAsync();
        }
        catch (Exception ex)
        {
            LogService.Instance.Warn("Опрос команд MARS агентом не выполнен: " + ex.Message);
        }
        finally
        {
            Interlocked.Exchange(ref _agentPolling, 0);
        }
    }

    /// <summary>
    /// Один проход опроса: строки этой машины без отметки «seen…», которые ведёт агент, занимаются
    /// и выполняются в фоне. Результат — задачи запущенных команд (каждая завершается ответом в E).
    /// </summary>
    public static async Task<IReadOnlyList<Task>> PollAgentCommandsAsync()
    {
        var sheets = _agentSheets ??= new AgentSheets();
        var started = new List<Task>();
        var rows = await sheets.ReadRowsAsync("MARS_Commands!A2:F");
        if (rows is null)
        {
            return started;
        }

        var machine = Environment.MachineName;
        string? myId = null;
        var myIdRead = false;
        for (var i = 0; i < rows.Count; i++)
        {
            var (rowId, row) = rows[i];
            string Cell(int index) => row.Count <= index ? "" : row[index]?.ToString() ?? "";

            if (Cell(5).Trim().Length > 0 && !myIdRead)
            {
                myIdRead = true;
                myId = ReadOwnId();
            }
            // Same target rules as the service; "seen…" in D means some side already took the row.
            if (!Lanmerex.Service.CommandTargetRules.IsOurs(Cell(1), Cell(5), machine, myId)
                || Cell(3).StartsWith("seen", StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            var cmd = Cell(2).Trim();
            var (action, arg) = Dorvilor.Baserow.AgentCommandText.SplitAction(cmd);
            Func<AgentCell, Task<string>>? run = action switch
            {
                "kkt" => cell => KktRemoteService.ExecuteAsync(arg, cell.Progress,
                    () => Task.FromResult<string?>(null), _ => Task.FromResult(false)),
                "kktupdate" => cell => RunKktUpdateAsync(arg, cell),
                "lite" => LiteCommand(arg),
                "night" => NightCommand(arg),
                "appupdate" when arg.Split('|', 2)[0].Trim().Equals("now", StringComparison.OrdinalIgnoreCase) =>
                    RunRefreshNowAsync,
                "business" => _ => Task.FromResult(SaveBusiness(arg)),
                "uninstall" or "uninstallname" when arg.Length > 0 && Lanmerex.Service.Worker.CommandAge(Cell(0)) >= UninstallLeftByService =>
                    cell => RunUninstallAsync(action, arg, cell),
                "removeentry" when arg.Length > 0 && Lanmerex.Service.Worker.CommandAge(Cell(0)) >= UninstallLeftByService =>
                    _ => Task.FromResult(RemoveEntry(arg)),
                _ => null,
            };
            if (run is null)
            {
                continue;
            }

            var rowNum = new Dorvilor.Baserow.SheetRow(i + 2, rowId);
            // Commands that install or remove software pass the MARS signature check, as the service's do.
            CommandGate.Result? gate = null;
            if (action is "kktupdate" or "appupdate" or "uninstall" or "uninstallname" or "removeentry")
            {
                gate = CommandGate.Check(Cell(3), Cell(0), Cell(2));
                if (!gate.Allow)
                {
                    if (await ClaimAgentRowAsync(sheets, rowNum))
                    {
                        await new AgentCell(sheets, $"MARS_Commands!E{rowNum}").FinishAsync("Не выполнена: " + gate.Reason);
                    }
                    continue;
                }
            }
            if (!await ClaimAgentRowAsync(sheets, rowNum))
            {
                continue;
            }
            if (gate is not null)
            {
                CommandGate.MarkUsed(gate);
            }

            LogService.Instance.Info("Команда MARS (агент): " + cmd);
            var answerCell = new AgentCell(sheets, $"MARS_Commands!E{rowNum}");
            // Commands run in the background, so a long one (kkt:connect, kktupdate) does not hold up the poll.
            started.Add(Task.Run(() => RunAgentCommandAsync(answerCell, run)));
        }
        return started;
    }

    private const string NotStarted = "Ошибка: фоновая работа агента не запущена";

    /// <summary>lite:restore — вернуть Lite; status — состояние перехода; check — шаг перехода сейчас.</summary>
    private static Func<AgentCell, Task<string>> LiteCommand(string arg) => arg.Trim().ToLowerInvariant() switch
    {
        "restore" => _ => Task.FromResult(_lite?.Restore() ?? NotStarted),
        "status" => _ => Task.FromResult(LiteTakeover.Describe()),
        "check" => _ => _lite?.TickAsync(force: true) ?? Task.FromResult(NotStarted),
        var sub => _ => Task.FromResult($"Ошибка: неизвестная команда lite «{sub}» (есть restore, status, check)"),
    };

    /// <summary>night:status — настройки и итоги ночи; run — прогон сейчас; set|ключ=значение… — настройки ночи.</summary>
    private static Func<AgentCell, Task<string>> NightCommand(string arg)
    {
        var (sub, value) = Dorvilor.Baserow.AgentCommandText.SplitSub(arg);
        return sub switch
        {
            "status" => _ => Task.FromResult(_night?.Describe() ?? NotStarted),
            "run" => _ => _night?.RunAsync(NightSettings.Load(), "", manual: true) ?? Task.FromResult(NotStarted),
            "set" => _ =>
            {
                var settings = NightSettings.Load();
                var error = settings.Apply(value);
                if (error is not null) return Task.FromResult("Ошибка: " + error);
                settings.Save();
                return Task.FromResult("NIGHT:" + settings.Describe());
            },
            _ => _ => Task.FromResult($"Ошибка: неизвестная команда ночи «{sub}» (есть status, run, set|ключ=значение…)"),
        };
    }

    /// <summary>business:&lt;номер&gt; — бизнес машины из MARS; слежение за авариями и окно настроек берут его из settings.json.</summary>
    private static string SaveBusiness(string arg)
    {
        if (!int.TryParse(arg, out var id))
        {
            return $"Ошибка: номер бизнеса должен быть числом (business:<номер>), получено «{arg}»";
        }
        ConfigManager.SaveBusiness(id);
        return "Бизнес машины: " + NorlalorBusiness.Label(id);
    }

    /// <summary>Занять строку меткой агента и убедиться, что служба не заняла её первой (как Worker.ClaimRowAsync).</summary>
    private static async Task<bool> ClaimAgentRowAsync(AgentSheets sheets, Dorvilor.Baserow.SheetRow rowNum)
    {
        await sheets.UpdateCellAsync($"MARS_Commands!D{rowNum}", AgentClaimMark);
        // The pause gives a competing writer time to overwrite D before the read-back.
        await Task.Delay(TimeSpan.FromSeconds(2));
        var claimed = await sheets.ReadRangeAsync($"MARS_Commands!D{rowNum}:D{rowNum}");
        var value = claimed?.FirstOrDefault()?.FirstOrDefault()?.ToString() ?? "";
        return value.Equals(AgentClaimMark, StringComparison.OrdinalIgnoreCase);
    }

    private static async Task RunAgentCommandAsync(AgentCell cell, Func<AgentCell, Task<string>> run)
    {
        string answer;
        try
        {
            answer = await run(cell);
        }
        catch (Exception ex)
        {
            LogService.Instance.Error("Команда MARS (агент) не выполнена", ex);
            answer = "Ошибка: " + ex.Message;
        }
        await cell.FinishAsync(answer);
    }

    /// <summary>Работа через общую очередь агента и службы; повтор той же работы пропускается.</summary>
    private static async Task<string> RunAgentJobAsync(string title, string key, AgentCell cell, Func<Task<string>> body)
    {
        if (AgentJobs.IsQueued(key))
        {
            return "Такая же команда уже выполняется на машине — повтор пропущен";
        }
        var answer = "";
        await AgentJobs.RunAsync(title, key, async () =>
        {
            try
            {
                answer = await body();
            }
            catch (Exception ex)
            {
                answer = $"Ошибка «{title}»: {ex.Message}";
                throw; // AgentJobs пишет её в журнал
            }
        }, text =>
        {
            cell.Progress(text);
            return Task.CompletedTask;
        });
        return answer;
    }

    /// <summary>kktupdate: скачать установщик драйвера ККТ, сверить sha256 и поставить через KktUpdaterService.</summary>
    private static Task<string> RunKktUpdateAsync(string arg, AgentCell cell)
    {
        var request = KktUpdateCommand.Parse(arg);
        var refusal = request.Error
            ?? (request.Url.Length == 0 ? "не указана ссылка на установщик драйвера ККТ"
                : !AppInstallerService.IsAllowedUrl(request.Url) ? "ссылка на установщик не из разрешённого хранилища"
                : null);
        if (refusal is not null)
        {
            return Task.FromResult("Ошибка: " + refusal);
        }

        return RunAgentJobAsync("Обновление: " + request.Title, "kktupdate", cell, async () =>
        {
            cell.Progress($"Скачиваю «{request.Title}»…");
            // The URL's own file name is kept: its extension picks msiexec, and its version is the
            // fallback of ReadInstallerVersion.
            var name = Path.GetFileName(new Uri(request.Url).LocalPath);
            var lastWrite = DateTime.MinValue;
            var path = await new AppInstallerService().DownloadAsync(request.Url, name.Length > 0 ? name : "kkt-driver-setup.exe",
                new Progress<(long Received, long Total)>(p =>
                {
                    // At most one progress line per 5 s.
                    if (DateTime.UtcNow - lastWrite < TimeSpan.FromSeconds(5) || p.Total <= 0)
                    {
                        return;
                    }
                    lastWrite = DateTime.UtcNow;
                    cell.Progress($"Скачивание «{request.Title}»: {p.Received * 100 / p.Total}%");
                }));
            var failure = InstallerHash.Verify(path, request.Sha256 ?? "");
            if (failure is not null)
            {
                try { File.Delete(path); } catch { }
                return "Ошибка: " + failure;
            }

            var package = KktUpdaterService.BuildDefaultPackages().First(p => p.Key == "kkt");
            package.Installer = path;
            var updater = new KktUpdaterService();
            updater.Progress += (text, _) => cell.Progress(text);
            var results = await updater.RunAsync([package],
                new UpdateOptions { ForceReinstall = request.Force, WarnMinutes = request.WarnMinutes, RebootAfter = request.Reboot },
                running => WarnCashierAsync(running.Select(p => p.Name).ToArray(), request.WarnMinutes * 60));
            var ok = results.Count > 0 && results.All(r => r.Ok);
            return (ok ? "Готово: " : "Ошибка: ") + string.Join("; ", results.Select(r => $"{r.Name} — {r.Status}"));
        });
    }

    /// <summary>appupdate:now — сохранённый план обновления кассового ПО выполняется сейчас.</summary>
    private static Task<string> RunRefreshNowAsync(AgentCell cell)
    {
        var plan = AppRefreshService.Read();
        if (plan is null)
        {
            return Task.FromResult("Ошибка: обновление не назначено");
        }
        if (plan.State.Equals(AppRefreshService.States.Running, StringComparison.OrdinalIgnoreCase))
        {
            return Task.FromResult("Обновление уже выполняется: " + plan.Describe());
        }
        return RunRefreshPlanAsync(plan, cell);
    }

    /// <summary>
    /// Наступивший план выполняет агент в первые минуты (Worker.CheckRefreshPlan ждёт его
    /// RefreshHandover), дальше план берёт служба.
    /// </summary>
    private static void CheckAgentRefreshPlan()
    {
        var plan = AppRefreshService.Read();
        if (plan is null || !AppRefreshService.IsDue(plan, out _) || DateTime.Now >= plan.RunAt + Lanmerex.Service.Worker.RefreshHandover)
        {
            return;
        }
        LogService.Instance.Info("Плановое обновление выполняет агент: " + plan.Describe());
        _ = RunAgentCommandAsync(new AgentCell(null, null), cell => RunRefreshPlanAsync(plan, cell));
    }

    private static Task<string> RunRefreshPlanAsync(AppRefreshService.Plan plan, AgentCell cell)
    {
        // The running state is saved first, so the service sees it and never takes the plan twice.
        plan.State = AppRefreshService.States.Running;
        plan.StartedAtUtc = DateTime.UtcNow;
        AppRefreshService.Save(plan);
        return RunAgentJobAsync($"Обновление «{plan.Title}»", "appupdate:" + plan.AppKey, cell, async () =>
        {
            try
            {
                var (ok, answer) = await new AppRefreshService().RunAsync(plan, text =>
                {
                    cell.Progress(text);
                    return Task.CompletedTask;
                }, (title, seconds) => WarnCashierAsync([title], seconds));
                AppRefreshService.Finish(plan, ok, answer);
                return answer;
            }
            catch (Exception ex)
            {
                AppRefreshService.Finish(plan, false, ex.Message);
                throw;
            }
        });
    }

    /// <summary>uninstall:/uninstallname:, которые служба оставила: удаление по очереди, итог — после всех.</summary>
    private static Task<string> RunUninstallAsync(string action, string arg, AgentCell cell)
    {
        var (requests, error) = AppInstallerService.ParseUninstallCommand(action, arg);
        if (error is not null)
        {
            return Task.FromResult("Ошибка: " + error);
        }

        var title = string.Join(", ", requests.Select(r => r.Title));
        return RunAgentJobAsync("Удаление ПО: " + title, "uninstall:" + title, cell, async () =>
        {
            var installer = new AppInstallerService();
            var results = new List<string>(requests.Count);
            for (var i = 0; i < requests.Count; i++)
            {
                var (keywords, uninstallTitle) = requests[i];
                var tag = requests.Count > 1 ? $"[{i + 1}/{requests.Count}] " : "";
                try
                {
                    var (outcome, message) = await installer.UninstallAndWaitAsync(keywords, uninstallTitle, text =>
                    {
                        cell.Progress(tag + text);
                        return Task.CompletedTask;
                    });
                    if (outcome == AppInstallerService.UninstallOutcome.NeedsUser)
                    {
                        message += OpenUninstallerForUser(installer, keywords);
                    }
                    results.Add(message);
                }
                catch (Exception ex)
                {
                    results.Add($"Ошибка удаления «{uninstallTitle}»: {ex.Message}");
                }
            }
            return string.Join(" | ", results);
        });
    }

    /// <summary>removeentry:, которую служба оставила (запись видна только пользователю), — как Worker.HandleRemoveEntry.</summary>
    private static string RemoveEntry(string name)
    {
        var (_, answer) = new AppInstallerService().RemoveOrphanEntry(name);
        LogService.Instance.Info(answer);
        return answer;
    }

    /// <summary>Деинсталлятор ждёт человека: агент и так в сеансе пользователя — открывает его окно сам.</summary>
    private static string OpenUninstallerForUser(AppInstallerService installer, string[] keywords)
    {
        try
        {
            if (installer.GetUninstallerCommand(keywords) is not { } command)
            {
                return " Деинсталлятор не найден — удалите программу вручную по RustDesk.";
            }
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(command.File, command.Arguments) { UseShellExecute = true })?.Dispose();
            return " Окно деинсталлятора открыто на экране машины — подтвердите удаление по RustDesk.";
        }
        catch (Exception ex)
        {
            return $" Открыть окно на экране не удалось ({ex.Message}). Удалите программу вручную по RustDesk.";
        }
    }

    /// <summary>
    /// Предупреждение кассиру с обратным отсчётом в окне агента. Без WPF-приложения показать его
    /// негде — работа идёт дальше сразу.
    /// </summary>
    private static Task WarnCashierAsync(string[] titles, int seconds)
    {
        var dispatcher = System.Windows.Application.Current?.Dispatcher;
        if (dispatcher is null)
        {
            return Task.CompletedTask;
        }
        return dispatcher.InvokeAsync(() => new UpdateWarningWindow(titles, seconds).ShowDialog()).Task;
    }

    /// <summary>
    /// Ячейка ответа E одной строки. Строки хода пишутся по очереди, итог — после них, с временем
    /// UTC, так что опоздавшая строка хода его не затрёт. Без ячейки (плановое обновление) — в журнал.
    /// </summary>
    private sealed class AgentCell(AgentSheets? sheets, string? cell)
    {
        private readonly object _sync = new();
        private Task _last = Task.CompletedTask;

        public void Progress(string text)
        {
            if (cell is null)
            {
                LogService.Instance.Info("  " + text);
                return;
            }
            lock (_sync)
            {
                _last = _last.ContinueWith(_ => WriteAsync(text)).Unwrap();
            }
        }

        public async Task FinishAsync(string answer)
        {
            if (cell is null)
            {
                LogService.Instance.Info(answer);
                return;
            }
            Task last;
            lock (_sync)
            {
                last = _last;
            }
            await last;
            await WriteAsync($"{answer} ({DateTime.UtcNow:yyyy-MM-dd HH:mm:ss} UTC)");
        }

        private async Task WriteAsync(string text)
        {
            try
            {
                await sheets!.UpdateCellAsync(cell!, text);
            }
            catch (Exception ex)
            {
                LogService.Instance.Warn($"Не удалось обновить {cell}: {ex.Message}");
            }
        }
    }
}
