/*
 * Keeps one scheduled app-update plan as a JSON file and carries out its steps in order: download
 * the installer, warn the user and close the running program, uninstall the old version, clear the
 * cache, and run the new installer. ParsePlanCommand builds a plan from a console command, and
 * Save writes it to the single file, replacing any plan already there. The static helpers IsDue,
 * MarkStaleFailed, Finish and Miss read and move the plan's State, and each of them saves the plan
 * again after changing it. RunAsync only carries out the steps and returns a result; the caller
 * records that result through Finish.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;

namespace Lanmerex.Services;

/// <summary>
/// Плановое обновление приложений кассы: скачать новый установщик, по расписанию закрыть программу,
/// удалить старую версию, почистить кеш и поставить новую.
///
/// План хранится в файле (см. <see cref="AppPaths.Flag"/>); время запуска — локальное время машины.
/// </summary>
public sealed class AppRefreshService
{
    /// <summary>
    /// The log is the shared singleton, while the installer and cleanup helpers belong to this
    /// instance and are used only inside RunAsync.
    /// </summary>
    private readonly LogService _log = LogService.Instance;
    private readonly AppInstallerService _installer = new();
    private readonly CleanupService _cleanup = new();

    /// <summary>Приложения, которые умеем обновлять. Ключ — то, что подставляется в команду из консоли.</summary>
    public static readonly IReadOnlyList<AppDef> Apps =
    [
        new("cashier", "Касса Norlalor (ресторан и доставка)",
            DefaultUrl: "https://vdo.do/cashier-app",
            UninstallKeywords: ["cashier", "касса", "norlalor pos"],
            Processes: ["NorlalorCashierApp"]),
        new("kiosk", "Киоск Norlalor",
            DefaultUrl: "https://kiosk.dodois.io/app/latest",
            UninstallKeywords: ["kiosk", "киоск"],
            Processes: ["NorlalorKioskApp"]),
    ];

    /// <summary>
    /// Key is matched case-insensitively by FindApp. UninstallKeywords go to the uninstaller, and
    /// Processes are process names without extension, as Process.GetProcessesByName expects.
    /// </summary>
    public sealed record AppDef(string Key, string Title, string DefaultUrl, string[] UninstallKeywords, string[] Processes);

    /// <summary>
    /// There is one fixed file, so only one plan exists at a time.
    /// </summary>
    private static string PlanPath => AppPaths.Flag("app-refresh.json");

    /// <summary>
    /// The key is trimmed before the case-insensitive match, so " Kiosk " finds the kiosk entry. An
    /// unknown key gives null.
    /// </summary>
    public static AppDef? FindApp(string key) =>
        Apps.FirstOrDefault(a => a.Key.Equals(key.Trim(), StringComparison.OrdinalIgnoreCase));

    // ---------- план обновления: файл на диске ----------

    public static Plan? Read()
    {
        // A missing file and an unreadable file both give null. Only the unreadable case is logged
        // as a warning, so a caller cannot tell the two apart from the return value.
        try
        {
            if (!File.Exists(PlanPath)) return null;
            var text = File.ReadAllText(PlanPath);
            return JsonSerializer.Deserialize<Plan>(text, JsonOptions);
        }
        catch (Exception ex)
        {
            LogService.Instance.Warn("План обновления прочитать не удалось: " + ex.Message);
            return null;
        }
    }

    public static (bool ok, string message) Save(Plan plan)
    {
        try
        {
            // The data directory is created first so that the write below does not fail on a fresh
            // machine. The file is then overwritten whole.
            AppPaths.EnsureDataDirectory(grantUsersWrite: false);
            File.WriteAllText(PlanPath, JsonSerializer.Serialize(plan, JsonOptions));
            // On success the message is the plan's console description, so the caller can echo it
            // directly.
            return (true, plan.Describe());
        }
        catch (Exception ex)
        {
            LogService.Instance.Error("План обновления сохранить не удалось", ex);
            return (false, "не удалось сохранить план: " + ex.Message);
        }
    }

    public static (bool ok, string message) Cancel()
    {
        try
        {
            // Cancelling when there is no plan still counts as success, so repeating the command
            // is harmless.
            if (!File.Exists(PlanPath)) return (true, "Планов обновления не было");

            File.Delete(PlanPath);
            LogService.Instance.Info("План обновления снят");
            return (true, "План обновления снят");
        }
        catch (Exception ex)
        {
            return (false, "не удалось снять план: " + ex.Message);
        }
    }

    // Работа, начатая больше двух часов назад и так и не завершённая, считается оборвавшейся
    // (машину выключили посреди или агент перезапустился).
    private static readonly TimeSpan StaleAfter = TimeSpan.FromHours(2);

    /// <summary>
    /// Only a plan left in Running can be marked. If StartedAtUtc was never set, the plan counts as
    /// stale at once; otherwise it must be at least two hours old. Example: started at 01:00 UTC
    /// and checked at 02:30 UTC gives 1.5 h, so it is left alone.
    /// </summary>
    public static bool MarkStaleFailed(Plan plan)
    {
        if (!plan.State.Equals(States.Running, StringComparison.OrdinalIgnoreCase)) return false;
        if (plan.StartedAtUtc is { } started && DateTime.UtcNow - started < StaleAfter) return false;

        plan.State = States.Failed;
        plan.Result = "работа оборвалась (машину выключили или агент был перезапущен)";
        plan.FinishedAtUtc = DateTime.UtcNow;
        Save(plan);
        LogService.Instance.Warn("Плановое обновление оборвалось: " + plan.Describe());
        return true;
    }

    public static void Finish(Plan plan, bool ok, string message)
    {
        plan.Result = message;
        plan.FinishedAtUtc = DateTime.UtcNow;
        plan.StartedAtUtc = null;
        // A repeating plan that still has a future date goes back to Planned through ScheduleNext,
        // and ok is then kept only in Result. Done or Failed is set only when no next run exists.
        if (!plan.ScheduleNext()) plan.State = ok ? States.Done : States.Failed;
        Save(plan);
    }

    public static void Miss(Plan plan)
    {
        // RunAt is printed as stored local time, not converted.
        var note = $"пропущено: машина была выключена дольше {GraceHours} ч после {plan.RunAt:dd.MM.yyyy HH:mm}";
        plan.Result = note;
        plan.FinishedAtUtc = DateTime.UtcNow;
        plan.StartedAtUtc = null;
        // As in Finish, a repeating plan moves on to its next date instead of ending as Missed.
        if (!plan.ScheduleNext()) plan.State = States.Missed;
        Save(plan);
        LogService.Instance.Warn($"Плановое обновление {note}. {plan.Describe()}");
    }

    /// <summary>
    /// Пора ли запускать и не слишком ли поздно: позже <see cref="GraceHours"/> часов после назначенного
    /// времени план уже не запускается.
    /// </summary>
    public static bool IsDue(Plan plan, out bool tooLate)
    {
        // Only Planned plans can be due. Example with RunAt at 03:00: at 02:59 the plan is not
        // due; from 03:00 to 06:00 inclusive it is due; at 06:01 tooLate is true and the method
        // returns false. An unreadable RunAt becomes MinValue, which is always too late.
        tooLate = false;
        if (!plan.State.Equals(States.Planned, StringComparison.OrdinalIgnoreCase)) return false;

        var now = DateTime.Now;
        if (now < plan.RunAt) return false;

        tooLate = now > plan.RunAt.AddHours(GraceHours);
        return !tooLate;
    }

    /// <summary>Разбор команды вида `cashier|2026-09-20 03:00[|url=…][|steps=…][|warn=N][|repeat=…]`.</summary>
    public static (Plan? plan, string? error) ParsePlanCommand(string arg, string createdBy)
    {
        // A null argument becomes an empty string and fails the length check. Parts are trimmed,
        // so "kiosk | 20.09.2026 03:00" parses.
        var parts = (arg ?? "").Split('|', StringSplitOptions.TrimEntries);
        if (parts.Length < 2) return (null, "ожидалось appupdate:<cashier|kiosk>|<дата время>[|url=…][|steps=…][|warn=N]");

        var app = FindApp(parts[0]);
        if (app == null) return (null, "неизвестное приложение «" + parts[0] + "»");

        // 2026-09-20 03:00 — или 20.09.2026 03:00, как пишут по-русски.
        string[] formats = ["yyyy-MM-dd HH:mm", "yyyy-MM-dd HH:mm:ss", "yyyy-MM-ddTHH:mm", "dd.MM.yyyy HH:mm", "dd.MM.yyyy HH:mm:ss"];
        // InvariantCulture with exact formats means the meaning of the date does not depend on the
        // machine's regional settings. DateTimeStyles.None leaves the result as unspecified-kind
        // local time.
        if (!DateTime.TryParseExact(parts[1], formats, CultureInfo.InvariantCulture, DateTimeStyles.None, out var runAt))
            return (null, "не понял дату и время «" + parts[1] + "»: ожидается 2026-09-20 03:00");

        // AnchorDay is not set here. ScheduleNext fills it in from RunAt.Day when it first
        // reschedules.
        var plan = new Plan { AppKey = app.Key, Url = app.DefaultUrl, RunAt = runAt, CreatedBy = createdBy };

        foreach (var part in parts.Skip(2))
        {
            var eq = part.IndexOf('=');
            // Parts without "=" or starting with "=" are skipped silently, and so are unknown
            // keys.
            if (eq <= 0) continue;
            var key = part[..eq].Trim().ToLowerInvariant();
            var value = part[(eq + 1)..].Trim();
            switch (key)
            {
                case "url":
                    if (!AppInstallerService.IsAllowedUrl(value))
                        return (null, "недопустимый источник установщика: " + value);
                    plan.Url = value;
                    break;
                case "steps":
                    // The listed steps replace all three defaults. Example: "steps=install" sets
                    // Uninstall and CleanCache to false. Unknown words in the list are ignored.
                    var steps = value.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                        .Select(s => s.ToLowerInvariant()).ToList();
                    plan.Uninstall = steps.Contains("uninstall");
                    plan.CleanCache = steps.Contains("clean");
                    plan.Install = steps.Contains("install");
                    if (!plan.Uninstall && !plan.CleanCache && !plan.Install)
                        return (null, "в steps не указано ни одного шага (uninstall, clean, install)");
                    break;
                case "warn":
                    // A value that is not a number, or is outside 0–60, is ignored without error,
                    // and the default of 2 minutes stays.
                    if (int.TryParse(value, out var warn) && warn is >= 0 and <= 60) plan.WarnMinutes = warn;
                    break;

                case "repeat":
                    // The canonical lowercase value from Repeats.All is stored, not the user's
                    // spelling. This matters because Label and Describe-related switches compare
                    // exact constants.
                    var repeat = Repeats.All.FirstOrDefault(r => r.Equals(value, StringComparison.OrdinalIgnoreCase));
                    if (repeat == null)
                        return (null, "неизвестная периодичность «" + value + "»: " + string.Join(", ", Repeats.All));
                    plan.Repeat = repeat;
                    break;
            }
        }

        // This checks the final URL, so a default URL that fails the allow-list is also rejected,
        // but only when the install step is on.
        if (plan.Install && !AppInstallerService.IsAllowedUrl(plan.Url))
            return (null, "не задана ссылка на установщик");

        return (plan, null);
    }

    // ---------- порядок действий ----------

    /// <summary>
    /// 1) скачать установщик — пока всё ещё работает старая версия;  2) кассира предупредить и закрыть
    /// программу;  3) удалить старую;  4) почистить кеш;  5) запустить новый установщик.
    /// </summary>
    public async Task<(bool ok, string result)> RunAsync(Plan plan, Func<string, Task>? progress = null,
        Func<string, int, Task>? warnUser = null, bool shellExecute = true, CancellationToken ct = default)
    {
        // Steps run in a fixed order. Download failures return before anything on the machine
        // changes. An uninstall failure skips the cache cleanup, yet the installer still runs if
        // it was downloaded. A close failure is only logged and recorded. Cancellation is checked
        // between steps and is thrown, not turned into a result.
        var app = plan.App;
        if (app == null) return (false, "Неизвестное приложение «" + plan.AppKey + "» — план не выполнен");

        var steps = new List<string>();
        bool failed = false;

        _log.Info($"Обновление «{app.Title}»: {plan.StepsText}");
        await Report(progress, $"Обновление «{app.Title}»: {plan.StepsText}");

        string? installer = null;
        if (plan.Install)
        {
            // The URL is checked again here because a plan read from the file may not have passed
            // through ParsePlanCommand.
            if (!AppInstallerService.IsAllowedUrl(plan.Url))
                return (false, $"Обновление отменено ({app.Title}): недопустимая ссылка на установщик — на машине ничего не тронуто");

            await Report(progress, "Скачиваю новую версию: " + plan.Url);
            try
            {
                // Reports are limited to one per 10% band. Because -1/10 is 0 in integer division,
                // 0–9% are never reported. Example: 5% is skipped, 12% is sent, 17% is skipped,
                // 20% is sent.
                int lastPercent = -1;
                installer = await _installer.DownloadAsync(plan.Url, app.Key + "-setup.exe",
                    new Progress<(long received, long total)>(p =>
                    {
                        if (p.total <= 0) return;
                        var percent = (int)(p.received * 100 / p.total);
                        if (percent / 10 == lastPercent / 10) return;
                        lastPercent = percent;
                        // The report is not awaited because progress callbacks are synchronous.
                        // Its completion order is not tracked.
                        _ = Report(progress, $"Скачивание: {percent}%");
                    }), ct);
                // The catch below rethrows cancellation so that it reaches the caller instead of
                // being reported as a failed download.
                steps.Add("новая версия скачана");
            }
            catch (OperationCanceledException) { throw; }
            catch (Exception ex)
            {
                _log.Error("Скачивание установщика не удалось", ex);
                return (false, $"Обновление отменено ({app.Title}): скачать установщик не удалось — {ex.Message}. На машине ничего не тронуто");
            }
        }

        // после этой точки программа закрывается
        if (FindRunning(app).Count > 0)
        {
            // The warning is skipped when the program is not running, when there is no callback,
            // or when WarnMinutes is 0. The callback receives seconds, so 2 minutes becomes 120.
            if (warnUser != null && plan.WarnMinutes > 0)
            {
                await Report(progress, $"Предупреждаю кассира: {plan.WarnMinutes} мин до закрытия «{app.Title}»…");
                try { await warnUser(app.Title, plan.WarnMinutes * 60); }
                catch (Exception ex) { _log.Warn("Предупреждение кассиру не показалось: " + ex.Message); }
            }

            await Report(progress, $"Закрываю «{app.Title}»…");
            var closed = await CloseAsync(app, ct);
            steps.Add(closed ? "программа закрыта" : "закрыть программу не удалось");
            // A close failure does not set failed. The uninstall and install that follow may still
            // report their own errors.
            if (!closed) _log.Warn($"«{app.Title}» не закрылась — дальнейшие шаги могут не пройти");
        }

        if (plan.Uninstall)
        {
            ct.ThrowIfCancellationRequested();
            await Report(progress, $"Удаляю старую версию «{app.Title}»…");
            var (outcome, info) = await _installer.UninstallAndWaitAsync(app.UninstallKeywords, app.Title, line => Report(progress, line));
            switch (outcome)
            {
                case AppInstallerService.UninstallOutcome.Removed: steps.Add("старая версия удалена"); break;
                case AppInstallerService.UninstallOutcome.NotFound: steps.Add("старой версии не было"); break;
                default: steps.Add("удалить не удалось: " + info); failed = true; break;
            }
        }

        // Cleanup runs on the thread pool because _cleanup.Run is synchronous, and it uses the
        // single fixed keyword.
        if (plan.CleanCache && !failed)
        {
            ct.ThrowIfCancellationRequested();
            await Report(progress, "Чищу кеш и журналы кассы…");
            var res = await Task.Run(() => _cleanup.Run(["norlalor"], null, false, ct: ct), ct);
            steps.Add(res.Files > 0 ? $"кеш очищен ({res.SizeText})" : "кеш уже был пуст");
        }

        // installer is non-null only when Install was set and the download succeeded, since every
        // other download path returned earlier.
        if (installer != null)
        {
            ct.ThrowIfCancellationRequested();
            await Report(progress, "Ставлю новую версию…");
            var (installed, info) = await _installer.InstallAndWaitAsync(installer, app.Title, shellExecute, line => Report(progress, line));
            steps.Add(installed ? "новая версия установлена" : "установка не удалась: " + info);
            // The |= keeps an earlier uninstall failure even when the install succeeds.
            failed |= !installed;
        }

        var result = (failed ? "Обновление с ошибкой" : "Обновление выполнено") + " (" + app.Title + "): " + string.Join("; ", steps);
        _log.Info(result);
        return (!failed, result);
    }

    /// <summary>
    /// A null progress callback turns into a completed task, so callers can always await it.
    /// </summary>
    private static Task Report(Func<string, Task>? progress, string text) => progress?.Invoke(text) ?? Task.CompletedTask;

    private static List<Process> FindRunning(AppDef app)
    {
        var all = new List<Process>();
        foreach (var name in app.Processes)
        {
            // An exception for one name is swallowed so that the other names are still searched.
            try { all.AddRange(Process.GetProcessesByName(name)); } catch { /* процессов с таким именем нет — норма */ }
        }
        return all;
    }

    /// <summary>Просит закрыться штатно, ждёт до 30 с, затем снимает принудительно. Истина — ни одного процесса.</summary>
    private async Task<bool> CloseAsync(AppDef app, CancellationToken ct)
    {
        // Each window is asked to close, then the process list is polled once a second for up to
        // 30 s. Whatever remains is killed with its whole process tree, and the final check comes
        // after a 3 s pause. The delays honour ct, so cancellation throws here.
        foreach (var p in FindRunning(app))
        {
            try { p.CloseMainWindow(); } catch { /* окна может не быть — дождёмся принудительного снятия */ }
        }

        for (int i = 0; i < 30; i++)
        {
            if (FindRunning(app).Count == 0) return true;
            await Task.Delay(TimeSpan.FromSeconds(1), ct);
        }

        foreach (var p in FindRunning(app))
        {
            try { p.Kill(entireProcessTree: true); _log.Warn($"«{app.Title}» не закрылась сама — процесс снят принудительно"); }
            catch (Exception ex) { _log.Warn($"Не удалось снять процесс {p.ProcessName}: {ex.Message}"); }
        }

        await Task.Delay(TimeSpan.FromSeconds(3), ct);
        return FindRunning(app).Count == 0;
    }

    /// <summary>
    /// Как часто повторяется работа. После запуска повторяющийся план переносится на следующие
    /// сутки/неделю/месяц/полугодие в то же время.
    /// </summary>
    public static class Repeats
    {
        /// <summary>
        /// These strings are stored in the plan file. Label and MonthStep match them exactly as
        /// lowercase values, while Next and IsRepeating compare them ignoring case.
        /// </summary>
        public const string Once = "once", Daily = "daily", Weekly = "weekly";
        public const string Monthly = "monthly", TwoMonths = "2months", ThreeMonths = "3months", HalfYear = "6months";

        public static readonly string[] All = [Once, Daily, Weekly, Monthly, TwoMonths, ThreeMonths, HalfYear];

        public static string Label(string repeat) => repeat switch
        {
            Daily => "раз в день",
            Weekly => "раз в неделю",
            Monthly => "раз в месяц",
            TwoMonths => "раз в 2 месяца",
            ThreeMonths => "раз в 3 месяца",
            HalfYear => "раз в полгода",
            _ => "однократно",
        };

        public static int? MonthStep(string repeat) => repeat switch
        {
            Monthly => 1,
            TwoMonths => 2,
            ThreeMonths => 3,
            HalfYear => 6,
            _ => null,
        };

        /// <summary>
        /// Следующий запуск. У месячных повторов сохраняется день, которым план назначили, и то же время;
        /// если в месяце такого дня нет — берётся его последний день.
        /// </summary>
        public static DateTime? Next(string repeat, DateTime from, int anchorDay = 0)
        {
            // Daily and weekly repeats keep the time of day. An unknown value and "once" give null
            // because MonthStep returns null for them.
            if (repeat.Equals(Daily, StringComparison.OrdinalIgnoreCase)) return from.AddDays(1);
            if (repeat.Equals(Weekly, StringComparison.OrdinalIgnoreCase)) return from.AddDays(7);

            if (MonthStep(repeat) is not { } step) return null;

            // день, которым план назначили — даже если предыдущий запуск выпал на более короткий месяц
            var day = anchorDay > 0 ? anchorDay : from.Day;

            // The calculation starts from the 1st of the month so that AddMonths cannot clamp the
            // day first. Example: anchor 31, from 31 Jan 10:00, monthly gives 1 Feb, then 28 Feb
            // 10:00 in a non-leap year; the next run after that is 31 Mar. Seconds are kept and
            // milliseconds are dropped.
            var month = new DateTime(from.Year, from.Month, 1).AddMonths(step);
            var daysInMonth = DateTime.DaysInMonth(month.Year, month.Month);
            return new DateTime(month.Year, month.Month, Math.Min(day, daysInMonth), from.Hour, from.Minute, from.Second);
        }
    }

    /// <summary>
    /// Serialized as a whole into the plan file. Defaults apply to any property missing from the
    /// JSON, so an older file still loads with all three steps on and a 2-minute warning.
    /// </summary>
    public sealed class Plan
    {
        public string AppKey { get; set; } = "cashier";
        public string Url { get; set; } = "";
        public bool Uninstall { get; set; } = true;
        public bool CleanCache { get; set; } = true;
        public bool Install { get; set; } = true;

        /// <summary>Когда — локальное время машины.</summary>
        [JsonConverter(typeof(LocalDateTimeConverter))]
        public DateTime RunAt { get; set; }

        /// <summary>День месяца, которым план назначили: опорный для месячных повторов.</summary>
        public int AnchorDay { get; set; }

        /// <summary>Повторение — <see cref="Repeats"/>; однократный план выполняется один раз и после этого не перепланируется.</summary>
        public string Repeat { get; set; } = Repeats.Once;

        /// <summary>Предупредить кассира заранее — за это время он успеет сохранить заказы.</summary>
        public int WarnMinutes { get; set; } = 2;

        public string CreatedBy { get; set; } = "";
        public string State { get; set; } = States.Planned;
        public string? Result { get; set; }
        /// <summary>
        /// StartedAtUtc is cleared by Finish, Miss and ScheduleNext. MarkStaleFailed uses it to
        /// judge how long a Running plan has been going.
        /// </summary>
        public DateTime? StartedAtUtc { get; set; }
        public DateTime? FinishedAtUtc { get; set; }

        /// <summary>
        /// The app is looked up on every access. An AppKey missing from Apps gives null, and
        /// RunAsync then refuses to run.
        /// </summary>
        public AppDef? App => FindApp(AppKey);
        public string Title => App?.Title ?? AppKey;

        public string StepsText
        {
            get
            {
                var parts = new List<string>();
                if (Uninstall) parts.Add("удалить старую версию");
                if (CleanCache) parts.Add("почистить кеш");
                if (Install) parts.Add("поставить новую по ссылке");
                return parts.Count > 0 ? string.Join(" → ", parts) : "ничего не выбрано";
            }
        }

        public string RepeatText => Repeats.Label(Repeat);
        public bool IsRepeating => !Repeat.Equals(Repeats.Once, StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// Назначает план на следующий запуск по его периодичности. true — план остался работать
        /// (ожидается), false — повтора нет или дат больше не осталось.
        /// Не больше 1000 шагов вперёд — защита от бесконечного цикла.
        /// </summary>
        public bool ScheduleNext()
        {
            // Each call moves RunAt to the first future date, skipping dates already past.
            // Example: a daily plan for Mon 03:00, evaluated at Wed 10:00, steps through Tue 03:00
            // and Wed 03:00 to Thu 03:00. The plan is not saved here; Finish and Miss save it.
            if (!IsRepeating) return false;

            // план, сохранённый без своего дня, берёт его из времени запуска
            if (AnchorDay <= 0) AnchorDay = RunAt.Day;

            var next = Repeats.Next(Repeat, RunAt, AnchorDay);
            var now = DateTime.Now;
            int guard = 0;
            while (next != null && next <= now && guard++ < 1000) next = Repeats.Next(Repeat, next.Value, AnchorDay);

            // The loop stops after 1000 steps, so a date still in the past here means the guard
            // ran out, and the plan is treated as finished.
            if (next == null || next <= now) return false;

            RunAt = next.Value;
            State = States.Planned;
            StartedAtUtc = null;
            return true;
        }

        /// <summary>
        /// The previous result is appended only when both a result text and a finish time exist.
        /// This happens after a repeating plan has been rescheduled.
        /// </summary>
        private string LastRunText =>
            !string.IsNullOrWhiteSpace(Result) && FinishedAtUtc.HasValue
                ? $" Прошлый раз {FinishedAtUtc.Value.ToLocalTime():dd.MM.yyyy HH:mm}: {Result}"
                : "";

        /// <summary>Строка для вывода в консоль.</summary>
        public string Describe() => State switch
        {
            States.Planned => $"{Title}: {RunAt:dd.MM.yyyy HH:mm}, {RepeatText} — {StepsText}." + LastRunText,
            States.Running => $"{Title}: идёт сейчас ({StepsText})",
            States.Done => $"{Title}: выполнено {FinishedAtUtc?.ToLocalTime():dd.MM.yyyy HH:mm}. {Result}",
            States.Failed => $"{Title}: не удалось {FinishedAtUtc?.ToLocalTime():dd.MM.yyyy HH:mm}. {Result}",
            States.Missed => $"{Title}: пропущено — машина была выключена дольше {GraceHours} ч после {RunAt:dd.MM.yyyy HH:mm}",
            _ => Title + ": состояние «" + State + "»",
        };
    }

    /// <summary>
    /// Время плана пишется и читается в одном формате «yyyy-MM-dd HH:mm:ss», без часового пояса;
    /// нечитаемое значение даёт <see cref="DateTime.MinValue"/>.
    /// </summary>
    private sealed class LocalDateTimeConverter : JsonConverter<DateTime>
    {
        /// <summary>
        /// No time zone and no milliseconds are written, so a value read back has unspecified kind
        /// and is compared against DateTime.Now as local time.
        /// </summary>
        private const string Format = "yyyy-MM-dd HH:mm:ss";
        public override DateTime Read(ref Utf8JsonReader reader, Type type, JsonSerializerOptions options) =>
            DateTime.TryParseExact(reader.GetString(), Format, CultureInfo.InvariantCulture, DateTimeStyles.None, out var parsed)
                ? parsed : DateTime.MinValue;
        public override void Write(Utf8JsonWriter writer, DateTime value, JsonSerializerOptions options) =>
            writer.WriteStringValue(value.ToString(Format, CultureInfo.InvariantCulture));
    }

    /// <summary>
    /// Describe and the other checks compare against these lowercase values. Describe uses exact
    /// matching, and any other State falls through to a generic line.
    /// </summary>
    public static class States
    {
        public const string Planned = "planned", Running = "running", Done = "done", Failed = "failed", Missed = "missed";
    }

    /// <summary>Час после назначенного времени, после которого план считаем пропущенным (машина выключена).</summary>
    public const int GraceHours = 3;

    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
    };
}
