using System;
using System.Linq;

namespace Dorvilor.Baserow
{
    /// <summary>
    /// Разбор и сборка текста команд агента.
    /// </summary>
    public static class AgentCommandText
    {
        /// <summary>Разделитель подкоманд batch. Не пробел: имена приложений содержат пробелы.</summary>
        public const string BatchSeparator = "&&";

        /// <summary>"action:arg..." -&gt; (нижний регистр действия, аргумент).</summary>
        public static (string Action, string Arg) SplitAction(string command)
        {
            // Splits at the first ':' only, so the argument may contain colons. E.g. "Open: C:\x "
            // gives ("open", "C:\x"); null gives ("", "").
            var parts = (command ?? "").Trim().Split(':', 2);
            return (parts[0].Trim().ToLowerInvariant(), parts.Length > 1 ? parts[1].Trim() : "");
        }

        /// <summary>"режим|значение" -&gt; (нижний регистр режима, значение).</summary>
        public static (string Mode, string Value) SplitSub(string arg)
        {
            // Unlike SplitAction the whole input is not trimmed first; each part is trimmed after
            // the split.
            var parts = (arg ?? "").Split('|', 2);
            return (parts[0].Trim().ToLowerInvariant(), parts.Length > 1 ? parts[1].Trim() : "");
        }

        /// <summary>"номер|комментарий" -&gt; (положительный номер или null, комментарий).</summary>
        public static (int? Number, string Comment) SplitLicense(string value)
        {
            var parts = (value ?? "").Split('|', 2);
            // Without '|' the whole text is the comment and the number is null. Zero, negative or
            // non-numeric numbers are null too. E.g. "12|note" gives (12, "note").
            int? number = parts.Length > 1 && int.TryParse(parts[0].Trim(), out var n) && n > 0 ? n : null;
            var comment = (parts.Length > 1 ? parts[1] : parts[0]).Trim();
            return (number, comment);
        }

        /// <summary>Пусто или не более 9 цифр.</summary>
        public static bool IsLicenseNumber(string text)
        {
            var t = (text ?? "").Trim();
            // Nine digits always fit in int (999999999 < int.MaxValue), so an accepted number
            // parses.
            return t.Length == 0 || (t.Length <= 9 && t.All(c => c is >= '0' and <= '9'));
        }

        /// <summary>Текст для поля команды агента: batch-разделитель заменяется на '&amp;',
        /// '|' — на '/', управляющие символы — на пробел.</summary>
        public static string Field(string text)
        {
            // "&&" is replaced until none is left ("a&&&b" would keep one after a single pass),
            // before single characters are mapped. E.g. "a&&b|c\n" becomes "a&b/c" after trimming.
            var joined = text ?? "";
            while (joined.Contains(BatchSeparator)) joined = joined.Replace(BatchSeparator, "&");
            var cleaned = new string(joined
                .Replace('|', '/')
                .Select(c => char.IsControl(c) ? ' ' : c)
                .ToArray());
            return cleaned.Trim();
        }

        /// <summary>Имя приложения не ломает протокол: не пусто, не длиннее 260 символов,
        /// без ';', '|', batch-разделителя и управляющих символов.</summary>
        public static bool IsSafeUninstallName(string appName)
        {
            var value = (appName ?? "").Trim();
            // Checks the trimmed value, which is the same text UninstallNameCommand emits.
            return value.Length is > 0 and <= 260
                && !value.Contains(';')
                && !value.Contains('|')
                && !value.Contains(BatchSeparator)
                && !value.Any(char.IsControl);
        }

        /// <summary>Команда удаления по имени приложения; для небезопасного имени — null.</summary>
        public static string UninstallNameCommand(string appName)
        {
            if (!IsSafeUninstallName(appName)) return null;
            var value = appName.Trim();
            // Name appears both as argument and as the '|' value; the check above ensures it adds
            // no extra separators. E.g. "Foo App" gives "uninstallname:Foo App|Foo App".
            return $"uninstallname:{value}|{value}";
        }
    }
}
