/*
 * Watches the cash register module on two timers and sends results through the injected publish
 * callback. Every 30 minutes TickAsync runs the health command through KktRemoteService if nothing
 * else uses the register, logs level changes, publishes the result and then tries the weekly night
 * backup. Every minute CheckHangAsync reads LongestStalledOperation from the already loaded module
 * and force-publishes a crit alert or a recovery message when the hang state changes. While
 * _hangReported is set, tick results are stored in _lastHealth but not published. _publishGate
 * serialises publishing from both timers, and _running stops ticks from overlapping.
 */
using System.Text.Json;
using Timer = System.Threading.Timer;

namespace Lanmerex.Services;

/// <summary>Мониторинг ККМ: раз в полчаса выполняет команду <c>health</c> и публикует
/// результат; неизменный результат повторяется раз в 6 часов. Отдельно раз в минуту
/// проверяет, не зависла ли операция драйвера кассы, а ночью при закрытой смене
/// раз в неделю делает резервную копию настроек.
///
/// Опрос пропускается, пока касса занята: открыто окно модуля, идёт удалённая
/// работа с кассой или другая задача агента. Первый опрос — через 3–15 мин после старта.</summary>
public sealed class KktMonitorService : IDisposable
{
    /// <summary>Период опроса.</summary>
    private static readonly TimeSpan Period = TimeSpan.FromMinutes(30);
    /// <summary>
    /// An unchanged result is not published again until this much time has passed.
    /// </summary>
    private static readonly TimeSpan RepublishEvery = TimeSpan.FromHours(6);
    /// <summary>Порог зависания операции драйвера кассы.</summary>
    private static readonly TimeSpan HangThreshold = TimeSpan.FromMinutes(10);

    /// <summary>Ночное окно обслуживания: 02:00–05:00.</summary>
    private static readonly TimeSpan NightFrom = TimeSpan.FromHours(2);
    /// <summary>
    /// End of the night window, exclusive: a tick at exactly 05:00 is outside it.
    /// </summary>
    private static readonly TimeSpan NightTo = TimeSpan.FromHours(5);

    /// <summary>Как часто делать резервную копию настроек.</summary>
    private static readonly TimeSpan BackupEvery = TimeSpan.FromDays(7);

    /// <summary>Период проверки зависания.</summary>
    private static readonly TimeSpan HangCheckPeriod = TimeSpan.FromMinutes(1);

    /// <summary>
    /// Returns true when delivery succeeded; only then is the result remembered as published.
    /// </summary>
    private readonly Func<string, Task<bool>> _publish;
    private readonly LogService _log = LogService.Instance;
    /// <summary>
    /// Guards _lastPublished and _lastPublishedUtc against both timer callbacks at once.
    /// </summary>
    private readonly SemaphoreSlim _publishGate = new(1, 1);
    private Timer? _timer;
    /// <summary>
    /// 0 or 1, swapped with Interlocked so a slow tick is not re-entered by the next timer
    /// callback.
    /// </summary>
    private int _running;
    private DateTime _lastPublishedUtc = DateTime.MinValue;
    private string _lastLevel = "";

    /// <summary>Последний опубликованный текст.</summary>
    private string? _lastPublished;

    private Timer? _hangTimer;

    /// <summary>Последняя строка <c>health</c>: публикуется, когда зависание прошло.</summary>
    private string? _lastHealth;

    /// <summary>Пока тревога о зависании не снята, плановый опрос результат не публикует.</summary>
    private volatile bool _hangReported;

    public KktMonitorService(Func<string, Task<bool>> publish)
    {
        _publish = publish;
    }

    /// <summary>Запускает первый опрос спустя 3–15 минут и дальше раз в полчаса.</summary>
    public void Start()
    {
        // The upper bound of Next is exclusive, so the first tick comes after 180 to 899 seconds.
        var initial = TimeSpan.FromSeconds(Random.Shared.Next(180, 900));
        _timer = new Timer(async _ => await TickAsync(), null, initial, Period);
        // The first hang check runs one minute after Start, then every minute.
        _hangTimer = new Timer(async _ => await CheckHangAsync(), null, HangCheckPeriod, HangCheckPeriod);
    }

    public void Dispose()
    {
        _timer?.Dispose();
        _hangTimer?.Dispose();
    }

    /// <summary>Публикует результат, если он изменился или с прошлой публикации прошло
    /// 6 часов; <c>force</c> — всегда.</summary>
    private async Task PublishAsync(string result, bool force = false)
    {
        await _publishGate.WaitAsync();
        try
        {
            var now = DateTime.UtcNow;
            // For example, the same result sent at 08:00 is skipped at 11:00 and sent again at
            // 14:00. After a failed send the fields are unchanged, so the next call tries again.
            var due = force || result != _lastPublished || now - _lastPublishedUtc >= RepublishEvery;
            if (!due)
                return;

            if (await _publish(result))
            {
                _lastPublished = result;
                _lastPublishedUtc = now;
            }
        }
        finally
        {
            _publishGate.Release();
        }
    }

    private async Task CheckHangAsync()
    {
        try
        {
            // LoadedModule does not trigger a load; a module that is not loaded, or reports no
            // stall, counts as not hung.
            var stalled = KktModuleLoader.LoadedModule?.LongestStalledOperation;
            var hung = stalled is { } duration && duration >= HangThreshold;

            // Acts only on state changes, so the alert is sent once per hang and the recovery once
            // after it.
            if (hung && !_hangReported)
            {
                _hangReported = true;
                var minutes = (int)stalled!.Value.TotalMinutes;
                _log.Warn($"Мониторинг ККМ: драйвер кассы не отвечает {minutes} мин — операция зависла");
                await PublishAsync("KKTHEALTH:level=crit|issues=драйвер кассы не отвечает "
                    + $"{minutes} мин — операция зависла; перезапустите DORVILOR ID на машине "
                    + "(если идёт чек — сначала проверьте его в ФН)", force: true);
            }
            else if (!hung && _hangReported)
            {
                _hangReported = false;
                _log.Info("Мониторинг ККМ: зависшая операция с кассой завершилась");
                // Republishes the last health result the tick held back, or a placeholder if no
                // health result has been stored yet.
                await PublishAsync(_lastHealth
                    ?? "KKTHEALTH:level=ok|issues=зависшая операция завершилась; состояние кассы — после следующей проверки",
                    force: true);
            }
        }
        catch (Exception ex)
        {
            _log.Warn("Проверка зависания ККМ не выполнена: " + ex.Message);
        }
    }

    private async Task TickAsync()
    {
        // If the previous tick is still running, this one is skipped rather than queued.
        if (Interlocked.Exchange(ref _running, 1) == 1)
            return;

        try
        {
            // Without module.json the module is not even loaded.
            if (!KktModuleLoader.IsInstalled)
                return;

            var module = KktModuleLoader.Module;
            if (module is null)
                return;

            // касса в модуле ещё не сохранена — опрашивать нечего
            if (!module.HasSavedKkt)
                return;

            // The register is treated as busy while the module's window is open, or while remote
            // or agent work is in progress.
            if (module.CurrentWindow is not null)
                return;
            if (KktRemoteService.IsConnected || KktRemoteService.IsBusy)
                return;
            if (AgentJobs.DescribeBusy() is not null)
            {
                return;
            }

            // The three callbacks passed in do nothing, return null and return false.
            var result = await KktRemoteService.ExecuteAsync(
                "health", _ => { }, () => Task.FromResult<string?>(null), _ => Task.FromResult(false));
            // Answers without the KKTHEALTH prefix are only logged: they are not stored, published
            // or used for maintenance.
            if (!result.StartsWith("KKTHEALTH:", StringComparison.Ordinal))
            {
                _log.Warn("Мониторинг ККМ: " + result);
                return;
            }
            // Skip results change nothing, not even _lastHealth.
            if (result.StartsWith("KKTHEALTH:level=skip", StringComparison.Ordinal))
                return;

            var level = ReadLevel(result);
            // Logs only when the level changes. A return to a calm level is logged only if an
            // earlier level existed, so a first "ok" logs nothing.
            if (level != _lastLevel)
            {
                if (level == "warn" || level == "crit")
                    _log.Warn("Мониторинг ККМ: " + result);
                else if (_lastLevel.Length > 0)
                    _log.Info("Мониторинг ККМ: проблем с кассой больше нет");
                _lastLevel = level;
            }

            // Stored even while a hang alert holds publishing back, so the recovery message is
            // current.
            _lastHealth = result;
            if (!_hangReported)
                await PublishAsync(result);

            // Maintenance decides on the shift state of this very result.
            await NightMaintenanceAsync(ParseFields(result));
        }
        catch (Exception ex)
        {
            _log.Warn("Мониторинг ККМ не выполнен: " + ex.Message);
        }
        finally
        {
            Interlocked.Exchange(ref _running, 0);
        }
    }

    /// <summary>В ночном окне при закрытой смене раз в неделю делает резервную копию
    /// настроек кассы, если касса не занята.</summary>
    private async Task NightMaintenanceAsync(IReadOnlyDictionary<string, string> health)
    {
        // Uses local time; the window is 02:00 inclusive to 05:00 exclusive, so the 30-minute
        // ticks give several chances each night.
        var now = DateTime.Now.TimeOfDay;
        if (now < NightFrom || now >= NightTo)
            return;

        // Only "open" blocks the backup; a missing shift field lets it run.
        if (health.GetValueOrDefault("shift") == "open")
            return;

        // Uses the newest copy of any register; with no copies, a backup is due.
        var last = KktBackupStore.LastBackupTime();
        if (last is { } time && DateTime.Now - time < BackupEvery)
            return;

        // The busy checks are repeated because the health call took time.
        if (KktModuleLoader.LoadedModule?.CurrentWindow is not null)
            return;
        if (KktRemoteService.IsConnected || KktRemoteService.IsBusy)
            return;
        if (AgentJobs.DescribeBusy() is not null)
            return;

        _log.Info("Ночное обслуживание ККМ: резервная копия настроек…");
        var result = await KktRemoteService.ExecuteAsync(
            "settings-backup", _ => { }, () => Task.FromResult<string?>(null), _ => Task.FromResult(false));
        if (result.StartsWith("KKTBACKUP:result=ok", StringComparison.Ordinal))
            _log.Info("Ночное обслуживание ККМ: " + result);
        else
            _log.Warn("Ночное обслуживание ККМ: копия не сделана — " + result);
    }

    private static string ReadLevel(string result)
    {
        return ParseFields(result).GetValueOrDefault("level", "");
    }

    /// <summary>«KKTHEALTH:level=warn|kkm_serial=…» → словарь полей.</summary>
    public static Dictionary<string, string> ParseFields(string answer)
    {
        var fields = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        // Text up to the first colon is dropped. Parts without '=' or starting with '=' are
        // skipped, and later duplicate keys overwrite earlier ones, e.g. "KKTHEALTH:level=warn|x"
        // gives {level: warn}.
        var colon = answer.IndexOf(':');
        var body = colon >= 0 ? answer[(colon + 1)..] : answer;
        foreach (var part in body.Split('|'))
        {
            var separator = part.IndexOf('=');
            if (separator <= 0)
                continue;

            fields[part[..separator].Trim()] = part[(separator + 1)..].Trim();
        }

        return fields;
    }
}
