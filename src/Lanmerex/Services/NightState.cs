using System.IO;
using System.Text.Json;

namespace Lanmerex.Services;

/// <summary>Состояние ночи — что уже сделано, чтобы не делать второй раз.</summary>
public sealed class NightState
{
    static readonly object _sync = new();

    public static string FilePath => AppPaths.Flag("night-state.json");

    /// <summary>Успешна ли последняя ночь.</summary>
    public bool LastOk { get; set; }

    /// <summary>Было ли соединение в последнюю ночь.</summary>
    public bool LastConnected { get; set; }

    /// <summary>Дата (yyyy-MM-dd), за которую ночь уже закончена — перепрохода не будет.</summary>
    public string RunDoneFor { get; set; } = "";

    /// <summary>Когда ночь началась.</summary>
    public string LastStarted { get; set; } = "";

    /// <summary>Когда ночь закончилась.</summary>
    public string LastFinished { get; set; } = "";

    /// <summary>Итог прошлой ночи.</summary>
    public string LastResult { get; set; } = "";

    /// <summary>Дата последнего обновления.</summary>
    public string UpdateDoneFor { get; set; } = "";

    /// <summary>Результат последнего обновления.</summary>
    public string UpdateResult { get; set; } = "";

    // ------------------------------------------------------------------

    /// <summary>Дата предыдущего выключения.</summary>
    public string ShutdownDoneFor { get; set; } = "";

    // ------------------------------------------------------------------
    // Файл
    // ------------------------------------------------------------------

    public static NightState Load()
    {
        // Any read or parse error silently yields a blank state. The RunDoneFor, UpdateDoneFor and
        // ShutdownDoneFor markers then read as empty.
        lock (_sync)
        {
            try
            {
                if (File.Exists(FilePath)
                    && JsonSerializer.Deserialize<NightState>(File.ReadAllText(FilePath)) is { } s)
                    return s;
            }
            catch { }
            return new NightState();
        }
    }

    /// <summary>
    /// Читает состояние, меняет его и записывает обратно. Ошибка записи идёт только в журнал.
    /// </summary>
    public static NightState Update(Action<NightState> change)
    {
        lock (_sync)
        {
            // Read, change and write happen under one lock so concurrent updates in this process
            // don't overwrite each other. Load takes the same lock again, which the Monitor
            // allows.
            var s = Load();
            change(s);
            try
            {
                AppPaths.EnsureDataDirectory(false);
                // Temporary file then replace, so a crash mid-write keeps the old state.
                var tmp = FilePath + ".tmp";
                File.WriteAllText(tmp, JsonSerializer.Serialize(s, new JsonSerializerOptions { WriteIndented = true }));
                File.Move(tmp, FilePath, overwrite: true);
            }
            catch (Exception e)
            {
                LogService.Instance.Warn("Состояние ночи не записалось: " + e.Message);
            }
            // If the write failed, the returned object holds the change but the file does not.
            return s;
        }
    }
}
