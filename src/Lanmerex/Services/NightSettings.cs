using System.Globalization;
using System.IO;
using System.Text.Json;

namespace Lanmerex.Services;

/// <summary>Настройки ночного окна — где они лежат и как читаются.</summary>
public sealed class NightSettings
{
    /// <summary>
    /// One lock shared by all instances. It serializes file access only within this process.
    /// </summary>
    static readonly object _sync = new();

    /// <summary>Где настройки ночи.</summary>
    public static string FilePath => AppPaths.Flag("night.json");

    /// <summary>Включены ли ночные работы.</summary>
    public bool Enabled { get; set; }

    /// <summary>Выключать ли компьютер после ночных работ.</summary>
    public bool Shutdown { get; set; }

    /// <summary>Начало ночного окна, ЧЧ:ММ.</summary>
    public string Time { get; set; } = "00:00";

    /// <summary>В какое время выключать — только если Shutdown включено.</summary>
    public string ShutdownAt { get; set; } = "01:00";

    /// <summary>Бюджет одной ночи в минутах (5..300).</summary>
    public int BudgetMinutes { get; set; } = 60;

    /// <summary>Самостоятельно ли обновляться в ночном окне.</summary>
    public bool AutoUpdate { get; set; } = true;

    /// <summary>Откуда взяты значения: default или mars (заданы командой).</summary>
    public string Source { get; set; } = "default";

    // ------------------------------------------------------------------

    public TimeSpan StartTime => ParseTime(Time, TimeSpan.Zero);
    /// <summary>
    /// Text that doesn't parse falls back to 01:00; StartTime falls back to 00:00.
    /// </summary>
    public TimeSpan ShutdownTime => ParseTime(ShutdownAt, TimeSpan.FromHours(1));

    /// <summary>
    /// Время дня, к которому заканчивается окно; длина окна держится в пределах 2..12 часов.
    /// </summary>
    public static readonly TimeSpan WindowEndTime = TimeSpan.FromHours(6);

    /// <summary>Текущее окно и его уникальный ключ.</summary>
    public (DateTime Start, DateTime End, string Key)? WindowAt(DateTime now)
    {
        // окно могло начаться вчера и продолжаться после полуночи
        foreach (var startDay in new[] { now.Date, now.Date.AddDays(-1) })
        {
            // Today and yesterday are enough because a window never exceeds 12 hours. Example:
            // Time 23:00, now 02:00 on the 6th. Yesterday's start 23:00 ends 06:00 on the 6th, so
            // the key is the 5th.
            var start = startDay + StartTime;
            var end = EndOf(start); // окно от 2 до 12 часов
            if (now < start || now >= end) continue;
            // The key is the start date, so one night keeps one key across midnight.
            return (start, end, start.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));
        }
        return null;
    }

    static DateTime EndOf(DateTime start)
    {
        // Example: start 05:00 gives end 06:00, one hour, which is raised to 07:00. Start 12:00
        // gives next-day 06:00, 18 hours, which is cut to 00:00.
        var end = start.Date + WindowEndTime; // фиксированное время дня
        // The end is moved to the next day when equal to the start. For a 06:00 start that means
        // 24 hours, which is clamped to 18:00.
        if (end <= start) end = end.AddDays(1);
        // Длину окна держим в пределах 2..12 часов.
        if (end - start < TimeSpan.FromHours(2)) end = start.AddHours(2);
        if (end - start > TimeSpan.FromHours(12)) end = start.AddHours(12);
        return end;
    }

    public DateTime ShutdownMoment(DateTime start)
    {
        var moment = start.Date + ShutdownTime;
        // Equal to the start stays the same day. Example: start 23:00, shutdown 01:00 gives 01:00
        // next day. The result is not limited to the window end.
        if (moment < start) moment = moment.AddDays(1); // время выключения раньше начала окна — это уже следующий день
        return moment;
    }

    /// <summary>Разбирает время вида <c>Ч:ММ</c> или <c>ЧЧ:ММ</c> в пределах суток.</summary>
    public static bool TryParseTime(string? text, out TimeSpan time)
    {
        // Accepts "7:05" and "07:05"; the result always lies in [0, 24h).
        return TimeSpan.TryParseExact((text ?? "").Trim(), new[] { @"h\:mm", @"hh\:mm" }, CultureInfo.InvariantCulture, out time)
            && time >= TimeSpan.Zero && time < TimeSpan.FromDays(1);
    }

    private static TimeSpan ParseTime(string? text, TimeSpan fallback)
    {
        return TryParseTime(text, out var t) ? t : fallback;
    }

    /// <summary>
    /// Применяет настройки вида <c>ключ=значение</c>, разделённые пробелом, табуляцией,
    /// <c>|</c> или <c>;</c>. Либо применяются все, либо ни одна; при ошибке возвращает её текст.
    /// </summary>
    public string? Apply(string args)
    {
        // Changes go to a clone, so an error on any pair leaves this object untouched.
        var copy = (NightSettings)MemberwiseClone();
        foreach (var pair in args.Split(new[] { ' ', '\t', '|', ';' }, StringSplitOptions.RemoveEmptyEntries))
        {
            var eq = pair.IndexOf('=');
            // Rejects pairs with no '=' and pairs starting with '=' (empty key).
            if (eq <= 0) return "не понял «" + pair + "» (нужно ключ=значение)";
            var key = pair[..eq].Trim().ToLowerInvariant();
            var value = pair[(eq + 1)..].Trim();

            // Keys are case-insensitive. A repeated key overrides the earlier one.
            switch (key)
            {
                case "enabled":
                    if (!TryParseFlag(value, out var enabled)) return "enabled=" + value + ": нужно 1 или 0";
                    copy.Enabled = enabled;
                    break;
                case "time":
                    if (!TryParseTime(value, out var time)) return "time=" + value + ": нужно ЧЧ:ММ";
                    // Stored normalized: "7:05" becomes "07:05".
                    copy.Time = time.ToString(@"hh\:mm", CultureInfo.InvariantCulture);
                    break;
                case "shutdown":
                    if (!TryParseFlag(value, out var shutdown)) return "shutdown=" + value + ": нужно 1 или 0";
                    copy.Shutdown = shutdown;
                    break;
                case "shutdownat":
                    if (!TryParseTime(value, out var shutdownAt)) return "shutdownat=" + value + ": нужно ЧЧ:ММ";
                    copy.ShutdownAt = shutdownAt.ToString(@"hh\:mm", CultureInfo.InvariantCulture);
                    break;
                case "budget":
                    if (!int.TryParse(value, out var budget) || budget < 5 || budget > 300)
                        return "budget=" + value + ": нужно от 5 до 300 минут";
                    copy.BudgetMinutes = budget;
                    break;
                case "update":
                    if (!TryParseFlag(value, out var update)) return "update=" + value + ": нужно 1 или 0";
                    copy.AutoUpdate = update;
                    break;
                default:
                    return "неизвестная настройка «" + key + "» (есть enabled, time, shutdown, shutdownat, budget, update)";
            }
        }

        // Reached only when every pair was valid. Empty input applies nothing but still marks
        // Source as "mars".
        Enabled = copy.Enabled;
        Time = copy.Time;
        Shutdown = copy.Shutdown;
        ShutdownAt = copy.ShutdownAt;
        BudgetMinutes = copy.BudgetMinutes;
        AutoUpdate = copy.AutoUpdate;
        Source = "mars";
        return null;
    }

    /// <summary>Настройки одной строкой в том же виде, что принимает <see cref="Apply"/>.</summary>
    public string Describe()
    {
        return $"enabled={(Enabled ? 1 : 0)}|time={Time}|shutdown={(Shutdown ? 1 : 0)}|shutdownat={ShutdownAt}|budget={BudgetMinutes}|update={(AutoUpdate ? 1 : 0)}|source={Source}";
    }

    /// <summary>Разбирает флаг: 1/true/on/yes или 0/false/off/no.</summary>
    internal static bool TryParseFlag(string text, out bool value)
    {
        switch (text.ToLowerInvariant())
        {
            case "1" or "true" or "on" or "yes": value = true; return true;
            case "0" or "false" or "off" or "no": value = false; return true;
            default: value = false; return false;
        }
    }

    // ------------------------------------------------------------------
    // Файл
    // ------------------------------------------------------------------

    public static NightSettings Load()
    {
        lock (_sync)
        {
            try
            {
                // A missing file or JSON null gives defaults. Values read from the file are not
                // range-checked here.
                if (File.Exists(FilePath)
                    && JsonSerializer.Deserialize<NightSettings>(File.ReadAllText(FilePath)) is { } s)
                    return s;
            }
            catch (Exception e)
            {
                LogService.Instance.Warn("Настройки ночи не прочитались — беру по умолчанию: " + e.Message);
            }
            return new NightSettings();
        }
    }

    public void Save()
    {
        lock (_sync)
        {
            // Writes to a temporary file and then replaces the target, so an interrupted write
            // leaves the previous file intact. Errors propagate to the caller.
            AppPaths.EnsureDataDirectory(false);
            var tmp = FilePath + ".tmp";
            File.WriteAllText(tmp, JsonSerializer.Serialize(this, new JsonSerializerOptions { WriteIndented = true }));
            File.Move(tmp, FilePath, overwrite: true);
        }
    }
}
