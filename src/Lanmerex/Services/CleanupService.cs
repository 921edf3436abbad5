/*
 * Finds disposable files for a set of named cleanup targets and either deletes them or only
 * measures them. Run resolves each target id to folder roots (RootsOf) and top-level file masks
 * (FileMasksOf) and walks them with Sweep or SweepFiles. ProcessFile applies the age cutoff,
 * tallies each file into a per-target Accumulator and deletes it unless the run is a dry run. One
 * HashSet shared by the whole run keeps any file reachable from two roots or targets from being
 * counted twice. CloseAppsAsync is a separate step the caller runs before Run: it warns the user,
 * asks the target programs to close, waits, then kills whatever is left.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.ServiceProcess;
using System.Threading;
using System.Threading.Tasks;

namespace Lanmerex.Services;

/// <summary>
/// Уборка мусора на компьютере одной кнопкой: временные файлы Windows, кеш браузеров
/// (Chrome/Edge/Firefox), кеш и журналы кассы Norlalor, скачанные установщики, корзина и — по желанию —
/// папка «Загрузки» (по умолчанию выключена: это файлы человека, не мусор).
/// <para/>
/// Перед очисткой браузеры и касса могут быть закрыты (<see cref="CloseAppsAsync"/>): пользователя
/// сначала предупреждают сообщением на все сессии (msg.exe), затем программам дают закрыться мягко,
/// а не успевшие снимают принудительно.
/// <para/>
/// Удаляются только кеш-подпапки, безопасные для приложения; корни профилей, системные папки и корни
/// дисков не трогаются (<see cref="IsSafePath"/>). Занятые другим процессом файлы пропускаются и считаются отдельно.
/// <para/>
/// Два режима: «взвесить» (dry-run, без удаления) и обычная очистка.
/// </summary>
public sealed class CleanupService
{
    /// <summary>
    /// The same value sets the msg.exe display time, the wait in WarnViaMessageAsync and the number
    /// in CloseWarningText, so changing it changes all three together.
    /// </summary>
    public const int WarnSeconds = 60;

    /// <summary>Цель очистки (см. <see cref="CleanupService.All"/>).</summary>
    public sealed record TargetDef(
        string Id, string Title, string Hint,
        bool DefaultOn, bool AskTwice,
        string[] Processes, string? AppTitle = null);

    /// <summary>Что удалось сделать по одной цели.</summary>
    public sealed record TargetResult(string Id, string Title, int Files, long Bytes, int Locked, bool NeedsAdmin)
    {
        /// <summary>
        /// Formatted by FormatSize from the byte total, so it follows the same binary thresholds as
        /// the run summary.
        /// </summary>
        public string SizeText => FormatSize(Bytes);
        /// <summary>
        /// With at least one file, it shows the count, the size and, if any, the locked count. With
        /// zero files, locked files are not mentioned: NeedsAdmin picks the access message, and
        /// otherwise the text is "nothing to clean".
        /// </summary>
        public string Text => Files > 0
            ? $"{Files} файл(ов), {SizeText}" + (Locked > 0 ? $" · занято программой: {Locked}" : "")
            : NeedsAdmin ? "нет доступа — нужны права администратора" : "чистить нечего";
    }

    /// <summary>Итог по всем выбранным целям.</summary>
    public sealed record RunResult(
        bool DryRun, IReadOnlyList<TargetResult> Targets, int Files, long Bytes, int Locked, bool NeedsAdmin,
        IReadOnlyList<string> Warnings)
    {
        /// <summary>
        /// Total size across all targets, using the same formatting as each target's SizeText.
        /// </summary>
        public string SizeText => FormatSize(Bytes);

        /// <summary>
        /// Builds one human-readable line: a headline, then per-target sizes, then notes about
        /// locked files and missing rights, each appended only when it applies.
        /// </summary>
        public string Summary
        {
            get
            {
                // When nothing was counted, the short message is returned on its own, even if
                // Locked or NeedsAdmin are set.
                if (Files == 0)
                {
                    return DryRun ? "Чистить нечего" : "Нечего было удалять";
                }
                // The headline wording differs between dry run ("can free") and real run
                // ("freed"); both take their numbers from the run totals.
                string head = DryRun ? $"Можно освободить {SizeText} ({Files} файл(ов))" : $"Освобождено {SizeText}, удалено файлов: {Files}";
                // Lists only targets that contributed files, each title lower-cased at its first
                // letter. For example, a target titled "Корзина" with 3072 bytes becomes "корзина
                // — 3 КБ".
                string parts = string.Join(", ", Targets.Where(t => t.Files > 0).Select(t => LowerFirst(t.Title) + " — " + t.SizeText));
                if (parts.Length > 0)
                {
                    head += ": " + parts;
                }
                // Locked counts files whose deletion failed; they are reported but not included in
                // Files or Bytes.
                if (Locked > 0)
                {
                    head += $". Занято работающими программами и пропущено: {Locked}";
                }
                // This flag is already limited by Run to non-elevated processes, so an elevated
                // run never adds this sentence.
                if (NeedsAdmin)
                {
                    head += ". Часть папок недоступна без прав администратора";
                }
                return head;
            }
        }
    }

    /// <summary>Видимые цели.</summary>
    public static readonly IReadOnlyList<TargetDef> All = new TargetDef[]
    {
        new("google", "Временные файлы Google",
            "Кеш Chrome по всем профилям, установочные пакеты расширений и компонентов, скачанные модели, отчёты о сбоях и обновления Google Update. Пароли, закладки, вкладки и сами расширения не трогаются — остальное Chrome скачает заново. Перед очисткой Chrome закрывается.",
            true, false, new[] { "chrome", "GoogleUpdate", "GoogleCrashHandler" }, "Google Chrome"),
        new("edge", "Кеш Microsoft Edge",
            "Кеш Edge по всем профилям, кеш шейдеров и отчёты о сбоях. Пароли, закладки, история и данные сайтов не трогаются. Перед очисткой Edge закрывается.",
            true, false, new[] { "msedge" }, "Microsoft Edge"),
        new("firefox", "Кеш Mozilla Firefox",
            "Кеш страниц, эскизы, кеш запуска и шейдеров, отчёты о сбоях и телеметрия. История, закладки, пароли, cookies и данные сайтов не трогаются. Перед очисткой Firefox закрывается.",
            true, false, new[] { "firefox" }, "Mozilla Firefox"),
        new("norlalor", "Кеш и журналы кассы Norlalor",
            "Cashier App и Kiosk App: кеш, blob-хранилище, отчёты о сбоях и файлы журналов. Настройки кассы и её база не трогаются. Перед очисткой касса закрывается.",
            true, false, new[] { "NorlalorCashierApp", "NorlalorKioskApp" }, "касса Norlalor"),
        new("wintemp", "Временные файлы Windows",
            "Папки TEMP, кеш Интернета (INetCache), отчёты и дампы сбоев (WER, Minidump, MEMORY.DMP), журналы CBS, кеш шейдеров DirectX/NVIDIA/AMD, кеш скачанных обновлений (SoftwareDistribution\\Download — службы обновления на это время останавливаются) и кеш оптимизации доставки.",
            true, false, Array.Empty<string>()),
        new("recycle", "Корзина",
            "Корзина на всех локальных дисках, у всех пользователей. Это удалённые файлы человека — после очистки восстановить их будет нельзя.",
            true, true, Array.Empty<string>()),
        new("downloads", "Папка «Загрузки»",
            "Всё, что скачали в браузере. Это файлы человека — по умолчанию выключено, и чистить лучше с отбором по дате (например, старше 30 дней).",
            false, true, Array.Empty<string>()),
        new("installers", "Скачанные установщики DORVILOR ID",
            "Папка, в которую агент складывает установщики перед запуском (%TEMP%\\Lanmerex\\installers).",
            true, false, Array.Empty<string>())
    };

    /// <summary>
    /// Upper bound on waiting after CloseMainWindow before killing. Because the wait loop polls
    /// once a second, the real wait can overrun it by up to a second.
    /// </summary>
    private static readonly TimeSpan CloseGrace = TimeSpan.FromSeconds(20);
    /// <summary>
    /// Folder names relative to each browser profile directory, shared by the two Chromium-based
    /// root builders. The last two entries are nested paths built with Path.Combine.
    /// </summary>
    private static readonly string[] ChromiumProfileCaches =
    {
        "Cache", "Code Cache", "GPUCache", "ShaderCache", "GrShaderCache",
        "Media Cache", "DawnCache", "DawnGraphiteCache", "DawnWebGPUCache", "Shared Dictionary",
        Path.Combine("Service Worker", "CacheStorage"), Path.Combine("Service Worker", "ScriptCache")
    };
    /// <summary>
    /// Service names that Run stops only for a real, elevated run that includes the Windows temp
    /// target, and restarts afterwards.
    /// </summary>
    private static readonly string[] UpdateServices = { "wuauserv", "bits" };

    private readonly LogService _log = LogService.Instance;

    /// <summary>
    /// Mutable per-target tally that Sweep, SweepFiles and ProcessFile all write into. Run creates
    /// a fresh one for each target and turns Denied into NeedsAdmin only when no file was
    /// processed.
    /// </summary>
    private sealed class Accumulator
    {
        public int Files;
        public long Bytes;
        /// <summary>
        /// Files whose deletion threw, whether because of sharing, access or another error; they
        /// stay on disk.
        /// </summary>
        public int Locked;
        /// <summary>
        /// Set on any access refusal, whether while opening a root, enumerating, reading file info
        /// or deleting.
        /// </summary>
        public bool Denied;
    }

    /// <summary>Найти цель по идентификатору, без учёта регистра. Неизвестная цель — <c>null</c>.</summary>
    public static TargetDef? Find(string id) => All.FirstOrDefault(t => t.Id.Equals(id, StringComparison.OrdinalIgnoreCase));

    /// <summary>Строчная первая буква («браузер Chrome», «папки TEMP», «касса Norlalor»).</summary>
    public static string LowerFirst(string s)
        => s.Length == 0 ? s : char.ToLowerInvariant(s[0]) + s[1..];

    /// <summary>
    /// Разбор отбора по дате. Форматы: <c>30d</c>, <c>12h</c>, <c>45m</c> (а также <c>д/ч/м</c>), либо
    /// явная дата — <c>yyyy-MM-dd[ HH:mm]</c> или <c>dd.MM.yyyy[ HH:mm]</c> (время — <b>по времени агента</b>).
    /// <c>all</c> и пусто — без отбора (<c>null</c>, <c>null</c>). Время возвращается в UTC — рядом со временем файлов.
    /// </summary>
    public static (DateTime? OlderThanUtc, string? Error) ParseAge(string? text)
    {
        // Null becomes an empty string, then surrounding spaces are removed before any check.
        string t = (text ?? "").Trim();
        // Empty input, "all" and two Russian forms of "all" all mean no cutoff and no error.
        if (t.Length == 0 || t.Equals("all", StringComparison.OrdinalIgnoreCase)
            || t.Equals("всё", StringComparison.OrdinalIgnoreCase) || t.Equals("все", StringComparison.OrdinalIgnoreCase))
        {
            return (null, null);
        }

        // The unit is taken from the last character, lower-cased invariantly, so "30D" works too.
        // Latin and Cyrillic letters are accepted, and "m" or "м" means minutes.
        char last = char.ToLowerInvariant(t[^1]);
        if (last is 'd' or 'h' or 'm' or 'д' or 'ч' or 'м')
        {
            // The remaining text is trimmed, so "30 d" parses as well. Zero or negative amounts
            // fail here and fall through to date parsing, which then rejects them with the error
            // message.
            string amountText = t[..^1].Trim();
            if (int.TryParse(amountText, out int amount) && amount > 0)
            {
                TimeSpan span = last switch
                {
                    'd' or 'д' => TimeSpan.FromDays(amount),
                    'h' or 'ч' => TimeSpan.FromHours(amount),
                    _ => TimeSpan.FromMinutes(amount)
                };
                // The cutoff is relative to now in UTC. For example, "12h" evaluated at 15:00 UTC
                // yields 03:00 UTC, and only files stamped before that qualify.
                return (DateTime.UtcNow - span, null);
            }
        }

        // Formats are tried exactly with invariant culture; a date without time is accepted and
        // means midnight.
        string[] formats = { "yyyy-MM-dd HH:mm", "yyyy-MM-dd HH:mm:ss", "yyyy-MM-ddTHH:mm", "yyyy-MM-dd", "dd.MM.yyyy HH:mm", "dd.MM.yyyy HH:mm:ss", "dd.MM.yyyy" };
        // AssumeLocal treats the text as the agent's local clock, and ToUniversalTime then shifts
        // it to UTC so it compares directly with the UTC file stamps in ProcessFile.
        if (DateTime.TryParseExact(t, formats, CultureInfo.InvariantCulture, DateTimeStyles.AssumeLocal, out DateTime when))
        {
            return (when.ToUniversalTime(), null);
        }
        // On failure, no cutoff is returned; the caller gets the message and the rejected text to
        // show to the user.
        return (null, "не понял отбор по дате «" + t + "»: ожидается 30d, 12h, all или 2026-09-01 12:30");
    }

    /// <summary>«старше 13.08.2026 10:22» / «без отбора по дате» — для строки итога.</summary>
    public static string DescribeAge(DateTime? olderThanUtc)
        => olderThanUtc is { } when ? "старше " + when.ToLocalTime().ToString("dd.MM.yyyy HH:mm") : "без отбора по дате";

    /// <summary>
    /// Очистить выбранные цели. <paramref name="olderThanUtc"/> — удалять только файлы, чья последняя запись
    /// старше этого времени (UTC); <c>null</c> — всё подряд. <paramref name="dryRun"/> — только посчитать.
    /// </summary>
    public RunResult Run(IEnumerable<string> targetIds, DateTime? olderThanUtc, bool dryRun,
        Action<string>? progress = null, CancellationToken ct = default)
    {
        // Per-target results in processing order; their sums become the RunResult totals.
        var results = new List<TargetResult>();
        // Non-fatal remarks, such as unknown ids or running programs, that end up as
        // RunResult.Warnings.
        var notes = new List<string>();
        // Shared by every target in this run, so a file already counted under an earlier target or
        // root is skipped later. Comparison ignores case, matching Windows paths.
        var counted = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Ids are trimmed, blanks are dropped and duplicates are removed ignoring case; the first
        // spelling and the caller's order are kept.
        var ids = targetIds.Select(id => id.Trim()).Where(id => id.Length > 0).Distinct(StringComparer.OrdinalIgnoreCase).ToList();

        _log.Info($"{(dryRun ? "Подсчёт" : "Очистка")}: {string.Join(", ", ids)}, {DescribeAge(olderThanUtc)}");

        // на время очистки службы обновления останавливаются
        List<string> paused = !dryRun && ElevationService.IsElevated && ids.Contains("wintemp", StringComparer.OrdinalIgnoreCase)
            ? StopServices(UpdateServices) : new List<string>();
        // The finally block restarts only the services that StopServices stopped. This
        // also happens on cancellation or on an exception from a sweep.
        try
        {
            // Each target is handled fully (roots, masks, extra cache step) before the next one
            // starts.
            foreach (string id in ids)
            {
                // Cancellation is checked per target, per root, per mask and per file. It surfaces
                // as an exception out of Run, so no partial RunResult is returned, although the
                // finally block still restarts paused services.
                ct.ThrowIfCancellationRequested();
                // Lookup ignores case; an unknown id is noted and skipped rather than failing the
                // run.
                TargetDef? target = Find(id);
                if (target is null)
                {
                    notes.Add("Неизвестная цель очистки «" + id + "» — пропущена");
                    continue;
                }

                // Running programs only produce a warning here; Run never closes them, that is
                // CloseAppsAsync's job.
                List<string> running = target.Processes.Where(IsProcessRunning).ToList();
                if (running.Count > 0)
                {
                    notes.Add(target.Title + ": запущено — " + string.Join(", ", running) + ". Часть файлов занята и останется на месте.");
                }

                if (progress is not null)
                {
                    progress((dryRun ? "Считаю" : "Чищу") + ": " + target.Title + "…");
                }
                // A fresh tally per target keeps each TargetResult separate, while the shared
                // counted set still prevents double counting across targets.
                var acc = new Accumulator();
                // RootsOf already drops missing, blank and unsafe roots; Sweep still re-checks
                // them.
                foreach (string root in RootsOf(target.Id))
                {
                    ct.ThrowIfCancellationRequested();
                    Sweep(root, olderThanUtc, dryRun, acc, counted, ct);
                }
                // Mask entries exist only for the Windows temp target; for every other target this
                // loop does nothing.
                foreach ((string dir, string pattern) in FileMasksOf(target.Id))
                {
                    ct.ThrowIfCancellationRequested();
                    SweepFiles(dir, pattern, olderThanUtc, dryRun, acc, counted);
                }
                // This extra cache step runs only in a real run, without a date cutoff and when
                // elevated. It goes through PowerShell, and its freed space is not counted in
                // Files or Bytes.
                if (target.Id == "wintemp" && !dryRun && olderThanUtc is null && ElevationService.IsElevated)
                {
                    ClearDeliveryOptimizationCache();
                }
                // NeedsAdmin is true only when access was refused and nothing was processed. For
                // example, one denied subfolder alongside 10 deleted files gives false.
                var tr = new TargetResult(target.Id, target.Title, acc.Files, acc.Bytes, acc.Locked, acc.Denied && acc.Files == 0);
                results.Add(tr);
                _log.Info("  " + target.Title + ": " + tr.Text);
            }
        }
        finally
        {
            // Receives only the names StopServices actually stopped, or an empty list, so services
            // that were not running before stay as they were.
            StartServices(paused);
        }

        // Totals are summed from the per-target results. The run-level NeedsAdmin also requires
        // that the process is not elevated, since elevation would not help otherwise.
        var result = new RunResult(dryRun, results, results.Sum(r => r.Files), results.Sum(r => r.Bytes),
            results.Sum(r => r.Locked), results.Any(r => r.NeedsAdmin) && !ElevationService.IsElevated, notes);
        _log.Info((dryRun ? "Подсчёт завершён: " : "Очистка завершена: ") + result.Summary);
        return result;
    }

    // ---------- обход ----------

    /// <summary>Обход подпапки <paramref name="root"/> (рекурсивно). В dry-run ничего не удаляется.</summary>
    private void Sweep(string root, DateTime? olderThanUtc, bool dryRun, Accumulator acc, HashSet<string> seen, CancellationToken ct)
    {
        // The same guard as in RootsOf, applied again right before the walk, so Sweep keeps the
        // rule whatever the caller passes.
        if (!IsSafePath(root) || !Directory.Exists(root))
        {
            return;
        }
        using DirectoryGuard.Hold? guard = DirectoryGuard.OpenRoot(root, out string contained, out string why, out bool denied);
        // A null guard means the root could not be opened. A refusal marks the tally, and the
        // reason is logged through WarnIfChanged under a key that includes the root path.
        if (guard is null)
        {
            if (denied)
            {
                acc.Denied = true;
            }
            if (why.Length > 0)
            {
                _log.WarnIfChanged("cleanup-skip:" + root, "Очистка: папка " + root + " пропущена — " + why);
            }
            return;
        }

        // The path handed back by OpenRoot is checked too, so the walk is skipped if that path is
        // itself a protected folder.
        if (!IsSafePath(contained))
        {
            return;
        }

        // Files come through the guard; the callback marks the tally whenever enumeration hits an
        // access refusal, without stopping the walk.
        foreach (string file in DirectoryGuard.EnumerateFiles(contained, guard, () => acc.Denied = true, ct))
        {
            ct.ThrowIfCancellationRequested();
            ProcessFile(file, olderThanUtc, dryRun, acc, seen);
        }
        // Empty folders are removed only in a real run and only after all files were processed, so
        // folders emptied by this sweep can go too; a dry run leaves the tree unchanged.
        if (!dryRun)
        {
            DirectoryGuard.RemoveEmptyDirectories(contained, guard, ct);
        }
    }

    /// <summary>Корневые файлы по маске, без обхода подпапок (например, MEMORY.DMP, журналы CBS).</summary>
    private void SweepFiles(string dir, string pattern, DateTime? olderThanUtc, bool dryRun, Accumulator acc, HashSet<string> seen)
    {
        // A missing folder is silently skipped and does not count as a refusal.
        if (!Directory.Exists(dir))
        {
            return;
        }
        string[] files;
        try
        {
            // Only the folder's own files matching the mask are listed; subfolders are never
            // entered.
            files = Directory.GetFiles(dir, pattern, SearchOption.TopDirectoryOnly);
        }
        catch (UnauthorizedAccessException)
        {
            acc.Denied = true;
            return;
        }
        catch
        {
            return;
        }
        foreach (string file in files)
        {
            ProcessFile(file, olderThanUtc, dryRun, acc, seen);
        }
    }

    /// <summary>Отобрать (по дате) и удалить/посчитать один файл.</summary>
    private void ProcessFile(string file, DateTime? olderThanUtc, bool dryRun, Accumulator acc, HashSet<string> seen)
    {
        // Returns at once for a path already handled anywhere in this run, so it is neither
        // counted nor deleted twice.
        if (!seen.Add(file))
        {
            return;
        }
        long size;
        try
        {
            var info = new FileInfo(file);
            // A file that disappeared between enumeration and this check is ignored.
            if (!info.Exists)
            {
                return;
            }
            if (olderThanUtc is { } limit)
            {
                // The stamp is the later of last write and creation. For example, with a 30-day
                // cutoff, a file written 40 days ago but created 2 days ago has a 2-day stamp and
                // is kept.
                DateTime stamp = info.LastWriteTimeUtc > info.CreationTimeUtc ? info.LastWriteTimeUtc : info.CreationTimeUtc;
                // A stamp exactly equal to the cutoff counts as not older, so the file is kept.
                if (stamp >= limit)
                {
                    return;
                }
            }
            // Size is read before deletion, since it cannot be read afterwards; Bytes therefore
            // counts the length at this moment.
            size = info.Length;
            // The read-only attribute is cleared only in a real run, right before the delete; a
            // dry run changes nothing on disk.
            if (!dryRun && info.IsReadOnly)
            {
                info.IsReadOnly = false;
            }
        }
        catch (UnauthorizedAccessException)
        {
            acc.Denied = true;
            return;
        }
        catch
        {
            return;
        }

        // A dry run counts every file that passed the filter as if it would be deleted, without
        // checking whether it is locked, so it can report more than a real run frees.
        if (dryRun)
        {
            acc.Files++;
            acc.Bytes += size;
            return;
        }
        try
        {
            // Counters change only after the delete returns, so failed files add nothing to Files
            // or Bytes.
            File.Delete(file);
            acc.Files++;
            acc.Bytes += size;
        }
        catch (UnauthorizedAccessException)
        {
            acc.Denied = true;
            acc.Locked++;
        }
        catch (IOException)
        {
            acc.Locked++;
        }
        catch (Exception ex)
        {
            acc.Locked++;
            _log.Warn("Не удалось удалить " + file + ": " + ex.Message);
        }
    }

    /// <summary>Запущена ли программа с таким именем (без расширения).</summary>
    private static bool IsProcessRunning(string name)
    {
        // Every returned Process object is disposed, since only the count matters; any failure
        // during lookup reads as "not running".
        try
        {
            var found = Process.GetProcessesByName(name);
            foreach (var p in found) p.Dispose();
            return found.Length > 0;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>Названия запущенных программ, которые мешают очистке выбранных целей.</summary>
    public static List<string> RunningApps(IEnumerable<string> targetIds)
        => targetIds.Select(Find)
            .Where(d => d is not null && d.AppTitle is not null && d.Processes.Any(IsProcessRunning))
            .Select(d => d!.AppTitle!)
            .Distinct()
            .ToList();

    /// <summary>
    /// Закрыть программы, мешающие очистке выбранных целей: сначала предупредить пользователя,
    /// затем дать программам закрыться мягко, не успевшие — снять принудительно.
    /// </summary>
    /// <param name="targetIds">Цели очистки.</param>
    /// <param name="warnUser">Как предупредить пользователя (например, <see cref="WarnViaMessageAsync"/>).
    /// Ошибки предупреждения пишутся в журнал и не останавливают закрытие.</param>
    /// <param name="progress">Куда показывать «Закрываю…».</param>
    /// <param name="ct">Отмена.</param>
    /// <returns>Одна строка для сводки или <c>null</c>, когда закрывать было нечего.</returns>
    public async Task<string?> CloseAppsAsync(IEnumerable<string> targetIds, Func<string, Task>? warnUser, Action<string>? progress = null, CancellationToken ct = default)
    {
        // Materialized once, because the ids are used twice: for RunningApps and for collecting
        // process names.
        var ids = targetIds.ToList();
        // Only targets with a display title are considered. When none of them is running, the
        // method returns null right away and no warning is shown.
        List<string> running = RunningApps(ids);
        if (running.Count == 0)
        {
            return null;
        }
        string names = string.Join(", ", running);

        // Collects every process name of all known selected targets, de-duplicated ignoring case;
        // these names drive closing, killing and counting.
        string[] processNames = ids.Select(Find).Where(d => d is not null).SelectMany(d => d!.Processes)
            .Distinct(StringComparer.OrdinalIgnoreCase).ToArray();

        // The warning step is optional. Cancellation is rethrown so the whole close stops, while
        // any other warning failure is logged and closing continues.
        if (warnUser is not null)
        {
            progress?.Invoke("Предупреждаю пользователя: будут закрыты " + names + "…");
            try
            {
                await warnUser(names);
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception ex)
            {
                _log.Warn("Предупреждение пользователю не показалось: " + ex.Message);
            }
        }

        progress?.Invoke("Закрываю: " + names + "…");
        _log.Info("Перед очисткой закрываю: " + names);
        // CloseMainWindow only asks a window to close. A process without a main window is
        // unaffected and is killed later, and errors here are ignored.
        foreach (Process p in FindProcesses(processNames))
        {
            try
            {
                p.CloseMainWindow();
            }
            catch
            {
            }
            finally
            {
                p.Dispose();
            }
        }
        // The deadline starts after all close requests were sent, not when the warning began.
        DateTime deadline = DateTime.UtcNow + CloseGrace;
        // The process list is polled once a second; the delay honours ct, so cancellation throws
        // out of the method here.
        while (DateTime.UtcNow < deadline && CountProcesses(processNames) > 0)
        {
            await Task.Delay(TimeSpan.FromSeconds(1), ct);
        }
        int killed = 0;
        // The process list is fetched again, so only processes still alive after the grace period
        // are killed, each with its whole child tree.
        foreach (Process p in FindProcesses(processNames))
        {
            try
            {
                p.Kill(entireProcessTree: true);
                killed++;
            }
            catch (Exception ex)
            {
                _log.Warn("Не удалось снять процесс " + p.ProcessName + ": " + ex.Message);
            }
            finally
            {
                p.Dispose();
            }
        }
        // The extra pause after killing gives the killed processes time to exit before the final
        // count.
        if (killed > 0)
        {
            _log.Warn($"Не закрылись сами и сняты принудительно: {killed} процесс(ов)");
            await Task.Delay(TimeSpan.FromSeconds(3), ct);
        }
        // The result text depends on a fresh count. "Not everything closed" does not stop the
        // caller from running the cleanup.
        return CountProcesses(processNames) == 0
            ? "закрыто перед очисткой: " + names
            : "закрыть удалось не всё (" + names + ") — часть файлов останется";
    }

    /// <summary>Уведомление всем сессиям на компьютере через msg.exe.</summary>
    public static void NotifyAllSessions(string text, int seconds = 60)
    {
        // The argument "*" addresses every session, and /TIME is at least 1 second. The started
        // process is not waited for and is disposed at once, and a failure to start is only
        // logged.
        try
        {
            using Process? process = Process.Start(new ProcessStartInfo
            {
                FileName = SystemTool("msg.exe"),
                UseShellExecute = false,
                CreateNoWindow = true,
                ArgumentList = { "*", $"/TIME:{Math.Max(1, seconds)}", text }
            });
        }
        catch (Exception ex)
        {
            LogService.Instance.Warn("msg.exe недоступен: " + ex.Message);
        }
    }

    /// <summary>Текст предупреждения о закрытии программ.</summary>
    public static string CloseWarningText(string names)
        => $"Через {WarnSeconds} c будут закрыты: {names}. Идёт очистка места по команде IT-поддержки. Пожалуйста, сохраните работу.";

    /// <summary>Предупредить все сессии и подождать <see cref="WarnSeconds"/> секунд, чтобы пользователь успел сохранить работу.</summary>
    public static async Task WarnViaMessageAsync(string names, CancellationToken ct = default)
    {
        // The message is sent first, then the method waits the full warning period; cancelling ct
        // during the wait throws out of it.
        NotifyAllSessions(CloseWarningText(names), WarnSeconds);
        await Task.Delay(TimeSpan.FromSeconds(WarnSeconds), ct);
    }

    /// <summary>
    /// Returns live Process objects that the caller owns and must dispose. A lookup failure for one
    /// name is skipped, and the others are still searched.
    /// </summary>
    private static List<Process> FindProcesses(IEnumerable<string> names)
    {
        var list = new List<Process>();
        foreach (string name in names)
        {
            try
            {
                list.AddRange(Process.GetProcessesByName(name));
            }
            catch
            {
            }
        }
        return list;
    }

    /// <summary>
    /// Disposes everything it found and returns only the count, for polling loops.
    /// </summary>
    private static int CountProcesses(IEnumerable<string> names)
    {
        List<Process> procs = FindProcesses(names);
        foreach (Process p in procs)
        {
            p.Dispose();
        }
        return procs.Count;
    }

    // ---------- данные о местах ----------

    /// <summary>Корни для очистки цели: существующие и безопасные, без повторов.</summary>
    public IEnumerable<string> RootsOf(string targetId)
    {
        // The id is matched ignoring case; an unknown id gives no roots.
        List<string> roots = targetId.ToLowerInvariant() switch
        {
            "google" => GoogleRoots(),
            "edge" => EdgeRoots(),
            "firefox" => FirefoxRoots(),
            "norlalor" => NorlalorRoots(),
            "wintemp" => WindowsTempRoots(),
            "recycle" => RecycleBinRoots(),
            "downloads" => DownloadsRoots(),
            "installers" => AppInstallerService.InstallersDirectories.ToList(),
            _ => new List<string>()
        };
        // Lazy filter: blanks are dropped, trailing backslashes are trimmed so "X\" and "X"
        // collapse, duplicates are removed ignoring case, then only safe, existing folders remain.
        // It is evaluated when Run enumerates it.
        return roots.Where(p => !string.IsNullOrWhiteSpace(p))
            .Select(p => p.TrimEnd('\\'))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .Where(IsSafePath)
            .Where(Directory.Exists);
    }

    /// <summary>Корни cache по профилям пользователей. Несуществующие корни просто пропускаются.</summary>
    private static List<string> GoogleRoots()
    {
        var roots = new List<string>();
        // Folders directly under the browser's user-data folder rather than inside a profile; two
        // are nested crash-report paths.
        var cachePerUser = new[] { "extensions_crx_cache", "component_crx_cache", "ShaderCache", "GrShaderCache", "GraphiteDawnCache", "GPUPersistentCache", "PnaclTranslationCache", "BrowserMetrics", "screen_ai", "optimization_guide_model_store", "WasmTtsEngine", "OnDeviceHeadSuggestModel", "SwReporter", Path.Combine("Crashpad", "reports"), Path.Combine("Crashpad", "completed") };
        foreach (string local in LocalAppDataFolders())
        {
            string userData = Path.Combine(local, "Google", "Chrome", "User Data");
            // Every subfolder of the user-data folder is treated as a possible profile; cache
            // paths that do not exist there are dropped later by RootsOf.
            foreach (string profile in SubDirectories(userData))
            {
                foreach (string cache in ChromiumProfileCaches)
                {
                    roots.Add(Path.Combine(profile, cache));
                }
            }
            foreach (string cache in cachePerUser)
            {
                roots.Add(Path.Combine(userData, cache));
            }
            roots.Add(Path.Combine(local, "Google", "CrashReports"));
            roots.Add(Path.Combine(local, "Google", "Temp"));
            roots.Add(Path.Combine(local, "Google", "Update", "Download"));
            roots.Add(Path.Combine(local, "Google", "Update", "Log"));
        }
        // The machine-wide update folders under the common application data folder are added once,
        // not per user.
        string common = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
        if (common.Length > 0)
        {
            roots.Add(Path.Combine(common, "Google", "Update", "Download"));
            roots.Add(Path.Combine(common, "Google", "Update", "Log"));
        }
        return roots;
    }

    private static List<string> EdgeRoots()
    {
        var roots = new List<string>();
        // Shared graphics caches and crash reports at user-data level; per-profile caches reuse
        // the Chromium list above.
        string[] cachePerUser = { "ShaderCache", "GrShaderCache", "GraphiteDawnCache", Path.Combine("Crashpad", "reports") };
        foreach (string local in LocalAppDataFolders())
        {
            string userData = Path.Combine(local, "Microsoft", "Edge", "User Data");
            foreach (string profile in SubDirectories(userData))
            {
                foreach (string cache in ChromiumProfileCaches)
                {
                    roots.Add(Path.Combine(profile, cache));
                }
            }
            foreach (string cache in cachePerUser)
            {
                roots.Add(Path.Combine(userData, cache));
            }
        }
        return roots;
    }

    private static List<string> FirefoxRoots()
    {
        var roots = new List<string>();
        // кеш по профилям — в локальном профиле, служебные данные — в роуминговом
        string[] cachePerProfile = { "cache2", "startupCache", "thumbnails", "jumpListCache", "shader-cache" };
        foreach (string local in LocalAppDataFolders())
        {
            foreach (string profile in SubDirectories(Path.Combine(local, "Mozilla", "Firefox", "Profiles")))
            {
                foreach (string cache in cachePerProfile)
                {
                    roots.Add(Path.Combine(profile, cache));
                }
            }
        }
        // Crash reports and per-profile telemetry live in the roaming profile, so roaming folders
        // are walked separately from the local cache folders.
        foreach (string roaming in RoamingAppDataFolders())
        {
            string fox = Path.Combine(roaming, "Mozilla", "Firefox");
            roots.Add(Path.Combine(fox, "Crash Reports", "pending"));
            roots.Add(Path.Combine(fox, "Crash Reports", "submitted"));
            foreach (string profile in SubDirectories(Path.Combine(fox, "Profiles")))
            {
                roots.Add(Path.Combine(profile, "minidumps"));
                roots.Add(Path.Combine(profile, "crashes"));
                roots.Add(Path.Combine(profile, "saved-telemetry-pings"));
                roots.Add(Path.Combine(profile, "datareporting", "archived"));
            }
        }
        return roots;
    }

    private static List<string> RecycleBinRoots()
    {
        var roots = new List<string>();
        // Only fixed drives that report ready are used. An error on one drive is skipped and the
        // other drives are still scanned.
        foreach (DriveInfo drive in DriveInfo.GetDrives())
        {
            try
            {
                if (drive.DriveType != DriveType.Fixed || !drive.IsReady)
                {
                    continue;
                }
                // Only subfolders whose names start with "S-1-" are taken, so the recycle bin root
                // itself is never a sweep root.
                roots.AddRange(SubDirectories(Path.Combine(drive.RootDirectory.FullName, "$Recycle.Bin"))
                    .Where(dir => Path.GetFileName(dir).StartsWith("S-1-", StringComparison.OrdinalIgnoreCase)));
            }
            catch
            {
            }
        }
        return roots;
    }

    /// <summary>Кеш касс Norlalor: каталоги «Norlalor*» в Local/Roaming AppData, Programs и ProgramData.</summary>
    private static List<string> NorlalorRoots()
    {
        var roots = new List<string>();
        // Relative folder names probed inside each matched application folder. Case variants such
        // as "logs" and "Logs" are listed separately but collapse into one root in RootsOf, since
        // it de-duplicates ignoring case.
        string[] cachePerApp = { "Cache", "Code Cache", "GPUCache", "ShaderCache", "GrShaderCache", "blob_storage", "Crashpad", "crashes", "CrashReports", "logs", "log", "Logs", "tmp", "temp", "Temp", Path.Combine("Service Worker", "CacheStorage"), Path.Combine("Service Worker", "ScriptCache") };
        // Parent folders to search: each profile's local data folder and its Programs subfolder,
        // each roaming data folder and the common application data folder.
        var bases = new List<string>();
        foreach (string local in LocalAppDataFolders())
        {
            bases.Add(local);
            bases.Add(Path.Combine(local, "Programs"));
        }
        bases.AddRange(RoamingAppDataFolders());
        string common = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
        if (common.Length > 0)
        {
            bases.Add(common);
        }
        foreach (string parent in bases.Where(Directory.Exists))
        {
            // A folder matching several patterns is added several times; RootsOf removes the
            // duplicates.
            foreach (string pattern in new[] { "Norlalor*", "norlalor-*", "*NorlalorCashier*", "*NorlalorKiosk*" })
            {
                List<string> matches;
                try
                {
                    // A listing error for one parent and pattern is skipped, and the next pattern
                    // is still tried.
                    matches = Directory.EnumerateDirectories(parent, pattern).ToList();
                }
                catch
                {
                    continue;
                }
                foreach (string dir in matches)
                {
                    foreach (string cache in cachePerApp)
                    {
                        roots.Add(Path.Combine(dir, cache));
                    }
                    // самообновлятор целиком: старые пакеты и запуски никому не нужны
                    if (Path.GetFileName(dir).Contains("updater", StringComparison.OrdinalIgnoreCase))
                    {
                        // The whole folder becomes a root. IsSafePath accepts it, because it only
                        // rejects exact protected paths, not folders below them.
                        roots.Add(dir);
                    }
                }
            }
        }
        return roots;
    }

    private static List<string> WindowsTempRoots()
    {
        var roots = new List<string>();
        // Per-user temp, crash-dump, browser-cache, error-report and graphics shader cache folders
        // are added for every profile that has a local data folder.
        foreach (string local in LocalAppDataFolders())
        {
            roots.Add(Path.Combine(local, "Temp"));
            roots.Add(Path.Combine(local, "CrashDumps"));
            roots.Add(Path.Combine(local, "Microsoft", "Windows", "INetCache"));
            roots.Add(Path.Combine(local, "Microsoft", "Windows", "WER"));
            roots.Add(Path.Combine(local, "D3DSCache"));
            roots.Add(Path.Combine(local, "NVIDIA", "DXCache"));
            roots.Add(Path.Combine(local, "NVIDIA", "GLCache"));
            roots.Add(Path.Combine(local, "AMD", "DxCache"));
        }
        // System-wide temp, dump and update download folders under the Windows directory; an empty
        // result skips them.
        string windows = Environment.GetFolderPath(Environment.SpecialFolder.Windows);
        if (windows.Length > 0)
        {
            roots.Add(Path.Combine(windows, "Temp"));
            roots.Add(Path.Combine(windows, "Minidump"));
            roots.Add(Path.Combine(windows, "Downloaded Program Files"));
            roots.Add(Path.Combine(windows, "SoftwareDistribution", "Download"));
        }
        // Error-report queues under the common application data folder.
        string common = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
        if (common.Length > 0)
        {
            roots.Add(Path.Combine(common, "Microsoft", "Windows", "WER", "ReportQueue"));
            roots.Add(Path.Combine(common, "Microsoft", "Windows", "WER", "ReportArchive"));
            roots.Add(Path.Combine(common, "Microsoft", "Windows", "WER", "Temp"));
        }
        return roots;
    }

    /// <summary>Корневые файлы по маске без обхода подпапок — dir / файловая маска.</summary>
    private static IEnumerable<(string Root, string Pattern)> FileMasksOf(string targetId)
    {
        // Only the Windows temp target has file masks; every other id yields nothing.
        if (!targetId.Equals("wintemp", StringComparison.OrdinalIgnoreCase))
        {
            yield break;
        }
        // Without a known Windows directory, no masks are produced at all.
        string windows = Environment.GetFolderPath(Environment.SpecialFolder.Windows);
        if (windows.Length == 0)
        {
            yield break;
        }
        // Только конкретные системные временные имена:
        //   MEMORY.DMP  — дамп памяти ядра после синего экрана;
        //   *.log       — журналы пакетной установки обновлений Windows (CBS);
        //   *.cab       — их же сжатые копии.
        yield return (windows, "MEMORY.DMP");
        yield return (Path.Combine(windows, "Logs", "CBS"), "*.log");
        yield return (Path.Combine(windows, "Logs", "CBS"), "*.cab");
    }

    /// <summary>Остановить работающие службы; возвращает те, что остановлены или ещё останавливаются.</summary>
    private List<string> StopServices(IEnumerable<string> names)
    {
        // Only services that were running and were asked to stop are returned, so only those are
        // started again later; a stop slower than the wait is listed too.
        var stopped = new List<string>();
        foreach (string name in names)
        {
            try
            {
                using var service = new ServiceController(name);
                if (service.Status != ServiceControllerStatus.Running)
                {
                    continue;
                }
                service.Stop();
                stopped.Add(name);
                // Waits up to 30 seconds. On a timeout an exception is logged as a failure,
                // although the name is already in the list and will be restarted later.
                service.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromSeconds(30));
                _log.Info("Служба " + name + " остановлена на время очистки");
            }
            catch (Exception ex)
            {
                _log.Warn("Службу " + name + " остановить не удалось: " + ex.Message);
            }
        }
        return stopped;
    }

    /// <summary>Запустить обратно остановленные службы.</summary>
    private void StartServices(IEnumerable<string> names)
    {
        // Called from Run's finally block, so it also runs after cancellation or an error during
        // the sweep.
        foreach (string name in names)
        {
            try
            {
                using var service = new ServiceController(name);
                // A start is requested only when the service is fully stopped; in any other state
                // it is left as is, and the line after still logs it as started.
                if (service.Status == ServiceControllerStatus.Stopped)
                {
                    service.Start();
                }
                _log.Info("Служба " + name + " запущена обратно");
            }
            catch (Exception ex)
            {
                _log.Warn("Службу " + name + " запустить обратно не удалось: " + ex.Message);
            }
        }
    }

    private void ClearDeliveryOptimizationCache()
    {
        try
        {
            // The shell is not used, so arguments go through ArgumentList and the system tool path
            // below.
            var start = new ProcessStartInfo
            {
                FileName = SystemTool(@"WindowsPowerShell\v1.0\powershell.exe"),
                UseShellExecute = false,
                CreateNoWindow = true
            };
            // Each element becomes one argument; the command runs with profile loading off and in
            // non-interactive mode.
            foreach (string arg in new[] { "-NoProfile", "-NonInteractive", "-ExecutionPolicy", "Bypass", "-Command", "Delete-DeliveryOptimizationCache -Force -ErrorAction Stop" })
            {
                start.ArgumentList.Add(arg);
            }
            using Process process = Process.Start(start)!;
            // Waits at most 120 seconds, then kills the whole process tree and logs a timeout
            // instead of an exit code.
            if (!process.WaitForExit(120_000))
            {
                try
                {
                    process.Kill(entireProcessTree: true);
                }
                catch
                {
                }
                _log.Warn("Кеш оптимизации доставки: PowerShell не завершился за 2 мин");
                return;
            }
            // Only the exit code is logged; output is neither read nor checked.
            _log.Info(process.ExitCode == 0 ? "Кеш оптимизации доставки очищен"
                : $"Кеш оптимизации доставки: PowerShell вернул код {process.ExitCode}");
        }
        catch (Exception ex)
        {
            _log.Warn("Кеш оптимизации доставки не очищен: " + ex.Message);
        }
    }

    /// <summary>Полный путь к системной утилите: Sysnative для 32-битного процесса на 64-битной Windows, иначе System32.</summary>
    public static string SystemTool(string relativePath)
    {
        string windows = Environment.GetFolderPath(Environment.SpecialFolder.Windows);
        // A 32-bit process on 64-bit Windows is redirected away from the real System32, and
        // Sysnative reaches it; every other case uses System32 directly.
        string system = !Environment.Is64BitProcess && Environment.Is64BitOperatingSystem
            ? Path.Combine(windows, "Sysnative") : Path.Combine(windows, "System32");
        return Path.Combine(system, relativePath);
    }

    private static List<string> DownloadsRoots()
    {
        var roots = new List<string>();
        // Both the English and the localized download folder names are tried for each profile;
        // missing ones are dropped later by RootsOf.
        foreach (string profile in ProfileFolders())
        {
            roots.Add(Path.Combine(profile, "Downloads"));
            roots.Add(Path.Combine(profile, "Загрузки"));
            try
            {
                // Also looks inside each profile subfolder whose name starts with "OneDrive"; a
                // listing error for one profile is ignored.
                foreach (string onedrive in Directory.EnumerateDirectories(profile, "OneDrive*"))
                {
                    roots.Add(Path.Combine(onedrive, "Downloads"));
                    roots.Add(Path.Combine(onedrive, "Загрузки"));
                }
            }
            catch
            {
            }
        }
        return roots;
    }

    /// <summary>Папки пользователей: текущий профиль и все прочие из папки профилей
    /// (Public/All Users/Default — не профиль).</summary>
    private static IEnumerable<string> ProfileFolders()
    {
        // The current user's profile comes first; the other profiles are found as siblings in its
        // parent folder.
        string current = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        var folders = new List<string>();
        if (current.Length > 0)
        {
            folders.Add(current);
        }
        try
        {
            string? root = Path.GetDirectoryName(current);
            // If the current profile has no parent folder, the fixed path shown here is used
            // instead.
            foreach (string dir in Directory.EnumerateDirectories(root ?? @"C:\Users"))
            {
                string name = Path.GetFileName(dir);
                // Shared and template folders are excluded by name, ignoring case; any other
                // sibling folder counts as a profile.
                if (!name.Equals("Public", StringComparison.OrdinalIgnoreCase)
                    && !name.Equals("Default", StringComparison.OrdinalIgnoreCase)
                    && !name.Equals("Default User", StringComparison.OrdinalIgnoreCase)
                    && !name.Equals("All Users", StringComparison.OrdinalIgnoreCase))
                {
                    folders.Add(dir);
                }
            }
        }
        catch
        {
        }
        // The current profile also appears among its siblings, so duplicates are removed; only
        // existing folders are returned. Because IsSafePath calls this on every check, the profile
        // folder is listed each time.
        return folders.Distinct(StringComparer.OrdinalIgnoreCase).Where(Directory.Exists).ToList();
    }

    /// <summary>AppData/Local профилей, у которых он есть.</summary>
    private static IEnumerable<string> LocalAppDataFolders() => ProfileFolders().Select(p => Path.Combine(p, "AppData", "Local")).Where(Directory.Exists);

    /// <summary>AppData/Roaming профилей.</summary>
    private static IEnumerable<string> RoamingAppDataFolders() => ProfileFolders().Select(p => Path.Combine(p, "AppData", "Roaming")).Where(Directory.Exists);

    /// <summary>Непосредственные подпапки каталога (пустой список, если каталога нет).</summary>
    private static IEnumerable<string> SubDirectories(string path)
    {
        // The listing is materialized inside the try, so errors that occur during enumeration are
        // also caught and give an empty list.
        try
        {
            return Directory.EnumerateDirectories(path).ToList();
        }
        catch
        {
            return Array.Empty<string>();
        }
    }

    /// <summary>
    /// Подстраховка: корень очистки никогда не должен указывать на корень диска, системную папку,
    /// папку данных агента, корень профиля или его AppData.
    /// </summary>
    private static bool IsSafePath(string path)
    {
        // Blank input is rejected before any path handling.
        if (string.IsNullOrWhiteSpace(path))
        {
            return false;
        }
        string full;
        try
        {
            // The path is normalized and its trailing backslash removed, so it can be compared
            // with the protected paths below; any parsing error rejects it.
            full = Path.GetFullPath(path).TrimEnd('\\');
            if (!Path.IsPathRooted(full))
            {
                return false;
            }
        }
        catch
        {
            return false;
        }
        // This rejects drive roots. For example, "C:\" becomes "C:" and its root also becomes
        // "C:", so the two match and the path is refused.
        string root = Path.GetPathRoot(full)?.TrimEnd('\\') ?? "";
        if (full.Equals(root, StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }
        // Protected system and program folders plus the agent's own data folder; an empty entry
        // from GetFolderPath is ignored in the final check.
        var forbidden = new List<string>
        {
            Environment.GetFolderPath(Environment.SpecialFolder.Windows),
            Environment.GetFolderPath(Environment.SpecialFolder.System),
            Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
            Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86),
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
            AppPaths.DataDirectory
        };
        // For every profile, the profile root and each level of its application-data folders are
        // protected.
        foreach (string profile in ProfileFolders())
        {
            forbidden.Add(profile);
            forbidden.Add(Path.Combine(profile, "AppData"));
            forbidden.Add(Path.Combine(profile, "AppData", "Local"));
            forbidden.Add(Path.Combine(profile, "AppData", "LocalLow"));
            forbidden.Add(Path.Combine(profile, "AppData", "Roaming"));
        }
        // The parent folder of the current profile, where all profiles live, is protected too.
        string? users = Path.GetDirectoryName(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile));
        if (!string.IsNullOrEmpty(users))
        {
            forbidden.Add(users);
        }
        // Only exact matches are rejected. Anything below a forbidden folder, such as Windows\Temp
        // or ProgramData\Norlalor…, passes, and the cleanup roots rely on that.
        return !forbidden.Any(f => !string.IsNullOrWhiteSpace(f) && full.Equals(f.TrimEnd('\\'), StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Thresholds are binary (1024). GB and MB show one decimal, KB is rounded to a whole number
    /// and smaller sizes show raw bytes; for example, 5000 bytes gives "5 КБ". The decimal
    /// separator follows the current culture.
    /// </summary>
    public static string FormatSize(long bytes)
        => bytes >= 1024L * 1024 * 1024 ? $"{bytes / (1024.0 * 1024 * 1024):0.0} ГБ"
         : bytes >= 1024L * 1024 ? $"{bytes / (1024.0 * 1024):0.0} МБ"
         : bytes >= 1024L ? $"{bytes / 1024.0:0} КБ"
         : $"{bytes} Б";

    /// <summary>Цели, включённые по умолчанию.</summary>
    public static string[] DefaultTargets => All.Where(t => t.DefaultOn).Select(t => t.Id).ToArray();
}
