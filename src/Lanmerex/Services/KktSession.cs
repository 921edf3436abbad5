using System.Diagnostics;
using System.IO;
using System.Text;
using System.Windows;
using Lanmerex.Kkt.Contracts;

namespace Lanmerex.Services;

/// <summary>
/// Признак того, что работа с ККМ идёт прямо сейчас. Пока связь открыта, на диске лежит метка
/// (<see cref="FlagPath"/>), по которой её видят другие процессы.
/// </summary>
public static class KktSession
{
    private static readonly LogService _log = LogService.Instance;

    private static volatile bool _connected;

    /// <summary>Как давно ККМ не дёргали — дольше считается, что метка устарела (приложение снято жёстко).</summary>
    public static readonly TimeSpan FlagMaxAge = TimeSpan.FromMinutes(2);

    private static DateTime _flagTouchedUtc = DateTime.MinValue;

    public static readonly object OwnerSync = new();

    public static bool IsConnected => _connected;

    /// <summary>Первичный признак занятости — жив ли поток работы с ККМ.</summary>
    public static Func<bool>? BusyProbe { get; set; }

    /// <summary>Связь открыта и с кассой идёт операция.</summary>
    public static bool IsOperationRunning
    {
        get
        {
            try
            {
                return _connected && (BusyProbe?.Invoke() ?? false);
            }
            catch
            {
                // If the probe throws, an open connection is treated as a running operation, not
                // as idle.
                return _connected;
            }
        }
    }

    /// <summary>Словами, чем занята касса.</summary>
    public static string Describe()
    {
        // A named background task takes precedence over the generic description.
        if (KktRemoteService.BackgroundTask is { } task)
        {
            return task;
        }

        var initiator = KktRemoteService.IsConnected || KktRemoteService.IsBusy
            ? "по команде IT-поддержки"
            : "в окне ККТ";

        return IsOperationRunning ? initiator + " выполняется операция с кассой" : initiator + " открыто подключение к кассе";
    }

    /// <summary>
    /// Спрашивает, можно ли прервать работу с кассой ради <paramref name="action"/>.
    /// Во время операции отказывает, при открытой связи просит подтверждения.
    /// </summary>
    public static bool ConfirmInterrupt(string action)
    {
        if (IsOperationRunning)
        {
            System.Windows.MessageBox.Show(
                $"{action} сейчас нельзя: {Describe()}.\n\nДождитесь окончания операции и повторите.",
                "DORVILOR ID — работа с кассой",
                MessageBoxButton.OK,
                MessageBoxImage.Warning);

            return false;
        }

        if (!IsConnected)
        {
            return true;
        }

        return System.Windows.MessageBox.Show(
            $"{action}? Сейчас {Describe()}.\n\nСвязь с ККМ будет разорвана.",
            "DORVILOR ID — работа с кассой",
            MessageBoxButton.YesNo,
            MessageBoxImage.Warning) == MessageBoxResult.Yes;
    }

    [System.Runtime.InteropServices.DllImport("ole32.dll")]
    private static extern void CoFreeUnusedLibraries();

    private static string FlagPath => AppPaths.Flag("kkt-busy.flag");

    public static bool IsBusyByFlag()
    {
        try
        {
            var info = new FileInfo(FlagPath);
            // A flag older than FlagMaxAge is ignored. A process killed without removing its flag
            // therefore stops blocking others after two minutes.
            return info.Exists && DateTime.UtcNow - info.LastWriteTimeUtc <= FlagMaxAge;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>Касса открыта. <paramref name="writeLog"/> — писать ли смену состояния в журнал.</summary>
    public static void SetConnected(bool value, bool writeLog = true)
    {
        // Must be computed before the assignment, because it decides logging and the flag write.
        var changed = _connected != value;
        _connected = value;

        if (changed && writeLog)
        {
            var initiator = KktRemoteService.IsConnected || KktRemoteService.IsBusy ? "ККМ (MARS)" : "Окно ККТ";

            _log.Info(value ? $"{initiator}: связь с кассой установлена" : $"{initiator}: связь с кассой закрыта");
        }

        if (!value)
        {
            // The flag is removed only on a real transition, so repeated disconnect calls do not
            // touch the disk.
            if (changed)
            {
                RemoveFlag();
            }

            return;
        }

        // While connected, calls rewrite the flag at most once every 30 seconds. That keeps its
        // write time well inside FlagMaxAge of 2 minutes, so other processes keep seeing the
        // register as busy. For example, with calls every 10 s after a write at 0 s, the next
        // write happens at 40 s.
        if (changed || DateTime.UtcNow - _flagTouchedUtc > TimeSpan.FromSeconds(30))
        {
            WriteFlag();
        }
    }

    public static void Clear()
    {
        // Unlike SetConnected, this always removes the flag and never logs.
        _connected = false;
        RemoveFlag();
    }

    /// <summary>Подключает туннель между Lanmerex.Kkt.dll и здешним состоянием.</summary>
    public static void RegisterForKktModule()
    {
        KktAgent.Session = new SessionHost();
    }

    /// <summary>Загружен ли файл <paramref name="fullPath"/> в этот процесс.</summary>
    public static bool HoldsModule(string fullPath)
    {
        if (string.IsNullOrEmpty(fullPath))
        {
            return false;
        }

        try
        {
            foreach (ProcessModule module in Process.GetCurrentProcess().Modules)
            {
                if (string.Equals(module.FileName, fullPath, StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }
        }
        catch
        {
            // нет доступа к списку модулей - считается, что компонент не загружен
        }

        return false;
    }

    /// <summary>
    /// Подчищает из памяти COM-компоненты ККТ. Пока связь с кассой открыта, ничего не делает.
    /// Любое исключение отдаём как false, а не пробрасываем.
    /// </summary>
    public static bool TryFreeModule(string fullPath)
    {
        if (!HoldsModule(fullPath))
        {
            return true;
        }

        // An open register session may still use the driver, so nothing is unloaded.
        if (IsConnected)
        {
            return false;
        }

        try
        {
            // Collect and finalize first so released COM wrappers drop their references before
            // CoFreeUnusedLibraries looks for unused DLLs.
            GC.Collect();
            GC.WaitForPendingFinalizers();
            CoFreeUnusedLibraries();
        }
        catch (Exception ex)
        {
            _log.Warn($"Не удалось выгрузить библиотеку драйвера ККТ: {ex.Message}");
        }

        // Success is judged by the module list afterwards. A swallowed exception above still gives
        // false if the module stays loaded.
        return !HoldsModule(fullPath);
    }

    private static void WriteFlag()
    {
        try
        {
            AppPaths.EnsureDataDirectory(false);

            File.WriteAllText(
                FlagPath,
                $"Окно ККТ подключено к кассе, {Environment.UserName}, {DateTime.Now:yyyy-MM-dd HH:mm:ss}{Environment.NewLine}" +
                $"Пока метка свежая, служба наблюдения не перезапускает агент.{Environment.NewLine}",
                Encoding.UTF8);

            // The time is updated only after a successful write, so a failed write is retried on
            // the next call.
            _flagTouchedUtc = DateTime.UtcNow;
        }
        catch (Exception ex)
        {
            _log.Warn($"Не удалось поставить метку «касса занята»: {ex.Message}");
        }
    }

    private static void RemoveFlag()
    {
        try
        {
            if (File.Exists(FlagPath))
            {
                File.Delete(FlagPath);
            }

            _flagTouchedUtc = DateTime.MinValue;
        }
        catch (Exception ex)
        {
            _log.Warn($"Не удалось снять метку «касса занята»: {ex.Message}");
        }
    }

    /// <summary>Адресат туннеля между модулем Lanmerex.Kkt.dll и состоянием касс в этом процессе.</summary>
    private sealed class SessionHost : IKktSessionHost
    {
        public Func<bool>? BusyProbe
        {
            get => KktSession.BusyProbe;
            set => KktSession.BusyProbe = value;
        }

        public void SetConnected(bool connected, bool writeLog = true) => KktSession.SetConnected(connected, writeLog);

        public void Clear() => KktSession.Clear();
    }
}
