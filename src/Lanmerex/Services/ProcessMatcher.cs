using System.Diagnostics;
using System.Text.RegularExpressions;

namespace Lanmerex.Services;

/// <summary>
/// Узнавание процессов по маске: маска — регулярное выражение по имени процесса
/// (имя файла без .exe), без учёта регистра; так заданы маски пакетов ККТ и кассы.
/// </summary>
public static class ProcessMatcher
{
    /// <summary>Подходит ли имя процесса под маску. Бросает, если процесс уже завершился.</summary>
    public static bool Matches(Process p, string mask)
        => Regex.IsMatch(p.ProcessName, mask, RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    /// <summary>Процесс для журнала: имя и заголовок окна, если оно есть («NorlalorCashier «Касса»»).</summary>
    public static string Describe(Process p)
    {
        try
        {
            var title = p.MainWindowTitle;
            return string.IsNullOrWhiteSpace(title) ? p.ProcessName : $"{p.ProcessName} «{title.Trim()}»";
        }
        catch
        {
            // процесс ушёл или нет доступа
            return "?";
        }
    }

    /// <summary>Полный путь к файлу процесса или null (нет доступа, процесс ушёл).</summary>
    public static string? TryGetExePath(Process p)
    {
        // Тот же запрос, что у ночного закрытия касс: минимальные права, работает и для чужих
        // 64-битных процессов, где MainModule бросает.
        try { return NightCashPrograms.TryGetImagePath(p.Id); }
        catch { return null; }
    }
}
