using System.Security.Cryptography;
using System.Text;

namespace Lanmerex.Services;

/// <summary>
/// Подпись команд MARS. MARS может записать в колонку D <c>sig:&lt;hex&gt;</c> — HMAC-SHA256
/// над <c>A + "\n" + C</c> (время и текст команды) ключом из файла <c>command.key</c>
/// защищённой папки (текст файла без пробелов по краям, UTF-8). Пока ключа нет, команды
/// принимаются как есть. С ключом (строгий режим) команда без подписи или с неверной подписью
/// отклоняется, а каждая подпись принимается один раз: использованные записываются в
/// <c>state\command-signatures.txt</c>.
/// </summary>
public static class CommandGate
{
    private const string SignaturePrefix = "sig:";

    private static string KeyPath => Path.Combine(AppPaths.SecureDirectory, "command.key");

    private static string UsedPath => Path.Combine(AppPaths.SecureDirectory, "state", "command-signatures.txt");

    /// <summary>Итог проверки. Signature — принятая подпись, её отмечает MarkUsed.</summary>
    public sealed class Result
    {
        public bool Allow { get; init; }
        public string Reason { get; init; } = "";
        internal string? Signature { get; init; }
    }

    /// <summary>Строгий режим: на машине лежит ключ подписи команд.</summary>
    public static bool RequireSigned => File.Exists(KeyPath);

    /// <summary>Проверка строки: mark — колонка D, time — A, command — C.</summary>
    public static Result Check(string mark, string time, string command)
    {
        var key = ReadKey();
        if (key is null)
        {
            return new Result { Allow = true, Reason = "подпись не требуется" };
        }
        var text = mark.Trim();
        if (!text.StartsWith(SignaturePrefix, StringComparison.OrdinalIgnoreCase))
        {
            return new Result { Reason = "строгий режим: команда без подписи" };
        }
        byte[] given;
        try
        {
            given = Convert.FromHexString(text[SignaturePrefix.Length..].Trim());
        }
        catch (FormatException)
        {
            return new Result { Reason = "подпись команды не читается" };
        }
        var expected = HMACSHA256.HashData(key, Encoding.UTF8.GetBytes(time + "\n" + command));
        // Constant-time compare, so the answer time says nothing about how much of a forgery matched.
        if (!CryptographicOperations.FixedTimeEquals(given, expected))
        {
            return new Result { Reason = "подпись команды не сходится" };
        }
        var signature = Convert.ToHexString(given);
        if (ReadUsed().Contains(signature))
        {
            return new Result { Reason = "подпись уже использована — повтор команды не выполняется" };
        }
        return new Result { Allow = true, Reason = "подпись верна", Signature = signature };
    }

    /// <summary>Запоминает подпись выполненной команды: второй раз она не пройдёт.</summary>
    public static void MarkUsed(Result result)
    {
        if (result.Signature is null)
        {
            return;
        }
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(UsedPath)!);
            File.AppendAllText(UsedPath, result.Signature + Environment.NewLine);
        }
        catch (Exception ex)
        {
            LogService.Instance.Warn("Не удалось запомнить подпись команды: " + ex.Message);
        }
    }

    private static byte[]? ReadKey()
    {
        if (!File.Exists(KeyPath))
        {
            return null;
        }
        return Encoding.UTF8.GetBytes(File.ReadAllText(KeyPath).Trim());
    }

    private static HashSet<string> ReadUsed()
        => File.Exists(UsedPath)
            ? new HashSet<string>(File.ReadAllLines(UsedPath).Select(l => l.Trim()), StringComparer.OrdinalIgnoreCase)
            : new HashSet<string>(StringComparer.OrdinalIgnoreCase);
}
