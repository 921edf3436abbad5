using System.Diagnostics;
using System.IO;
using System.Management;
using System.Text;

namespace Lanmerex.Services;

/// <summary>
/// Состояние накопителей: логические тома, физические диски, проверка файловой системы.
///
/// Сведения о томах берутся из DriveInfo, о физических дисках — из WMI.
/// Проверка тома выполняется через chkdsk без исправления ошибок:
/// на NTFS с правами администратора — chkdsk /scan, иначе — chkdsk в режиме чтения.
/// </summary>
public sealed class DiskService
{
    private readonly LogService _log = LogService.Instance;

    /// <summary>Логические тома компьютера с занятым и свободным местом.</summary>
    public List<VolumeInfo> GetVolumes()
    {
        var result = new List<VolumeInfo>();
        var systemRoot = Path.GetPathRoot(Environment.SystemDirectory) ?? "C:\\";
        foreach (var drive in DriveInfo.GetDrives())
        {
            try
            {
                // Network, optical and other drive types are skipped. TotalSize is read only after
                // IsReady, and a zero size is excluded because UsedPercent divides by total.
                if (!drive.IsReady || drive.DriveType is not (DriveType.Fixed or DriveType.Removable)
                    || drive.TotalSize <= 0) continue;

                // Sizes are in binary gigabytes: 549755813888 bytes gives 512.0.
                double total = drive.TotalSize / 1024d / 1024 / 1024;
                double free = drive.TotalFreeSpace / 1024d / 1024 / 1024;
                // Used space is computed from unrounded values and each figure is rounded
                // separately, so UsedGb + FreeGb can differ from TotalGb by 0.1.
                double used = total - free;
                result.Add(new VolumeInfo(
                    Root: drive.Name,
                    Label: string.IsNullOrWhiteSpace(drive.VolumeLabel) ? "Локальный диск" : drive.VolumeLabel,
                    Format: drive.DriveFormat,
                    TotalGb: Math.Round(total, 1),
                    FreeGb: Math.Round(free, 1),
                    UsedGb: Math.Round(used, 1),
                    UsedPercent: (int)Math.Round(used / total * 100),
                    IsSystem: string.Equals(drive.Name, systemRoot, StringComparison.OrdinalIgnoreCase),
                    DriveType: drive.DriveType == DriveType.Removable ? "Съёмный" : "Локальный"));
            }
            catch (Exception ex)
            {
                // A volume that fails to read is logged and skipped, and the remaining volumes are
                // still returned.
                _log.Warn($"Том {drive.Name} прочитать не удалось: {ex.Message}");
            }
        }
        return result;
    }

    /// <summary>Тома одной строкой для отчёта пользователю.</summary>
    public string BuildVolumesReport()
    {
        var volumes = GetVolumes();
        if (volumes.Count == 0) return "Тома не найдены";
        // Example of one entry: "C: 120.5/475.8 ГБ свободно (занято 75%), NTFS".
        return string.Join(" | ", volumes.Select(v =>
            $"{v.Letter} {v.FreeGb:0.0}/{v.TotalGb:0.0} ГБ свободно " +
            $"(занято {v.UsedPercent}%), {v.Format}"));
    }

    /// <summary>Физические диски с моделью, объёмом, типом (HDD/SSD) и состоянием.</summary>
    public List<PhysicalDiskInfo> GetPhysicalDisks()
    {
        var result = new List<PhysicalDiskInfo>();
        try
        {
            var storageByIndex = ReadStorageDetails();
            var smartByDevice = ReadSmartFailures();

            using var searcher = new ManagementObjectSearcher(
                "SELECT * FROM Win32_DiskDrive");
            foreach (var raw in searcher.Get())
            {
                using var drive = (ManagementObject)raw;
                // Index joins the storage subsystem (S.M.A.R.T. joins by PNPDeviceID below). A disk
                // whose Index is missing or cannot be converted is skipped rather than shown under a
                // false key.
                int index = ToInt(drive["Index"]) ?? -1;
                if (index < 0) continue;

                long bytes = ToLong(drive["Size"]) ?? 0;
                double sizeGb = Math.Round(bytes / 1024d / 1024 / 1024, 1);
                // If the storage subsystem had no entry, storage is the default (null, null), so
                // both media type and health fall back below.
                storageByIndex.TryGetValue(index, out var storage);

                string? mediaType = storage.MediaType;
                if (string.IsNullOrWhiteSpace(mediaType))
                {
                    string driveMediaType = drive["MediaType"]?.ToString() ?? "";
                    // Fallback to the Win32_DiskDrive text: any value containing "Fixed" is shown
                    // as a hard disk, and anything else is shown as is, possibly empty.
                    mediaType = driveMediaType.Contains("Fixed", StringComparison.OrdinalIgnoreCase) ? "Жёсткий диск" : driveMediaType;
                }

                string health = storage.Health ?? "Состояние неизвестно";
                // A S.M.A.R.T. failure prediction replaces the storage health text entirely. A
                // disk with no S.M.A.R.T. entry keeps its storage health unchanged.
                if (smartByDevice.TryGetValue(drive["PNPDeviceID"]?.ToString() ?? "", out bool failurePredicted))
                    health = failurePredicted
                        ? "S.M.A.R.T.: диск предупреждает о скором отказе!"
                        : health + ", S.M.A.R.T. в норме";

                result.Add(new PhysicalDiskInfo(
                    Index: index,
                    Model: (drive["Model"]?.ToString() ?? "").Trim(),
                    MediaType: mediaType ?? "",
                    Health: health,
                    SizeGb: sizeGb,
                    Letters: string.Join(", ", GetLetters(drive))));
            }
        }
        catch (Exception ex)
        {
            // If enumeration fails partway, the disks already collected are still returned.
            _log.Warn($"Сведения о накопителях через WMI получить не удалось: {ex.Message}");
        }
        // Sorted by Index so the order does not depend on the order WMI returns disks in.
        return result.OrderBy(d => d.Index).ToList();
    }

    /// <summary>Буквы томов конкретного физического диска.</summary>
    private static List<string> GetLetters(ManagementObject disk)
    {
        var letters = new List<string>();
        try
        {
            // Every partition and logical disk object is disposed as soon as it has been read.
            foreach (ManagementObject partition in disk.GetRelated("Win32_DiskPartition"))
                using (partition)
                    foreach (ManagementObject logical in partition.GetRelated("Win32_LogicalDisk"))
                        using (logical)
                        {
                            var letter = logical["DeviceID"]?.ToString();
                            if (!string.IsNullOrWhiteSpace(letter)) letters.Add(letter);
                        }
        }
        catch
        {
            // связь между объектами WMI не нужна для основной сводки
        }
        return letters;
    }

    /// <summary>
    /// Подробные сведения о типе носителя и состоянии — подсистема хранения
    /// Windows (WMI root\Microsoft\Windows\Storage).
    /// </summary>
    private Dictionary<int, (string? MediaType, string? Health)> ReadStorageDetails()
    {
        var result = new Dictionary<int, (string?, string?)>();
        try
        {
            var scope = new ManagementScope(@"\\.\root\Microsoft\Windows\Storage");
            using var searcher = new ManagementObjectSearcher(scope,
                new ObjectQuery("SELECT DeviceId, MediaType, HealthStatus, BusType FROM MSFT_PhysicalDisk"));
            foreach (var raw in searcher.Get())
            {
                using var disk = (ManagementObject)raw;
                // DeviceId is used as the same key as Win32_DiskDrive.Index. Entries with a
                // non-numeric DeviceId are dropped.
                if (!int.TryParse(disk["DeviceId"]?.ToString(), out int index)) continue;

                // Unlisted media codes give null, so GetPhysicalDisks falls back to the
                // Win32_DiskDrive media type.
                string? media = ToInt(disk["MediaType"]) switch
                {
                    3 => "Жёсткий диск (HDD)",
                    4 => ToInt(disk["BusType"]) == 17 ? "SSD (NVMe)" : "SSD",
                    5 => "SCM",
                    _ => null
                };
                // Unlisted health codes give null, which is shown as "Состояние неизвестно".
                string? health = ToInt(disk["HealthStatus"]) switch
                {
                    0 => "Состояние: исправен",
                    1 => "Состояние: предупреждение",
                    2 => "Состояние: НЕИСПРАВЕН",
                    _ => null
                };
                result[index] = (media, health);
            }
        }
        catch (Exception ex)
        {
            _log.Warn($"MSFT_PhysicalDisk недоступен: {ex.Message}");
        }
        return result;
    }

    /// <summary>Прогноз отказа S.M.A.R.T. по дискам: PNPDeviceID диска → спрогнозирован ли отказ.</summary>
    private Dictionary<string, bool> ReadSmartFailures()
    {
        var result = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);
        try
        {
            var scope = new ManagementScope(@"\\.\root\wmi");
            using var searcher = new ManagementObjectSearcher(scope,
                new ObjectQuery("SELECT InstanceName, PredictFailure FROM MSStorageDriver_FailurePredictStatus"));
            foreach (var raw in searcher.Get())
            {
                using var item = (ManagementObject)raw;
                string name = item["InstanceName"]?.ToString() ?? "";
                // Имя — PNPDeviceID диска и номер экземпляра после последнего подчёркивания
                int underscore = name.LastIndexOf('_');
                // The tail is the instance number (usually 0 on every disk), not the disk index,
                // so the part before it is the key. Names without an underscore or without a
                // numeric tail are skipped.
                if (underscore < 0 || !int.TryParse(name[(underscore + 1)..], out _)) continue;
                string device = name[..underscore];
                // Only a boxed true counts as a predicted failure. Null or any other value is
                // recorded as no prediction.
                result[device] = item["PredictFailure"] is true;
            }
        }
        catch (Exception ex)
        {
            // На компьютерах без поддержки S.M.A.R.T. или без прав администратора
            // прогноз отказа просто недоступен — это не ошибка.
            _log.Info($"S.M.A.R.T. не прочитан (обычно из-за прав администратора): {ex.Message}");
        }
        return result;
    }

    /// <summary>
    /// Проверка тома через chkdsk — служебную программу Windows, её вывод
    /// читается в кодировке консоли.
    ///
    /// На томе NTFS при наличии прав администратора идёт /scan — проверка без
    /// остановки работы (online scan), иначе chkdsk запускается в режиме чтения.
    /// Строки с ходом проверки передаются в progress.
    /// </summary>
    public async Task<CheckResult> CheckAsync(string root, Action<string>? progress = null,
        CancellationToken ct = default)
    {
        string letter = (root ?? "").Trim().TrimEnd('\\', '/');
        // Input is reduced to a drive letter and colon: "c:\" becomes "c:". A bare "C", a null
        // value or a path like "C:\x" is rejected with ExitCode -1.
        if (letter.Length != 2 || !char.IsAsciiLetter(letter[0]) || letter[1] != ':')
            return new CheckResult(false, $"Не понял том «{root}» — нужна буква диска, например C:", "", -1);

        // /scan без онлайн-журнала USN годится только для NTFS; другие файловые
        // системы (FAT, exFAT, ReFS) chkdsk в режиме чтения преподносит как ошибку,
        // поэтому для них берём «chkdsk X:» — она тоже только читает без параметров.
        var volume = GetVolumes().FirstOrDefault(v => v.Letter.Equals(letter, StringComparison.OrdinalIgnoreCase));
        // An unknown letter or a volume missing from GetVolumes has no format, so it gets the
        // plain read-only run instead of /scan.
        bool useScan = string.Equals(volume?.Format, "NTFS", StringComparison.OrdinalIgnoreCase) && ElevationService.IsElevated;

        _log.Info($"Проверка тома {letter}: chkdsk {letter}{(useScan ? " /scan" : "")}");
        progress?.Invoke(useScan
            ? $"Проверяю {letter} без остановки работы (chkdsk /scan)…"
            : $"Проверяю {letter} в режиме чтения…");

        var output = new StringBuilder();
        int exitCode;
        try
        {
            var startInfo = new ProcessStartInfo
            {
                FileName = Path.Combine(Environment.SystemDirectory, "chkdsk.exe"),
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                StandardOutputEncoding = ConsoleEncoding.Oem,
                StandardErrorEncoding = ConsoleEncoding.Oem
            };
            // ArgumentList passes each argument separately, so no manual quoting is needed.
            startInfo.ArgumentList.Add(letter);
            if (useScan) startInfo.ArgumentList.Add("/scan");

            using var process = new Process { StartInfo = startInfo };
            process.Start();
            // Cancelling ends chkdsk itself, not only the wait for it.
            using var killOnCancel = ct.Register(() => { try { process.Kill(true); } catch { } });

            // Ошибки читаем параллельно, чтобы буфер не заполнился и процесс не завис.
            var stderrTask = process.StandardError.ReadToEndAsync(ct);
            // Output is read line by line so that progress can be reported while chkdsk runs, not
            // only when it finishes.
            while (await process.StandardOutput.ReadLineAsync(ct) is { } rawLine)
            {
                string line = rawLine.Trim();
                if (line.Length == 0) continue;
                output.AppendLine(line);
                if (IsProgressLine(line)) progress?.Invoke(line);
            }

            // ExitCode is read only after the process has exited and its standard output has been
            // read to the end.
            await process.WaitForExitAsync(ct);
            string stderr = await stderrTask;
            if (!string.IsNullOrWhiteSpace(stderr)) output.AppendLine(stderr.Trim());
            exitCode = process.ExitCode;
        }
        catch (OperationCanceledException)
        {
            // Partial output is kept. ExitCode -1 marks that no exit code was obtained.
            return new CheckResult(false, "Проверка отменена", output.ToString(), -1);
        }
        catch (Exception ex)
        {
            _log.Error($"Проверка тома {letter} не запустилась", ex);
            return new CheckResult(false, $"Не удалось запустить проверку: {ex.Message}", output.ToString(), -1);
        }

        string text = output.ToString();
        // Privilege errors are detected from the output text in both English and Russian, and they
        // take priority over the exit code because chkdsk may not return a distinctive code for
        // them.
        if (text.Contains("Access Denied", StringComparison.OrdinalIgnoreCase)
            || text.Contains("sufficient privileges", StringComparison.OrdinalIgnoreCase)
            || text.Contains("elevated mode", StringComparison.OrdinalIgnoreCase)
            || text.Contains("Отказано в доступе", StringComparison.OrdinalIgnoreCase)
            || text.Contains("прав администратора", StringComparison.OrdinalIgnoreCase)
            || text.Contains("повышенными правами", StringComparison.OrdinalIgnoreCase))
        {
            return new CheckResult(false,
                $"{letter} — нужны права администратора. Нажмите «Получить права администратора» в главном окне.",
                text, exitCode);
        }

        // Only codes 0 and 1 count as success. Any code other than 0 to 3 falls through to the
        // generic message with the raw number.
        var (ok, summary) = exitCode switch
        {
            0 => (true, $"{letter} — ошибок не найдено"),
            1 => (true, $"{letter} — найденные ошибки исправлены"),
            2 => (false, $"{letter} — нужна очистка тома (chkdsk /f при следующей перезагрузке)"),
            3 => (false, $"{letter} — найдены ошибки, они НЕ исправлены: нужен chkdsk /f и перезагрузка"),
            _ => (false, $"{letter} — chkdsk завершился с кодом {exitCode}")
        };
        _log.Info($"Проверка тома завершена: {summary}");
        return new CheckResult(ok, summary, text, exitCode);
    }

    /// <summary>Счётчик этапа chkdsk: «Этап 2/5: проверка индексов 23% завершено, нажмите…».</summary>
    private static bool IsProgressLine(string line) =>
        line.Contains('%') || line.Contains("процент", StringComparison.OrdinalIgnoreCase)
        || line.Contains("percent", StringComparison.OrdinalIgnoreCase)
        || line.StartsWith("Этап", StringComparison.OrdinalIgnoreCase)
        || line.StartsWith("Stage", StringComparison.OrdinalIgnoreCase);

    private static int? ToInt(object? value)
    {
        // Returns null both for a missing value and for one that cannot be converted, including
        // overflow.
        try { return value is null ? null : Convert.ToInt32(value); }
        catch { return null; }
    }

    private static long? ToLong(object? value)
    {
        try { return value is null ? null : Convert.ToInt64(value); }
        catch { return null; }
    }

    /// <summary>Логический том компьютера.</summary>
    public sealed record VolumeInfo(string Root, string Label, string Format, double TotalGb, double FreeGb,
        double UsedGb, int UsedPercent, bool IsSystem, string DriveType)
    {
        /// <summary>Буква тома без обратной косой черты: «C:».</summary>
        public string Letter => Root.TrimEnd('\\', '/');
        public string UsageText => $"Свободно {FreeGb:0.0} ГБ из {TotalGb:0.0} ГБ · занято {UsedPercent}%";
    }

    /// <summary>Один физический накопитель компьютера.</summary>
    public sealed record PhysicalDiskInfo(int Index, string Model, string MediaType, string Health,
        double SizeGb, string Letters)
    {
        /// <summary>
        /// An empty model name falls back to the disk number, for example "Диск 0".
        /// </summary>
        public string Title => string.IsNullOrWhiteSpace(Model) ? $"Диск {Index}" : Model;
        public string DetailsText =>
            $"{SizeGb:0.0} ГБ" +
            (string.IsNullOrWhiteSpace(MediaType) ? "" : " · " + MediaType) +
            (string.IsNullOrWhiteSpace(Letters) ? "" : " · тома: " + Letters) +
            " · " + Health;
    }

    /// <summary>Итог проверки тома.</summary>
    public sealed record CheckResult(bool Ok, string Summary, string Output, int ExitCode);
}
