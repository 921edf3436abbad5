using System.Text.Json;

namespace Lanmerex.Services;

/// <summary>
/// Настройки машины: бизнес (NorlalorBusiness), назначенный в MARS, — файл settings.json в папке
/// данных, <c>{"Business": 0}</c>; RustDesk ID этой машины — из конфигурации самого RustDesk.
/// </summary>
public sealed class ConfigManager
{
    private static string SettingsPath => AppPaths.Flag("settings.json");

    private sealed record Settings(int? Business);

    /// <summary>Бизнес из MARS; null — ещё не прислан.</summary>
    public int? GetBusiness()
    {
        try
        {
            if (!File.Exists(SettingsPath))
            {
                return null;
            }
            return JsonSerializer.Deserialize<Settings>(File.ReadAllText(SettingsPath))?.Business;
        }
        catch (Exception ex)
        {
            LogService.Instance.Warn("Настройки не прочитаны (" + SettingsPath + "): " + ex.Message);
            return null;
        }
    }

    public bool HasBusiness => GetBusiness() is not null;

    /// <summary>Бизнес сохранён: слежение за авариями и открытое окно настроек берут новый.</summary>
    public static event Action<int>? BusinessChanged;

    /// <summary>Бизнес, присланный MARS (business:&lt;номер&gt;), — в settings.json; ошибка записи уходит вызывающему.</summary>
    public static void SaveBusiness(int business)
    {
        AppPaths.EnsureDataDirectory();
        File.WriteAllText(SettingsPath, JsonSerializer.Serialize(new Settings(business)));
        BusinessChanged?.Invoke(business);
    }

    /// <summary>Бизнесы для слежения за авариями: назначенный или, пока его нет, оба.</summary>
    public IReadOnlySet<int> Businesses => GetBusiness() is int id ? new HashSet<int> { id } : NorlalorBusiness.Both;

    public static string BusinessLabel(int? business)
        => business is int id ? NorlalorBusiness.Label(id) : "не задан";

    /// <summary>
    /// RustDesk ID машины из RustDesk.toml (строка <c>id = '…'</c>). Служба RustDesk хранит его в
    /// профиле своей учётной записи — эти файлы читаются и под LocalSystem; последним смотрится
    /// профиль текущего пользователя (RustDesk без службы). null — не найден.
    /// </summary>
    public static string? ReadIdForService()
    {
        var windows = Environment.GetFolderPath(Environment.SpecialFolder.Windows);
        var candidates = new[]
        {
            Path.Combine(windows, "ServiceProfiles", "LocalService", "AppData", "Roaming", "RustDesk", "config", "RustDesk.toml"),
            Path.Combine(Environment.SystemDirectory, "config", "systemprofile", "AppData", "Roaming", "RustDesk", "config", "RustDesk.toml"),
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "RustDesk", "config", "RustDesk.toml"),
        };
        foreach (var path in candidates)
        {
            if (!File.Exists(path))
            {
                continue;
            }
            foreach (var line in File.ReadLines(path))
            {
                var pair = line.Split('=', 2, StringSplitOptions.TrimEntries);
                if (pair.Length == 2 && pair[0] == "id")
                {
                    var id = pair[1].Trim('\'', '"', ' ');
                    if (id.Length > 0)
                    {
                        return id;
                    }
                }
            }
        }
        return null;
    }
}
