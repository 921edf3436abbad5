using System.IO;
using System.Net.Http;
using System.Globalization;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Dorvilor.Baserow
{
    /// <summary>
    /// Листы MARS в базе Baserow (REST API, user_field_names=true, заголовок Authorization: Token).
    /// Адреса — как у таблиц A1: строка 1 листа — заголовок, строка r ≥ 2 — (r−2)-я строка таблицы
    /// в порядке Baserow, буква столбца k — поле Schema[лист][k]. Формы: «ID», «MARS_Commands!A2:F»,
    /// «…!E7», «…!D7:D7», «…!B7:C7». Ответ не 2xx — <see cref="BaserowException"/>.
    /// </summary>
    public sealed class BaserowSheets
    {
        /// <summary>Настройки из baserow.json: {"url": "...", "token": "...", "tables": {"ID": 2, ...}}.</summary>
        public sealed class Config
        {
            [JsonPropertyName("url")] public string? Url { get; set; }
            [JsonPropertyName("token")] public string? Token { get; set; }
            [JsonPropertyName("tables")] public Dictionary<string, long>? Tables { get; set; }

            /// <summary>
            /// Файл <paramref name="path"/> (рядом с программой), если он есть, целиком заменяет
            /// встроенный ресурс. Нет ни того, ни другого — «не настроено»; испорченный файл — исключение.
            /// </summary>
            public static Config Load(Stream? embedded, string path)
            {
                using (embedded)
                {
                    if (File.Exists(path))
                    {
                        using var file = File.OpenRead(path);
                        return JsonSerializer.Deserialize<Config>(file) ?? new Config();
                    }
                    return embedded == null ? new Config() : JsonSerializer.Deserialize<Config>(embedded) ?? new Config();
                }
            }
        }

        /// <summary>Поля таблиц по столбцам листа (A, B, …). Первая ячейка «ID» — ключ строки агента.</summary>
        public static IReadOnlyDictionary<string, string[]> Schema { get; } = new Dictionary<string, string[]>
        {
            ["MARS_Commands"] = new[] { "Время", "Компьютер", "Команда", "Отметка", "Ответ", "ID" },
            ["ID"] = new[] { "ID", "№", "Время", "Компьютер", "Пользователь", "ОС", "Права", "Версия" },
            ["MARS_Releases"] = new[] { "Пакет", "Версия", "URL", "SHA256" },
        };

        /// <summary>Куда сообщать о сбоях запросов (запрос, исключение или null).</summary>
        public static Action<string, Exception?>? LogError { get; set; }

        /// <summary>Строка таблицы: id в Baserow и ячейки в порядке Schema.</summary>
        public sealed record FoundRow(long Id, string[] Cells);

        private readonly HttpClient _http = new();
        private readonly Dictionary<string, long> _tables;
        /// <summary>
        /// Ids of each sheet's rows from its last open listing (the poll's «A2:F»). Bounded reads and
        /// writes address a row number through it, so the row the poll handed out stays that row even
        /// if rows above it were deleted since.
        /// </summary>
        private readonly Dictionary<string, long[]> _ids = new();

        public BaserowSheets(Config config)
        {
            _tables = config.Tables ?? new Dictionary<string, long>();
            Url = (config.Url ?? "").Trim().TrimEnd('/');
            BridgeEnabled = Url.Length > 0 && !string.IsNullOrWhiteSpace(config.Token);
            if (!BridgeEnabled) return;
            _http.BaseAddress = new Uri(Url + "/");
            _http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Token", config.Token!.Trim());
        }

        /// <summary>Адрес и токен заданы.</summary>
        public bool BridgeEnabled { get; }

        /// <summary>Адрес сервера (без токена).</summary>
        public string Url { get; }

        /// <summary>Имя листа из адреса «Лист!A1:B2».</summary>
        public static string SheetOf(string sheetOrRange)
        {
            var s = sheetOrRange ?? "";
            var bang = s.IndexOf('!');
            return (bang < 0 ? s : s.Substring(0, bang)).Trim();
        }

        /// <summary>Лист есть в tables настроенного baserow.json.</summary>
        public bool Owns(string sheetOrRange) => BridgeEnabled && _tables.ContainsKey(SheetOf(sheetOrRange));

        /// <summary>Таблицы заводятся в самом Baserow; здесь заголовок листа — его схема, с ней и сверяем.</summary>
        public void EnsureSheetWithHeader(string sheet, string[] header)
        {
            if (!Schema.TryGetValue(SheetOf(sheet), out var fields) || !fields.SequenceEqual(header))
                LogError?.Invoke($"Baserow: заголовок листа «{sheet}» не совпадает со схемой ({string.Join(", ", header)})", null);
        }

        /// <summary>Дописывает строки (значения по столбцам с A); возвращает число добавленных.</summary>
        public async Task<int> AppendRowsAsync(string sheet, IEnumerable<object[]> rows)
        {
            var added = 0;
            foreach (var row in rows)
            {
                await CreateRowAsync(sheet, Fields(SheetOf(sheet), 0, row));
                added++;
            }
            return added;
        }

        public async Task<IList<IList<object>>> ReadRangeAsync(string range)
        {
            var (sheet, col1, col2, row1, _) = Parse(range);
            var result = (await ReadRowsAsync(range)).Select(r => r.Values).ToList();
            if (row1 == 1) result.Insert(0, Slice(Schema[sheet], col1, col2));
            return result;
        }

        /// <summary>
        /// Строки таблицы из диапазона (без заголовка) с их id в Baserow. Открытый диапазон («A2:F», «ID»)
        /// нумерует строки листа заново; ограниченный («D7:D7») находит их по id из той нумерации,
        /// удалённой строки в ответе нет.
        /// </summary>
        public async Task<List<(long Row, IList<object> Values)>> ReadRowsAsync(string range)
        {
            var (sheet, col1, col2, row1, row2) = Parse(range);
            var first = Math.Max(row1, 2);
            var rows = await ListAsync(sheet);
            IEnumerable<FoundRow?> numbered = rows;
            lock (_ids)
                if (row2 == int.MaxValue) _ids[sheet] = rows.Select(r => r.Id).ToArray();
                else if (_ids.TryGetValue(sheet, out var known))
                {
                    // By id, not a scan per row: the sheet is shared by every desk and keeps growing.
                    var byId = rows.ToDictionary(r => r.Id);
                    numbered = known.Select(id => byId.GetValueOrDefault(id)).Concat(rows.Skip(known.Length));
                }
            return numbered.Skip(first - 2).Take(row2 - first + 1).OfType<FoundRow>()
                .Select(r => (r.Id, Slice(r.Cells, col1, col2))).ToList();
        }

        /// <summary>Записывает строки с левого верхнего угла диапазона; false — такой строки в таблице нет.</summary>
        public async Task<bool> UpdateRangeAsync(string range, IList<object[]> rows)
        {
            var (sheet, col1, _, row1, _) = Parse(range);
            for (var i = 0; i < rows.Count; i++)
            {
                if (await RowIdAsync(sheet, row1 + i) is not long id)
                {
                    LogError?.Invoke($"Baserow: в листе «{sheet}» нет строки {row1 + i}", null);
                    return false;
                }
                await UpdateRowAsync(sheet, id, Fields(sheet, col1, rows[i]));
            }
            return true;
        }

        public Task<bool> UpdateCellAsync(string a1, object value) => UpdateRangeAsync(a1, new[] { new[] { value } });

        /// <summary>Число строк таблицы (без заголовка).</summary>
        public async Task<int> CountAsync(string sheet) =>
            (await SendAsync(HttpMethod.Get, SheetOf(sheet), "?page=1&size=1")).GetProperty("count").GetInt32();

        /// <summary>Первая строка, где поле <paramref name="column"/> равно <paramref name="value"/>, или null.</summary>
        public async Task<FoundRow?> FindRowAsync(string sheet, string column, string value)
        {
            var index = Array.IndexOf(Schema[SheetOf(sheet)], column);
            return (await ListAsync(SheetOf(sheet))).FirstOrDefault(r => r.Cells[index] == value);
        }

        /// <summary>Новая строка с полями по именам; возвращает её id.</summary>
        public async Task<long> CreateRowAsync(string sheet, IReadOnlyDictionary<string, string> fields) =>
            (await SendAsync(HttpMethod.Post, SheetOf(sheet), "", fields)).GetProperty("id").GetInt64();

        /// <summary>Одним PATCH меняет только переданные поля строки.</summary>
        public async Task UpdateRowAsync(string sheet, long rowId, IReadOnlyDictionary<string, string> fields) =>
            await SendAsync(HttpMethod.Patch, SheetOf(sheet), rowId + "/", fields);

        /// <summary>(лист, первый и последний столбец, первая и последняя строка); без строки — до конца.</summary>
        private static (string Sheet, int Col1, int Col2, int Row1, int Row2) Parse(string range)
        {
            var sheet = SheetOf(range);
            var last = Schema[sheet].Length - 1;
            var bang = range.IndexOf('!');
            if (bang < 0) return (sheet, 0, last, 1, int.MaxValue);
            var parts = range.Substring(bang + 1).Split(':');
            var (col1, row1) = Cell(parts[0]);
            var (col2, row2) = parts.Length > 1 ? Cell(parts[1]) : (col1, row1);
            return (sheet, Math.Max(col1, 0), col2 < 0 ? last : Math.Min(col2, last), row1 ?? 1, row2 ?? int.MaxValue);

            static (int Col, int? Row) Cell(string a1)
            {
                a1 = a1.Trim().Replace("$", "");
                int i = 0, col = 0;
                for (; i < a1.Length && char.IsLetter(a1[i]); i++) col = col * 26 + char.ToUpperInvariant(a1[i]) - 'A' + 1;
                return (col - 1, i < a1.Length ? int.Parse(a1.Substring(i), CultureInfo.InvariantCulture) : null);
            }
        }

        private static IList<object> Slice(string[] cells, int col1, int col2) =>
            cells.Skip(col1).Take(col2 - col1 + 1).Cast<object>().ToList();

        /// <summary>Значения по столбцам с <paramref name="col1"/> → поля схемы.</summary>
        private static Dictionary<string, string> Fields(string sheet, int col1, object[] values)
        {
            var headers = Schema[sheet];
            var fields = new Dictionary<string, string>();
            for (var j = 0; j < values.Length && col1 + j < headers.Length; j++)
                fields[headers[col1 + j]] = Convert.ToString(values[j], CultureInfo.InvariantCulture) ?? "";
            return fields;
        }

        /// <summary>Id строки листа с номером <paramref name="num"/>: из последнего открытого чтения листа, иначе читает заново.</summary>
        private async Task<long?> RowIdAsync(string sheet, int num)
        {
            if (num < 2) return null;
            lock (_ids)
                if (_ids.TryGetValue(sheet, out var known) && num - 2 < known.Length) return known[num - 2];
            var rows = await ListAsync(sheet);
            return num - 2 < rows.Count ? rows[num - 2].Id : null;
        }

        /// <summary>Все строки таблицы, по страницам.</summary>
        private async Task<List<FoundRow>> ListAsync(string sheet)
        {
            var headers = Schema[sheet];
            var rows = new List<FoundRow>();
            for (var page = 1; ; page++)
            {
                var json = await SendAsync(HttpMethod.Get, sheet, $"?page={page}&size=200");
                foreach (var r in json.GetProperty("results").EnumerateArray())
                    rows.Add(new FoundRow(r.GetProperty("id").GetInt64(), headers.Select(h => Text(r, h)).ToArray()));
                if (!json.TryGetProperty("next", out var next) || next.ValueKind == JsonValueKind.Null) break;
            }
            return rows;
        }

        private static string Text(JsonElement row, string field) =>
            !row.TryGetProperty(field, out var v) ? ""
            : v.ValueKind switch { JsonValueKind.String => v.GetString()!, JsonValueKind.Null => "", _ => v.GetRawText() };

        private async Task<JsonElement> SendAsync(HttpMethod method, string sheet, string tail, object? body = null)
        {
            if (!Owns(sheet)) throw new InvalidOperationException($"Лист «{sheet}» не настроен в baserow.json (tables)");
            var path = $"api/database/rows/table/{_tables[sheet]}/{tail}{(tail.Contains('?') ? "&" : "?")}user_field_names=true";
            try
            {
                using var request = new HttpRequestMessage(method, path);
                if (body != null) request.Content = JsonContent.Create(body);
                using var response = await _http.SendAsync(request);
                var text = await response.Content.ReadAsStringAsync();
                if (!response.IsSuccessStatusCode)
                    throw new BaserowException((int)response.StatusCode, $"Baserow ответил {(int)response.StatusCode}: {Detail(text)}");
                if (text.Length == 0) return default;
                using var doc = JsonDocument.Parse(text);
                return doc.RootElement.Clone();
            }
            catch (Exception ex)
            {
                LogError?.Invoke($"Baserow: {method} {path} не удался", ex);
                throw;
            }
        }

        /// <summary>Текст ошибки из ответа Baserow {"error": …, "detail": …}.</summary>
        private static string Detail(string body)
        {
            try
            {
                using var doc = JsonDocument.Parse(body);
                return doc.RootElement.TryGetProperty("detail", out var d) ? d.ToString() : body;
            }
            catch (JsonException) { return body; }
        }
    }
}
