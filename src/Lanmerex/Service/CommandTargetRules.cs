namespace Lanmerex.Service;

/// <summary>Чья строка MARS_Commands: колонка B — имя машины, колонка F — RustDesk ID.</summary>
public static class CommandTargetRules
{
    /// <summary>
    /// Заполненная колонка ID решает одна: строка наша, только если там наш RustDesk ID
    /// (не прочитан — не наша). Иначе колонка B должна совпасть с именем машины.
    /// </summary>
    public static bool IsOurs(string target, string id, string machine, string? myId)
    {
        var wanted = id.Trim();
        if (wanted.Length > 0)
        {
            return !string.IsNullOrWhiteSpace(myId) && wanted.Equals(myId.Trim(), StringComparison.OrdinalIgnoreCase);
        }
        return target.Trim().Equals(machine.Trim(), StringComparison.OrdinalIgnoreCase);
    }
}
