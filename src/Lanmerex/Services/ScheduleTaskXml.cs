using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Text.RegularExpressions;

namespace Lanmerex.Services;

/// <summary>Общие помощники сверки задач планировщика: разбор шаблона имени, команда из XML задачи
/// и проверка, не запускает ли задача другую копию exe агента.</summary>
internal static class ScheduleTaskXml
{
    /// <summary>Шаблон имени `[prefix](reboot|shutdown|poweron|clean)_(daily|дни)_HHMM`.
    /// Дни — трёхбуквенные коды подряд («mon» … «sun»), возвращаются через запятую;
    /// время — «HH:MM».</summary>
    public static bool TryParseName(string shortName, string prefix, out string action, out string days, out string time)
    {
        action = days = time = "";
        var m = Regex.Match(shortName ?? "",
            "^" + Regex.Escape(prefix) + @"(reboot|shutdown|poweron|clean)_([a-z]+)_(\d{2})(\d{2})$",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
        if (!m.Success) return false;
        var slug = m.Groups[2].Value.ToLowerInvariant();
        if (slug != "daily")
        {
            // Days must be whole three-letter codes, e.g. "monwed" becomes "mon,wed", while "monw"
            // is rejected. Duplicates and order pass through unchanged, so "monmon" gives
            // "mon,mon".
            if (slug.Length % 3 != 0) return false;
            var parts = Enumerable.Range(0, slug.Length / 3).Select(k => slug.Substring(k * 3, 3)).ToList();
            if (parts.Any(p => p is not ("mon" or "tue" or "sun" or "wed" or "thu" or "fri" or "sat"))) return false;
            slug = string.Join(",", parts);
        }
        action = m.Groups[1].Value.ToLowerInvariant();
        days = slug;
        // The digits are not range-checked, so "2561" yields "25:61".
        time = m.Groups[3].Value + ":" + m.Groups[4].Value;
        return true;
    }

    /// <summary>Текст первого элемента `Command` в XML с раскрытыми HTML-сущностями, без
    /// обрамляющих кавычек; `null`, если его нет или он пуст.</summary>
    public static string? CommandOf(string xml)
    {
        // The lazy match with Singleline takes only the first Command element, even across line
        // breaks.
        var m = Regex.Match(xml ?? "", @"<Command>\s*(.*?)\s*</Command>", RegexOptions.IgnoreCase | RegexOptions.Singleline);
        if (!m.Success) return null;
        // Entities are decoded before quotes are trimmed, so a path wrapped as &quot;…&quot; also
        // loses its quotes.
        var cmd = WebUtility.HtmlDecode(m.Groups[1].Value).Trim().Trim('"').Trim();
        return cmd.Length == 0 ? null : cmd;
    }

    /// <summary>True, если команда задачи называет файл так же, как наш exe,
    /// но указывает не на наш путь.</summary>
    public static bool PointsToOtherAgent(string xml, string ownExePath)
    {
        var cmd = CommandOf(xml);
        if (cmd == null || string.IsNullOrWhiteSpace(ownExePath)) return false;
        // Only the file names must match. The full paths are compared as plain text, so a
        // differently written path to the same file counts as another agent.
        return string.Equals(Path.GetFileName(cmd), Path.GetFileName(ownExePath), StringComparison.OrdinalIgnoreCase)
               && !string.Equals(cmd, ownExePath.Trim(), StringComparison.OrdinalIgnoreCase);
    }
}
