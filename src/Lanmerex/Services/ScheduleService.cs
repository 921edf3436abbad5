using System.Globalization;
using System.Text.RegularExpressions;

namespace Lanmerex.Services;

/// <summary>
/// Расписания кассы — задачи планировщика Windows под SYSTEM, запускающие «Lanmerex.exe --scheduled &lt;действие&gt;».
/// Команда MARS (после «schedule:»):
/// <c>list</c> — какие расписания стоят;
/// <c>add:&lt;действие&gt;:&lt;дни&gt;:&lt;ЧЧ:ММ&gt;</c> — поставить (такую же заменить);
/// <c>remove:&lt;действие&gt;:&lt;дни&gt;:&lt;ЧЧ:ММ&gt;</c> — снять.
/// Действие — reboot, shutdown, poweron (разбудить кассу) или clean (очистка целей по умолчанию);
/// дни — daily или трёхбуквенные mon,tue,wed,thu,fri,sat,sun через запятую.
/// Всё расписание — в имени задачи: Lanmerex_&lt;действие&gt;_&lt;daily|monwed…&gt;_&lt;ЧЧММ&gt;
/// (его читает <see cref="ScheduleTaskXml.TryParseName"/>), поэтому задачу можно пересоздать по имени.
/// </summary>
public sealed class ScheduleService
{
    public const string TaskPrefix = "Lanmerex_";
    private const string ScheduledSwitch = "--scheduled";

    private static readonly string[] Actions = ["reboot", "shutdown", "poweron", "clean"];

    /// <summary>Коды дней в порядке недели и их имена в XML планировщика.</summary>
    private static readonly (string Code, string Xml)[] Days =
    [
        ("mon", "Monday"), ("tue", "Tuesday"), ("wed", "Wednesday"), ("thu", "Thursday"),
        ("fri", "Friday"), ("sat", "Saturday"), ("sun", "Sunday"),
    ];

    private static readonly LogService _log = LogService.Instance;

    /// <summary>Выполнить schedule:… Ответ — для столбца E.</summary>
    public (bool Ok, string Answer) Execute(string arg)
    {
        var parts = (arg ?? "").Trim().Split(':', 4, StringSplitOptions.TrimEntries);
        var verb = parts[0].ToLowerInvariant();
        if (verb == "list" && parts.Length == 1)
        {
            return List();
        }
        if (verb is not ("add" or "remove") || parts.Length != 4)
        {
            return (false, "Ошибка: ожидалось schedule:list, schedule:add:<действие>:<дни>:<ЧЧ:ММ> или schedule:remove:<действие>:<дни>:<ЧЧ:ММ>");
        }

        var action = parts[1].ToLowerInvariant();
        if (!Actions.Contains(action))
        {
            return (false, $"Ошибка: неизвестное действие «{parts[1]}»: ожидается {string.Join(", ", Actions)}");
        }
        var (slug, days, dayError) = ParseDays(parts[2]);
        if (dayError is not null)
        {
            return (false, "Ошибка: " + dayError);
        }
        if (!NightSettings.TryParseTime(parts[3], out var at))
        {
            return (false, $"Ошибка: не понял время «{parts[3]}»: ожидается ЧЧ:ММ, например 03:30");
        }
        var time = at.ToString(@"hh\:mm");
        var name = $"{TaskPrefix}{action}_{slug}_{time.Replace(":", "")}";
        var what = $"{action} {days} {time}";

        if (verb == "remove")
        {
            var (code, output) = AgentResumeTask.RunConsole($"schtasks /Delete /TN \"{name}\" /F");
            var removed = code == 0 ? $"Снято расписание: {what}" : $"Ошибка: расписание {what} не снято (код {code}): {AgentResumeTask.Shorten(output)}";
            _log.Info(removed);
            return (code == 0, removed);
        }
        var (ok, error) = CreateTask(name, action, days, time);
        var answer = ok ? $"Поставлено расписание: {what}" : $"Ошибка: расписание {what} не поставлено: {error}";
        _log.Info(answer);
        return (ok, answer);
    }

    /// <summary>--scheduled &lt;действие&gt;: то, что запускает задача. Код выхода виден в планировщике.</summary>
    public static int RunScheduled(string[] args)
    {
        // Журнал дописывается при выходе процесса (сразу после возврата отсюда).
        AppDomain.CurrentDomain.ProcessExit += (_, _) =>
        {
            try { LogService.Instance.Dispose(); } catch { }
        };
        var action = args.Length > 0 ? args[0].Trim().ToLowerInvariant() : "";
        _log.Info($"[расписание] Запуск по расписанию: {string.Join(" ", args)}");
        switch (action)
        {
            case "reboot":
            case "shutdown":
                var reboot = action == "reboot";
                // Минута на сохранение работы: кассир видит предупреждение Windows.
                var (code, output) = Shutdown(reboot ? "/r" : "/s",
                    $"Плановая {(reboot ? "перезагрузка" : "выключение")} кассы через минуту (DORVILOR ID)");
                if (code != 0)
                {
                    _log.Warn($"[расписание] shutdown вернул код {code}: {output}");
                }
                return code;
            case "poweron":
                // Задача будит машину (WakeToRun) — после пробуждения делать нечего.
                _log.Info("[расписание] Касса включена по расписанию");
                return 0;
            case "clean":
                var result = new CleanupService().Run(CleanupService.DefaultTargets, null, false, line => _log.Info("[расписание] " + line));
                _log.Info("[расписание] Очистка: " + result.Summary);
                return 0;
            default:
                _log.Warn($"[расписание] Неизвестное действие «{action}»: ожидается {string.Join(", ", Actions)}");
                return 2;
        }
    }

    /// <summary>
    /// Переписать на эту копию агента задачи расписания старого вида (запускают не «--scheduled») или
    /// указывающие на другую копию Lanmerex.exe. Задача пересоздаётся по своему имени.
    /// </summary>
    public void MigrateLegacyTasks()
    {
        var tasks = FindTasks(out var error);
        if (tasks is null)
        {
            _log.Warn("Расписания не прочитаны: " + error);
            return;
        }
        foreach (var task in tasks)
        {
            var (code, xml) = AgentResumeTask.RunConsole($"schtasks /Query /TN \"{task.Name}\" /XML");
            if (code != 0)
            {
                continue;
            }
            var command = ScheduleTaskXml.CommandOf(xml);
            var current = string.Equals(Path.GetFileName(command), Path.GetFileName(AgentResumeTask.OwnExePath), StringComparison.OrdinalIgnoreCase)
                && xml.Contains(ScheduledSwitch + " " + task.Action, StringComparison.OrdinalIgnoreCase);
            if (current && !ScheduleTaskXml.PointsToOtherAgent(xml, AgentResumeTask.OwnExePath))
            {
                continue;
            }
            var (ok, why) = CreateTask(task.Name, task.Action, task.Days, task.Time);
            if (ok)
            {
                _log.Info($"Расписание «{task.Name}» переведено на {AgentResumeTask.OwnExePath} (было: {command})");
            }
            else
            {
                _log.Warn($"Расписание «{task.Name}» не переведено: {why}");
            }
        }
    }

    private (bool Ok, string Answer) List()
    {
        var tasks = FindTasks(out var error);
        if (tasks is null)
        {
            return (false, "Ошибка: расписания не прочитаны: " + error);
        }
        return (true, tasks.Count == 0
            ? "Расписаний нет"
            : "Расписания: " + string.Join("; ", tasks.Select(t => $"{t.Action} {t.Days} {t.Time}")));
    }

    /// <summary>daily или коды дней → часть имени задачи и дни через запятую (в порядке недели, без повторов).</summary>
    private static (string Slug, string Days, string? Error) ParseDays(string text)
    {
        if (text.Equals("daily", StringComparison.OrdinalIgnoreCase))
        {
            return ("daily", "daily", null);
        }
        var codes = text.ToLowerInvariant().Split(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries);
        var bad = codes.FirstOrDefault(c => Days.All(d => d.Code != c));
        if (codes.Length == 0 || bad is not null)
        {
            return ("", "", $"не понял день «{bad ?? text}»: ожидается daily или mon,tue,wed,thu,fri,sat,sun");
        }
        var ordered = Days.Select(d => d.Code).Where(codes.Contains).ToList();
        return (string.Concat(ordered), string.Join(",", ordered), null);
    }

    private sealed record ScheduledTask(string Name, string Action, string Days, string Time);

    /// <summary>Задачи расписания на машине (по имени) или null, если список не прочитан.</summary>
    private static List<ScheduledTask>? FindTasks(out string error)
    {
        error = "";
        var (code, output) = AgentResumeTask.RunConsole("schtasks /Query /FO CSV /NH");
        if (code != 0)
        {
            error = $"schtasks, код {code}: {AgentResumeTask.Shorten(output)}";
            return null;
        }
        var result = new List<ScheduledTask>();
        foreach (var line in output.Split('\n'))
        {
            // Первое поле CSV — полное имя задачи в кавычках: "\Папка\Имя".
            var m = Regex.Match(line, "^\\s*\"([^\"]+)\"");
            if (!m.Success)
            {
                continue;
            }
            var full = m.Groups[1].Value;
            if (ScheduleTaskXml.TryParseName(full[(full.LastIndexOf('\\') + 1)..], TaskPrefix, out var action, out var days, out var time)
                && result.All(t => !t.Name.Equals(full, StringComparison.OrdinalIgnoreCase)))
            {
                result.Add(new ScheduledTask(full, action, days, time));
            }
        }
        return result;
    }

    /// <summary>Поставить (заменить) задачу: XML во временном файле, schtasks /Create /XML, как у задачи возврата агента.</summary>
    private static (bool Ok, string Error) CreateTask(string name, string action, string days, string time)
    {
        var xmlPath = Path.Combine(AppPaths.TryGetSecureDirectory("tasks", out _) ?? Path.GetTempPath(),
            name.TrimStart('\\').Replace('\\', '_') + ".xml");
        try
        {
            // XML-декларация UTF-16 — файл пишется в UTF-16 с BOM.
            File.WriteAllText(xmlPath, BuildXml(action, days, time, AgentResumeTask.OwnExePath), new System.Text.UnicodeEncoding());
            var (code, output) = AgentResumeTask.RunConsole($"schtasks /Create /TN \"{name}\" /XML \"{xmlPath}\" /F");
            return code == 0 ? (true, "") : (false, $"код {code}: {AgentResumeTask.Shorten(output)}");
        }
        catch (Exception ex)
        {
            return (false, ex.Message);
        }
        finally
        {
            try { File.Delete(xmlPath); } catch { }
        }
    }

    /// <summary>Задача возврата агента (AgentResumeTask.BuildXml) с календарным триггером вместо разового.</summary>
    private static string BuildXml(string action, string days, string time, string exePath)
    {
        var schedule = days == "daily"
            ? "        <ScheduleByDay>\r\n          <DaysInterval>1</DaysInterval>\r\n        </ScheduleByDay>\r\n"
            : "        <ScheduleByWeek>\r\n          <DaysOfWeek>"
              + string.Concat(days.Split(',').Select(c => "<" + Days.First(d => d.Code == c).Xml + " />"))
              + "</DaysOfWeek>\r\n          <WeeksInterval>1</WeeksInterval>\r\n        </ScheduleByWeek>\r\n";
        var xml = AgentResumeTask.BuildXml(DateTime.Today + TimeSpan.Parse(time, CultureInfo.InvariantCulture), true, exePath,
            ScheduledSwitch + " " + action, $"Расписание DORVILOR ID: {action} {days} {time}", "PT2H");
        // Пропущенную перезагрузку или выключение не выполняем при включении кассы — только очистку;
        // poweron выводит кассу из сна: ради этого задача и стоит.
        return xml.Replace("<TimeTrigger>", "<CalendarTrigger>")
            .Replace("    </TimeTrigger>", schedule + "    </CalendarTrigger>")
            .Replace("<StartWhenAvailable>true<", $"<StartWhenAvailable>{(action == "clean" ? "true" : "false")}<")
            .Replace("<WakeToRun>false<", $"<WakeToRun>{(action == "poweron" ? "true" : "false")}<");
    }

    private static (int Code, string Output) Shutdown(string mode, string comment)
        => AgentResumeTask.RunConsole($"\"{CleanupService.SystemTool("shutdown.exe")}\" {mode} /f /t 60 /c \"{comment}\"");
}
