using System.Security.Cryptography;

namespace Lanmerex.Services;

/// <summary>
/// Ожидаемый sha256 установщика в команде MARS: опция <c>sha256=&lt;64 hex&gt;</c> в списке через <c>|</c>.
/// </summary>
public static class InstallerHash
{
    private const string Key = "sha256=";

    /// <summary>
    /// Убирает опцию sha256 из аргумента. Core — остальное в прежнем порядке, Sha256 — хеш
    /// строчными буквами или "", Error — текст отказа или null.
    /// </summary>
    public static (string Core, string Sha256, string? Error) Take(string arg)
    {
        var parts = (arg ?? "").Split('|');
        var rest = parts.Where(p => !p.Trim().StartsWith(Key, StringComparison.OrdinalIgnoreCase)).ToList();
        var pins = parts.Select(p => p.Trim()).Where(p => p.StartsWith(Key, StringComparison.OrdinalIgnoreCase))
            .Select(p => p[Key.Length..].Trim().ToLowerInvariant()).ToList();
        var joined = string.Join("|", rest);
        if (pins.Count == 0) return (joined, "", null);
        var pin = pins[0];
        if (pin.Length != 64 || !pin.All(Uri.IsHexDigit))
            return (joined, "", "sha256 должен состоять из 64 шестнадцатеричных знаков");
        return (joined, pin, null);
    }

    /// <summary>null — файл совпал или хеш не задан; иначе — текст отказа.</summary>
    public static string? Verify(string path, string sha256)
    {
        if (string.IsNullOrWhiteSpace(sha256)) return null;
        string actual;
        try
        {
            using var stream = File.OpenRead(path);
            actual = Convert.ToHexStringLower(SHA256.HashData(stream));
        }
        catch (Exception ex)
        {
            return "не удалось проверить sha256 установщика: " + ex.Message;
        }
        return actual.Equals(sha256.Trim(), StringComparison.OrdinalIgnoreCase)
            ? null
            : $"sha256 установщика не совпал: ожидался {sha256.Trim().ToLowerInvariant()}, у скачанного файла {actual}";
    }
}
