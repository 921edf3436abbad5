using System.Diagnostics;
using System.Text.Json;

namespace Lanmerex.Services;

/// <summary>
/// Ночное самообновление службой: в ночном окне при включённом AutoUpdate, один раз за ночь,
/// сверяет выпуски из листа MARS_Releases (Пакет, Версия, URL, SHA256; пакет — agentupdate,
/// kktmodule или scannermodule) с установленными версиями и ставит отличающиеся.
/// </summary>
public static class NightUpdate
{
    private const string ReleasesRange = "MARS_Releases!A2:D";
    /// <summary>Пауза после непрочитанного листа: служба тикает каждые несколько секунд.</summary>
    private static readonly TimeSpan RetryPause = TimeSpan.FromMinutes(10);
    private static DateTime _nextTryUtc = DateTime.MinValue;
    private static readonly LogService _log = LogService.Instance;

    /// <summary>Версия для сравнения: без пробелов, «v» и метки сборки «+…»; 1.2.3.0 — это 1.2.3.</summary>
    public static string Normalize(string? version)
    {
        var v = (version ?? "").Trim();
        var plus = v.IndexOf('+');
        if (plus >= 0) v = v[..plus].Trim();
        v = v.TrimStart('v', 'V');
        if (v.Split('.').Length == 4 && v.EndsWith(".0", StringComparison.Ordinal)) v = v[..^2];
        return v;
    }

    /// <summary>Версия установленного модуля ККТ (по сборке из module.json) или пустая строка.</summary>
    public static string InstalledKktModuleVersion()
    {
        try
        {
            // The same entry KktModuleLoader loads (without loading it); a blank one means its default dll.
            var manifest = JsonSerializer.Deserialize<KktModuleLoader.Manifest>(
                File.ReadAllText(KktModuleLoader.ManifestPath), new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
            var name = Path.GetFileName(manifest?.Entry?.Trim() ?? "");
            var dll = Path.Combine(KktModuleLoader.ModuleDir, name.Length > 0 ? name : "Lanmerex.Kkt.dll");
            return File.Exists(dll) ? Normalize(FileVersionInfo.GetVersionInfo(dll).ProductVersion) : "";
        }
        catch { return ""; }
    }

    /// <summary>
    /// Один шаг службы. <paramref name="install"/> (пакет, ссылка, sha256, версия) запускает установщик
    /// и возвращает null или причину неудачи. Итог ночи — в NightState (UpdateDoneFor, UpdateResult).
    /// </summary>
    public static async Task TickAsync(AgentSheets sheets, Func<AgentUpdate.Package, string, string, string, Task<string?>> install)
    {
        var settings = NightSettings.Load();
        if (!settings.AutoUpdate || settings.WindowAt(DateTime.Now) is not { } window) return;
        if (NightState.Load().UpdateDoneFor == window.Key || DateTime.UtcNow < _nextTryUtc) return;

        var rows = await sheets.ReadRangeAsync(ReleasesRange);
        if (rows == null)
        {
            // The night stays open, so KktNightService keeps waiting and a later tick tries again.
            _nextTryUtc = DateTime.UtcNow + RetryPause;
            _log.WarnIfChanged("night-update", $"Ночное обновление: лист MARS_Releases не прочитан — повторю через {RetryPause.TotalMinutes:0} мин");
            return;
        }

        var results = new List<string>();
        foreach (var row in rows)
        {
            string Cell(int i) => row.Count > i ? row[i]?.ToString()?.Trim() ?? "" : "";
            var package = AgentUpdate.ForCommand(Cell(0));
            var version = Normalize(Cell(1));
            if (package == null || version.Length == 0 || Cell(2).Length == 0) continue;
            var installed = InstalledVersionOf(package);
            if (installed == null || installed == version) continue;

            _log.Info($"Ночное обновление: {package.Title} {(installed.Length > 0 ? installed : "?")} → {version}");
            var failure = await install(package, Cell(2), Cell(3), version);
            results.Add($"{package.Title} {version}: " + (failure ?? "установщик запущен"));
        }

        var text = results.Count == 0 ? "обновлений нет" : string.Join("; ", results);
        NightState.Update(s =>
        {
            s.UpdateDoneFor = window.Key;
            s.UpdateResult = text;
        });
        _log.Info("Ночное обновление: " + text);
    }

    /// <summary>Установленная версия пакета; null — пакет здесь не обновляется (модуля нет или MARS его снял).</summary>
    private static string? InstalledVersionOf(AgentUpdate.Package package)
    {
        if (package == AgentUpdate.KktModule)
            return KktModuleLoader.IsInstalled && !ModuleRemoval.KktRemovedByMars ? InstalledKktModuleVersion() : null;
        if (package == AgentUpdate.ScannerModule)
            return ScannerModuleLoader.IsInstalled ? ScannerModuleLoader.InstalledVersion() : null;
        return Normalize(MarsBridge.AgentVersion);
    }
}
