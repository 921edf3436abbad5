/*
 * Polls a status page on a timer and keeps the open incidents for Russia that touch the chosen
 * businesses. RefreshAsync first makes sure the id-to-text dictionaries from config.json are
 * loaded, then downloads state.json. It turns each event into a NorlalorIncident, filters it with
 * IsRelevant, sorts the list and publishes it as Active through Updated. Incident ids are
 * remembered between successful polls, so IncidentAppeared fires only for ids not present in the
 * previous poll, and never on the first one. NorlalorBusiness and NorlalorComment are small
 * helpers used by the incident model and by the filter.
 */
using System.Globalization;
using System.Net.Http;
using System.Text.Json;

namespace Lanmerex.Services;

/// <summary>Бизнес <c>businessIds</c> из status.dodois.io (берётся как есть, по состоянию на момент подключения).</summary>
public static class NorlalorBusiness
{
    public const int NorlalorPizza = 0;
    public const int Drinkit = 1;
    public const int Doner42 = 2;

    /// <summary>
    /// Ids are matched against the integers in an event's businessIds array; any other id still
    /// gets a label such as "бизнес 7" instead of failing.
    /// </summary>
    public static string Label(int id) => id switch
    {
        NorlalorPizza => "Додо Пицца",
        Drinkit => "Дринкит",
        Doner42 => "Донер 42",
        _ => $"бизнес {id}",
    };

    /// <summary>По умолчанию слежение идёт только за «Додо Пиццей» и «Дринкитом».</summary>
    public static IReadOnlySet<int> Both { get; } = new HashSet<int> { NorlalorPizza, Drinkit };
}

/// <summary>Комментарий Додо к инциденту (публикуется для клиентов статус-страницы).</summary>
public sealed record NorlalorComment(DateTime AtUtc, string Text)
{
    /// <summary>
    /// AtUtc comes from GetDate, which adjusts to UTC, so ToLocalTime shifts it by the machine's
    /// current offset.
    /// </summary>
    public DateTime AtLocal => AtUtc.ToLocalTime();
}

/// <summary>
/// Одно событие (инцидент/обслуживание) из state.json + его комментарии.
/// </summary>
public sealed class NorlalorIncident
{
    /// <summary>ID события в Додо — уникален, по нему понимаем «новое/то же самое».</summary>
    public long Id { get; init; }
    public string Title { get; init; } = "";
    public DateTime StartedAtUtc { get; init; }
    public DateTime UpdatedAtUtc { get; init; }
    /// <summary>
    /// EventType, EventStatus and SeverityLevel are raw ids from the event; GetInt leaves 0 when a
    /// field is missing or not an integer.
    /// </summary>
    public int EventType { get; init; }
    public int EventStatus { get; init; }
    public int SeverityLevel { get; init; }

    /// <summary>Человекочитаемые названия затронутых компонентов (из словаря <c>rootComponents</c>).</summary>
    public IReadOnlyList<string> Components { get; init; } = Array.Empty<string>();
    /// <summary>Затронутые бизнесы (из поля <c>businessIds</c> события).</summary>
    public IReadOnlyList<int> BusinessIds { get; init; } = Array.Empty<int>();

    /// <summary>
    /// Holds only comments with non-blank text, trimmed, in the order of the source array.
    /// </summary>
    public IReadOnlyList<NorlalorComment> Comments { get; init; } = Array.Empty<NorlalorComment>();

    /// <summary>
    /// StatusText and SeverityText are filled during parsing from the config dictionaries, with a
    /// numeric fallback such as "статус 3" for unknown ids.
    /// </summary>
    public string StatusText { get; init; } = "";
    public string SeverityText { get; init; } = "";
    public DateTime StartedAtLocal => StartedAtUtc.ToLocalTime();

    /// <summary>
    /// An empty list shows a dash rather than an empty cell.
    /// </summary>
    public string ComponentsText => Components.Count > 0 ? string.Join(", ", Components) : "—";
    public string BusinessesText => BusinessIds.Count > 0 ? string.Join(", ", BusinessIds.Select(NorlalorBusiness.Label)) : "—";

    /// <summary>Цвет полоски по серьёзности: 1 — красный … 4 — голубой.</summary>
    public string SeverityColor => SeverityLevel switch
    {
        1 => "#EF4444",
        2 => "#F97316",
        3 => "#F59E0B",
        4 => "#38BDF8",
        _ => "#64748B",
    };

    /// <summary>Сколько инциденту с момента появления на сайте — чтобы забытый открытым не выглядел свежим.</summary>
    public string AgeText
    {
        get
        {
            // MinValue means startedAt was missing or unparsable, so no age is shown.
            if (StartedAtUtc == DateTime.MinValue) return "";
            var age = DateTime.UtcNow - StartedAtUtc;
            // A negative age happens when startedAt is ahead of the local clock.
            if (age < TimeSpan.Zero) return "только что";
            if (age.TotalMinutes < 1) return "меньше минуты назад";
            // Minutes are truncated, not rounded; 45.7 minutes gives "45 мин назад".
            if (age.TotalHours < 1) return $"{(int)age.TotalMinutes} мин назад";
            // For example, 90 minutes gives "1 ч 30 мин назад", because age.Minutes is what is left
            // after the whole hours.
            if (age.TotalDays < 1) return $"{(int)age.TotalHours} ч {age.Minutes} мин назад";
            // Whole days are truncated; 50 hours gives "2 дн назад".
            return $"{(int)age.TotalDays} дн назад";
        }
    }
}

/// <summary>
/// Слежение за авариями Додо: берет все незакрытые инциденты по России
/// и оставляет те, где среди <c>businessIds</c> есть хотя бы один из выбранных бизнесов.
/// <para>
/// <c>eventType = 1</c> — инцидент; остальные типы событий пропускаются.
/// </para>
/// </summary>
public sealed class NorlalorStatusService : IDisposable
{
    /// <summary>
    /// Only the file names after the last slash are used by Address; the host part is replaced by
    /// SiteUrl.
    /// </summary>
    public const string StateUrl = "https://status.dodois.io/state.json";
    public const string ConfigUrl = "https://status.dodois.io/config.json";
    /// <summary>Для кнопки «Открыть статус Додо» — история событий, а не состояние сервиса.</summary>
    public const string PageUrl = "https://status.dodois.io/#/events-history";
    /// <summary>
    /// Matched against the integers in an event's countryIds array.
    /// </summary>
    public const int CountryRussia = 643;
    public const int EventTypeIncident = 1;

    /// <summary>
    /// One client serves every poll with a 20-second timeout, and it is disposed in Dispose.
    /// </summary>
    private readonly HttpClient _http;
    private System.Threading.Timer? _timer;
    /// <summary>
    /// 0 when idle and 1 while a refresh runs; switched only through Interlocked so overlapping
    /// timer ticks cannot both proceed.
    /// </summary>
    private int _running;
    /// <summary>
    /// Set only at the end of a successful poll, so a failed first poll still suppresses
    /// notifications on the next one.
    /// </summary>
    private bool _firstPollDone;
    private readonly HashSet<long> _seen = new();

    private static readonly TimeSpan DictionaryTtl = TimeSpan.FromHours(6);
    /// <summary>
    /// An empty _components dictionary is treated as "not loaded" by EnsureDictionariesAsync.
    /// </summary>
    private Dictionary<int, string> _components = new();
    private Dictionary<int, string> _statuses = new();
    private Dictionary<int, string> _severities = new();
    private DateTime _dictionariesLoadedUtc = DateTime.MinValue;

    public event Action<IReadOnlyList<NorlalorIncident>>? Updated;
    /// <summary>Появилась новая авария — на первой проверке ничего не шлем.</summary>
    public event Action<NorlalorIncident>? IncidentAppeared;

    /// <summary>Бизнесы, за которыми следим. По умолчанию — «Додо Пицца» и «Дринкит».</summary>
    public IReadOnlySet<int> Businesses { get; set; } = NorlalorBusiness.Both;

    /// <summary>
    /// Адрес статус-страницы: state.json и config.json берутся от него. По умолчанию — сайт Додо
    /// (StateUrl/ConfigUrl); NorlalorStatusUrl в appsettings.json рядом с программой его заменяет
    /// (свой сервер, проверка на 127.0.0.1).
    /// </summary>
    public string SiteUrl { get; set; } = ReadSiteUrl();

    public IReadOnlyList<NorlalorIncident> Active { get; private set; } = Array.Empty<NorlalorIncident>();
    public DateTime? LastSuccessLocal { get; private set; }
    public string? LastError { get; private set; }

    public NorlalorStatusService()
    {
        _http = new HttpClient { Timeout = TimeSpan.FromSeconds(20) };
        _http.DefaultRequestHeaders.UserAgent.ParseAdd("Lanmerex-NorlalorStatus/1.0");
    }

    public void Start(TimeSpan period)
    {
        _timer?.Dispose();
        // The first poll runs after 2 seconds, then every period; calling Start again disposes the
        // previous timer first.
        _timer = new System.Threading.Timer(async _ => await RefreshAsync(), null, TimeSpan.FromSeconds(2), period);
    }

    /// <summary>Возвращает false, если предыдущая проверка еще не завершилась.</summary>
    public async Task<bool> RefreshAsync()
    {
        // Exchange returns the previous value, so 1 means another refresh already holds the flag.
        if (Interlocked.Exchange(ref _running, 1) == 1) return false;
        try
        {
            // Parse needs these dictionaries for names, so they load first; if config.json fails,
            // the whole poll fails through the catch.
            await EnsureDictionariesAsync();

            using var doc = await GetJsonAsync(Address(StateUrl));
            // This path returns without raising Updated and leaves Active unchanged.
            if (!doc.RootElement.TryGetProperty("events", out var events) || events.ValueKind != JsonValueKind.Array)
            {
                LastError = "В state.json нет списка событий";
                return false;
            }

            var list = new List<NorlalorIncident>();
            foreach (var e in events.EnumerateArray())
            {
                // Parse returns null for events without a numeric id.
                var incident = Parse(e);
                if (incident != null && IsRelevant(e, incident))
                    list.Add(incident);
            }
            // Жесткие проблемы — выше, остальное хронологически (новое сверху).
            list.Sort((a, b) => a.SeverityLevel == b.SeverityLevel
                ? b.StartedAtUtc.CompareTo(a.StartedAtUtc)
                : a.SeverityLevel.CompareTo(b.SeverityLevel));
            // At this point the list is ordered by SeverityLevel ascending, so level 1 comes
            // first; ties go newest StartedAtUtc first, so level-3 incidents from 10:00 and 12:00
            // list as 12:00, then 10:00.
            Active = list;
            LastError = null;
            LastSuccessLocal = DateTime.Now;

            // Новенькие — только после первого опроса.
            foreach (var incident in list)
            {
                // HashSet.Add is true only for an id not seen before; on the first poll every id
                // is added but nothing is announced.
                if (_seen.Add(incident.Id) && _firstPollDone)
                    IncidentAppeared?.Invoke(incident);
            }

            // «Знакомство» держим только по действующим — иначе множество растёт бесконечно.
            var stillActive = list.Select(i => i.Id).ToHashSet();
            // After pruning, an incident that drops out of the list and returns with the same id
            // is announced again.
            _seen.RemoveWhere(id => !stillActive.Contains(id));
            _firstPollDone = true;
            Updated?.Invoke(list);
            return true;
        }
        catch (Exception ex)
        {
            LastError = ex.Message;
            // Subscribers get the previous list on failure, so they can show LastError next to the
            // last known data.
            Updated?.Invoke(Active);
            return false;
        }
        finally
        {
            // The flag is reset in finally, so an exception does not block later polls.
            Interlocked.Exchange(ref _running, 0);
        }
    }

    // --- разбор ---------------------------------------------------------

    /// <summary>Только незакрытые инциденты по России, затрагивающие выбранные бизнесы.</summary>
    private bool IsRelevant(JsonElement raw, NorlalorIncident incident)
    {
        if (incident.EventType != EventTypeIncident) return false;
        // HasValue treats an empty string as no value, so "completedAt": "" still counts as open.
        if (HasValue(raw, "completedAt")) return false;           // закрытые события
        if (!Contains(raw, "countryIds", CountryRussia)) return false;
        // At least one business must overlap; an event with an empty businessIds array is dropped.
        if (!incident.BusinessIds.Any(Businesses.Contains)) return false;
        return true;
    }

    private NorlalorIncident? Parse(JsonElement e)
    {
        // The id must be a JSON number that fits in a long; otherwise the event is skipped.
        if (!e.TryGetProperty("id", out var idEl) || idEl.ValueKind != JsonValueKind.Number || !idEl.TryGetInt64(out var id))
            return null;

        var status = GetInt(e, "eventStatus");
        var severity = GetInt(e, "severityLevel");

        var components = new List<string>();
        // Component ids missing from the dictionary are skipped, so ComponentsText can be a dash
        // even when ids were sent.
        if (e.TryGetProperty("rootComponentIds", out var comps) && comps.ValueKind == JsonValueKind.Array)
            foreach (var c in comps.EnumerateArray())
                if (TryInt(c, out var cid) && _components.TryGetValue(cid, out var cname)) components.Add(cname);

        var businessIds = new List<int>();
        if (e.TryGetProperty("businessIds", out var bids) && bids.ValueKind == JsonValueKind.Array)
            foreach (var b in bids.EnumerateArray())
                if (TryInt(b, out var bid)) businessIds.Add(bid);

        var comments = new List<NorlalorComment>();
        if (e.TryGetProperty("commentaries", out var coms) && coms.ValueKind == JsonValueKind.Array)
            foreach (var c in coms.EnumerateArray())
            {
                // The comment date is taken from updatedAt and becomes MinValue when that field is
                // absent.
                var text = Localized(c, "text");
                if (!string.IsNullOrWhiteSpace(text))
                    comments.Add(new NorlalorComment(GetDate(c, "updatedAt"), text.Trim()));
            }

        return new NorlalorIncident
        {
            Id = id,
            Title = Localized(e, "title"),
            StartedAtUtc = GetDate(e, "startedAt"),
            UpdatedAtUtc = GetDate(e, "updatedAt"),
            EventType = GetInt(e, "eventType"),
            EventStatus = status,
            SeverityLevel = severity,
            StatusText = _statuses.TryGetValue(status, out var st) ? st : $"статус {status}",
            SeverityText = _severities.TryGetValue(severity, out var sv) ? sv : $"уровень {severity}",
            Components = components,
            BusinessIds = businessIds,
            Comments = comments,
        };
    }

    private async Task EnsureDictionariesAsync()
    {
        // Reload when nothing is loaded or the data is older than six hours; if config.json has no
        // rootComponents, it is fetched on every poll.
        if (_components.Count > 0 && DateTime.UtcNow - _dictionariesLoadedUtc < DictionaryTtl) return;
        // The fields are replaced only after the download and parse succeed; on an exception the
        // old dictionaries and timestamp stay in place.
        using var doc = await GetJsonAsync(Address(ConfigUrl));
        _components = ReadDictionary(doc.RootElement, "rootComponents");
        _statuses = ReadDictionary(doc.RootElement, "eventStatuses");
        _severities = ReadDictionary(doc.RootElement, "severityLevels");
        _dictionariesLoadedUtc = DateTime.UtcNow;
    }

    private static Dictionary<int, string> ReadDictionary(JsonElement root, string property)
    {
        var dict = new Dictionary<int, string>();
        if (!root.TryGetProperty(property, out var list) || list.ValueKind != JsonValueKind.Array)
            return dict;
        foreach (var item in list.EnumerateArray())
            if (item.TryGetProperty("id", out var idEl) && TryInt(idEl, out var id))
            {
                var text = Localized(item, "text");
                // Entries with empty text are skipped, and a repeated id keeps the last text.
                if (!string.IsNullOrEmpty(text)) dict[id] = text;
            }
        return dict;
    }

    /// <summary>
    /// <c>{ "ru": "...", "en": "..." }</c> — берем русский, английский как запасной.
    /// Иногда сюда приходит просто строка.
    /// </summary>
    private static string Localized(JsonElement parent, string property)
    {
        if (!parent.TryGetProperty(property, out var el)) return "";
        if (el.ValueKind == JsonValueKind.String) return el.GetString() ?? "";
        if (el.ValueKind != JsonValueKind.Object) return "";
        // Russian comes first; a blank "ru" falls through to "en", so { "ru": "", "en": "Outage" }
        // gives "Outage".
        foreach (var lang in new[] { "ru", "en" })
            if (el.TryGetProperty(lang, out var val) && val.ValueKind == JsonValueKind.String)
            {
                var text = val.GetString();
                if (!string.IsNullOrWhiteSpace(text)) return text;
            }
        return "";
    }

    private static bool TryInt(JsonElement el, out int value)
    {
        // TryGetInt32 fails for fractions or values outside int range, and the result is then 0.
        if (el.ValueKind == JsonValueKind.Number && el.TryGetInt32(out value)) return true;
        value = 0;
        return false;
    }

    private static int GetInt(JsonElement parent, string property) =>
        parent.TryGetProperty(property, out var el) && TryInt(el, out var v) ? v : 0;

    private static DateTime GetDate(JsonElement parent, string property)
    {
        // Strings without an offset are read as UTC, and strings with one are converted, so
        // 12:00+03:00 becomes 09:00 UTC.
        if (parent.TryGetProperty(property, out var el) && el.ValueKind == JsonValueKind.String
            && DateTime.TryParse(el.GetString(), null,
                DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var dt))
            return dt;
        return DateTime.MinValue;
    }

    /// <summary>
    /// Numbers, objects and non-empty strings all count as a value; only absence, null or "" do
    /// not.
    /// </summary>
    private static bool HasValue(JsonElement parent, string property) =>
        parent.TryGetProperty(property, out var el) && el.ValueKind != JsonValueKind.Null
        && !(el.ValueKind == JsonValueKind.String && string.IsNullOrEmpty(el.GetString()));

    private static bool Contains(JsonElement parent, string property, int value)
    {
        if (!parent.TryGetProperty(property, out var list) || list.ValueKind != JsonValueKind.Array) return false;
        foreach (var item in list.EnumerateArray())
            if (TryInt(item, out var v) && v == value) return true;
        return false;
    }

    /// <summary>Тот же файл, что по адресу сайта Додо, но от <see cref="SiteUrl"/>.</summary>
    private string Address(string defaultUrl) =>
        SiteUrl.TrimEnd('/') + defaultUrl[defaultUrl.LastIndexOf('/')..];

    private static string ReadSiteUrl()
    {
        try
        {
            var path = Path.Combine(AppContext.BaseDirectory, "appsettings.json");
            if (File.Exists(path))
            {
                using var doc = JsonDocument.Parse(File.ReadAllText(path),
                    new JsonDocumentOptions { CommentHandling = JsonCommentHandling.Skip, AllowTrailingCommas = true });
                // A value that is not a string throws in GetString, and the catch falls back to
                // the default.
                if (doc.RootElement.TryGetProperty("NorlalorStatusUrl", out var url) && url.GetString() is { Length: > 0 } text)
                    return text;
            }
        }
        catch { /* настройка необязательна; остаётся сайт Додо */ }
        return StateUrl[..StateUrl.LastIndexOf('/')];
    }

    private async Task<JsonDocument> GetJsonAsync(string url)
    {
        using var request = new HttpRequestMessage(HttpMethod.Get, url);
        // Состояние нужно свежее — поэтому без кэширования.
        request.Headers.CacheControl = new System.Net.Http.Headers.CacheControlHeaderValue { NoCache = true };
        using var response = await _http.SendAsync(request);
        // A non-success status throws here, and RefreshAsync turns it into LastError.
        response.EnsureSuccessStatusCode();
        await using var stream = await response.Content.ReadAsStreamAsync();
        // The caller owns the returned document and disposes it with using.
        return await JsonDocument.ParseAsync(stream);
    }

    public void Dispose()
    {
        _timer?.Dispose();
        _http.Dispose();
    }
}
