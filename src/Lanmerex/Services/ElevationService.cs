using System.Diagnostics;
using System.Security.Principal;

namespace Lanmerex.Services;

/// <summary>
/// Права, в которых работает агент, и перезапуск с повышением.
/// </summary>
public static class ElevationService
{
    /// <summary>Аргумент, которым помечается перезапуск с повышением прав.</summary>
    public const string RelaunchSwitch = "--elevated-restart";

    public static bool IsElevated
    {
        get
        {
            try
            {
                // Any failure to read the token is reported as not elevated.
                using var identity = WindowsIdentity.GetCurrent();
                return new WindowsPrincipal(identity).IsInRole(WindowsBuiltInRole.Administrator);
            }
            catch
            {
                return false;
            }
        }
    }

    /// <summary>Человекочитаемые права.</summary>
    public static string RightsText => IsElevated ? "Администратор" : "Обычные";

    /// <summary>
    /// Перезапускает Lanmerex.exe с запросом прав администратора (UAC).
    /// <para>
    /// Возвращает <c>false</c>, если перезапустить не удалось (например, пользователь отказал в UAC).
    /// </para>
    /// </summary>
    public static bool RestartElevated(out string error)
    {
        error = "";
        try
        {
            var exe = Environment.ProcessPath;
            if (string.IsNullOrEmpty(exe))
            {
                error = "не удалось определить путь к Lanmerex.exe";
                return false;
            }
            // The "runas" verb needs UseShellExecute. Declining the UAC prompt throws, which lands
            // in the catch. A result of true only means the new process started. This process
            // keeps running, and the caller decides whether to exit.
            using var _ = Process.Start(new ProcessStartInfo
            {
                FileName = exe,
                Arguments = $"--minimized {RelaunchSwitch}",
                UseShellExecute = true,
                Verb = "runas",
            });
            LogService.Instance.Info("Агент перезапускается с правами администратора");
            return true;
        }
        catch (Exception ex)
        {
            error = ex.Message;
            LogService.Instance.Warn("Не удалось получить права администратора: " + ex.Message);
            return false;
        }
    }
}
