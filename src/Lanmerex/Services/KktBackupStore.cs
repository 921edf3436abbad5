using System.Text;

namespace Lanmerex.Services;

/// <summary>Резервные копии настроек ККТ в каталоге данных агента. Один файл на
/// кассу и день, хранится последняя пятёрка.</summary>
public static class KktBackupStore
{
    private const int KeepPerDevice = 5;

    public static string Directory => Path.Combine(AppPaths.DataDirectory, "kkt-backups");

    /// <summary>Сохраняет копию и чистит старые; возвращает путь файла.</summary>
    public static string Save(string serial, string json)
    {
        var device = SafeName(serial);
        System.IO.Directory.CreateDirectory(Directory);
        // One file per device and local date, for example serial_yyyy-MM-dd.json; a second save on
        // the same day overwrites it.
        var path = Path.Combine(Directory, $"{device}_{DateTime.Now:yyyy-MM-dd}.json");
        File.WriteAllText(path, json, Encoding.UTF8);
        // Only the 5 newest files of this device by write time are kept.
        Prune(device);
        return path;
    }

    /// <summary>Время последней копии любой кассы — для «старше недели» (ночной сбор).</summary>
    public static DateTime? LastBackupTime()
    {
        try
        {
            if (!System.IO.Directory.Exists(Directory))
                return null;
            // Newest write time across all devices. A missing folder or any error gives null,
            // which the night backup treats as "no copy yet".
            return new DirectoryInfo(Directory)
                .EnumerateFiles("*.json")
                .OrderByDescending(f => f.LastWriteTime)
                .FirstOrDefault()?.LastWriteTime;
        }
        catch
        {
            return null;
        }
    }

    private static void Prune(string prefix)
    {
        try
        {
            var files = new DirectoryInfo(Directory)
                .EnumerateFiles(prefix + "_*.json")
                .OrderByDescending(f => f.LastWriteTime)
                .Skip(KeepPerDevice);
            foreach (var file in files)
            {
                try { file.Delete(); } catch { /* чистка необязательна */ }
            }
        }
        catch
        {
            // неважно
        }
    }

    private static string SafeName(string serial)
    {
        // An empty, blank or "-" serial maps to "unknown", so such registers share one set of
        // files.
        var name = string.IsNullOrWhiteSpace(serial) || serial == "-" ? "unknown" : serial.Trim();
        foreach (var c in Path.GetInvalidFileNameChars())
            name = name.Replace(c, '_');
        return name;
    }
}
