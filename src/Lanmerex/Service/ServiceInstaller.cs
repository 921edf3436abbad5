using System.ServiceProcess;
using Lanmerex.Services;

namespace Lanmerex.Service;

/// <summary>
/// Установка и снятие службы наблюдения LanmerexWatchdog (sc.exe): этот exe с <c>--service</c>,
/// LocalSystem, автозапуск; восстановление после сбоя — те же команды, что в UpdateGuard и
/// UpdateGuardRules.BuildScript (держать одинаковыми).
/// </summary>
public static class ServiceInstaller
{
    private const string ServiceName = WatchdogControl.DefaultName;
    private const string DisplayName = "DORVILOR ID — служба наблюдения";

    private static readonly LogService _log = LogService.Instance;
    private static bool _autoTried;

    private static string Sc => Path.Combine(Environment.SystemDirectory, "sc.exe");

    /// <summary>--install-service: 0 — служба установлена и запущена, 1 — нет.</summary>
    public static int Install()
    {
        // The log is disposed because this process exits right after, as in RunResume.
        try { return InstallCore(); }
        finally { _log.Dispose(); }
    }

    private static int InstallCore()
    {
        var exe = Environment.ProcessPath;
        if (string.IsNullOrEmpty(exe))
        {
            _log.Error("Установка службы: не удалось определить путь к exe");
            return 1;
        }
        // binPath keeps the exe quoted inside the value, so a path with spaces starts the right file.
        var binPath = $"binPath= \"\\\"{exe}\\\" --service\" start= auto obj= LocalSystem";
        var (code, output) = IsInstalled()
            ? AgentResumeTask.RunConsole($"\"{Sc}\" config {ServiceName} {binPath}")
            : AgentResumeTask.RunConsole($"\"{Sc}\" create {ServiceName} {binPath} DisplayName= \"{DisplayName}\"");
        if (code != 0)
        {
            _log.Error($"Служба {ServiceName} не установлена (код {code}): {output}");
            return 1;
        }
        AgentResumeTask.RunConsole($"\"{Sc}\" description {ServiceName} \"Держит агент DORVILOR ID запущенным и выполняет команды MARS с правами SYSTEM\"");
        // Restart after 5 s, 15 s, then 60 s. The failure count resets after 3600 s.
        AgentResumeTask.RunConsole($"\"{Sc}\" failure {ServiceName} reset= 3600 actions= restart/5000/restart/15000/restart/60000");
        // Recovery also runs when the service stops with an error, not only when it crashes.
        AgentResumeTask.RunConsole($"\"{Sc}\" failureflag {ServiceName} 1");
        var (startCode, startOutput) = AgentResumeTask.RunConsole($"\"{Sc}\" start {ServiceName}");
        // 1056: the service is already running (a reinstall over a working one).
        if (startCode != 0 && startCode != 1056)
        {
            _log.Error($"Служба {ServiceName} установлена, но не запустилась (код {startCode}): {startOutput}");
            return 1;
        }
        _log.Info($"Служба {ServiceName} установлена и запущена: {exe} --service");
        return 0;
    }

    /// <summary>--uninstall-service: 0 — службы нет (снята или не было), 1 — снять не удалось.</summary>
    public static int Uninstall()
    {
        try { return UninstallCore(); }
        finally { _log.Dispose(); }
    }

    private static int UninstallCore()
    {
        if (!IsInstalled())
        {
            _log.Info($"Служба {ServiceName} не установлена — снимать нечего");
            return 0;
        }
        // A service that did not stop is still marked for removal by sc delete; it goes once its process ends.
        WatchdogControl.StopAll();
        var (code, output) = AgentResumeTask.RunConsole($"\"{Sc}\" delete {ServiceName}");
        if (code != 0)
        {
            _log.Error($"Служба {ServiceName} не снята (код {code}): {output}");
            return 1;
        }
        _log.Info($"Служба {ServiceName} снята");
        return 0;
    }

    /// <summary>
    /// При запуске агента с правами администратора ставит службу, если её нет. Одна попытка
    /// за процесс; ошибки только пишутся в журнал.
    /// </summary>
    public static void TryAutoInstallOnce()
    {
        try
        {
            if (_autoTried || !ElevationService.IsElevated || IsInstalled())
            {
                return;
            }
            _autoTried = true;
            _log.Info($"Служба {ServiceName} не установлена — ставлю");
            InstallCore();
        }
        catch (Exception ex)
        {
            try { _log.Warn("Автоустановка службы не удалась: " + ex.Message); } catch { }
        }
    }

    private static bool IsInstalled()
    {
        try
        {
            using var sc = new ServiceController(ServiceName);
            // Reading Status throws when the service does not exist.
            _ = sc.Status;
            return true;
        }
        catch (InvalidOperationException)
        {
            return false;
        }
    }
}
