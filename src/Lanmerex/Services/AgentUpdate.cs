using System.Diagnostics;
using System.IO;
using System.Text.Json;

namespace Lanmerex.Services;

/// <summary>Самообновление агента и установка модулей ККТ и DORVILOR Scanner.</summary>
public static class AgentUpdate
{
    /// <summary>Команда MARS: <c>agentupdate</c> или <c>agentupdate:URL</c>.</summary>
    public const string Command = "agentupdate";

    private const string MarkerName = "agent-update.json";

    public static readonly Package Agent = new("agentupdate", "DORVILOR ID", "Lanmerex_Setup.exe", "DORVILOR ID", "обновление агента");
    public static readonly Package KktModule = new("kktmodule", "DORVILOR ID — модуль ККТ", "Lanmerex_KktModule_Setup.exe", "модуль ККТ", "установка модуля ККТ");
    public static readonly Package ScannerModule = new("scannermodule", "DORVILOR ID — модуль DORVILOR Scanner", "Lanmerex_ScannerModule_Setup.exe", "модуль DORVILOR Scanner", "установка модуля DORVILOR Scanner");

    private static readonly LogService _log = LogService.Instance;

    /// <summary>Пауза перед действием после установки модуля ККТ.</summary>
    public static TimeSpan FollowUpDelay { get; set; } = TimeSpan.FromSeconds(45);

    private static readonly TimeSpan ClaimMaxAge = TimeSpan.FromHours(1);

    /// <summary>
    /// Какой пакет несёт команда: <c>agentupdate</c> — сам агент, <c>kktmodule</c> — модуль ККТ,
    /// <c>scannermodule</c> — модуль DORVILOR Scanner. Чужая или отсутствующая — <c>null</c>.
    /// </summary>
    public static Package? ForCommand(string command)
    {
        var word = (command ?? "").Trim().Split(':', 2)[0].Trim();
        if (word.Equals(Agent.Command, StringComparison.OrdinalIgnoreCase)) return Agent;
        if (word.Equals(KktModule.Command, StringComparison.OrdinalIgnoreCase)) return KktModule;
        if (word.Equals(ScannerModule.Command, StringComparison.OrdinalIgnoreCase)) return ScannerModule;
        return null;
    }

    /// <summary>
    /// Общая папка данных для установщиков — запасной путь, когда защищённая папка
    /// недоступна, а агент работает с правами администратора.
    /// </summary>
    private static string LegacyUpdatesDirectory => Path.Combine(AppPaths.DataDirectory, "updates");

    private static string Stage(Package package, string downloaded)
    {
        var directory = AppPaths.TryGetSecureDirectory("updates", out var why);
        if (directory == null)
        {
            // A non-elevated agent without the secure folder installs from the download path as
            // is; the shared folder is used only when elevated.
            if (!ElevationService.IsElevated) return downloaded;
            _log.Warn($"Защищённая папка для обновлений недоступна ({why}) — кладу установщик в общую папку данных, как раньше");
            directory = LegacyUpdatesDirectory;
            Directory.CreateDirectory(directory);
        }
        else RemoveLegacyUpdates();
        var target = Path.Combine(directory, package.FileName);
        // Runs before File.Copy overwrites the installer at target.
        if (package == Agent) UpdateGuard.PreservePrevious(directory, package.FileName, MarsBridge.AgentVersion);
        // The download may already sit at target; copying a file onto itself fails, so the copy is
        // skipped then.
        if (!string.Equals(Path.GetFullPath(downloaded), Path.GetFullPath(target), StringComparison.OrdinalIgnoreCase))
            File.Copy(downloaded, target, overwrite: true);
        return target;
    }

    /// <summary>
    /// Чистит пакеты в общей папке под теми же именами. Чужое имя не трогаем.
    /// Отказ чистки не мешает установке.
    /// </summary>
    private static void RemoveLegacyUpdates()
    {
        try
        {
            var directory = new DirectoryInfo(LegacyUpdatesDirectory);
            // A folder or file that is a reparse point is left alone, so deletion never follows a
            // link out of the data folder.
            if (!directory.Exists || (directory.Attributes & FileAttributes.ReparsePoint) != 0) return;
            foreach (var name in new[] { Agent.FileName, KktModule.FileName, ScannerModule.FileName })
            {
                var file = new FileInfo(Path.Combine(directory.FullName, name));
                if (file.Exists && (file.Attributes & FileAttributes.ReparsePoint) == 0) file.Delete();
            }
        }
        catch { /* best effort */ }
    }

    /// <summary>Куда ставятся обновления — каталог текущего процесса, через /D=.</summary>
    public static string InstallDirectory =>
        Path.GetDirectoryName(Environment.ProcessPath) ?? AppContext.BaseDirectory.TrimEnd('\\');

    /// <summary>Аргументы тихой установки; /D= должен быть последним.</summary>
    public static string InstallerArguments => "/S /D=" + InstallDirectory;

    /// <summary>Метка в защищённой папке.</summary>
    private static string SecureMarkerPath =>
        Path.Combine(AppPaths.SecureDirectory, "state", MarkerName);

    /// <summary>
    /// То же имя в общей папке — к ней пишет обычный пользователь, поэтому действию
    /// после установки по такой метке не верим.
    /// </summary>
    private static string LegacyMarkerPath => AppPaths.Flag(MarkerName);

    /// <summary>Метка на время действия после установки.</summary>
    private static string ClaimedPath => SecureMarkerPath + ".run";

    /// <summary>Разбор аргумента команды самообновления агента.</summary>
    public static (string Url, bool Force, string Error) Parse(string? arg) => Parse(Agent, arg);

    /// <summary>
    /// Полный разбор: ссылка, force, sha256, суффикс <c>+kkt:NAME</c> (только у модуля ККТ)
    /// и причина отказа.
    /// </summary>
    public static Request ParseRequest(Package package, string? arg)
    {
        var (head, then) = KktModuleThen.Split(arg);
        if (package != KktModule) then = ""; // Суффикс +kkt: — только у модуля ККТ
        var (core, pin, error) = InstallerHash.Take(head);

        var parts = core.Split('|', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries);
        var url = parts.Length == 0 ? "" : parts[0];
        var force = parts.Skip(1).Any(p => p.Equals("force", StringComparison.OrdinalIgnoreCase)
                                        || p.Equals("force=1", StringComparison.OrdinalIgnoreCase));

        string? refusal = null;
        // Checks run in order and the first refusal wins: no URL, URL not allowed, hash error,
        // then no hash in strict mode.
        if (url.Length == 0) refusal = $"не указана ссылка на установщик ({package.Title})";
        else if (!AppInstallerService.IsAllowedUrl(url))
            refusal = "ссылка не из разрешённого хранилища (нужен https на m.updates.example, updates.example, mirror.example или kiosk/cashier.pos.example)";
        else if (error != null) refusal = error;
        else if (pin.Length == 0 && CommandGate.RequireSigned)
            refusal = "строгий режим: в команде не указан sha256 установщика";
        return new Request(url, force, pin, then, refusal);
    }

    /// <summary>Отделяет суффикс <c>+kkt:NAME</c> от аргумента команды.</summary>
    public static (string Head, string Then) SplitThen(string? arg) => KktModuleThen.Split(arg);

    /// <summary>Разбор аргумента команды для указанного пакета.</summary>
    public static (string Url, bool Force, string Error) Parse(Package package, string? arg)
    {
        var request = ParseRequest(package, arg);
        return (request.Url, request.Force, request.Error);
    }

    /// <summary>Текст прогресса скачивания для колонки E.</summary>
    public static string ProgressText(Package package, long received, long total)
    {
        if (total <= 0) return $"Скачивание ({package.Title}): {Mb(received)} МБ";
        // Integer percent: 5 MB received of 20 MB gives 25. A total of zero or less means the size
        // is unknown, so only bytes are shown.
        var pct = received * 100 / total;
        return $"Скачивание ({package.Title}): {pct}% ({Mb(received)} из {Mb(total)} МБ)";
    }

    /// <summary>
    /// 1048576 is 1024 × 1024; 1572864 bytes gives "1.5", using the current culture's decimal
    /// separator.
    /// </summary>
    private static string Mb(long bytes) => (bytes / 1048576.0).ToString("0.0");

    /// <summary>Прогресс для колонки E — не чаще раза в 5 с.</summary>
    public static IProgress<(long Received, long Total)> ProgressWriter(Package package, Action<string> write)
    {
        // Starting at MinValue makes the first report always written. Reports within 5 s of the
        // last written one are dropped.
        var lastWrite = DateTime.MinValue;
        return new Progress<(long Received, long Total)>(p =>
        {
            if (DateTime.UtcNow - lastWrite < TimeSpan.FromSeconds(5)) return;
            lastWrite = DateTime.UtcNow;
            write(ProgressText(package, p.Received, p.Total));
        });
    }

    /// <summary>Скачивание и подтверждение, что файл от агента, а не чужой установщик.</summary>
    public static Task<(string Path, string Version)> DownloadAsync(AppInstallerService installer, string url, IProgress<(long, long)> progress) =>
        DownloadAsync(Agent, installer, url, progress);

    /// <summary>
    /// Скачивает установщик пакета, сверяет название продукта, кладёт его в папку
    /// обновлений и проверяет sha256, если он задан.
    /// </summary>
    public static async Task<(string Path, string Version)> DownloadAsync(
        Package package, AppInstallerService installer, string url, IProgress<(long, long)> progress,
        string sha256 = "")
    {
        var downloaded = await installer.DownloadAsync(url, package.FileName, progress);
        var info = FileVersionInfo.GetVersionInfo(downloaded);
        var product = info.ProductName?.Trim() ?? "";
        // The product name is checked before staging, so a file from another product never reaches
        // the updates folder.
        if (!product.Equals(package.ProductName, StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException($"файл не похож на установщик «{package.ProductName}» (в нём указано «{(product.Length > 0 ? product : "без названия")}»). " +
                (package == Agent
                    ? "Самообновление умеют только установщики, собранные после его появления"
                    : $"Нужен {Path.GetFileNameWithoutExtension(package.FileName)}_<версия>.exe из хранилища"));

        var version = info.ProductVersion?.Trim() ?? "";
        var target = Stage(package, downloaded);
        // The hash is checked on the staged copy; on failure both the staged copy and, if it is a
        // different file, the download are removed.
        var failure = InstallerHash.Verify(target, sha256);
        if (failure != null)
        {
            try { File.Delete(target); } catch { } // Не оставляем в защищённой папке обрезок, который никто не проверял
            if (!string.Equals(target, downloaded, StringComparison.OrdinalIgnoreCase))
                try { File.Delete(downloaded); } catch { }
            throw new InvalidOperationException(failure);
        }
        return (target, version);
    }

    /// <summary>
    /// Взводит страховку обновления; для агента передаёт ей <c>previous-setup.exe</c>,
    /// если он лежит рядом с установщиком.
    /// </summary>
    public static void ArmGuard(Package package, string stagedPath, string fromVersion, string toVersion)
    {
        var previousInstaller = "";
        if (package == Agent)
        {
            var sourceDirectory = Path.GetDirectoryName(stagedPath);
            if (sourceDirectory != null)
            {
                var candidate = Path.Combine(sourceDirectory, "previous-setup.exe");
                // Only the agent package passes a previous installer, and only when
                // previous-setup.exe sits beside the staged installer.
                if (File.Exists(candidate)) previousInstaller = candidate;
            }
        }
        if (package == Agent && previousInstaller.Length == 0)
            _log.Info("Страховка обновления: previous-setup.exe нет — при обрыве установки вернётся только служба");
        UpdateGuard.Arm(package.Command, fromVersion, toVersion, previousInstaller);
    }

    public static void SaveMarker(Pending pending)
    {
        // «kkt:module remove» записала флаг «снимать модуль ККТ на каждом проходе»;
        // любая новая установка модуля явно отменяет такой флаг.
        if (pending.Kind == KktModule.Command) ModuleRemoval.ClearKktRemovedFlag();
        try
        {
            // Any failure here is only logged; without a marker there is no result to report after
            // the restart.
            var json = JsonSerializer.Serialize(pending);
            var secure = AppPaths.TryGetSecureDirectory("state", out var why);
            if (secure != null)
            {
                File.WriteAllText(Path.Combine(secure, MarkerName), json);
                // Removing the shared-folder marker keeps a stale one from being read once the
                // secure one is cleared.
                try { File.Delete(LegacyMarkerPath); } catch { /* могла быть от прошлой версии */ }
                return;
            }
            // From here the marker goes to the shared folder, where ReportAfterRestartAsync will
            // refuse its follow-up action.
            if (why.Length > 0) _log.Warn($"Защищённая папка для метки самообновления недоступна ({why})");
            if (!string.IsNullOrEmpty(pending.Then))
                _log.Warn($"Метка самообновления — в общей папке: действие после установки «{pending.Then}» выполнено не будет (такой метке не верим)");
            AppPaths.EnsureDataDirectory();
            File.WriteAllText(LegacyMarkerPath, json);
        }
        catch (Exception ex) { _log.Warn($"Не удалось записать метку самообновления: {ex.Message}"); }
    }

    public static void ClearMarker()
    {
        // Удаляем в обоих: просроченная или случайная метка не должна пережить
        // более новую в другой папке.
        try { File.Delete(SecureMarkerPath); } catch { /* нет так нет */ }
        try { File.Delete(LegacyMarkerPath); } catch { /* нет так нет */ }
    }

    public static void CompleteFollowUp(FollowUp followUp)
    {
        // An empty path means no claim was taken, so there is nothing to delete.
        if (followUp.ClaimedPath.Length == 0) return;
        try { File.Delete(followUp.ClaimedPath); } catch { /* best effort */ }
    }

    /// <summary>
    /// Метка из защищённой папки, иначе из общей; <c>Secure</c> — лежала ли она в защищённой.
    /// </summary>
    private static (Pending? Pending, bool Secure) ReadMarker()
    {
        // The secure folder wins; the Secure flag decides later whether a follow-up action may
        // run.
        var pending = ReadFile(SecureMarkerPath);
        if (pending != null) return (pending, true);
        return (ReadFile(LegacyMarkerPath), false);
    }

    private static Pending? ReadFile(string path)
    {
        try
        {
            // A missing, unreadable or malformed file yields null, as does a file holding JSON
            // null.
            return File.Exists(path)
                ? JsonSerializer.Deserialize<Pending>(File.ReadAllText(path))
                : null;
        }
        catch { return null; }
    }

    /// <summary>
    /// <c>true</c> — строка осталась на месте; <c>false</c> — сдвинулась или удалена;
    /// <c>null</c> — таблицу прочитать не удалось.
    /// </summary>
    private static async Task<bool?> RowMatchesAsync(AgentSheets client, Pending pending, Package package)
    {
        var rows = await client.ReadRangeAsync($"MARS_Commands!B{pending.Row}:C{pending.Row}");
        if (rows == null) return null;
        var row = rows.FirstOrDefault();
        var machine = row == null || row.Count <= 0 ? "" : row[0]?.ToString() ?? "";
        var command = row == null || row.Count <= 1 ? "" : row[1]?.ToString() ?? "";
        return machine.Equals(pending.Machine, StringComparison.OrdinalIgnoreCase)
            && command.TrimStart().StartsWith(package.Command, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Метка действия после установки осталась от прерванного прохода: старше часа —
    /// убираем её, иначе отмечаем в строке команды, что действие прервано перезапуском.
    /// </summary>
    private static async Task HandleInterruptedAsync(AgentSheets client)
    {
        var claimed = ClaimedPath;
        if (!File.Exists(claimed)) return;
        // A claim older than ClaimMaxAge is deleted without touching the sheet; the row may have
        // been reused by then.
        if (DateTime.UtcNow - File.GetLastWriteTimeUtc(claimed) > ClaimMaxAge)
        {
            try { File.Delete(claimed); } catch { /* следующий проход */ }
            _log.Info("Убрана устаревшая метка действия после установки модуля ККТ");
            return;
        }
        // A claim that cannot be parsed or carries no action has nothing to report and is dropped.
        if (ReadFile(claimed) is not { Then.Length: > 0 } pending)
        {
            try { File.Delete(claimed); } catch { }
            return;
        }
        var match = await RowMatchesAsync(client, pending, KktModule);
        // When the row has moved or gone (false), the claim is deleted without writing to the
        // sheet.
        if (match == null) return; // В MARS не дотянулись: на следующем цикле
        if (match == true)
        {
            _log.Warn($"Действие после установки модуля ККТ «{pending.Then}» прервано перезапуском агента");
            // Удаляем только после вписанного исхода: сорвавшаяся отметка в MARS иначе
            // теряла и метку тоже.
            if (!await client.UpdateCellAsync($"MARS_Commands!E{pending.Row}",
                $"Ошибка: действие «{pending.Then}» прервано перезапуском — повторите " +
                $"({DateTime.UtcNow:yyyy-MM-dd HH:mm:ss} UTC)")) return;
        }
        try { File.Delete(claimed); } catch { }
    }

    /// <summary>
    /// После рестарта агента: записать итог установки в строку MARS_Commands или,
    /// если строки нет, в состояние агента.
    /// <para>
    /// Возвращает <see cref="FollowUp"/>, когда модуль ККТ встал, а в команде был
    /// суффикс «+kkt:NAME»: метка переходит в рабочее имя до завершения действия.
    /// </para>
    /// </summary>
    public static async Task<FollowUp?> ReportAfterRestartAsync(AgentSheets client, string currentVersion)
    {
        // This runs before the marker is read, so a claim left by a pass cut short by a restart is
        // reported or removed before a new one can be taken.
        await HandleInterruptedAsync(client);
        var (pending, secure) = ReadMarker();
        if (pending == null) return null;
        // A marker older than an hour is dropped unreported, the same limit as ClaimMaxAge, so an
        // old result never lands in a row that may hold a newer command.
        if (DateTime.UtcNow - pending.StartedUtc > TimeSpan.FromHours(1))
        {
            ClearMarker();
            _log.Warn($"Метка самообновления устарела ({pending.StartedUtc:yyyy-MM-dd HH:mm} UTC) — итог в MARS не пишу");
            return null;
        }
        var package = ForCommand(pending.Kind) ?? Agent; // метка без известного kind — агент
        // Then is honoured only for the cash-register module, matching ParseRequest, which clears
        // the suffix for every other package.
        var then = package == KktModule ? pending.Then ?? "" : "";
        var refused = "";
        // A follow-up action is trusted only from a marker in the secure folder and only when the
        // agent runs elevated. Otherwise the install result is still reported, but the action is
        // refused.
        if (then.Length > 0 && !secure) refused = "метка лежала в общей папке, такой метке не верим";
        else if (then.Length > 0 && !ElevationService.IsElevated) refused = "агент запущен без прав администратора";
        if (refused.Length > 0) _log.Warn($"Действие после установки (kkt:{then}) не выполняю — {refused}");

        var claimed = "";
        if (then.Length > 0 && refused.Length == 0)
        {
            await Task.Delay(FollowUpDelay);
            // Moving the marker to the claim name is the lock: only one pass can move it, so a
            // failed move means another pass already took it, and returning keeps the follow-up
            // from running twice. The write time is reset because a move keeps the old one, and
            // the one-hour check in HandleInterruptedAsync should count from the claim.
            try { File.Move(SecureMarkerPath, ClaimedPath); File.SetLastWriteTimeUtc(ClaimedPath, DateTime.UtcNow); claimed = ClaimedPath; }
            catch { return null; } // метку уже забрали — двойной передачи не будет
        }

        string text;
        bool moduleOk = false;
        if (package == KktModule)
        {
            var module = KktModuleLoader.Module;
            moduleOk = module != null && (pending.ToVersion.Length == 0 || pending.ToVersion == module.Version);
            text = module == null
                ? "Ошибка: после установки модуль ККТ не загрузился — " + KktModuleLoader.Status
                : moduleOk
                    ? $"Установлен модуль ККТ {module.Version} (DORVILOR ID {currentVersion})"
                        + (pending.FromVersion.Length > 0 && pending.FromVersion != module.Version ? $", было {pending.FromVersion}" : "")
                    : $"Ошибка: после установки работает модуль ККТ {module.Version}, ожидалась {pending.ToVersion}";
        }
        else if (package == ScannerModule)
        {
            var module = ScannerModuleLoader.Module;
            var ok = module != null && (pending.ToVersion.Length == 0 || pending.ToVersion == module.Version);
            text = module == null
                ? "Ошибка: после установки модуль DORVILOR Scanner не загрузился — " + ScannerModuleLoader.Status
                : ok
                    ? $"Установлен модуль DORVILOR Scanner {module.Version} (DORVILOR ID {currentVersion})"
                    : $"Ошибка: после установки работает модуль DORVILOR Scanner {module.Version}, ожидалась {pending.ToVersion}";
        }
        else
        {
            var ok = pending.ToVersion.Length == 0 || pending.ToVersion == currentVersion;
            text = ok
                ? $"Обновлено: DORVILOR ID {currentVersion} (было {pending.FromVersion})"
                : $"Ошибка: после установки работает DORVILOR ID {currentVersion}, ожидалась {pending.ToVersion}";
        }
        _log.Info($"Установка ({package.Title}): {text}");

        if (then.Length > 0)
        {
            if (refused.Length > 0) text += $". Действие «{then}» не выполнено ({refused}) — повторите его отдельной командой";
            else if (!moduleOk)
            {
                _log.Warn($"Действие после установки (kkt:{then}) не выполняю — модуль ККТ не встал");
                text += $". Действие «{then}» не выполнено";
            }
            else _log.Info($"После установки модуля ККТ выполняю kkt:{then}");
        }

        // Команда не из строки таблицы — итог только в состояние агента.
        if (pending.Row <= 0)
        {
            // Row zero or below means the command did not come from a sheet row, so the result
            // goes only to the agent state.
            NightState.Update(s => s.UpdateResult = text);
            ClearMarker();
            DeleteClaim(claimed);
            return null;
        }
        var rowMatch = await RowMatchesAsync(client, pending, package);
        // The sheet could not be read, so the marker stays and any claim is returned, leaving the
        // report to the next restart.
        if (rowMatch == null)
        {
            if (claimed.Length > 0) ReleaseClaim(claimed);
            return null;
        }
        if (rowMatch == false)
        {
            ClearMarker();
            DeleteClaim(claimed);
            _log.Info("Строка команды самообновления сдвинулась или удалена — итог только в журнале");
            return null;
        }
        // On the follow-up path the claim is kept and the marker stays moved; CompleteFollowUp
        // deletes the claim once the action ends, and the row shows the in-progress text until
        // then.
        if (claimed.Length > 0 && moduleOk)
        {
            await client.UpdateCellAsync($"MARS_Commands!E{pending.Row}", text + ". Выполняю «" + then + "»…");
            return new FollowUp(pending.Row, then, text + ". ", claimed);
        }
        // The marker and claim are cleared only after the sheet accepts the result. If the write
        // fails, the claim goes back under the marker name so the next restart reports again.
        if (await client.UpdateCellAsync(
                $"MARS_Commands!E{pending.Row}", $"{text} ({DateTime.UtcNow:yyyy-MM-dd HH:mm:ss} UTC)"))
        {
            ClearMarker();
            DeleteClaim(claimed);
        }
        else if (claimed.Length > 0) ReleaseClaim(claimed);
        return null;
    }

    /// <summary>Удаляет метку действия после установки.</summary>
    private static void DeleteClaim(string claimed)
    {
        if (claimed.Length == 0) return;
        try { File.Delete(claimed); }
        catch { /* best effort */ }
    }

    /// <summary>Возвращает метку на место, когда итог не доехал в таблицу: следующий рестарт допишет.</summary>
    private static void ReleaseClaim(string claimed)
    {
        try { File.Move(claimed, SecureMarkerPath); }
        catch (Exception ex) { _log.Warn($"Не удалось вернуть метку самообновления на место: {ex.Message}"); }
    }

    /// <summary>
    /// То, что различает пакеты обновления: команда, название продукта в установщике,
    /// имя файла установщика, заголовок и описание действия.
    /// </summary>
    public sealed record Package(string Command, string ProductName, string FileName, string Title, string Action);

    /// <summary>Что просили у команды: ссылка, форс, sha256, суффикс команды и отказ.</summary>
    public sealed record Request(string Url, bool Force, string Sha256, string Then, string? Error);

    /// <summary>
    /// Метка «не забыть передать итог после рестарта»: строка MARS_Commands, имя машины,
    /// версии до и после, время начала, вид пакета и действие после установки.
    /// </summary>
    public sealed record Pending(
        int Row, string Machine, string FromVersion, string ToVersion, DateTime StartedUtc,
        string Kind = Command, string Then = "");

    /// <summary>Действие после установки модуля ККТ, выполняемое после рестарта.</summary>
    public sealed record FollowUp(int Row, string Then, string Prefix, string ClaimedPath = "");
}
