/*
 * Retires an older program found through its registry entry or default folder. A timer-driven step
 * runs a migration command through KktRemoteService and copies that program's night settings when
 * none were set here. It then disables the program by dropping its autostart entry, closing it and
 * moving its shortcuts into a backup folder. Its files and registry entries are removed two weeks
 * later, after a successful recent night, and Restore undoes a disable. Progress lives in a JSON
 * state file whose phase moves from none to found, disabled, removed or restored. Each public step
 * answers with a pipe-separated key=value line whose values pass through Clean.
 */
using System.IO;
using Microsoft.Win32;

using System.Diagnostics;
using System.Globalization;
using System.Text.Json;

using Process = System.Diagnostics.Process;
using Timer = System.Threading.Timer;

namespace Lanmerex.Services;

/// <summary>
/// Переход с КТО ККТ Lite на DORVILOR ID: данные переносятся из Lite, ночная настройка берётся из старой программы
/// (если в Lanmerex она не задана явно), после удачного переноса Lite отключается.
///
/// Отключение — не удаление: Lite убирается из автозапуска, закрывается, ярлыки прячутся в резерв.
/// Проверка идёт каждые полчаса.
///
/// Удаление — через две недели и только если последняя ночь на DORVILOR ID прошла без ошибок. Вернуть —
/// MARS команда «lite:restore»: автозапуск и ярлыки возвращаются, Lite запускается как раньше.
/// </summary>
public sealed class LiteTakeover : IDisposable
{
    public const string ExeName = "DorvilorKktLite.exe";
    /// <summary>
    /// Minimum time between disabling and removal; TryRemove compares it with the saved DisabledAt
    /// stamp.
    /// </summary>
    public static readonly TimeSpan KeepDisabled = TimeSpan.FromDays(14);

    /// <summary>Содержимое <c>lite.json</c>.</summary>
    public sealed class State
    {
        /// <summary>
        /// One of none, found, disabled, removed or restored; the properties below and TickAsync
        /// branch on these exact strings.
        /// </summary>
        public string Phase { get; set; } = "none";
        public string Version { get; set; } = "";
        public string InstallDir { get; set; } = "";
        public string DisabledAt { get; set; } = "";
        public string RemovedAt { get; set; } = "";
        /// <summary>
        /// The autostart command found at disable time, kept so Restore can write it back
        /// unchanged.
        /// </summary>
        public string RunValue { get; set; } = "";
        public string Note { get; set; } = "";
        /// <summary>
        /// Raw reply of the last migration attempt, as stored by TickAsync.
        /// </summary>
        public string Migrate { get; set; } = "";
    }

    private static readonly TimeSpan CheckPeriod = TimeSpan.FromMinutes(30);
    /// <summary>
    /// Shared by every instance; the monitor lock is reentrant, so Save can call Load while it
    /// already holds it.
    /// </summary>
    private static readonly object _sync = new();

    private readonly LogService _log = LogService.Instance;
    private Timer? _timer;
    /// <summary>
    /// 0 when idle, 1 while a TickAsync call runs; it is swapped atomically so a timer step and a
    /// command step never migrate at the same time.
    /// </summary>
    private int _running;

    private static string StatePath => AppPaths.Flag("lite.json");
    private static string ShortcutBackupDir => Path.Combine(AppPaths.DataDirectory, "lite-backup");

    public static State Load()
    {
        // A missing file, or one that fails to read or parse, yields a fresh State with phase
        // none, so callers never get null.
        lock (_sync)
        {
            try
            {
                if (File.Exists(StatePath))
                    return JsonSerializer.Deserialize<State>(File.ReadAllText(StatePath)) ?? new State();
            }
            catch { /* переждём */ }
            return new State();
        }
    }

    /// <summary>
    /// Load, change and write all happen under the lock, so a change made earlier, such as RunValue
    /// saved inside Disable, survives the next Save. A failed write is only logged, and the changed
    /// state is still returned.
    /// </summary>
    private static State Save(Action<State> change)
    {
        lock (_sync)
        {
            var state = Load();
            change(state);
            try
            {
                AppPaths.EnsureDataDirectory(false);
                File.WriteAllText(StatePath, JsonSerializer.Serialize(state, new JsonSerializerOptions { WriteIndented = true }));
            }
            catch (Exception ex) { LogService.Instance.Warn("Состояние перехода с Lite не записалось: " + ex.Message); }
            return state;
        }
    }

    /// <summary>Lite установлена и ещё не отключена.</summary>
    public static bool IsLiteActive
    {
        get
        {
            var phase = Load().Phase;
            if (phase == "disabled" || phase == "removed") return false;   // перенесена и выключена
            // Phases found and restored also count as active while the executable is still
            // present.
            return FindInstall() != null;                                   // установлена, но ещё не перенесена
        }
    }

    /// <summary>Состояние для MARS и экрана входа.</summary>
    public static string StateCode
    {
        get
        {
            var state = Load();
            // Example: phase none with no install gives no, phase none with an install gives
            // found, and any other phase is returned as stored.
            if (state.Phase == "none" && FindInstall() == null) return "no";
            return state.Phase == "none" ? "found" : state.Phase;
        }
    }

    /// <summary>На машине есть КТО ККТ Lite, а модуля ККТ нет. Только пока Lite не отключена,
    /// не удалена и не возвращена.</summary>
    public static bool NeedsKktModule
    {
        get
        {
            // Install and module are checked first, so the state file is read only when both
            // conditions hold.
            var active = FindInstall() != null && !KktModuleLoader.IsInstalled;
            if (!active) return false;
            var phase = Load().Phase;
            return phase != "disabled" && phase != "removed" && phase != "restored";
        }
    }

    /// <summary>Папка установки КТО ККТ Lite.</summary>
    public static string? FindInstall()
    {
        try
        {
            // The registry folder counts only if the executable really exists there; otherwise the
            // default folder under local application data is tried the same way.
            using var key = Registry.CurrentUser.OpenSubKey(@"Software\DorvilorKktLite");
            if (key?.GetValue("InstallDir") is string dir && File.Exists(Path.Combine(dir, ExeName))) return dir;
        }
        catch { /* переждём */ }
        // Запасной путь — папка по умолчанию в LocalApplicationData.
        string fallback = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DorvilorKktLite");
        return File.Exists(Path.Combine(fallback, ExeName)) ? fallback : null;
    }

    /// <summary>
    /// The first step runs three minutes after Start and then every half hour; the returned task is
    /// discarded, so TickAsync's own catch keeps errors off the timer thread.
    /// </summary>
    public void Start() => _timer = new Timer(_ => _ = TickAsync(false), null, TimeSpan.FromMinutes(3), CheckPeriod);

    /// <summary>Один шаг перехода. Ответ для MARS: <c>LITE:state=…|note=…</c> или <c>LITE:result=…</c>.</summary>
    public async Task<string> TickAsync(bool force)
    {
        // A second call while one is running answers busy instead of waiting.
        if (Interlocked.Exchange(ref _running, 1) == 1) return "LITE:result=busy";
        try
        {
            var state = Load();
            var dir = FindInstall();
            // A disabled install is only checked for removal, even if its folder is already gone.
            if (state.Phase == "disabled") return TryRemove(state);
            if (dir == null) return "LITE:state=" + StateCode;
            // After a restore, only a forced call migrates again.
            if (state.Phase == "restored" && !force) return "LITE:state=restored";

            string version = "";
            // Version stays empty if the file version can't be read; it is used only for the log
            // and the state file.
            try { version = FileVersionInfo.GetVersionInfo(Path.Combine(dir, ExeName)).ProductVersion ?? ""; }
            catch { /* переждём */ }
            // The first sighting is saved as found before any other check, so status queries
            // report it even while the module is missing or the register is busy.
            if (state.Phase == "none")
            {
                _log.Info($"Найдена КТО ККТ Lite {version} ({dir}) — начинаю переход на DORVILOR ID");
                // Ярлык прятать сейчас нельзя: перенос ещё не прошёл.
                Save(s => { s.Phase = "found"; s.Version = version; s.InstallDir = dir; });
            }

            // Без модуля ККТ переносить нечем — ждём его установки.
            if (!KktModuleLoader.IsInstalled || KktModuleLoader.Module == null)
            {
                Save(s => s.Note = "ждём модуль ККТ");
                return "LITE:state=found|note=нужен модуль ККТ — ставится ночным обновлением или из MARS";
            }
            // No migration while KktRemoteService is connected or busy or the module shows a
            // window; the state is left as is and the next tick tries again.
            if (KktRemoteService.IsConnected || KktRemoteService.IsBusy || KktModuleLoader.Module!.CurrentWindow != null)
                return "LITE:state=found|note=касса занята — перенос позже";

            var result = await MigrateAsync();
            var fields = KktMonitorService.ParseFields(result);
            var outcome = fields.GetValueOrDefault("result", "");
            // Success needs the reply prefix plus result ok or nolite; any other reply keeps the
            // phase found, stores the raw reply and leaves the old program running.
            if (!result.StartsWith("KKTMIGRATE:", StringComparison.Ordinal) || outcome is not ("ok" or "nolite"))
            {
                // Falls back to the whole reply when it carries no note field.
                var note = fields.GetValueOrDefault("note", result);
                Save(s => { s.Note = "перенос не закончен: " + note; s.Migrate = result; });
                _log.Warn("Переход с Lite остановлен — " + result);
                return "LITE:state=found|note=" + Clean("Lite не отключена: " + note);
            }

            // Ночная настройка переходит из Lite, если в Lanmerex она не задана явно.
            var night = NightSettings.Load();
            // Only untouched defaults are replaced, and the source becomes lite, so a later
            // migration cannot overwrite these settings again.
            if (night.Source == "default")
            {
                // A missing night or shutdown field counts as on, because the default passed is 1.
                night.Enabled = fields.GetValueOrDefault("night", "1") == "1";
                night.Shutdown = fields.GetValueOrDefault("shutdown", "1") == "1";
                night.Time = "00:00";
                night.ShutdownAt = "01:00";
                night.Source = "lite";
                night.Save();
                _log.Info("Ночь переходит к DORVILOR ID с настройками Lite: " + night.Describe());
            }

            // Reached only after a successful first migration and after the night settings were
            // handled.
            var disabled = Disable(dir);
            // Обороток с переноса мог накопиться пока Lite закрывалась, — добираем и их, чтобы отчёт не потерял своё.
            var second = await MigrateAsync();
            Save(s =>
            {
                s.Phase = "disabled"; s.DisabledAt = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
                // The second reply is kept only when it has the expected prefix; otherwise the
                // first successful reply is stored.
                s.Migrate = second.StartsWith("KKTMIGRATE:", StringComparison.Ordinal) ? second : result;
                s.Note = disabled;
            });
            _log.Info($"КТО ККТ Lite отключена ({disabled}). Удаление — через {KeepDisabled.TotalDays:0} дней, " +
                      "если ночь на DORVILOR ID будет проходить. Вернуть: команда MARS «lite:restore».");
            // The reply carries the first migration result, not the second.
            return "LITE:state=disabled|note=" + Clean(disabled) + "|migrate=" + Clean(result);
        }
        catch (Exception ex)
        {
            _log.Warn("Переход с Lite: " + ex.Message);
            return "LITE:result=error|note=" + Clean(ex.Message);
        }
        finally { Interlocked.Exchange(ref _running, 0); }
    }

    /// <summary>
    /// Runs the lite-migrate command through KktRemoteService with empty handlers; the reply text
    /// is what TickAsync parses.
    /// </summary>
    private static Task<string> MigrateAsync() =>
        KktRemoteService.ExecuteAsync("lite-migrate", _ => { }, () => Task.FromResult<string?>(null), _ => Task.FromResult(false));

    /// <summary>Закрывает, убирает из автозапуска и прячет ярлыки: старую не запускают по привычке.
    /// Фраза возвращается в MARS и в журнал.</summary>
    private string Disable(string dir)
    {
        var done = new List<string>();
        try
        {
            using var key = Registry.CurrentUser.OpenSubKey(RunKeyPath, true);
            // The autostart value is saved to the state file before it is deleted, so Restore can
            // put back the exact command.
            if (key?.GetValue(AppKey) is string value)
            {
                Save(s => s.RunValue = value);
                key.DeleteValue(AppKey, false);
                done.Add("убрана из автозапуска");
            }
        }
        catch (Exception ex) { done.Add("автозапуск не убран: " + ex.Message); }

        int closed = 0;
        foreach (var proc in Process.GetProcessesByName(Path.GetFileNameWithoutExtension(ExeName)))
        using (proc)
        {
            // Each running copy gets a close request and 20 seconds to exit, then is killed with
            // its process tree; either way it counts as closed.
            try { proc.CloseMainWindow(); if (!proc.WaitForExit(20000)) proc.Kill(true); closed++; }
            catch (Exception ex) { _log.Warn("Lite не закрылась: " + ex.Message); }
        }
        if (closed > 0) done.Add("закрыта");

        // Ярлыки копируются в резерв, чтобы «lite:restore» мог их вернуть.
        foreach (var link in Shortcuts())
        {
            try
            {
                if (!File.Exists(link)) continue;
                Directory.CreateDirectory(ShortcutBackupDir);
                // The copy overwrites an older backup of the same name, and the shortcut is
                // deleted only after the copy succeeded.
                File.Copy(link, Path.Combine(ShortcutBackupDir, Path.GetFileName(link)), true);
                File.Delete(link);
                done.Add("ярлык спрятан");
            }
            catch (Exception ex) { _log.Warn("Ярлык Lite " + link + " не убран: " + ex.Message); }
        }
        // Distinct collapses the repeated shortcut entry, so two hidden shortcuts give one phrase;
        // when nothing was done the phrase says the program was not running.
        return done.Count > 0 ? string.Join(", ", done.Distinct()) : "Lite не была запущена";
    }

    private static IEnumerable<string> Shortcuts()
    {
        // Два места: на столе и в папке меню «Пуск».
        yield return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "КТО  Z-отчеты и выручка Lite.lnk");
        // Same file name inside the Start menu folder named LinkName, which Remove later deletes
        // as a whole.
        yield return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs), LinkName, "КТО  Z-отчеты и выручка Lite.lnk");
    }

    /// <summary>Удаление — не раньше двух недель после отключения и только если последняя ночь на DORVILOR ID
    /// прошла без ошибок и не позже трёх дней назад.</summary>
    private string TryRemove(State state)
    {
        // An unparsable stamp keeps the phase disabled and just reports it, with no removal date.
        if (!DateTime.TryParseExact(state.DisabledAt, "yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture, DateTimeStyles.None, out var at))
            return "LITE:state=disabled";
        // Example: disabled 10 days ago, the 14-day wait isn't over, so the reply carries the date
        // 4 days ahead.
        if (DateTime.Now - at < KeepDisabled)
            return $"LITE:state=disabled|remove={at + KeepDisabled:dd.MM.yyyy}";
        var night = NightState.Load();
        // The last night must have connected, succeeded and finished less than 3 days ago; a
        // success from a week ago does not count.
        bool finishedRecently = DateTime.TryParseExact(night.LastFinished, "yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture, DateTimeStyles.None, out var finished)
                                && DateTime.Now - finished < TimeSpan.FromDays(3);
        if (!(night.LastOk && night.LastConnected && finishedRecently))
        {
            Save(s => s.Note = "удаление Lite ждёт: ночь на DORVILOR ID ещё не прошла без ошибок");
            return "LITE:state=disabled|note=удаление ждёт удачной ночи на DORVILOR ID";
        }

        // Prefers the folder saved when the install was found, falling back to a fresh search when
        // none was saved.
        var dir = string.IsNullOrEmpty(state.InstallDir) ? FindInstall() : state.InstallDir;
        var removed = Remove(dir);
        Save(s => { s.Phase = "removed"; s.RemovedAt = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture); s.Note = removed; });
        _log.Info("КТО ККТ Lite удалена: " + removed + ". Данные %APPDATA%\\DorvilorKktLite и токен оставлены.");
        return "LITE:state=removed|note=" + Clean(removed);
    }

    /// <summary>Удаляет файлы программы, ярлыки и записи Lite в реестре.</summary>
    private string Remove(string? dir)
    {
        var steps = new List<string>();
        // Running copies are killed outright here, without a close request, so their files can be
        // deleted.
        foreach (var proc in Process.GetProcessesByName(Path.GetFileNameWithoutExtension(ExeName)))
        using (proc) { try { proc.Kill(true); } catch { } }

        if (dir != null && Directory.Exists(dir))
        {
            // Only these known files and the Cache folder are deleted; the final non-recursive
            // delete fails if anything else remains, and that is reported rather than forced.
            foreach (var file in new[] { ExeName, "app_icon.ico", "Uninstall.exe", "_update.bat", "DorvilorKktLite_new.exe" })
            {
                try { File.Delete(Path.Combine(dir, file)); } catch { }
            }
            try { Directory.Delete(Path.Combine(dir, "Cache"), true); } catch { }
            try { Directory.Delete(dir); steps.Add("папка программы удалена"); }
            catch { steps.Add("в папке программы остались файлы"); }
        }
        // Deletes the Start menu folder and the shortcut backup, so nothing is left for Restore,
        // which refuses the removed phase anyway.
        try { Directory.Delete(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs), LinkName), true); } catch { }
        try { Directory.Delete(ShortcutBackupDir, true); } catch { }
        try
        {
            // All three registry deletions share one try, so a failure skips the later ones and
            // its message is reported.
            Registry.CurrentUser.DeleteSubKeyTree(UninstallKeyPath, false);
            Registry.CurrentUser.DeleteSubKeyTree(@"Software\DorvilorKktLite", false);
            using var key = Registry.CurrentUser.OpenSubKey(RunKeyPath, true);
            key?.DeleteValue(AppKey, false);
            steps.Add("записи в реестре убраны");
        }
        catch (Exception ex) { steps.Add("реестр: " + ex.Message); }
        return string.Join(", ", steps);
    }

    // Регистрация старой программы в реестре и в меню «Пуск».
    private const string AppKey = "DorvilorKktLite";
    private const string LinkName = "КТО  Z-отчеты и выручка Lite";
    private const string RunKeyPath = @"Software\Microsoft\Windows\CurrentVersion\Run";
    private const string UninstallKeyPath = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\DorvilorKktLite";

    /// <summary>Возвращает Lite: автозапуск, ярлыки из резерва, выключает ночной прогон DORVILOR ID и запускает Lite.
    /// Удалённую Lite вернуть нельзя.</summary>
    public string Restore()
    {
        var state = Load();
        if (state.Phase == "removed") return "LITE:result=error|note=Lite уже удалена — поставьте её установщиком";
        var dir = FindInstall();
        if (dir == null) return "LITE:result=error|note=Lite на машине не найдена";

        var done = new List<string>();
        try
        {
            // Uses the saved autostart command if there is one, otherwise the quoted executable
            // path.
            var value = state.RunValue.Length > 0 ? state.RunValue : "\"" + Path.Combine(dir, ExeName) + "\"";
            using var key = Registry.CurrentUser.CreateSubKey(RunKeyPath, true);
            key.SetValue(AppKey, value);
            done.Add("автозапуск возвращён");
        }
        catch (Exception ex) { done.Add("автозапуск: " + ex.Message); }

        foreach (var link in Shortcuts())
        {
            var backup = Path.Combine(ShortcutBackupDir, Path.GetFileName(link));
            try
            {
                // A shortcut comes back only if a backup exists and nothing already sits at the
                // original place; the backup itself is kept.
                if (!File.Exists(backup) || File.Exists(link)) continue;
                Directory.CreateDirectory(Path.GetDirectoryName(link)!);
                File.Copy(backup, link);
                done.Add("ярлык возвращён");
            }
            catch { /* ярлык не вернулся — не критично */ }
        }

        // Ночь снова за Lite — ночной прогон DORVILOR ID выключается.
        var night = NightSettings.Load();
        night.Enabled = false; night.Shutdown = false;
        // Source lite means these are no longer defaults, so a later migration will not switch the
        // night run back on.
        night.Source = "lite";
        night.Save();
        done.Add("ночной прогон DORVILOR ID выключен");

        try
        {
            // Started through the shell with the install folder as working directory; the process
            // handle is disposed at once because nothing waits on it.
            Process.Start(new ProcessStartInfo(Path.Combine(dir, ExeName)) { UseShellExecute = true, WorkingDirectory = dir })?.Dispose();
            done.Add("Lite запущена");
        }
        catch (Exception ex) { done.Add("Lite не запустилась: " + ex.Message); }

        // Phase restored stops timer steps from migrating again until a forced step.
        Save(s => { s.Phase = "restored"; s.Note = string.Join(", ", done); });
        _log.Info("КТО ККТ Lite возвращена по команде MARS: " + string.Join(", ", done));
        return "LITE:state=restored|note=" + Clean(string.Join(", ", done));
    }

    public static string Describe()
    {
        var state = Load();
        return $"LITE:state={StateCode}|version={Clean(state.Version)}|disabled={Clean(state.DisabledAt)}|removed={Clean(state.RemovedAt)}|note={Clean(state.Note)}|migrate={Clean(state.Migrate)}";
    }

    /// <summary>
    /// Keeps values from breaking the key=value|key=value reply: for example a=b|c becomes a:b/c,
    /// and line breaks become spaces.
    /// </summary>
    private static string Clean(string? value) => (value ?? "").Replace('|', '/').Replace('=', ':').Replace('\r', ' ').Replace('\n', ' ').Trim();

    /// <summary>
    /// Stops only the timer; a step already running finishes on its own.
    /// </summary>
    public void Dispose() => _timer?.Dispose();
}
