using Dorvilor.Baserow;

namespace Lanmerex.Services;

/// <summary>
/// Обмен агента с сервером МАРС через API Baserow. Работает только с листами,
/// настроенными в baserow.json (tables); по остальным обмен пропускается с
/// предупреждением в логе.
/// </summary>
public sealed class AgentSheets : IDisposable
{
    /// <summary>
    /// Проверяет, настроен ли лист (или лист диапазона) в baserow.json. Если нет
    /// или настройки не прочитались — пишет предупреждение (только при его
    /// изменении) и возвращает false.
    /// </summary>
    private bool Owns(string sheetOrRange)
    {
        // The sheet name is taken outside the try so the catch can warn under the same per-sheet
        // key. A sheet whose state flips between "not configured" and "settings unreadable" counts
        // as a change and is logged again.
        string sheet = BaserowSheets.SheetOf(sheetOrRange);
        try
        {
            if (AgentBaserow.Owns(sheetOrRange)) return true;
            _log.WarnIfChanged("agent-sheets-" + sheet,
                $"Лист «{sheet}» не настроен в baserow.json (tables) — обмен по нему пропущен");
            return false;
        }
        catch (Exception ex)
        {
            _log.WarnIfChanged("agent-sheets-" + sheet,
                "Настройки сервера MARS (baserow.json) не прочитались: " + ex.GetBaseException().Message);
            return false;
        }
    }

    private readonly LogService _log = LogService.Instance;

    /// <summary>Создаёт лист с заголовком, если лист настроен; задача всегда уже завершена.</summary>
    public Task EnsureSheetWithHeaderAsync(string sheetName, string[] header)
    {
        if (Owns(sheetName)) AgentBaserow.Instance.EnsureSheetWithHeader(sheetName, header);
        return Task.CompletedTask;
    }

    /// <summary>Дописывает строку в лист; true — если строка добавлена.</summary>
    public async Task<bool> AppendRowAsync(string sheetName, object[] row)
    {
        if (!Owns(sheetName)) return false;
        // Any non-negative result from AppendRowsAsync counts as added, zero included.
        return await AgentBaserow.Instance.AppendRowsAsync(sheetName, new[] { row }) >= 0;
    }

    public async Task<IList<IList<object>>?> ReadRangeAsync(string range)
    {
        if (!Owns(range)) return null;
        // A read failure returns null, just like an unconfigured sheet, so callers cannot tell the
        // two apart.
        try { return await AgentBaserow.Instance.ReadRangeAsync(range); }
        catch { return null; }
    }

    public async Task<List<(long Row, IList<object> Values)>?> ReadRowsAsync(string range)
    {
        if (!Owns(range)) return null;
        try { return await AgentBaserow.Instance.ReadRowsAsync(range); }
        catch { return null; }
    }

    /// <summary>Записывает строки в диапазон листа; true — если запись удалась.</summary>
    public async Task<bool> UpdateRangeAsync(string range, IList<object[]> rows)
    {
        if (!Owns(range)) return false;
        // Unlike the reads, write calls are not wrapped, so exceptions from AgentBaserow reach the
        // caller.
        return await AgentBaserow.Instance.UpdateRangeAsync(range, rows);
    }

    /// <summary>Точечное обновление ОДНОЙ ячейки по её A1-адресу.</summary>
    public async Task<bool> UpdateCellAsync(string a1, object value)
    {
        if (!Owns(a1)) return false;
        return await AgentBaserow.Instance.UpdateCellAsync(a1, value);
    }

    public void Dispose() { /* AgentBaserow — глобальный синглтон, закрывать его нельзя */ }
}
