using Dorvilor.Baserow;

namespace Lanmerex.Services;

/// <summary>
/// Подключение к Baserow (настройки из baserow.json: встроенный ресурс и файл рядом с программой).
/// Агент работает с листом «ID».
/// </summary>
public static class AgentBaserow
{
    /// <summary>
    /// Lazy builds the connection once, on the first read of Instance. If the factory throws, Lazy
    /// keeps that exception, and every later access rethrows it without reading the config again.
    /// </summary>
    private static readonly Lazy<BaserowSheets> _instance = new(() =>
    {
        // The error hook is assigned before the connection object is created.
        BaserowSheets.LogError = (what, ex) => LogService.Instance.Warn(ex == null ? what : $"{what}: {ex.Message}");
        var sheets = new BaserowSheets(BaserowSheets.Config.Load(
            typeof(AgentBaserow).Assembly.GetManifestResourceStream("Lanmerex.Resources.baserow.json"),
            Path.Combine(AppContext.BaseDirectory, "baserow.json")));
        if (sheets.BridgeEnabled) LogService.Instance.Info($"Обмен с MARS через Baserow ({sheets.Url})");
        return sheets;
    });

    public static BaserowSheets Instance => _instance.Value;

    /// <summary>Лист принадлежит Baserow-пути (есть в конфиге).</summary>
    public static bool Owns(string sheetOrRange) => Instance.Owns(sheetOrRange);
}
