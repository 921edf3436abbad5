using System.Text;

namespace Lanmerex.Services;

/// <summary>
/// Починка фоновой музыки Fonmix: пакетный файл в сеансе пользователя закрывает плеер,
/// по желанию чистит его кеш и запускает плеер снова. Команда: <c>fonmix:repair[|cache=1]</c>.
/// </summary>
public sealed class FonmixRepairService
{
    /// <summary>Сколько ждать итога пакетного файла.</summary>
    private static readonly TimeSpan ResultWait = TimeSpan.FromSeconds(60);

    private readonly LogService _log = LogService.Instance;

    /// <summary>"repair" — false, "repair|cache=1" — true, иначе null.</summary>
    public static bool? ParseResetCache(string arg)
    {
        var parts = (arg ?? "").Split('|', StringSplitOptions.TrimEntries);
        if (!parts[0].Equals("repair", StringComparison.OrdinalIgnoreCase)) return null;
        if (parts.Length == 1) return false;
        return parts.Length == 2 && parts[1].Equals("cache=1", StringComparison.OrdinalIgnoreCase) ? true : null;
    }

    /// <summary>
    /// Пишет пакетный файл и отдаёт его <paramref name="runBatchInUserSession"/> (null — запущен,
    /// иначе причина отказа); затем ждёт итог, который файл оставляет в папке данных.
    /// </summary>
    public async Task<(bool Ok, string Answer)> RepairAsync(bool resetCache, Func<string, string?> runBatchInUserSession,
        Func<string, Task> progress)
    {
        // The batch runs as the user, so it must sit where users can read but not change it; the
        // result file goes to the shared data folder, which users may write.
        var folder = AppPaths.TryGetSecureDirectory("fonmix", out _) ?? AppPaths.DataDirectory;
        AppPaths.EnsureDataDirectory();
        var batch = Path.Combine(folder, "fonmix-repair.cmd");
        var result = AppPaths.Flag("fonmix-repair.result");
        File.Delete(result);
        File.WriteAllText(batch, BatchText(resetCache, result), Encoding.ASCII);

        await progress("Fonmix: перезапускаю плеер" + (resetCache ? " со сбросом кеша" : "") + "…");
        var error = runBatchInUserSession(batch);
        if (error != null) return (false, "Ошибка: починка Fonmix не запущена — " + error);

        var until = DateTime.UtcNow + ResultWait;
        while (DateTime.UtcNow < until)
        {
            await Task.Delay(TimeSpan.FromSeconds(2));
            if (!File.Exists(result)) continue;
            var text = (await File.ReadAllTextAsync(result)).Trim();
            _log.Info("Починка Fonmix: " + text);
            return text switch
            {
                "started" => (true, "Fonmix перезапущен" + (resetCache ? ", кеш очищен" : "")),
                "noexe" => (false, "Ошибка: плеер Fonmix на кассе не найден — закрыт" + (resetCache ? ", кеш очищен" : "") +
                                   ", но запустить нечего. Проверьте установку по RustDesk"),
                _ => (false, "Ошибка: починка Fonmix вернула «" + text + "»"),
            };
        }
        return (false, $"Ошибка: починка Fonmix запущена, но итога нет за {ResultWait.TotalSeconds:0} с");
    }

    /// <summary>
    /// Текст пакетного файла: только ASCII, пути пользователя — через его переменные среды.
    /// Путь плеера берётся у работающего процесса, иначе ищется в обычных папках установки.
    /// </summary>
    private static string BatchText(bool resetCache, string result) => string.Join("\r\n",
        "@echo off",
        "setlocal",
        "set \"EXE=\"",
        "for /f \"usebackq delims=\" %%P in (`powershell -NoProfile -NonInteractive -Command \"(Get-Process -Name 'fonmix*' -ErrorAction SilentlyContinue | Where-Object Path | Select-Object -First 1).Path\"`) do set \"EXE=%%P\"",
        "if not defined EXE for %%D in (\"%LOCALAPPDATA%\\Programs\\Fonmix\" \"%ProgramFiles%\\Fonmix\" \"%ProgramFiles(x86)%\\Fonmix\") do if exist \"%%~D\\Fonmix.exe\" set \"EXE=%%~D\\Fonmix.exe\"",
        "taskkill /f /t /im \"fonmix*\" >nul 2>&1",
        // A pause that works without a console input, unlike timeout.
        "ping -n 4 127.0.0.1 >nul",
        resetCache
            ? "rmdir /s /q \"%APPDATA%\\Fonmix\\Cache\" >nul 2>&1 & rmdir /s /q \"%LOCALAPPDATA%\\Fonmix\\Cache\" >nul 2>&1"
            : "rem cache kept",
        $"if not defined EXE (>\"{result}\" echo noexe& exit /b 1)",
        "start \"\" \"%EXE%\"",
        $">\"{result}\" echo started",
        "");
}
