using System.Text.Json;

namespace Lanmerex.Services;

/// <summary>
/// Одна установка из списка.
/// </summary>
public sealed class UpdatePackage
{
    /// <summary>Стабильный ключ пакета.</summary>
    public required string Key { get; init; }

    public required string Name { get; init; }

    /// <summary>Что установлено сейчас.</summary>
    public string Installer { get; set; } = "";

    public InstallMode Mode { get; init; }

    /// <summary>Аргументы инсталлятора.</summary>
    public string Args { get; init; } = "";

    /// <summary>Маска процессов, связанных с пакетом.</summary>
    public required string ProcMask { get; init; }

    /// <summary>Файл, который процесс держит открытым.</summary>
    public string? LockedFile { get; init; }

    /// <summary>Маска процессов, которые удаляются при переустановке.</summary>
    public string? UninstallMask { get; init; }

    /// <summary>Службы, связанные с пакетом.</summary>
    public string[] Services { get; init; } = [];

    /// <summary>Подстрока для сопоставления записи Uninstall.</summary>
    public string? ProductHint { get; init; }

    /// <summary>Файл, по версии которого ведётся учёт пакета.</summary>
    public string? VersionFile { get; init; }

    /// <summary>Подстрока имени файла, по которой инсталлятор находится в каталоге обновлений.</summary>
    public required string FileHint { get; init; }
}

/// <summary>
/// Ok carries success separately from the Status text shown to the user.
/// </summary>
public sealed record UpdateResult(string Name, string Status, bool Ok);

/// <summary>
/// The WarnMinutes default of 2 matches the fallback in KktUpdateCommand.ReadIntFlag. Dialogs are
/// clicked automatically unless this is turned off.
/// </summary>
public sealed class UpdateOptions
{
    public bool RebootAfter { get; init; }

    /// <summary>Переустановить, даже если версия та же.</summary>
    public bool ForceReinstall { get; init; }

    /// <summary>За сколько предупреждать, если работа с ККТ открыта.</summary>
    public int WarnMinutes { get; init; } = 2;

    /// <summary>Нажимать кнопки в окнах установщика автоматически.</summary>
    public bool AutoClickDialogs { get; init; } = true;
}

/// <summary>
/// Кнопка окна установщика — фиксируется сразу, потому что к моменту решения она могла уже исчезнуть.
/// </summary>
internal sealed record WizardButton(nint Handle, nint Parent, string Caption, bool Enabled, int Id);

/// <summary>
/// Окно установщика в том виде, в каком лежит на экране: заголовок и кнопки.
/// </summary>
internal sealed record WizardPage(
    nint Window,
    string Title,
    IReadOnlyList<WizardButton> Buttons)
{
    /// <summary>Указатель на страницу: заголовок и состав кнопок с их доступностью.</summary>
    public string Signature => Title + " >> " +
        string.Join(",", Buttons.Select(b => b.Caption + (b.Enabled ? "+" : "-")));

    /// <summary>
    /// Unlike Signature, this marks only disabled buttons and is meant for the log, e.g. "[Setup]
    /// Next | Cancel (недоступна)". Signature includes every button's enabled state, so enabling a
    /// button changes it.
    /// </summary>
    public string Describe() =>
        $"[{Title}] " + string.Join(" | ", Buttons.Select(b => b.Caption + (b.Enabled ? "" : " (недоступна)")));
}
