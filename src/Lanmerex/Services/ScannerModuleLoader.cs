using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.Json;
using Lanmerex.Scanner.Contracts;

namespace Lanmerex.Services
{
    /// <summary>
    /// Коммерческий модуль DORVILOR Scanner из каталога modules\scanner рядом с агентом.
    /// Агент только загружает модуль. Сборки, на которые модуль ссылается, берутся
    /// из каталога модуля. Если модуля нет, агент работает с обычными настройками.
    /// </summary>
    public static class ScannerModuleLoader
    {
        /// <summary>Каталог модуля рядом с exe агента: modules\scanner.</summary>
        public static string ModuleDir
            => Path.Combine(AppContext.BaseDirectory, "modules", "scanner");

        private static string ManifestPath => Path.Combine(ModuleDir, "module.json");

        /// <summary>Модуль установлен — есть module.json.</summary>
        public static bool IsInstalled => File.Exists(ManifestPath);

        /// <summary>Текст о состоянии загрузки модуля.</summary>
        public static string Status => _status;

        private static readonly object Sync = new object();

        private static volatile bool _attempted;
        private static string _status = "модуль DORVILOR Scanner ещё не загружался";

        // true, когда резолвер для сборок модуля уже установлен в этом процессе.
        private static bool _resolverInstalled;

        private sealed class Manifest
        {
            public string Entry { get; set; }
        }

        /// <summary>
        /// Загруженный модуль или null. При первом обращении один раз пытается
        /// загрузить модуль с диска. Потокобезопасно.
        /// </summary>
        public static IScannerModule Module
        {
            get
            {
                // Fast path without the lock: _attempted is volatile and is written only after
                // _module and _status, so a reader that sees true also sees the finished result.
                if (_attempted)
                    return _module;

                lock (Sync)
                {
                    // Checked again under the lock so that only one thread runs Load and the
                    // threads that waited return its result.
                    if (_attempted)
                        return _module;
                    try
                    {
                        _module = Load(out _status);
                    }
                    catch (Exception ex)
                    {
                        // Битый module.json, нет прав, кривая dll — модуль не загружается,
                        // но агент остаётся в строю на обычных настройках.
                        _module  = null;
                        // GetBaseException unwraps wrappers such as TargetInvocationException from
                        // the module constructor, so the real cause reaches the log.
                        _status  = "модуль DORVILOR Scanner не загрузился: " + ex.GetBaseException().Message;
                    }
                    // Set after both success and failure, so a failed load is never retried in
                    // this process.
                    _attempted = true;
                    LogService.Instance.Info(_status);
                    return _module;
                }
            }
        }

        private static IScannerModule _module;

        // Загружает сборку модуля, создаёт экземпляр и сразу проверяет версию контракта,
        // чтобы рассинхрон был виден в логе агента.
        private static IScannerModule Load(out string status)
        {
            if (!File.Exists(ManifestPath))
            {
                status = "модуль DORVILOR Scanner: не установлен";
                return null;
            }

            var manifest = JsonSerializer.Deserialize<Manifest>(
                File.ReadAllText(ManifestPath),
                new JsonSerializerOptions { PropertyNameCaseInsensitive = true });

            // Из module.json берётся только имя файла, без пути — сборка всегда
            // ищется внутри каталога модуля.
            var wanted = Path.GetFileName(string.IsNullOrWhiteSpace(manifest?.Entry)
                ? "Lanmerex.Scanner.dll" : manifest.Entry.Trim());
            // GetFileName returns an empty string when Entry ends with a separator, for example
            // "sub\", so the default name is used again.
            if (string.IsNullOrEmpty(wanted)) wanted = "Lanmerex.Scanner.dll";

            var entryPath = Path.Combine(ModuleDir, wanted);
            if (!File.Exists(entryPath))
            {
                status = "модуль DORVILOR Scanner повреждён: в modules\\scanner нет " + wanted;
                return null;
            }

            // The resolver must be in place before LoadFrom and GetExportedTypes, because those
            // may need the module's own dependencies.
            InstallResolver();

            var asm = Assembly.LoadFrom(entryPath);
            // The first public concrete implementation wins. If a second copy of a shared assembly
            // is loaded from the module folder, the interface types differ and nothing matches.
            var type = asm.GetExportedTypes().FirstOrDefault(t =>
                typeof(IScannerModule).IsAssignableFrom(t) && !t.IsAbstract && !t.IsInterface);
            if (type == null)
            {
                status = "модуль DORVILOR Scanner: в " + wanted
                    + " нет реализации IScannerModule (лишняя Lanmerex.Shared.dll в modules\\scanner?)";
                return null;
            }

            var module = (IScannerModule)Activator.CreateInstance(type);
            // Only contract major 1 is accepted, and a mismatched instance is discarded.
            if (module.ContractMajor != 1)
            {
                status = $"модуль DORVILOR Scanner {module.Version} собран под контракт {module.ContractMajor}, "
                       + "а агенту нужен 1 — обновите модуль или агент";
                return null;
            }

            status = "модуль DORVILOR Scanner " + module.Version + " загружен из modules\\scanner";
            return module;
        }

        // Сборки, которые не нашлись обычным путём, ищутся в каталоге модуля.
        private static void InstallResolver()
        {
            // Reached only under Sync through Module, so a plain bool is enough. The handler stays
            // for the life of the process.
            if (_resolverInstalled) return;   // один резолвер на процесс
            _resolverInstalled = true;

            AppDomain.CurrentDomain.AssemblyResolve += (_, e) =>
            {
                var name = new AssemblyName(e.Name).Name;
                if (string.IsNullOrEmpty(name) || name.EndsWith(".resources", StringComparison.OrdinalIgnoreCase))
                    return null;
                var dll = Path.Combine(ModuleDir, name + ".dll");
                // Matches by simple name only, with no check of version or public key.
                return File.Exists(dll) ? Assembly.LoadFrom(dll) : null;
            };
        }

        /// <summary>Версия установленного модуля (по Lanmerex.Scanner.dll) или пустая строка.</summary>
        public static string InstalledVersion()
        {
            try
            {
                var dll = Path.Combine(ModuleDir, "Lanmerex.Scanner.dll");
                // Reads the file version without loading the assembly. Any error yields an empty
                // string.
                return File.Exists(dll) ? NightUpdate.Normalize(
                    System.Diagnostics.FileVersionInfo.GetVersionInfo(dll).ProductVersion) : "";
            }
            catch { return ""; }
        }
    }
}
