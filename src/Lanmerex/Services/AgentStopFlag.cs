using System.Globalization;
using System.IO;
using System.Text;
using System.Text.Json;

namespace Lanmerex.Services;

/// <summary>
/// Метка «пользователь сознательно закрыл агента» — файл agent-stopped.flag в папке данных.
///
/// <para>Пока метка есть, служба наблюдения не запускает агента. Если настроен
/// автовозврат (AgentResumeAfterMinutes в appsettings.json, по умолчанию 30 минут,
/// 0 — не возвращать), метка считается истёкшей, когда с её последней записи
/// прошло отведённое время.</para>
/// </summary>
public static class AgentStopFlag
{
    private static string FilePath => AppPaths.Flag("agent-stopped.flag");

    private static readonly LogService _log = LogService.Instance;

    /// <summary>
    /// Через сколько после метки агент возвращается (AgentResumeAfterMinutes
    /// в appsettings.json рядом с программой; 0 — не возвращать вообще, значение
    /// ограничено сутками). Читается один раз при старте процесса.
    /// </summary>
    public static TimeSpan ResumeAfter { get; } = ReadResumeAfter();

    private const int DefaultResumeMinutes = 30;

    public static bool AutoResumeEnabled => ResumeAfter > TimeSpan.Zero;

    public static bool IsSet
    {
        get
        {
            // If the existence check throws, the flag is reported as absent.
            try { return File.Exists(FilePath); }
            catch { return false; }
        }
    }

    /// <summary>
    /// True, если метка существует, автовозврат включён и отведённое время
    /// с последней записи метки уже истекло.
    /// </summary>
    public static bool IsExpired
    {
        get
        {
            // With auto-resume off (0 minutes) the flag never expires and stays until Clear.
            if (!AutoResumeEnabled) return false;
            try
            {
                if (!File.Exists(FilePath)) return false;
                // Measured from the file's last write time in local time, and Set rewrites the
                // file each time. Setting it again restarts the countdown: with 30 minutes and a
                // write at 10:00, it expires at 10:30.
                DateTime written = File.GetLastWriteTime(FilePath);
                return DateTime.Now - written >= ResumeAfter;
            }
            catch { return false; }
        }
    }

    /// <summary>Первая строка метки — кто и когда закрыл, для лога.</summary>
    public static string Describe()
    {
        try
        {
            string[] lines = File.ReadAllLines(FilePath);
            // An empty file has no first line and gets the same fallback text as a read error.
            return lines.Length > 0 ? lines[0] : "без подробностей";
        }
        catch { return "без подробностей"; }
    }

    /// <summary>Ставит метку; при каждом вызове файл метки записывается заново.</summary>
    public static void Set()
    {
        try
        {
            AppPaths.EnsureDataDirectory(false);
            // Only the clock time is shown. A stop at 23:50 with 30 minutes reads "00:20" with no
            // date.
            string resumeLine = AutoResumeEnabled
                ? $"Агент включится сам примерно в {DateTime.Now.Add(ResumeAfter):HH:mm} " +
                  $"(через {DescribeResumeAfter()})."
                : "Автовозврат выключен: агент вернётся после перезагрузки или ручного запуска.";
            string text =
                $"Агент закрыт пользователем {Environment.UserName} {DateTime.Now:yyyy-MM-dd HH:mm:ss}{Environment.NewLine}" +
                "Пока этот файл существует, служба наблюдения DORVILOR ID не запускает агент." +
                Environment.NewLine + resumeLine + Environment.NewLine +
                "Файл удаляется сам при следующем запуске DORVILOR ID." + Environment.NewLine;
            File.WriteAllText(FilePath, text, Encoding.UTF8);
            _log.Info("Поставлена метка «агент закрыт пользователем» — служба его не поднимет. " + resumeLine);
        }
        catch (Exception ex)
        {
            _log.Warn("Не удалось поставить метку выхода: " + ex.Message);
        }
    }

    /// <summary>Снимает метку — служба снова может запускать агента.</summary>
    public static void Clear()
    {
        try
        {
            // A missing flag is not an error and is not logged.
            if (!File.Exists(FilePath)) return;
            File.Delete(FilePath);
            _log.Info("Метка «агент закрыт пользователем» снята — служба снова следит за агентом");
        }
        catch (Exception ex)
        {
            _log.Warn("Не удалось снять метку выхода: " + ex.Message);
        }
    }

    public static string DescribeResumeAfter()
    {
        // Fractions of a minute are dropped. 90 gives "1 ч 30 мин", 120 gives "2 ч" and the cap of
        // 1440 gives "24 ч".
        int minutes = (int)ResumeAfter.TotalMinutes;
        if (minutes < 60) return $"{minutes} мин";
        int hours = minutes / 60;
        int rest = minutes % 60;
        return rest == 0 ? $"{hours} ч" : $"{hours} ч {rest} мин";
    }

    private static TimeSpan ReadResumeAfter()
    {
        // A missing file, missing key, wrong type or broken JSON all keep the 30-minute default.
        int minutes = DefaultResumeMinutes;
        try
        {
            string path = Path.Combine(AppContext.BaseDirectory, "appsettings.json");
            if (File.Exists(path))
            {
                using JsonDocument doc = JsonDocument.Parse(File.ReadAllText(path),
                    new JsonDocumentOptions { CommentHandling = JsonCommentHandling.Skip, AllowTrailingCommas = true });
                if (doc.RootElement.TryGetProperty("AgentResumeAfterMinutes", out JsonElement value))
                {
                    // Numbers are accepted only when they fit Int32 exactly, so 1.5 is ignored.
                    // Quoted integers such as "45" are also accepted.
                    if (value.ValueKind == JsonValueKind.Number && value.TryGetInt32(out int fromNumber)) minutes = fromNumber;
                    else if (value.ValueKind == JsonValueKind.String &&
                             int.TryParse(value.GetString(), NumberStyles.Integer, CultureInfo.InvariantCulture, out int fromText)) minutes = fromText;
                }
            }
        }
        catch { /* настройка необязательна; остаётся значение по умолчанию */ }
        // Clamped to 0–1440 minutes. A negative value such as -5 disables auto-resume, and 5000
        // becomes one day.
        if (minutes < 0) minutes = 0;
        if (minutes > 1440) minutes = 1440;
        return TimeSpan.FromMinutes(minutes);
    }
}
