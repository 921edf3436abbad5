/*
 * Splits an argument at the first case-insensitive "|then=" into the command and a follow-up
 * command, dropping an optional "kkt:" prefix and anything after the first line.
 */
namespace Lanmerex.Services;

/// <summary>Хвост «|then=kkt:команда» в команде: что выполнить следом.</summary>
public static class KktModuleThen
{
    public const string Key = "|then=";

    public static (string Command, string Then) Split(string? arg)
    {
        arg ??= "";
        var index = arg.IndexOf(Key, StringComparison.OrdinalIgnoreCase);
        if (index < 0)
            return (arg, "");

        // For example, "a|then=kkt: b" gives ("a", "b"); without the key, the whole argument comes
        // back with an empty follow-up.
        var then = arg[(index + Key.Length)..].Trim();
        if (then.StartsWith("kkt:", StringComparison.OrdinalIgnoreCase))
            then = then[4..].Trim();

        // Берётся только первая строка.
        then = then.Split('\r', '\n')[0].Trim();
        return (arg[..index], then);
    }
}
