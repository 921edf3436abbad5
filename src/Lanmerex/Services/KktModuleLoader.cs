/*
 * Loads a cash register module implementing IKktModule from modules\kkt next to the agent, at most
 * once per process. Module and Status both call EnsureLoaded, which uses double-checked locking on
 * Sync and the volatile _attempted flag. Any failure becomes a null module plus a status text that
 * is also passed to Log. Load reads module.json for the entry assembly name and installs an
 * AssemblyResolve handler so the module's dependencies load from the same folder. It then creates
 * the first exported concrete IKktModule type and rejects any contract other than exactly 1.0.
 * LoadedModule lets callers read the result without triggering a load.
 */
using System.IO;
using System.Reflection;
using System.Text.Json;
using Lanmerex.Kkt.Contracts;

namespace Lanmerex.Services;

/// <summary>
/// Загрузка модуля ККТ из отдельных файлов.
///
/// Агент поставляется без библиотеки ККТ: модуль лежит в modules\kkt\ рядом с
/// агентом, module.json указывает его сборку, в ней ищется реализация
/// IKktModule подходящего контракта.
/// </summary>
public static class KktModuleLoader
{
    /// <summary>
    /// Only Entry is read; property names match case-insensitively.
    /// </summary>
    internal sealed class Manifest
    {
        public string Entry { get; set; } = null!;
    }

    private static readonly object Sync = new();
    /// <summary>
    /// Volatile because it is read outside the lock. It is written after _module and _status, so a
    /// reader that sees true also sees their final values.
    /// </summary>
    private static volatile bool _attempted;
    /// <summary>
    /// Read and set only inside the lock, so the resolve handler is added once per process.
    /// </summary>
    private static bool _resolverInstalled;
    private static IKktModule? _module;
    private static string _status = "модуль ККТ ещё не загружался";

    /// <summary>Куда писать итог загрузки; null — никуда.</summary>
    public static Action<string>? Log { get; set; }

    /// <summary>Модуль ККТ или null, если каталог не установлен или сборка битая.</summary>
    public static IKktModule? Module
    {
        get
        {
            EnsureLoaded();
            return _module;
        }
    }

    /// <summary>То же, что Module, но без запуска загрузки: null, если загрузка
    /// ещё не пробовалась.</summary>
    public static IKktModule? LoadedModule => _attempted ? _module : null;

    /// <summary>Что произошло при загрузке.</summary>
    public static string Status
    {
        get
        {
            EnsureLoaded();
            return _status;
        }
    }

    /// <summary>Каталог установки: рядом с агентом, modules\kkt.</summary>
    public static string ModuleDir =>
        Path.Combine(AppContext.BaseDirectory, "modules", "kkt");

    internal static string ManifestPath => Path.Combine(ModuleDir, "module.json");

    /// <summary>Установлен ли модуль: есть module.json.</summary>
    public static bool IsInstalled => File.Exists(ManifestPath);

    private static void EnsureLoaded()
    {
        // Fast path: after the first attempt, no lock is taken.
        if (_attempted)
            return;

        lock (Sync)
        {
            // Second check inside the lock, so only one thread runs Load.
            if (_attempted)
                return;

            try
            {
                _module = Load(out _status);
            }
            catch (Exception ex)
            {
                _module = null;
                // The exception and all inner messages go into the status; the module stays null.
                _status = "модуль ККТ не загрузился: " + Describe(ex);
            }

            // Set even after a failure, so a broken module is not retried for the rest of the
            // process lifetime.
            _attempted = true;

            // Called once, while still holding the lock.
            Log?.Invoke(_status);
        }
    }

    private static IKktModule? Load(out string status)
    {
        if (!File.Exists(ManifestPath))
        {
            status = "модуль ККТ: не установлен";
            return null;
        }

        // A manifest that parses to null, or has no Entry, falls back to the default file name.
        var manifest = JsonSerializer.Deserialize<Manifest>(
            File.ReadAllText(ManifestPath), new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
        // GetFileName strips any directory part, so "sub\X.dll" becomes "X.dll" and the entry
        // stays inside ModuleDir.
        var entry = Path.GetFileName(string.IsNullOrWhiteSpace(manifest?.Entry) ? "Lanmerex.Kkt.dll" : manifest!.Entry.Trim());
        if (entry.Length == 0)
            entry = "Lanmerex.Kkt.dll";

        var entryPath = Path.Combine(ModuleDir, entry);
        if (!File.Exists(entryPath))
        {
            status = $"модуль ККТ повреждён: в modules\\kkt нет {entry}";
            return null;
        }

        // Installed before LoadFrom so the entry assembly's dependencies resolve from modules\kkt.
        InstallResolver();

        var assembly = Assembly.LoadFrom(entryPath);
        // The first matching type is used, in the order GetExportedTypes returns them.
        var type = assembly.GetExportedTypes().FirstOrDefault(
            t => typeof(IKktModule).IsAssignableFrom(t) && t is { IsAbstract: false, IsInterface: false });
        if (type is null)
        {
            status = $"модуль ККТ: в {entry} нет реализации IKktModule (лишняя Lanmerex.Shared.dll в modules\\kkt?)";
            return null;
        }

        // Needs a public parameterless constructor; any exception here reaches the catch in
        // EnsureLoaded.
        var module = (IKktModule)Activator.CreateInstance(type)!;
        // Only major version 1 is accepted; the module is dropped and its status explains why.
        if (module.ContractMajor != 1)
        {
            status = $"модуль ККТ {module.Version} собран под контракт {module.ContractMajor}, " +
                     "а агенту нужен 1 — обновите модуль или агент";
            return null;
        }

        var minor = 0;
        try
        {
            // ContractMinor is read by reflection; if it is missing, not an int, or throws, minor
            // stays 0.
            if (type.GetProperty("ContractMinor")?.GetValue(module) is int detectedContractMinor)
                minor = detectedContractMinor;
        }
        catch
        {
            // ContractMinor необязателен
        }
        // Any minor above 0 is rejected, e.g. a module built for 1.2.
        if (minor > 0)
        {
            status = $"модуль ККТ {module.Version} собран под контракт {module.ContractMajor}.{minor}, " +
                     "а агент знает только 1.0 — обновите агент";
            return null;
        }

        status = "модуль ККТ " + module.Version + " загружен из modules\\kkt";
        return module;
    }

    /// <summary>Подгружает зависимости модуля из modules\kkt.</summary>
    private static void InstallResolver()
    {
        if (_resolverInstalled)
            return;
        _resolverInstalled = true;

        AppDomain.CurrentDomain.AssemblyResolve += (_, e) =>
        {
            var name = new AssemblyName(e.Name).Name;
            // Resource lookups are left to the default resolution.
            if (string.IsNullOrEmpty(name) || name.EndsWith(".resources", StringComparison.OrdinalIgnoreCase))
                return null;

            var dll = Path.Combine(ModuleDir, name + ".dll");
            // Returning null lets other resolvers or the default failure take over.
            return File.Exists(dll) ? Assembly.LoadFrom(dll) : null;
        };
    }
    private static string Describe(Exception ex)
    {
        var text = ex.Message;
        // Messages are chained with arrows, e.g. "A → B → C" for two nested inner exceptions.
        for (var inner = ex.InnerException; inner is not null; inner = inner.InnerException)
            text += " → " + inner.Message;
        return text;
    }
}
