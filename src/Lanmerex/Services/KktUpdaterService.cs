/*
 * Updates installed point-of-sale software from installer files. RunAsync checks elevation and
 * builds a plan for each package by comparing the installer's version with the registry uninstall
 * list, then checks disk space and may wait on a caller-supplied warning. After that it stops
 * watchdog services, closes matching processes, waits for the package's locked file to free up,
 * runs each installer and verifies the result. Installers run silently first (msiexec for .msi,
 * the package Args otherwise) and fall back to a wizard whose buttons are clicked automatically.
 * Services stopped along the way are collected in one list and restored in a finally block, so
 * they come back even after cancellation or an exception. Progress reaches listeners through the
 * Progress and StateChanged events and reaches the shared log through Say.
 */
using System.Diagnostics;
using System.IO;
using System.ServiceProcess;
using System.Text.RegularExpressions;
using Microsoft.Win32;

namespace Lanmerex.Services;

public sealed class KktUpdaterService
{
    private static readonly LogService _log = LogService.Instance;
    /// <summary>
    /// Root of the driver installation. The "kkt" package builds both its LockedFile and its
    /// VersionFile from it.
    /// </summary>
    private const string DriverRoot = @"C:\Program Files (x86)\ATOL\Drivers10\KKT";

    /// <summary>
    /// Used as Args of the "kkt" package. DescribeDriverExitCode explains exit code 10 in terms of
    /// the license switch passed here.
    /// </summary>
    public const string SilentDriverArgs = "/S /AcceptLicense /WithEOU";

    /// <summary>
    /// Stopped once before any package is processed, whichever packages are planned. A package's
    /// own Services entry with one of these names is then skipped, because it is already in the
    /// restore list.
    /// </summary>
    private static readonly string[] GlobalWatchdogs = ["NorlalorUpdater", "NorlalorAgent", "NorlalorLauncher"];

    /// <summary>
    /// Limit for each msiexec or silent installer run in RunAndWaitAsync. When it expires, the
    /// process tree is killed and -2 is returned.
    /// </summary>
    private static readonly TimeSpan InstallTimeout = TimeSpan.FromMinutes(30);

    /// <summary>
    /// Overall deadline for one wizard run. WizardStuck is the shorter limit for a stretch with no
    /// new page and no click.
    /// </summary>
    private static readonly TimeSpan WizardTimeout = TimeSpan.FromMinutes(25);
    private static readonly TimeSpan WizardStuck = TimeSpan.FromMinutes(10);

    /// <summary>
    /// WaitFileFreeAsync polls every 2 seconds within this window, so it makes about 30 attempts
    /// before giving up.
    /// </summary>
    private static readonly TimeSpan FileFreeWait = TimeSpan.FromSeconds(60);

    /// <summary>
    /// Say raises Progress for every message before writing it to the log. StateChanged carries
    /// only short status texts for the caller.
    /// </summary>
    public event Action<string, UpdateLevel>? Progress;
    public event Action<string>? StateChanged;

    /// <summary>
    /// Consulted only for the "kkt" package. Any other code gives null, and the caller then reports
    /// just the number.
    /// </summary>
    private static string? DescribeDriverExitCode(int code) => code switch
    {
        10 => "установщик требует принять лицензионное соглашение (ключ /AcceptLicense)",
        740 => "для установки нужны права администратора",
        741 => "этот дистрибутив нельзя поставить на 32-битную Windows — нужен установщик windows32",
        _ => null
    };

    /// <summary>
    /// Returns a new list on each call. None of the entries sets Installer, so RunAsync reports "no
    /// installer" for them unless the caller fills it in, for example from AutoDetectInstaller.
    /// </summary>
    public static List<UpdatePackage> BuildDefaultPackages() =>
    [
        new()
        {
            // ProcMask also matches the cashier and kiosk applications, so installing the driver
            // closes them as well. FileHint uses two lookaheads: the name needs "setup" plus one
            // driver marker in any order, so "KKT10-setup.exe" matches. The other two entries have
            // no LockedFile, ProductHint or VersionFile, so for them the product check passes and
            // the file wait returns at once.
            Key = "kkt",
            Name = "Драйвер ККТ (АТОЛ)",
            Mode = InstallMode.Silent,
            Args = SilentDriverArgs,
            ProcMask = @"^(Norlalor\.Cashier|NorlalorCashier|dodocash|Norlalor\.Kiosk|NorlalorKiosk|dodokiosk|fptr10|DTO10|DtoTest)|norlalor.*(cash|kiosk)",
            LockedFile = Path.Combine(DriverRoot, @"bin\fptr10.dll"),
            Services = [],
            UninstallMask = @"Драйвер ККТ",
            FileHint = @"^(?=.*setup)(?=.*(kkt\s*10|ккт|drivers10|dto10)).*$",
            ProductHint = @"Драйвер\s+ККТ",
            VersionFile = Path.Combine(DriverRoot, @"bin\fptr10.dll")
        },
        new()
        {
            Key = "cashier",
            Name = "Додо Кассир",
            Mode = InstallMode.Silent,
            Args = "/S",
            ProcMask = @"^(Norlalor\.Cashier|NorlalorCashier|dodocash)|norlalor.*cash",
            Services = ["NorlalorUpdater", "NorlalorAgent"],
            UninstallMask = @"Norlalor Cashier|Додо Кассир",
            FileHint = "cashier|кассир"
        },
        new()
        {
            Key = "kiosk",
            Name = "Додо Киоск",
            Mode = InstallMode.Silent,
            Args = "/S",
            ProcMask = @"^(Norlalor\.Kiosk|NorlalorKiosk|dodokiosk)|norlalor.*kiosk",
            Services = ["NorlalorUpdater", "NorlalorAgent"],
            UninstallMask = @"Norlalor Kiosk|Додо Киоск",
            FileHint = "kiosk|киоск"
        }
    ];

    /// <summary>
    /// Head and Good messages fall through to the Info log level, because only Error and Warn have
    /// their own branches.
    /// </summary>
    private void Say(string text, UpdateLevel level = UpdateLevel.Info)
    {
        Progress?.Invoke(text, level);
        if (level == UpdateLevel.Error) _log.Error($"[Обновление ККТ] {text}");
        else if (level == UpdateLevel.Warn) _log.Warn($"[Обновление ККТ] {text}");
        else _log.Info($"[Обновление ККТ] {text}");
    }

    /// <summary>
    /// Skips the current process. Errors for a single process, such as one that exits or denies
    /// access during enumeration, are swallowed so the scan goes on.
    /// </summary>
    public static List<System.Diagnostics.Process> FindProcesses(UpdatePackage p)
    {
        List<System.Diagnostics.Process> result = [];
        int self = Environment.ProcessId;
        foreach (System.Diagnostics.Process proc in System.Diagnostics.Process.GetProcesses())
        {
            try
            {
                if (proc.Id == self) continue;
                if (ProcessMatcher.Matches(proc, p.ProcMask)) result.Add(proc);
            }
            catch { }
        }
        return result;
    }

    /// <summary>
    /// Searches only the directory of the running executable, and only when that directory lies
    /// under a Program Files folder; otherwise the directory list is empty and the result is null.
    /// Among .exe and .msi files matching both FileHint and ProductHint, the one with the newest
    /// LastWriteTime wins.
    /// </summary>
    public static string? AutoDetectInstaller(UpdatePackage p)
    {
        // With no process path this falls back to an empty string, which IsUnderProgramFiles
        // rejects.
        string self = Path.GetDirectoryName(Environment.ProcessPath ?? "") ?? "";
        string[] dirs = IsUnderProgramFiles(self) ? [self] : [];
        FileInfo? best = null;
        foreach (string dir in dirs)
        {
            if (string.IsNullOrEmpty(dir) || !Directory.Exists(dir)) continue;
            FileInfo[] files;
            try { files = new DirectoryInfo(dir).GetFiles(); }
            catch { continue; }
            foreach (FileInfo fi in files)
            {
                string ext = fi.Extension.ToLowerInvariant();
                if (ext != ".exe" && ext != ".msi") continue;
                if (!Regex.IsMatch(fi.Name, p.FileHint, RegexOptions.IgnoreCase)) continue;
                if (!MatchesProduct(fi.FullName, p.ProductHint)) continue;
                if (best == null || fi.LastWriteTime > best.LastWriteTime) best = fi;
            }
        }
        return best?.FullName;
    }

    private static bool IsUnderProgramFiles(string dir)
    {
        if (dir.Length == 0) return false;
        // A trailing backslash is appended to both sides so the check works on whole folder names.
        // For example, "C:\Program Files (x86)\App\" does not count as being under "C:\Program
        // Files\".
        string full = Path.GetFullPath(dir).TrimEnd('\\') + "\\";
        foreach (string root in new[]
        {
            Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
            Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86)
        })
        {
            // Empty roots are skipped, for when a special folder cannot be resolved.
            if (root.Length > 0 && full.StartsWith(root.TrimEnd('\\') + "\\", StringComparison.OrdinalIgnoreCase))
                return true;
        }

        return false;
    }

    /// <summary>
    /// A null or empty hint accepts any file. Otherwise ProductName and FileDescription are joined
    /// and must match the hint. An empty version resource or any read error rejects the file.
    /// </summary>
    public static bool MatchesProduct(string path, string? productHint)
    {
        if (string.IsNullOrEmpty(productHint)) return true;
        try
        {
            FileVersionInfo fvi = FileVersionInfo.GetVersionInfo(path);
            string desc = $"{fvi.ProductName} {fvi.FileDescription}".Trim();
            return desc.Length > 0 && Regex.IsMatch(desc, productHint, RegexOptions.IgnoreCase);
        }
        catch { return false; }
    }

    public static string? ReadInstallerVersion(string path)
    {
        try
        {
            FileVersionInfo fvi = FileVersionInfo.GetVersionInfo(path);
            string? v = fvi.FileVersion ?? fvi.ProductVersion;
            if (!string.IsNullOrWhiteSpace(v) && Regex.IsMatch(v, @"\d+\.\d+")) return v.Trim();
        }
        catch { }
        Match m = Regex.Match(Path.GetFileName(path), @"\d+\.\d+(\.\d+){0,2}");
        return m.Success ? m.Value : null;
    }

    /// <summary>
    /// Returns three kinds of result. Null means no mask or no matching entry; "" means an entry
    /// without DisplayVersion; anything else is that version. The first matching entry wins, and
    /// 64-bit entries are read before 32-bit ones. RunAsync words its message by null versus "",
    /// and Verify treats null as not installed.
    /// </summary>
    public static string? ReadInstalledVersion(UpdatePackage p)
    {
        if (string.IsNullOrEmpty(p.UninstallMask)) return null;
        foreach ((string name, string? version) in ReadUninstallEntries())
        {
            if (!Regex.IsMatch(name, p.UninstallMask, RegexOptions.IgnoreCase)) continue;
            return string.IsNullOrWhiteSpace(version) ? "" : version;
        }

        return null;
    }

    /// <summary>
    /// Reads the uninstall key in both registry views. A failure in one view is swallowed, so the
    /// other view still adds its entries. Subkeys without a DisplayName are left out.
    /// </summary>
    private static List<(string Name, string? Version)> ReadUninstallEntries()
    {
        List<(string, string?)> entries = [];
        foreach (RegistryView view in new[] { RegistryView.Registry64, RegistryView.Registry32 })
        {
            try
            {
                using RegistryKey hklm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, view);
                using RegistryKey? uninstall = hklm.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall");
                if (uninstall == null) continue;
                foreach (string subName in uninstall.GetSubKeyNames())
                {
                    using RegistryKey? sub = uninstall.OpenSubKey(subName);
                    string? displayName = sub?.GetValue("DisplayName") as string;
                    if (string.IsNullOrEmpty(displayName)) continue;
                    // sub cannot be null here, since displayName was read from it and is
                    // non-empty.
                    entries.Add((displayName, sub!.GetValue("DisplayVersion") as string));
                }
            }
            catch { }
        }
        return entries;
    }

    /// <summary>
    /// Returns one result for each package passed in. Packages cut off by cancellation or an error
    /// are added as failures after cleanup. warnAsync is awaited only when some planned package has
    /// running processes, WarnMinutes is positive and a callback was given; its completion is the
    /// signal to proceed. Cancellation is caught inside, not thrown to the caller.
    /// </summary>
    public async Task<IReadOnlyList<UpdateResult>> RunAsync(
        IReadOnlyList<UpdatePackage> packages,
        UpdateOptions options,
        Func<IReadOnlyList<UpdatePackage>, Task>? warnAsync,
        CancellationToken ct = default)
    {
        List<UpdateResult> results = [];
        // Shared by the watchdog stop and each package's service stop, and drained in the finally
        // block. The order of entries is the order in which services get restored.
        List<(string Name, ServiceStartMode Mode)> toRestore = [];
        Say("═══ Запуск обновления кассового ПО ═══", UpdateLevel.Head);
        // Without elevation the method returns before any package is looked at, with a single
        // generic failure result.
        if (!ElevationService.IsElevated)
        {
            Say("Нет прав администратора — ничего не запускаю.", UpdateLevel.Error);
            Say("Перезапустите агент от имени администратора и повторите.", UpdateLevel.Error);
            StateChanged?.Invoke("Нужны права администратора");
            return [new UpdateResult("Обновление", "нет прав администратора", false)];
        }

        List<(UpdatePackage P, string? Target)> plan = [];
        foreach (UpdatePackage p in packages)
        {
            if (string.IsNullOrWhiteSpace(p.Installer) || !File.Exists(p.Installer))
            {
                Say($"{p.Name}: установщик не найден ({p.Installer}).", UpdateLevel.Error);
                results.Add(new UpdateResult(p.Name, "нет установщика", false));
                continue;
            }

            // A package whose LockedFile KktSession reports as held and cannot free is skipped.
            // The hint to the user depends on KktSession.IsConnected.
            if (KktSession.HoldsModule(p.LockedFile) && !KktSession.TryFreeModule(p.LockedFile))
            {
                string how = KktSession.IsConnected
                    ? $"{KktSession.Describe()} — отключитесь от ККМ в окне ККТ и повторите"
                    : "драйвер загружен в агент — закройте окно ККТ, а если не поможет, перезапустите DORVILOR ID";
                Say($"{p.Name}: {how}.", UpdateLevel.Error);
                results.Add(new UpdateResult(p.Name, "занят окном ККТ", false));
                continue;
            }

            string? target = ReadInstallerVersion(p.Installer);
            string? installed = ReadInstalledVersion(p);
            if (!options.ForceReinstall && target != null && !string.IsNullOrEmpty(installed) && string.Equals(target, installed, StringComparison.OrdinalIgnoreCase))
            {
                Say($"{p.Name}: версия {installed} уже установлена — пропускаю.", UpdateLevel.Good);
                results.Add(new UpdateResult(p.Name, $"уже установлена {installed}", true));
                continue;
            }

            // installed null reads as a fresh install, "" as over an installed copy of unknown
            // version, and anything else names that version.
            Say($"{p.Name}: ставим {target ?? "версия не определена"}{(installed == null ? " (с нуля)" : $" (поверх {(installed == "" ? "установленной" : installed)})")}", UpdateLevel.Info);
            plan.Add((p, target));
        }

        // Reached when every package was skipped or failed during planning. The results collected
        // so far are returned.
        if (plan.Count == 0)
        {
            Say("Устанавливать нечего.", UpdateLevel.Warn);
            StateChanged?.Invoke("Нечего устанавливать");
            return results;
        }

        // Requires 2048 MB free on the system drive. Every planned package is then marked as
        // failed without any process being touched.
        if (!HasFreeSpace(2 * 1024, out long freeMb))
        {
            Say($"На системном диске всего {freeMb} МБ — этого мало для установки.", UpdateLevel.Error);
            StateChanged?.Invoke("Мало места на диске");
            foreach ((UpdatePackage p, _) in plan) results.Add(new UpdateResult(p.Name, "мало места на диске", false));
            return results;
        }

        try
        {
            // Checked once, before anything is closed. Because the "kkt" mask also matches the
            // cashier and kiosk apps, an open cashier alone triggers the warning for the driver.
            List<UpdatePackage> running = plan.Select(x => x.P).Where(p => FindProcesses(p).Count > 0).ToList();
            if (running.Count == 0) Say("Ничего из целевого ПО не запущено — ставлю сразу.", UpdateLevel.Good);
            else if (options.WarnMinutes > 0 && warnAsync != null)
            {
                Say($"Показываю предупреждение на {options.WarnMinutes} мин…", UpdateLevel.Warn);
                StateChanged?.Invoke("Идёт обратный отсчёт…");
                await warnAsync(running);
                Say("Продолжаю — закрываю ПО.", UpdateLevel.Warn);
            }

            // Checked after the warning, so a cancellation requested during the countdown stops
            // the run before any service is touched.
            ct.ThrowIfCancellationRequested();
            StateChanged?.Invoke("Работаю…");

            Say("Отключаю службы-сторожа…", UpdateLevel.Info);
            foreach (string watchdog in GlobalWatchdogs)
                if (TryStopService(watchdog, out ServiceStartMode origMode)) toRestore.Add((watchdog, origMode));

            foreach ((UpdatePackage p, string? target) in plan)
            {
                ct.ThrowIfCancellationRequested();
                Say($"──── {p.Name} ────", UpdateLevel.Head);
                StateChanged?.Invoke($"{p.Name}: подготовка");

                // Services already recorded are not stopped again. A second TryStopService would
                // read the start type as Disabled, save that as the original, and leave the
                // service disabled after the restore.
                foreach (string svc in p.Services)
                    if (!toRestore.Any(x => string.Equals(x.Name, svc, StringComparison.OrdinalIgnoreCase)))
                        if (TryStopService(svc, out ServiceStartMode m)) toRestore.Add((svc, m));

                await CloseProcessesAsync(p, ct);

                // When the file stays locked the package is skipped. The services stopped for it
                // stay stopped until the finally block.
                if (!await WaitFileFreeAsync(p, ct))
                {
                    Say("  Пропуск: файлы заняты, установка не начата.", UpdateLevel.Error);
                    results.Add(new UpdateResult(p.Name, "пропущен (файлы заняты)", false));
                    continue;
                }

                StateChanged?.Invoke($"{p.Name}: установка");
                (bool runOk, string runWhat) = await InstallAsync(p, options, ct);
                (bool ok, string status) = Verify(p, target, runOk);
                if (ok) { Say($"  Готово — {status}.", UpdateLevel.Good); results.Add(new UpdateResult(p.Name, status, true)); }
                else { Say($"  Ошибка — {status} ({runWhat}).", UpdateLevel.Error); results.Add(new UpdateResult(p.Name, status, false)); }
            }
        }
        catch (OperationCanceledException)
        {
            // Cancellation from any await or token check inside the try ends up here. The
            // remaining packages are filled in as interrupted further down.
            Say("Обновление отменено пользователем.", UpdateLevel.Warn);
        }
        catch (Exception ex)
        {
            Say($"Критическая ошибка: {ex.Message}", UpdateLevel.Error);
            // The exception is passed to the log as well, so its details go beyond the message
            // shown to listeners.
            _log.Error("[Обновление ККТ] Критическая ошибка", ex);
        }
        finally
        {
            if (toRestore.Count > 0) Say("Возвращаю службы…", UpdateLevel.Info);
            // Runs on every path out of the try, so services disabled earlier are put back even
            // after cancellation or an unexpected exception.
            foreach ((string name, ServiceStartMode mode) in toRestore) RestoreService(name, mode);
        }
        // A cancelled or failed run leaves the rest of the plan unprocessed: each such package is
        // a failure, so the run is not reported as installed and no reboot follows.
        foreach ((UpdatePackage p, _) in plan)
            if (results.All(r => r.Name != p.Name)) results.Add(new UpdateResult(p.Name, "не установлен (обновление прервано)", false));

        Say("═══ Итог ═══", UpdateLevel.Head);
        foreach (UpdateResult r in results) Say($"  {r.Name} — {r.Status}", r.Ok ? UpdateLevel.Good : UpdateLevel.Error);
        // At least one result is required, and skipped "already installed" entries count as
        // successes. A reboot therefore needs every package to be current or verified.
        bool allOk = results.Count > 0 && results.All(r => r.Ok);
        StateChanged?.Invoke(allOk ? "Готово — всё установлено" : "Завершено с ошибками");
        if (allOk && options.RebootAfter)
        {
            Say("Перезагрузка через 60 секунд…", UpdateLevel.Warn);
            try
            {
                // shutdown /r /t 60 schedules a restart in 60 seconds with a message. The method
                // does not wait for the command.
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("shutdown", "/r /t 60 /c \"Перезагрузка после обновления кассового ПО\"") { CreateNoWindow = true, UseShellExecute = false });
            }
            catch (Exception ex) { Say($"Не удалось запустить перезагрузку: {ex.Message}", UpdateLevel.Warn); }
        }
        else if (!allOk && options.RebootAfter)
        {
            Say("Есть ошибки — перезагрузку не выполняю.", UpdateLevel.Warn);
        }

        return results;
    }

    /// <summary>
    /// Measures the drive holding the Windows folder, in whole megabytes. For example, 1.5 GB free
    /// gives 1536, which is below 2048, so the result is false. If the check itself fails, it
    /// reports long.MaxValue and success, so a broken check does not block installation.
    /// </summary>
    private static bool HasFreeSpace(long needMb, out long freeMb)
    {
        try
        {
            string root = Path.GetPathRoot(Environment.GetFolderPath(Environment.SpecialFolder.Windows)) ?? "C:\\";
            freeMb = new DriveInfo(root).AvailableFreeSpace / (1024 * 1024);
            return freeMb >= needMb;
        }
        catch
        {
            freeMb = long.MaxValue;
            return true;
        }
    }

    /// <summary>
    /// 0 is plain success. 1641 and 3010 are the Windows Installer codes for "restart started" and
    /// "restart required", which also count as a good install.
    /// </summary>
    internal static bool IsSuccessCode(int code) => code is 0 or 1641 or 3010;

    /// <summary>
    /// The order of attempts is fixed. An .msi always goes to msiexec, quiet and without restart,
    /// whatever its Mode is. A silent package with Args runs next. A failed silent run, including
    /// -1 for a failed start and -2 for a timeout, falls through to the wizard. Only the "kkt"
    /// package with code 740 or 741 stops there, because the wizard would fail the same way.
    /// </summary>
    private async Task<(bool Ok, string What)> InstallAsync(UpdatePackage p, UpdateOptions options, CancellationToken ct)
    {
        if (Path.GetExtension(p.Installer!).Equals(".msi", StringComparison.OrdinalIgnoreCase))
        {
            Say($"  ставлю пакет MSI: {Path.GetFileName(p.Installer)}", UpdateLevel.Info);
            int code = await RunAndWaitAsync("msiexec.exe", $"/i \"{p.Installer}\" /qn /norestart", InstallTimeout, ct);
            return (IsSuccessCode(code), $"код {code}");
        }

        if (p.Mode == InstallMode.Silent && !string.IsNullOrWhiteSpace(p.Args))
        {
            Say($"  тихая установка: {Path.GetFileName(p.Installer)} {p.Args}", UpdateLevel.Info);
            int code = await RunAndWaitAsync(p.Installer!, p.Args!, InstallTimeout, ct);
            if (IsSuccessCode(code)) return (true, $"тихо, код {code}");

            string? reason = p.Key == "kkt" ? DescribeDriverExitCode(code) : null;
            bool refused = code is 740 or 741;
            if (refused && p.Key == "kkt")
            {
                Say($"  тихая установка отклонена (код {code}): {reason}.", UpdateLevel.Error);
                return (false, reason ?? $"код {code}");
            }
            Say($"  тихий режим не сработал (код {code}{(reason != null ? ": " + reason : "")}) — перехожу к мастеру.", UpdateLevel.Warn);
        }

        // Also reached after a failed silent attempt, not only for packages without a silent mode.
        if (!options.AutoClickDialogs)
        {
            Say("  Авто-нажатие выключено, а тихого режима у установщика нет.", UpdateLevel.Error);
            return (false, "нужен человек у экрана");
        }

        return await RunWizardAsync(p, ct);
    }

    /// <summary>
    /// Polls the installer's windows through WizardDriver about every 0.9 seconds, clicking at most
    /// one button per pass and at most four times per page signature. The first click on a page is
    /// a plain Push; repeats add PushHarder. There are three ways out: the process exits and its
    /// code decides the result, the overall deadline passes, or WizardStuck passes with no new page
    /// and no click. Cancellation kills the installer and throws.
    /// </summary>
    private async Task<(bool Ok, string What)> RunWizardAsync(UpdatePackage p, CancellationToken ct)
    {
        Say($"  открываю мастер: {Path.GetFileName(p.Installer)} — кнопки нажимает агент", UpdateLevel.Info);
        System.Diagnostics.Process proc;
        try
        {
            proc = System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(p.Installer!)
            {
                UseShellExecute = false,
                WorkingDirectory = Path.GetDirectoryName(p.Installer) ?? ""
            })!;
        }
        catch (Exception ex)
        {
            Say($"    не удалось запустить: {ex.Message}", UpdateLevel.Error);
            return (false, "установщик не запустился");
        }

        HashSet<string> seenPages = [];
        Dictionary<string, int> clicksPerPage = [];
        int clicks = 0;
        DateTime lastMove = DateTime.UtcNow;
        DateTime deadline = DateTime.UtcNow + WizardTimeout;

        while (!proc.HasExited)
        {
            if (ct.IsCancellationRequested)
            {
                Say("    отмена — снимаю установщик.", UpdateLevel.Warn);
                KillTree(proc);
                throw new OperationCanceledException(ct);
            }

            if (DateTime.UtcNow > deadline)
            {
                Say($"    мастер не завершился за {WizardTimeout.TotalMinutes:0} мин — снимаю.", UpdateLevel.Error);
                KillTree(proc);
                return (false, "таймаут мастера");
            }

            // The delays ignore the token, so cancellation is noticed only at the top of the loop,
            // about two seconds later at most plus the scan time.
            await Task.Delay(900, CancellationToken.None);

            bool acted = false;
            foreach (WizardPage page in WizardDriver.Scan(proc.Id))
            {
                if (seenPages.Add(page.Signature))
                {
                    Say($"    {page.Describe()}", UpdateLevel.Info);
                    lastMove = DateTime.UtcNow;
                }

                WizardButton? btn = WizardDriver.PickButton(page);
                if (btn == null) continue;

                clicksPerPage.TryGetValue(page.Signature, out int before);
                // After four clicks the page is ignored. If nothing else changes, the stuck timer
                // eventually ends the run.
                if (before >= 4) continue;
                clicksPerPage[page.Signature] = before + 1;
                clicks++;

                if (before == 0)
                {
                    Say($"      нажимаю «{btn.Caption}»", UpdateLevel.Info);
                    WizardDriver.Push(btn);
                }
                else
                {
                    Say($"      «{btn.Caption}» не отреагировала — нажимаю ещё раз, жёстче", UpdateLevel.Info);
                    WizardDriver.Push(btn);
                    WizardDriver.PushHarder(btn);
                }

                acted = true;
                await Task.Delay(1200, CancellationToken.None);
                // Stops after one click so the next pass rescans the windows, which may have
                // changed after the click.
                break;
            }

            // Any click, including a repeat on the same page, counts as movement and restarts the
            // stuck timer.
            if (acted) { lastMove = DateTime.UtcNow; continue; }

            if (DateTime.UtcNow - lastMove > WizardStuck)
            {
                Say($"    мастер завис: {WizardStuck.TotalMinutes:0} мин без движения — снимаю.", UpdateLevel.Error);
                KillTree(proc);
                return (false, "мастер завис");
            }
        }

        // ExitCode is available because the loop ended only once HasExited was true.
        int code = proc.ExitCode;
        Say($"    мастер закрыт, нажатий: {clicks}, код {code}", UpdateLevel.Info);
        return (IsSuccessCode(code), $"мастер, код {code}");
    }

    private (bool Ok, string Status) Verify(UpdatePackage p, string? target, bool codeOk)
    {
        string? installed = ReadInstalledVersion(p);
        if (installed == null)
        {
            return string.IsNullOrEmpty(p.UninstallMask)
                ? (false, codeOk ? "установлен (проверить нечем)" : "установщик завершился с ошибкой")
                : (false, "в списке установленных программ не появился");
        }

        // An entry that was there before the run proves nothing when the installer failed.
        if (!codeOk) return (false, "установщик завершился с ошибкой");

        string? fileVer = ReadFileVersion(p.VersionFile);
        if (fileVer != null) Say($"  {Path.GetFileName(p.VersionFile)}: версия {fileVer}", UpdateLevel.Info);

        if (target != null && !string.IsNullOrEmpty(installed) && !string.Equals(target, installed, StringComparison.OrdinalIgnoreCase))
            return (false, $"установлена версия {installed}, а ставили {target}");

        string ver = !string.IsNullOrEmpty(installed) ? installed : (target ?? "версия не указана");
        return (true, $"установлен, версия {ver}");
    }

    private static string? ReadFileVersion(string path)
    {
        // Returns null for the packages that have no VersionFile, so Verify logs nothing for them.
        if (string.IsNullOrEmpty(path) || !File.Exists(path)) return null;
        try { return FileVersionInfo.GetVersionInfo(path).FileVersion; }
        catch { return null; }
    }

    /// <summary>
    /// Finds the service by name ignoring case, records its start type, disables it through sc.exe
    /// and then stops it, waiting up to 20 seconds. A timeout in that wait throws, lands in the
    /// catch, and still returns true once the disable has been issued.
    /// </summary>
    private bool TryStopService(string name, out ServiceStartMode original)
    {
        // This default is seen only when the method returns false, and the caller ignores it in
        // that case. Once the service is disabled it is returned for restore even if the stop
        // fails, or it would stay disabled.
        original = ServiceStartMode.Automatic;
        bool disabled = false;
        try
        {
            using ServiceController? sc = ServiceController.GetServices().FirstOrDefault(x => string.Equals(x.ServiceName, name, StringComparison.OrdinalIgnoreCase));
            if (sc == null) { Say($"  службы {name} в системе нет — пропускаю.", UpdateLevel.Info); return false; }

            original = sc.StartType;
            // sc.exe requires the space after "start=".
            RunHidden("sc.exe", $"config \"{name}\" start= disabled");
            disabled = true;
            if (sc.Status != ServiceControllerStatus.Stopped)
            {
                sc.Stop();
                sc.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromSeconds(20));
            }

            Say($"  служба остановлена: {name} (была {original})", UpdateLevel.Info);
            return true;
        }
        catch (Exception ex)
        {
            Say($"  не удалось остановить {name}: {ex.Message}", UpdateLevel.Warn);
            return disabled;
        }
    }

    /// <summary>
    /// Maps the saved mode to sc.exe start values, with unknown modes set to auto. Only services
    /// that were Automatic are started again; Manual ones keep their mode but stay stopped.
    /// Failures are swallowed so one bad service does not stop the rest from being restored.
    /// </summary>
    private void RestoreService(string name, ServiceStartMode mode)
    {
        try
        {
            string modeArg = mode switch
            {
                ServiceStartMode.Boot => "boot",
                ServiceStartMode.System => "system",
                ServiceStartMode.Automatic => "auto",
                ServiceStartMode.Manual => "demand",
                ServiceStartMode.Disabled => "disabled",
                _ => "auto"
            };
            RunHidden("sc.exe", $"config \"{name}\" start= {modeArg}");
            if (mode == ServiceStartMode.Automatic) RunHidden("sc.exe", $"start \"{name}\"");
            Say($"  восстановлена: {name} ({modeArg})", UpdateLevel.Info);
        }
        catch { }
    }

    /// <summary>
    /// Asks each matching process to close its main window and waits 8 seconds. It then kills the
    /// whole tree of any process that still matches on a fresh scan, and of any process with
    /// LockedFile loaded as a module. A final 2-second pause follows. Both delays honour the token.
    /// </summary>
    private async Task CloseProcessesAsync(UpdatePackage p, CancellationToken ct)
    {
        List<System.Diagnostics.Process> matching = FindProcesses(p);
        // Holders are checked too, since a process outside ProcMask can still have the driver file
        // loaded.
        if (matching.Count == 0 && FindHolders(p.LockedFile).Count == 0) { Say("  закрывать нечего.", UpdateLevel.Info); return; }
        Say("  закрываю процессы…", UpdateLevel.Info);

        foreach (System.Diagnostics.Process proc in matching)
        {
            try { proc.CloseMainWindow(); }
            catch { }
        }

        await Task.Delay(8000, ct);

        foreach (System.Diagnostics.Process proc in FindProcesses(p))
        {
            try { Say($"    принудительно: {proc.ProcessName} (PID {proc.Id})", UpdateLevel.Info); proc.Kill(true); }
            catch { }
        }

        foreach (System.Diagnostics.Process proc in FindHolders(p.LockedFile))
        {
            try
            {
                Say($"    {proc.ProcessName} (PID {proc.Id}) держит {Path.GetFileName(p.LockedFile)} — снимаю", UpdateLevel.Info);
                proc.Kill(true);
            }
            catch (Exception ex) { Say($"    не снялся {proc.ProcessName}: {ex.Message}", UpdateLevel.Warn); }
        }

        await Task.Delay(2000, ct);
    }

    private async Task<bool> WaitFileFreeAsync(UpdatePackage p, CancellationToken ct)
    {
        // A missing file means a fresh install with nothing to lock, so the wait succeeds at once.
        if (string.IsNullOrEmpty(p.LockedFile) || !File.Exists(p.LockedFile))
        {
            Say("  проверять нечего — файлов пакета в системе ещё нет.", UpdateLevel.Info);
            return true;
        }

        DateTime deadline = DateTime.UtcNow + FileFreeWait;
        while (DateTime.UtcNow < deadline)
        {
            if (IsFileFree(p.LockedFile))
            {
                Say($"  {Path.GetFileName(p.LockedFile)} свободен.", UpdateLevel.Info);
                return true;
            }

            await Task.Delay(2000, ct);
        }

        Say($"    файл занят: {p.LockedFile}", UpdateLevel.Error);
        // On failure the current holders are listed, to show what kept the file busy.
        foreach (System.Diagnostics.Process proc in FindHolders(p.LockedFile))
            Say($"      держит {proc.ProcessName} (PID {proc.Id})", UpdateLevel.Error);
        return false;
    }

    private static bool IsFileFree(string path)
    {
        try
        {
            // An exclusive read-write open fails while another process has the file loaded or
            // open. Only IO and access errors count as "busy"; other exceptions reach the caller.
            using (File.Open(path, FileMode.Open, FileAccess.ReadWrite, FileShare.None))
                return true;
        }
        catch (IOException) { return false; }
        catch (UnauthorizedAccessException) { return false; }
    }

    /// <summary>
    /// Matches the exact path, ignoring case, against every module of every other process.
    /// Processes whose module list cannot be read, or that exit during the scan, are skipped.
    /// </summary>
    private static List<System.Diagnostics.Process> FindHolders(string fullPath)
    {
        List<System.Diagnostics.Process> result = [];
        if (string.IsNullOrEmpty(fullPath) || !File.Exists(fullPath)) return result;
        int self = Environment.ProcessId;
        foreach (System.Diagnostics.Process proc in System.Diagnostics.Process.GetProcesses())
        {
            try
            {
                if (proc.Id == self) continue;
                foreach (System.Diagnostics.ProcessModule m in proc.Modules)
                    if (string.Equals(m.FileName, fullPath, StringComparison.OrdinalIgnoreCase)) { result.Add(proc); break; }
            }
            catch { }
        }
        return result;
    }

    /// <summary>
    /// Returns the exit code, -1 when the process cannot start, and -2 on timeout. Neither negative
    /// value is a success code. The linked source ends the wait on either the timeout or the
    /// caller's token, and the exception filter tells them apart: caller cancellation kills the
    /// tree and rethrows, while a plain timeout is reported as -2.
    /// </summary>
    private async Task<int> RunAndWaitAsync(string exe, string args, TimeSpan timeout, CancellationToken ct)
    {
        System.Diagnostics.Process proc;
        try
        {
            proc = System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(exe, args)
            {
                UseShellExecute = false,
                WorkingDirectory = Path.GetDirectoryName(exe) ?? ""
            })!;
        }
        catch (Exception ex)
        {
            Say($"    не удалось запустить: {ex.Message}", UpdateLevel.Error);
            return -1;
        }

        try
        {
            using CancellationTokenSource timeoutCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            timeoutCts.CancelAfter(timeout);
            await proc.WaitForExitAsync(timeoutCts.Token);
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            Say($"    таймаут {timeout.TotalMinutes:0} мин — снимаю установщик.", UpdateLevel.Error);
            KillTree(proc);
            return -2;
        }
        catch (OperationCanceledException)
        {
            KillTree(proc);
            throw;
        }

        return proc.ExitCode;
    }

    internal static void KillTree(System.Diagnostics.Process proc)
    {
        // Kills the whole process tree. Errors, such as the process having already exited, are
        // ignored.
        try { proc.Kill(true); }
        catch { }
    }

    /// <summary>
    /// Runs the tool with no window and waits up to 30 seconds. The exit code is not read, so
    /// callers learn nothing about whether the command succeeded.
    /// </summary>
    private static void RunHidden(string exe, string args)
    {
        System.Diagnostics.ProcessStartInfo psi = new(exe, args) { UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true };
        using System.Diagnostics.Process? p = System.Diagnostics.Process.Start(psi);
        if (p == null) return;
        p.WaitForExit(30_000);
    }
}
