using System;
using System.Threading;
using System.Threading.Tasks;
using Lanmerex.Kkt.Contracts;

namespace Lanmerex.Services;

/// <summary>
/// Удалённое обслуживание ККТ инженером.
///
/// connect закрывает программы, которые держат порт ККТ (<see cref="KktPortReleaser"/>), и открывает
/// связь через модуль ККТ; остальные команды выполняются модулем по одной, через очередь.
/// Связь сама закрывается после <see cref="IdleTimeout"/> без команд, а закрытые программы
/// по окончании работы поднимаются обратно (<see cref="KktPortReleaser.RestoreClosedAsync"/>).
/// </summary>
public static class KktRemoteService
{
    /// <summary>Через сколько времени без команд связь с кассой закрывается сама.</summary>
    public static readonly TimeSpan IdleTimeout = TimeSpan.FromMinutes(60);

    /// <summary>
    /// One-shot timer, restarted after every command while the link is open.
    /// </summary>
    private static Timer? _idleTimer;
    /// <summary>
    /// Every KeepAlivePeriod it re-announces the connected session until the link closes.
    /// </summary>
    private static Timer? _keepAliveTimer;
    private static readonly TimeSpan KeepAlivePeriod = TimeSpan.FromSeconds(30);

    /// <summary>
    /// Volatile because timer callbacks and other threads read these flags without taking the lock.
    /// </summary>
    private static volatile bool _busy;
    private static volatile bool _remoteConnected;

    /// <summary>
    /// Сколько команд уже подано и ждёт очереди, — они видны в <see cref="IsBusy"/>, даже пока
    /// первая из них ещё не добралась до своей работы.
    /// </summary>
    private static int _pending;

    private static volatile string? _background;
    private static volatile bool _quiet;

    /// <summary>Максимум, сколько команда ждёт в очереди, прежде чем ответить «занято, повторите».</summary>
    private static readonly TimeSpan QueueTimeout = TimeSpan.FromMinutes(5);

    private static readonly LogService _log = LogService.Instance;
    /// <summary>
    /// Runs one command at a time. The idle close takes the same gate, so a disconnect never
    /// overlaps a command.
    /// </summary>
    private static readonly SemaphoreSlim _gate = new(1, 1);
    /// <summary>
    /// A single delegate instance lets OnSessionClosed recognise its own probe by reference and
    /// leave any other probe in place.
    /// </summary>
    private static readonly Func<bool> _busyProbe = () => _busy;

    public static bool IsConnected => _remoteConnected;

    /// <summary>
    /// Queued commands count as busy before they reach the gate.
    /// </summary>
    public static bool IsBusy => _busy || Volatile.Read(ref _pending) > 0;

    public static string? BackgroundTask => _background;

    public static bool IsShortBackgroundCheck => _busy && _quiet;

    /// <summary>
    /// Выполняет команду из arg.
    /// readPayload/writePayload — чтение и запись данных команды.
    /// </summary>
    public static async Task<string> ExecuteAsync(
        string arg,
        Action<string> progress,
        Func<Task<string?>> readPayload,
        Func<string, Task<bool>> writePayload)
    {
        var (sub, value) = Dorvilor.Baserow.AgentCommandText.SplitSub(arg);

        // explorer-start и kkm-* не проверяют открытое окно ККТ и не считаются в очереди.
        if (sub == "explorer-start" || sub.StartsWith("kkm-", StringComparison.Ordinal))
        {
            return await ExecuteCoreAsync(sub, value, progress, readPayload, writePayload);
        }

        // The window check and the increment share KktSession.OwnerSync, so both form one step for
        // anything else taking that lock.
        lock (KktSession.OwnerSync)
        {
            if (KktModuleLoader.LoadedModule?.CurrentWindow is not null)
            {
                return Err("на машине открыто окно ККТ. Закройте его и повторите команду, либо доведите работу до конца прямо в окне.");
            }

            Interlocked.Increment(ref _pending);
        }

        try
        {
            return await ExecuteCoreAsync(sub, value, progress, readPayload, writePayload);
        }
        finally
        {
            // Decremented in finally, so a timeout or an exception never leaves a phantom queued
            // command.
            Interlocked.Decrement(ref _pending);
        }
    }

    private static async Task<string> ExecuteCoreAsync(
        string sub,
        string value,
        Action<string> progress,
        Func<Task<string?>> readPayload,
        Func<string, Task<bool>> writePayload)
    {
        // Ход работы видит и инженер, и пользователь на баннере.
        void ReportProgress(string text)
        {
            progress(text);
            RemoteWorkBanner.UpdateBanner(text);
        }

        // status gives up after 20 s and other commands after QueueTimeout. This return comes
        // before the try, so the gate it never took is not released.
        if (!await _gate.WaitAsync(sub == "status" ? TimeSpan.FromSeconds(20) : QueueTimeout))
        {
            return Err("на кассе выполняется другая команда ККМ — повторите, когда она закончится.");
        }

        _busy = true;

        _background = sub switch
        {
            "health" => "идёт фоновая проверка кассы (займёт несколько секунд)",
            "settings-backup" => "идёт ночная резервная копия настроек ККМ",
            "night" => "идёт ночной прогон ККМ (закрытие смены, архив чеков ФН)",
            "kkm-poll" => "идёт опрос сервиса ККМ (касса не нужна, займёт секунды)",
            "lite-migrate" => "идёт перенос данных КТО ККТ Lite",
            _ => null
        };

        // health and kkm-poll are quiet: no command log line, no module Info lines, and no session
        // announcement.
        _quiet = sub is "health" or "kkm-poll";

        try
        {
            if (!_quiet)
            {
                _log.Info($"ККМ (MARS): команда «{sub}»");
            }

            // Команды, которым не нужен модуль ККТ на машине.
            if (sub == "close-holders")
            {
                // close-holders and explorer-start come before the module lookup, so they work
                // without the module.
                return await CloseHoldersAsync(value, ReportProgress);
            }

            if (sub == "explorer-start")
            {
                return await ExplorerStartAsync(ReportProgress);
            }

            var module = KktModuleLoader.Module;

            if (module is null)
            {
                return NoModule(sub);
            }

            // A new Host is made per command so the module reports to this command's own progress
            // and payload callbacks.
            var host = new Host(ReportProgress, readPayload, writePayload);

            if (sub == "connect")
            {
                return await ConnectAsync(module, value, host, ReportProgress);
            }

            // A null answer from the module means it does not know the command.
            return await module.ExecuteAsync(sub, value, host)
                   ?? Err($"неизвестная команда ККМ «{sub}». Обновите MARS или агент.");
        }
        catch (Exception ex)
        {
            _log.Error("ККМ (MARS): команда не выполнена", ex);
            return Err(ex.Message);
        }
        finally
        {
            // The flags are cleared first and the gate is released last, so the next command never
            // sees the old state. The idle hour counts from the end of the command.
            _busy = false;
            _background = null;
            _quiet = false;
            RestartIdleTimer();
            SyncBanner();
            _gate.Release();
        }
    }

    /// <summary>Ответ на команду, когда модуля ККТ на машине нет.</summary>
    private static string NoModule(string sub)
    {
        var reason = KktModuleLoader.IsInstalled
            ? KktModuleLoader.Status
            : "модуль ККТ на этой машине не установлен";

        // These commands get their own answer format, with the reason cleaned because it goes into
        // a key=value field.
        return sub switch
        {
            "health" => "KKTHEALTH:level=skip|note=" + Clean(reason),
            "settings-backup" => "KKTBACKUP:result=skip|note=" + Clean(reason),
            "shift-check" => "KKTSHIFT:state=error|note=" + Clean(reason),
            "kkm-poll" => "KKTKKM:state=off|note=" + Clean(reason),
            _ => Err(reason + ".")
        };
    }

    /// <summary>
    /// Пока связь открыта, пользователь видит баннер о работе инженера; иначе баннер убирается.
    /// </summary>
    private static void SyncBanner()
    {
        if (_remoteConnected)
        {
            RemoteWorkBanner.ShowBanner("Связь с кассой открыта. Ожидаю команды инженера…");
        }
        else
        {
            RemoteWorkBanner.HideBanner();
        }
    }

    /// <summary>
    /// Закрыть программы, которые держат серийный порт ККМ (Додо Кассир, Додо Киоск, тест драйвера).
    /// Закрытие не жёсткое: окна получают Close, снимаются принудительно только те, кто сам не ушёл.
    /// </summary>
    private static async Task<string> CloseHoldersAsync(string what, Action<string> progress)
    {
        string target;
        try
        {
            target = KktPortReleaser.TargetName(what);
        }
        catch (InvalidOperationException ex)
        {
            return Err(ex.Message);
        }

        var all = what.Length == 0 || what.Equals("all", StringComparison.OrdinalIgnoreCase);
        progress(all ? "Закрываю программы, которые держат кассу…" : $"Закрываю «{target}» на кассе…");

        // close-holders does not bring the closed programs back. Only connect records them.
        var closed = await KktPortReleaser.CloseHoldersAsync(PortLog, what, restoreLater: false);

        string result;
        if (closed.Count == 0)
        {
            _log.Info(all
                ? "ККМ (MARS): программ, держащих кассу, не запущено — закрывать нечего"
                : $"ККМ (MARS): «{target}» на кассе не запущен — закрывать нечего");

            result = all
                ? "программ, держащих кассу, не запущено — порт свободен."
                : $"«{target}» на кассе не запущен — закрывать нечего.";
        }
        else
        {
            result = "закрыто: " + string.Join(", ", closed) + ". Порт кассы свободен.";
        }

        // Если затронут киоск, проверяем, что на экране кассы есть рабочий стол.
        if (KktPortReleaser.KioskInvolved(closed, what))
        {
            progress("Проверяю, что на экране кассы есть рабочий стол…");
            var shellNote = await KktPortReleaser.EnsureShellAsync(closed, what, PortLog);
            if (shellNote.Length > 0)
            {
                result += " " + shellNote;
                _log.Info($"ККМ (MARS): {shellNote}");
            }
        }

        return Ok(result);
    }

    private static async Task<string> ExplorerStartAsync(Action<string> progress)
    {
        progress("Запускаю Проводник на кассе…");
        var (ok, report) = await ExplorerLauncher.StartAsync(PortLog);
        _log.Info($"ККМ (MARS): Проводник — {report}");
        return ok ? Ok(report) : Err(report);
    }

    /// <summary>
    /// connect закрывает программы, которые держат порт (их запоминаем, чтобы поднять после работы),
    /// и только потом открывает связь через модуль. Повторный connect при открытой связи идёт
    /// прямо в модуль, без закрытия программ.
    /// </summary>
    private static async Task<string> ConnectAsync(
        IKktModule module,
        string value,
        Host host,
        Action<string> progress)
    {
        // When the link is already open, no programs are closed and nothing new is recorded for
        // restore.
        if (module.IsRemoteConnected)
        {
            return await module.ExecuteAsync("connect", value, host)
                   ?? Err("модуль ККТ не знает команду connect.");
        }

        RemoteWorkBanner.ShowBanner("Подключаюсь к кассе…");

        progress("Закрываю программы, которые держат кассу…");

        // A null target means every holder. Cashier and kiosk are recorded for restore.
        var closed = await KktPortReleaser.CloseHoldersAsync(PortLog, null, restoreLater: true);

        var shellNote = "";
        if (KktPortReleaser.KioskClosed(closed))
        {
            progress("Киоск закрыт, проверяю рабочий стол на кассе…");
            // Passing "kiosk" makes KioskInvolved true, so the shell is checked because the kiosk
            // was actually closed.
            shellNote = await KktPortReleaser.EnsureShellAsync(closed, "kiosk", PortLog);
        }

        string response;
        try
        {
            response = await module.ExecuteAsync("connect", value, host)
                       ?? Err("модуль ККТ не знает команду connect.");
        }
        catch
        {
            // Связь не открылась — убираем баннер и поднимаем закрытое.
            if (!module.IsRemoteConnected)
            {
                AbandonConnect();
            }

            throw;
        }

        // A module answer without an open link is returned as it is, and the closed programs are
        // brought back.
        if (!module.IsRemoteConnected)
        {
            AbandonConnect();
            return response;
        }

        if (closed.Count > 0)
        {
            // Fields are appended as |key=value, so the values are cleaned of separators.
            response += $"|closed={Clean(string.Join(", ", closed))}";
        }

        if (shellNote.Length > 0)
        {
            response += $"|shell={Clean(shellNote)}";
        }

        return response;
    }

    /// <summary>Связь не открылась: убрать баннер и поднять закрытые программы.</summary>
    internal static void AbandonConnect()
    {
        RemoteWorkBanner.HideBanner();
        // Not awaited: the restore goes on after its 2 s pause while the command's answer returns.
        // Per-program failures are logged inside it.
        KktPortReleaser.RestoreClosedAsync(PortLog);
    }

    /// <summary>
    /// Связь открыта: сессия получает зонд занятости, а связь поддерживается таймером.
    /// </summary>
    private static void OnSessionOpened()
    {
        // Set before SetConnected, so the keep-alive and idle timers see the link as open.
        _remoteConnected = true;

        KktSession.BusyProbe = _busyProbe;
        KktSession.SetConnected(true, writeLog: !_quiet);

        // Any previous keep-alive timer is disposed, so a repeated open leaves a single timer.
        _keepAliveTimer?.Dispose();
        _keepAliveTimer = new Timer(
            _ => { if (_remoteConnected) KktSession.SetConnected(true, writeLog: true); },
            null, KeepAlivePeriod, KeepAlivePeriod);

        RestartIdleTimer();
    }

    private static void OnSessionClosed()
    {
        _remoteConnected = false;
        _idleTimer?.Dispose();
        _idleTimer = null;
        _keepAliveTimer?.Dispose();
        _keepAliveTimer = null;

        // Only the probe installed by this class is removed.
        if (KktSession.BusyProbe == _busyProbe)
        {
            KktSession.BusyProbe = null;
        }

        KktSession.Clear();
        RemoteWorkBanner.HideBanner();

        // Programs closed by connect come back once the link closes, whether on the engineer's
        // disconnect or by the idle timer.
        KktPortReleaser.RestoreClosedAsync(PortLog);
    }

    /// <summary>Перезапускает таймер простоя связи, пока она открыта.</summary>
    private static void RestartIdleTimer()
    {
        // No idle timer runs while the link is closed.
        if (!_remoteConnected)
        {
            return;
        }

        _idleTimer?.Dispose();
        // Fires once after IdleTimeout. The task is discarded because CloseIdleAsync catches its
        // own errors.
        _idleTimer = new Timer(_ => _ = CloseIdleAsync(), null, IdleTimeout, Timeout.InfiniteTimeSpan);
    }

    /// <summary>
    /// Закрывает связь по простою — только если никакая команда сейчас не выполняется.
    /// </summary>
    private static async Task CloseIdleAsync()
    {
        // If a command holds the gate, this tick is skipped. That command's finally restarts the
        // timer, so the idle hour counts again from its end.
        if (!_gate.Wait(0))
        {
            return;
        }

        try
        {
            if (!_remoteConnected || _busy)
            {
                return;
            }

            var module = KktModuleLoader.LoadedModule;
            if (module is null)
            {
                return;
            }

            _log.Info($"ККМ (MARS): {IdleTimeout.TotalMinutes:0} мин без команд — закрываю связь с кассой");
            // The host callbacks do nothing: there is no one to report to and no payload.
            await module.ExecuteAsync("disconnect", "", new Host(
                _ => { },
                () => Task.FromResult<string?>(null),
                _ => Task.FromResult(false)));
        }
        catch (Exception ex)
        {
            _log.Warn("ККМ (MARS): связь по простою не закрылась — " + ex.Message);
        }
        finally
        {
            _gate.Release();
        }
    }

    private static string Ok(string text) => "KKTOK:" + text;
    private static string Err(string text) => "KKTERR:" + text;

    /// <summary>Убирает из значения символы, которые ломают формат ответа.</summary>
    private static string Clean(string value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return "";
        }

        // Field and line separators become spaces. For example, "a=b|c\n" becomes "a b c" after
        // the trim.
        return value.Replace('|', ' ').Replace('=', ' ').Replace('\r', ' ').Replace('\n', ' ').Trim();
    }

    private static void PortLog(string line) => _log.Info("ККМ: " + line);

    /// <summary>Службы агента, которые получает модуль ККТ.</summary>
    private sealed class Host : IKktHostServices
    {
        private readonly Action<string> _report;
        private readonly Func<Task<string?>> _read;
        private readonly Func<string, Task<bool>> _write;

        public Host(
            Action<string> report,
            Func<Task<string?>> read,
            Func<string, Task<bool>> write)
        {
            _report = report;
            _read = read;
            _write = write;
        }

        public void Info(string message)
        {
            // Module Info lines are muted for quiet commands. Warn is always logged.
            if (!KktRemoteService._quiet)
            {
                KktRemoteService._log.Info(message);
            }
        }

        public void Warn(string message) => KktRemoteService._log.Warn(message);

        public void Report(string progress) => _report(progress);

        public Task<string?> ReadPayloadAsync() => _read();

        public Task<bool> WritePayloadAsync(string payload) => _write(payload);

        public void SessionOpened() => KktRemoteService.OnSessionOpened();

        public void SessionClosed() => KktRemoteService.OnSessionClosed();

        public string SaveSettingsBackup(string serial, string json) => KktBackupStore.Save(serial, json);
    }
}
