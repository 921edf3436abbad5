/*
 * Schedules a one-time Windows Task Scheduler task that relaunches the program at a given time,
 * and runs the resume steps when started with the resume switch. BuildXml produces the task
 * definition. WriteXmlAndBuildCommand saves it as UTF-16 and forms a schtasks /Create command.
 * RunConsole runs that command through cmd.exe and returns the exit code with the combined output.
 * Every variant shares one task name and one XML file name, and /F replaces any earlier task.
 * RunResume clears the stop flag, removes the task, then tries to get the watchdog services
 * running, and otherwise launches the agent directly in the active session.
 */
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Security.Principal;
using Lanmerex.Service;

namespace Lanmerex.Services;

/// <summary>
/// Одноразовая задача планировщика, возвращающая агента после «Выхода» в заданное время.
/// </summary>
public static class AgentResumeTask
{
    /// <summary>
    /// Used by every create, query and delete call; because creation passes /F, at most one resume
    /// task exists under this name.
    /// </summary>
    public const string TaskName = "Lanmerex_AutoResume";
    /// <summary>
    /// Only the SYSTEM variants pass this as the action argument; the user variant passes
    /// --minimized instead.
    /// </summary>
    public const string ResumeSwitch = "--resume-agent";

    private static readonly LogService _log = LogService.Instance;

    /// <summary>
    /// When the process path is unavailable it falls back to Lanmerex.exe in the base directory;
    /// the result becomes the task's Command and the direct-launch target.
    /// </summary>
    internal static string OwnExePath => Environment.ProcessPath
        ?? Path.Combine(AppContext.BaseDirectory, "Lanmerex.exe");

    /// <summary>Подготовить XML-файл и команду schtasks для задачи под SYSTEM: возвращает команду
    /// или null при ошибке. Временный файл удаляет та же команда сразу после регистрации.</summary>
    public static string PrepareSystemCommand(DateTime at)
    {
        var cmd = WriteXmlAndBuildCommand(BuildXml(at, true, OwnExePath, ResumeSwitch,
            "Включение агента DORVILOR ID после «Выхода» (через службу наблюдения)", executionLimit: "PT5M"), out var xmlPath);
        // The appended del runs after schtasks through "&", so the XML is removed whatever
        // schtasks returns; when writing failed, null is returned and nothing is appended.
        return cmd == null ? null : cmd + " & del /q \"" + xmlPath + "\"";
    }

    /// <summary>Поставить задачу возврата агента под SYSTEM.</summary>
    public static bool ScheduleAsSystem(DateTime at)
    {
        // Same definition as PrepareSystemCommand, but registered from this process; the finally
        // deletes the XML on success and failure alike.
        var cmd = WriteXmlAndBuildCommand(BuildXml(at, true, OwnExePath, ResumeSwitch,
            "Включение агента DORVILOR ID после «Выхода» (через службу наблюдения)", executionLimit: "PT5M"), out var xmlPath);
        if (cmd == null) return false;
        try
        {
            var (code, output) = RunConsole(cmd);
            if (code == 0) { _log.Info($"Поставлена задача возврата агента через службу на {at:HH:mm}"); return true; }
            _log.Info($"Задачу возврата под SYSTEM поставить не удалось (код {code}): {Shorten(output)}");
            return false;
        }
        finally { DeleteQuietly(xmlPath); }
    }

    /// <summary>Поставить задачу возврата агента от имени текущего пользователя.</summary>
    public static bool ScheduleAsUser(DateTime at)
    {
        // Runs under the current user's SID with an interactive token and least privilege; no
        // limit is passed, so the default PT5M applies.
        var cmd = WriteXmlAndBuildCommand(BuildXml(at, false, OwnExePath, "--minimized",
            "Включение агента DORVILOR ID после «Выхода»"), out var xmlPath);
        if (cmd == null) return false;
        try
        {
            var (code, output) = RunConsole(cmd);
            if (code == 0) { _log.Info($"Поставлена задача возврата агента (от имени пользователя) на {at:HH:mm}"); return true; }
            _log.Warn($"Не удалось поставить задачу возврата агента (код {code}): {Shorten(output)}");
            return false;
        }
        finally { DeleteQuietly(xmlPath); }
    }

    /// <summary>
    /// A failed delete is only logged; the next registration writes the same file name and
    /// overwrites it.
    /// </summary>
    private static void DeleteQuietly(string path)
    {
        try { if (File.Exists(path)) File.Delete(path); }
        catch (Exception ex) { _log.Info("Временный XML задачи не удалён: " + ex.Message); }
    }

    /// <summary>Есть ли задача.</summary>
    public static bool Exists() => RunConsole($"schtasks /Query /TN \"{TaskName}\"").code == 0;

    /// <summary>Снять задачу (агент: «Отменить выход»).</summary>
    public static void Delete()
    {
        try
        {
            // Exists starts its own schtasks query, so one Delete can spawn two console processes;
            // an absent task is neither deleted nor logged.
            if (!Exists()) return;
            var (code, output) = RunConsole($"schtasks /Delete /TN \"{TaskName}\" /F");
            if (code == 0) _log.Info("Задача возврата агента снята");
            else _log.Info($"Задача возврата агента не снята (код {code}): {Shorten(output)}");
        }
        catch (Exception ex) { _log.Warn("Не удалось снять задачу возврата агента: " + ex.Message); }
    }

    /// <summary>--resume-agent: срок выхода вышел — вернуть агента.</summary>
    public static int RunResume()
    {
        // The shared log is disposed after the resume work whether it returned or threw; the exit
        // code comes from RunResumeCore.
        try { return RunResumeCore(); }
        finally { LogService.Instance.Dispose(); }
    }

    private static int RunResumeCore()
    {
        _log.Info("[возврат] Срок «Выхода» вышел — включаю агента обратно");
        // Both the stop flag and the one-time task are dealt with before any launch attempt, so
        // they happen even when no service or session is found.
        AgentStopFlag.Clear();
        Delete();
        // Просим службу наблюдения поднять агента: запускаем её, если она не работает.
        var startedViaService = false;
        // A service already running or start-pending counts as success without a restart; a start
        // that throws, or exceeds the 30 s WaitForStatus, is logged and the loop moves on.
        foreach (var serviceName in WatchdogControl.FindOwnServices())
        {
            try
            {
                using var sc = new System.ServiceProcess.ServiceController(serviceName);
                if (sc.Status is System.ServiceProcess.ServiceControllerStatus.Running or System.ServiceProcess.ServiceControllerStatus.StartPending)
                { startedViaService = true; continue; }
                sc.Start();
                sc.WaitForStatus(System.ServiceProcess.ServiceControllerStatus.Running, TimeSpan.FromSeconds(30));
                _log.Info($"[возврат] Служба «{serviceName}» запущена — она поднимет агента");
                startedViaService = true;
            }
            catch (Exception ex) { _log.Warn($"[возврат] Не удалось запустить службу «{serviceName}»: {ex.Message}"); }
        }
        // One service is enough for exit code 0; the direct launch below runs only when none ran
        // or started, including when no services were found.
        if (startedViaService) return 0;
        // Служба не смогла (или её нет): поднимаем агента напрямую в активной сессии.
        var sessionId = SessionLauncher.GetActiveSessionId();
        // A negative id is treated as nobody logged on, and exit code 1 reports that nothing was
        // launched.
        if (sessionId < 0) { _log.Warn("[возврат] Никто не вошёл в систему — агент запустится при входе (автозапуск)"); return 1; }
        // The launch is tried a second time with the last boolean reversed; err then holds the
        // second attempt's message, which is what gets logged.
        if (SessionLauncher.LaunchInSession((uint)sessionId, OwnExePath, "--minimized", out var err, false, true)
            || SessionLauncher.LaunchInSession((uint)sessionId, OwnExePath, "--minimized", out err, false, false))
        { _log.Info("[возврат] Агент запущен напрямую (службы наблюдения нет)"); return 0; }
        _log.Warn($"[возврат] Не удалось запустить агента: {err}");
        return 1;
    }

    private static string WriteXmlAndBuildCommand(string xml, out string xmlPath)
    {
        string command = null;
        // The secure "tasks" directory is preferred; when it is unavailable, the file goes to the
        // temp directory.
        xmlPath = Path.Combine(AppPaths.TryGetSecureDirectory("tasks", out _) ?? Path.GetTempPath(),
            "Lanmerex_AutoResume.xml");
        try
        {
            // XML-декларация UTF-16 — файл пишется в UTF-16 с BOM.
            File.WriteAllText(xmlPath, xml, new System.Text.UnicodeEncoding());
            // The command line is returned on success and null on failure.
            command = $"schtasks /Create /TN \"{TaskName}\" /XML \"{xmlPath}\" /F";
        }
        catch (Exception ex) { _log.Warn("Не удалось подготовить задачу возврата агента: " + ex.Message); command = null; }
        return command;
    }

    internal static string BuildXml(DateTime at, bool asSystem, string command, string arguments,
        string description, string executionLimit = "PT5M")
    {
        // Only the date and clock digits are written, with no offset and no fractional seconds;
        // the Kind of at is not consulted.
        var startBoundary = at.ToString("yyyy-MM-ddTHH:mm:ss", CultureInfo.InvariantCulture);
        // S-1-5-18 is the well-known LocalSystem SID; the user principal uses InteractiveToken, so
        // that task runs only in the user's logged-on session.
        var principal = asSystem
            ? "      <UserId>S-1-5-18</UserId>\r\n      <RunLevel>HighestAvailable</RunLevel>\r\n"
            : "      <UserId>" + Esc(CurrentUserSid()) + "</UserId>\r\n      <LogonType>InteractiveToken</LogonType>\r\n"
              + "      <RunLevel>LeastPrivilege</RunLevel>\r\n";
        // The UTF-16 declaration matches the UnicodeEncoding used when the file is written;
        // StartWhenAvailable lets a missed start time run later, and ExecutionTimeLimit bounds
        // each run.
        return "<?xml version=\"1.0\" encoding=\"UTF-16\"?>\r\n"
            + "<Task version=\"1.2\" xmlns=\"http://schemas.microsoft.com/windows/2004/02/mit/task\">\r\n"
            + "  <RegistrationInfo>\r\n"
            + "    <Description>" + Esc(description) + "</Description>\r\n"
            + "    <Author>DORVILOR ID</Author>\r\n"
            + "  </RegistrationInfo>\r\n"
            + "  <Triggers>\r\n"
            + "    <TimeTrigger>\r\n"
            + "      <StartBoundary>" + startBoundary + "</StartBoundary>\r\n"
            + "      <Enabled>true</Enabled>\r\n"
            + "    </TimeTrigger>\r\n"
            + "  </Triggers>\r\n"
            + "  <Principals>\r\n"
            + "    <Principal id=\"Author\">\r\n"
            + principal
            + "    </Principal>\r\n"
            + "  </Principals>\r\n"
            + "  <Settings>\r\n"
            + "    <MultipleInstancesPolicy>IgnoreNew</MultipleInstancesPolicy>\r\n"
            + "    <DisallowStartIfOnBatteries>false</DisallowStartIfOnBatteries>\r\n"
            + "    <StopIfGoingOnBatteries>false</StopIfGoingOnBatteries>\r\n"
            + "    <AllowHardTerminate>true</AllowHardTerminate>\r\n"
            + "    <StartWhenAvailable>true</StartWhenAvailable>\r\n"
            + "    <RunOnlyIfNetworkAvailable>false</RunOnlyIfNetworkAvailable>\r\n"
            + "    <IdleSettings>\r\n"
            + "      <StopOnIdleEnd>false</StopOnIdleEnd>\r\n"
            + "      <RestartOnIdle>false</RestartOnIdle>\r\n"
            + "    </IdleSettings>\r\n"
            + "    <AllowStartOnDemand>true</AllowStartOnDemand>\r\n"
            + "    <Enabled>true</Enabled>\r\n"
            + "    <Hidden>false</Hidden>\r\n"
            + "    <RunOnlyIfIdle>false</RunOnlyIfIdle>\r\n"
            + "    <WakeToRun>false</WakeToRun>\r\n"
            + "    <ExecutionTimeLimit>" + executionLimit + "</ExecutionTimeLimit>\r\n"
            + "    <Priority>7</Priority>\r\n"
            + "  </Settings>\r\n"
            + "  <Actions Context=\"Author\">\r\n"
            + "    <Exec>\r\n"
            + "      <Command>" + Esc(command) + "</Command>\r\n"
            + "      <Arguments>" + Esc(arguments) + "</Arguments>\r\n"
            + "    </Exec>\r\n"
            + "  </Actions>\r\n"
            + "</Task>\r\n";
    }

    private static string CurrentUserSid()
    {
        using var identity = WindowsIdentity.GetCurrent();
        // Falls back to the account name when no SID is available; the caller escapes the value
        // before inserting it.
        return identity.User?.Value ?? identity.Name;
    }

    /// <summary>
    /// The ampersand is replaced first so entities from the later replacements are not escaped
    /// again: "a&lt;b" becomes "a&amp;lt;b", not "a&amp;amp;lt;b".
    /// </summary>
    private static string Esc(string value) => value
        .Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;")
        .Replace("\"", "&quot;").Replace("'", "&apos;");

    /// <summary>
    /// Keeps the first 160 characters and appends an ellipsis, so a 200-character output becomes
    /// 161 characters.
    /// </summary>
    internal static string Shorten(string text)
        => text.Length > 160 ? text[..160] + "…" : text;

    /// <summary>
    /// Any exception, including a failure to start cmd.exe, comes back as (-1, message) instead of
    /// propagating.
    /// </summary>
    internal static (int code, string output) RunConsole(string commandLine)
    {
        try
        {
            // chcp 65001 switches the console to UTF-8 to match the stream decoding set below; its
            // own banner is sent to nul.
            using var process = Process.Start(new ProcessStartInfo
            {
                FileName = "cmd.exe",
                Arguments = "/c chcp 65001>nul & " + commandLine,
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                StandardOutputEncoding = System.Text.Encoding.UTF8,
                StandardErrorEncoding = System.Text.Encoding.UTF8
            });
            // Both streams are read asynchronously before waiting, so a full pipe cannot block the
            // child while WaitForExit runs.
            var outTask = process.StandardOutput.ReadToEndAsync();
            var errTask = process.StandardError.ReadToEndAsync();
            // After 60 seconds the whole process tree is killed and -1 is returned, the same code
            // used for exceptions.
            if (!process.WaitForExit(60000))
            {
                try { process.Kill(true); } catch { }
                return (-1, "утилита не завершилась за 60 c");
            }
            // Stdout and stderr are joined without a separator, then trimmed.
            return (process.ExitCode, (outTask.GetAwaiter().GetResult() + errTask.GetAwaiter().GetResult()).Trim());
        }
        catch (Exception ex) { return (-1, ex.Message); }
    }
}
