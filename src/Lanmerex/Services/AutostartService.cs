/*
 * Keeps a per-user Windows Run entry in step with a stored on/off preference and the path of the
 * running executable. The preference is a "1"/"0" string under its own HKCU key, and a missing
 * value reads as on. EnsureEnabled is the startup entry point. When the preference is off it
 * removes any Run value. Otherwise it rewrites the value unless one exists whose extracted path
 * matches the current executable. Registry failures are caught, and the methods return a fallback
 * value instead of throwing.
 */
using Microsoft.Win32;
using System;
using System.Diagnostics;

namespace Lanmerex.Services;

/// <summary>
/// Управление автозапуском Lanmerex через реестр HKCU\...\Run.
/// Устанавливается при первом запуске, обновляется при обновлении exe.
/// </summary>
public static class AutostartService
{
    private static readonly LogService _log = LogService.Instance;

    private const string RunKeyPath = @"Software\Microsoft\Windows\CurrentVersion\Run";
    private const string AppName = "Lanmerex";

    // Пользовательская настройка — уважаем выбор
    private const string PrefKeyPath = @"Software\DORVILOR_IT_SUPPORT\Lanmerex";
    private const string PrefValueName = "AutostartEnabled";

    // ─── Настройка пользователя ───────────────────────────────────────────

    /// <summary>true если автозапуск включён пользователем (по умолчанию). Если настройка не сохранена — true.</summary>
    public static bool GetUserPreference()
    {
        try
        {
            using var key = Registry.CurrentUser.OpenSubKey(PrefKeyPath, writable: false);
            var v = key?.GetValue(PrefValueName);
            if (v == null) return true; // по умолчанию включён
            // Only text exactly equal to "1" means on, so "0" or any other text means off, while a
            // read failure in the catch keeps autostart on.
            return v.ToString() == "1";
        }
        catch { return true; }
    }

    public static void SetUserPreference(bool enabled)
    {
        try
        {
            using var key = Registry.CurrentUser.CreateSubKey(PrefKeyPath, writable: true);
            // Stored as text so that GetUserPreference can compare it against "1".
            key?.SetValue(PrefValueName, enabled ? "1" : "0", RegistryValueKind.String);
        }
        catch (Exception ex) { _log.Error("Не удалось сохранить настройку автозапуска", ex); }

        // The Run entry is changed even when saving the preference failed, so the two can disagree
        // until the next save.
        if (enabled) Enable();
        else Disable();
    }

    /// <summary>Извлекает путь к exe из значения записи Run</summary>
    private static string ExtractExePath(string runValue)
    {
        runValue = runValue.Trim();
        // For a quoted value the path is the text between the first and second quote. With no
        // closing quote, or an empty pair like "\"\"", closeQuote is not above 1 and the value
        // falls through to the space rule.
        if (runValue.StartsWith("\""))
        {
            var closeQuote = runValue.IndexOf('"', 1);
            if (closeQuote > 1) return runValue.Substring(1, closeQuote - 1);
        }
        // An unquoted path is cut at its first space, so C:\Program Files\Lanmerex.exe yields
        // C:\Program and will not match.
        var space = runValue.IndexOf(' ');
        return space > 0 ? runValue.Substring(0, space) : runValue;
    }

    private static string GetCurrentExePath()
    {
        // A null MainModule gives an empty string, which Enable and IsPointingToCurrentExe treat
        // as an unknown path.
        return Process.GetCurrentProcess().MainModule?.FileName ?? "";
    }

    public static bool IsEnabled()
    {
        try
        {
            using var key = Registry.CurrentUser.OpenSubKey(RunKeyPath, writable: false);
            if (key == null) return false;
            var value = key.GetValue(AppName) as string;
            // Only presence counts here, so a value naming another executable still returns true.
            // A non-string value becomes null through the as cast and returns false.
            return !string.IsNullOrEmpty(value);
        }
        catch (Exception ex)
        {
            _log.Error("Не удалось прочитать запись автозапуска в реестре", ex);
            return false;
        }
    }

    public static bool IsPointingToCurrentExe()
    {
        try
        {
            using var key = Registry.CurrentUser.OpenSubKey(RunKeyPath, writable: false);
            var value = key?.GetValue(AppName) as string;
            if (string.IsNullOrEmpty(value)) return false;

            var currentPath = GetCurrentExePath();
            if (string.IsNullOrEmpty(currentPath)) return false;

            // "\"C:\Apps\Lanmerex.exe\" --minimized" gives C:\Apps\Lanmerex.exe. Windows paths ignore
            // case, so a difference in case still counts as a match.
            return string.Equals(ExtractExePath(value), currentPath, StringComparison.OrdinalIgnoreCase);
        }
        catch { return false; }
    }

    public static bool Enable()
    {
        try
        {
            var exePath = GetCurrentExePath();
            if (string.IsNullOrEmpty(exePath))
            {
                _log.Warn("Не могу включить автозапуск: путь к exe неизвестен");
                return false;
            }

            // CreateSubKey opens the Run key or creates it when absent. The path is quoted so that
            // ExtractExePath can recover paths with spaces, e.g. "\"C:\Program
            // Files\Lanmerex.exe\" --minimized" gives C:\Program Files\Lanmerex.exe.
            using var key = Registry.CurrentUser.CreateSubKey(RunKeyPath, writable: true);
            if (key == null)
            {
                _log.Error("Не удалось открыть/создать ключ автозапуска HKCU Run");
                return false;
            }

            // Запуск с аргументом --minimized.
            key.SetValue(AppName, $"\"{exePath}\" --minimized", RegistryValueKind.String);
            _log.Info($"Автозапуск включён: {exePath} --minimized");
            return true;
        }
        catch (Exception ex)
        {
            _log.Error("Не удалось включить автозапуск", ex);
            return false;
        }
    }

    public static bool Disable()
    {
        try
        {
            using var key = Registry.CurrentUser.OpenSubKey(RunKeyPath, writable: true);
            // A missing Run key means there is nothing to remove, which counts as success.
            if (key == null) return true;
            // The presence check limits the log line to cases where a value was actually deleted.
            if (key.GetValue(AppName) != null)
            {
                key.DeleteValue(AppName, throwOnMissingValue: false);
                _log.Info("Автозапуск выключен");
            }
            return true;
        }
        catch (Exception ex)
        {
            _log.Error("Не удалось выключить автозапуск", ex);
            return false;
        }
    }

    /// <summary>Вызывать при запуске: гарантирует что автозапуск включён и указывает на текущий exe</summary>
    public static void EnsureEnabled()
    {
        try
        {
            // Пользователь выключил автозапуск — ничего не делаем
            if (!GetUserPreference())
            {
                // Disable runs only when an entry exists.
                if (IsEnabled()) { _log.Info("Автозапуск отключён пользователем — удаляю запись Run"); Disable(); }
                return;
            }
            // With no entry, or an entry naming a different path (for example after the exe
            // moved), control falls through to Enable, which overwrites the value.
            if (IsEnabled() && IsPointingToCurrentExe())
            {
                _log.Info("Автозапуск уже настроен правильно");
                return;
            }
            _log.Info("Настраиваю автозапуск…");
            Enable();
        }
        catch (Exception ex)
        {
            // Errors are only logged, so a failure here never stops application startup.
            _log.Error("Не удалось настроить автозапуск", ex);
        }
    }
}
