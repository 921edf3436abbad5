namespace Lanmerex.Services;

/// <summary>
/// Команда на обновление драйвера ККТ — разобранный вид.
/// </summary>
public static class KktUpdateCommand
{
    public sealed record Request(
        string Url,
        string Title,
        bool Force,
        int WarnMinutes,
        bool Reboot,
        string? Sha256,
        string? Error);

    public static Request Parse(string arg)
    {
        // The hash part is split off first so it never shows up among the pipe-separated fields.
        var (main, sha, error) = InstallerHash.Take(arg ?? "");
        var parts = main.Split('|', StringSplitOptions.TrimEntries);

        // The first field counts as a URL only if it starts with "http", otherwise it is empty.
        // The second is a title unless it is empty, a bare flag or looks like a key=value option.
        return new Request(
            parts.Length > 0 && parts[0].StartsWith("http", StringComparison.OrdinalIgnoreCase) ? parts[0] : "",
            parts.Length > 1 && parts[1].Length > 0 && !parts[1].Contains('=')
                && !HasFlag([parts[1]], "force") && !HasFlag([parts[1]], "reboot") ? parts[1] : "Драйвер ККТ",
            HasFlag(parts, "force"),
            ReadIntFlag(parts, "warn", 2),
            HasFlag(parts, "reboot"),
            sha,
            error);
    }

    /// <summary>
    /// A flag counts whether written bare or as name=1, true or да. "force=0" reads as off.
    /// </summary>
    private static bool HasFlag(string[] parts, string name) =>
        parts.Any(p => p.Equals(name, StringComparison.OrdinalIgnoreCase) ||
                       (p.StartsWith(name + "=", StringComparison.OrdinalIgnoreCase) &&
                        p[(name.Length + 1)..] is "1" or "true" or "да"));

    private static int ReadIntFlag(string[] parts, string name, int fallback)
    {
        var value = parts.FirstOrDefault(p => p.StartsWith(name + "=", StringComparison.OrdinalIgnoreCase));
        // Non-numeric values or values outside 0..60 fall back. For example, "warn=90" gives 2.
        return value is not null && int.TryParse(value[(name.Length + 1)..], out var n) && n is >= 0 and <= 60
            ? n
            : fallback;
    }
}
