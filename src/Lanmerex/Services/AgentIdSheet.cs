using Dorvilor.Baserow;

namespace Lanmerex.Services;

/// <summary>
/// Заливка данных агента в Baserow: ID/Время/Компьютер/Пользователь/ОС/Права/
/// Версия → лист «ID» (одна строка на ID, upsert).
/// </summary>
public sealed class AgentIdSheet : IDisposable
{
    private readonly LogService _log = LogService.Instance;
    private readonly SemaphoreSlim _upsertLock = new(1, 1);
    /// <summary>
    /// _cachedId is the ID that was last upserted, and _rowId is its Baserow row. Only
    /// UpsertByIdAsync sets both, and TouchHeartbeatAsync trusts them only when the ID matches.
    /// </summary>
    private string? _cachedId;
    private long? _rowId;

    private const string SheetName = "ID";

    /// <summary>Перечислен ли лист «ID» в конфиге Baserow. Если нет или конфиг не прочитался —
    /// предупреждение в журнал (только при смене текста).</summary>
    private bool Owns()
    {
        try
        {
            if (AgentBaserow.Owns(SheetName)) return true;
            _log.WarnIfChanged("agent-id-sheet",
                $"Лист «{SheetName}» не настроен в baserow.json (tables) — строка агента не пишется");
        }
        catch (Exception ex)
        {
            _log.WarnIfChanged("agent-id-sheet", "Настройки сервера MARS (baserow.json) не прочитались: " + ex.GetBaseException().Message);
        }
        return false;
    }

    /// <summary>Быстрая проверка связи с Baserow: подсчёт строк листа «ID» с таймаутом 15 с.</summary>
    public static async Task<(bool ok, string detail)> ProbeBaserowAsync()
    {
        try
        {
            var probe = AgentBaserow.Instance.CountAsync(SheetName);
            if (await Task.WhenAny(probe, Task.Delay(TimeSpan.FromSeconds(15))) != probe)
            {
                probe.ContinueWith(t => t.Exception,
                    TaskContinuationOptions.OnlyOnFaulted); // погасить unobserved-исключение брошенного пробника
                return (false, "нет ответа за 15 с");
            }
            // The probe has already finished, so awaiting it only rethrows its fault, which the
            // catch below turns into the detail text.
            await probe;
            return (true, "работает");
        }
        catch (Exception ex) { return (false, ex.GetBaseException().Message); }
    }

    /// <summary>Проверка без записи: лист «ID» настроен? сколько там машин? Строка агента не
    /// трогается. Возвращает готовое для строки состояния сообщение.</summary>
    public async Task<(bool ok, string message)> TestConnectionAsync()
    {
        if (!Owns()) return (false, "Сервер MARS не настроен (baserow.json, лист «ID») — агент не появится в MARS.");
        var url = AgentBaserow.Instance.Url;
        try
        {
            var count = await AgentBaserow.Instance.CountAsync(SheetName);
            var message = $"Подключено к серверу MARS ({url}). В листе «{SheetName}» машин: {count}.";
            _log.Info(message);
            return (true, message);
        }
        catch (Exception ex)
        {
            var message = $"Сервер MARS недоступен ({url}): {ex.Message}";
            _log.Error(message);
            return (false, message);
        }
    }

    /// <summary>Записать/обновить строку агента (upsert по ID) под блокировкой.</summary>
    public async Task<bool> UpsertByIdAsync(string id, string timestamp, string machine, string user,
        string os = "", string rights = "", string version = "")
    {
        if (!Owns()) return false;
        var conn = AgentBaserow.Instance;
        // Upserts run one at a time, so two overlapping calls cannot both miss the row and both
        // create one.
        await _upsertLock.WaitAsync();
        try
        {
            var fields = new Dictionary<string, string>
            {
                ["Время"] = timestamp, ["Компьютер"] = machine, ["Пользователь"] = user
            };
            if (!string.IsNullOrEmpty(os)) fields["ОС"] = os;
            if (!string.IsNullOrEmpty(rights)) fields["Права"] = rights;
            if (!string.IsNullOrEmpty(version)) fields["Версия"] = version;

            // Решение upsert'а — по состоянию листа, а не по кэшу: строку могли удалить,
            // пока сеть была недоступна, — тогда кэш врал бы о существовании.
            var existing = await conn.FindRowAsync(SheetName, SheetName, id);
            if (existing == null)
            {
                // The row number is the current row count plus one. For example, 12 rows gives
                // "13".
                fields["№"] = ((await conn.CountAsync(SheetName)) + 1).ToString();
                fields[SheetName] = id;                                       // первая ячейка — ключ
                _rowId = await conn.CreateRowAsync(SheetName, fields);       // уже с полными данными
                _cachedId = id;
                _log.Info($"ID {id}: добавлена строка на сервере MARS");
                return true;
            }
            _rowId = existing.Id;
            _cachedId = id;

            // Записываем только ячейки, реально отличающиеся от текущего состояния: повторный
            // запуск с теми же данными не касается строки вовсе.
            var headers = BaserowSheets.Schema[SheetName];
            // Every key in fields must appear in Schema["ID"]. Otherwise IndexOf returns -1, the
            // indexer throws, and the catch returns false.
            var changed = fields
                .Where(kv => existing.Cells[Array.IndexOf(headers, kv.Key)] != kv.Value)
                .ToDictionary(kv => kv.Key, kv => kv.Value);
            if (changed.Count > 0)
                await conn.UpdateRowAsync(SheetName, existing.Id, changed);
            return true;
        }
        catch (Exception ex)
        {
            _log.Error($"Запись на сервер MARS для id={id} не удалась", ex);
            return false;
        }
        finally { _upsertLock.Release(); }
    }

    /// <summary>Быстрый heartbeat: у известной строки обновить только ячейку
    /// «Время» — один короткий PATCH вместо count+find+полная запись. Если строки уже нет
    /// (удалили/переименовали) или кэша ещё нет — обычный полный upsert.</summary>
    public async Task<bool> TouchHeartbeatAsync(string id, string timestamp, string machine, string user)
    {
        if (!Owns()) return false;
        // The short path is taken only when the cached row belongs to this ID. Any other ID, or no
        // cache yet, goes to the full upsert.
        if (_cachedId == id && _rowId is long row)
        {
            try
            {
                await AgentBaserow.Instance.UpdateRowAsync(SheetName, row,
                    new Dictionary<string, string> { ["Время"] = timestamp });
                return true;
            }
            catch (BaserowException ex) when (ex.StatusCode is 400 or 404)
            {
                // A 400 or 404 means the row is gone. Dropping the row ID lets execution fall
                // through to the full upsert below, which looks the row up or creates it.
                _log.Warn($"Строка агента на сервере MARS не найдена ({ex.StatusCode}) — записываю заново");
                _rowId = null;
            }
            catch (Exception ex)
            {
                // Any other failure skips the full upsert too, so a network outage does not turn
                // every tick into a count+find round.
                _log.Warn($"Быстрая отметка связи не удалась ({ex.Message}) — пропускаю до следующего тика");
                return false;
            }
        }
        // os, rights and version are empty here, and empty values are never written, so the cells
        // already in the row keep their values.
        return await UpsertByIdAsync(id, timestamp, machine, user);
    }

    public void Dispose() => _upsertLock.Dispose();
}
