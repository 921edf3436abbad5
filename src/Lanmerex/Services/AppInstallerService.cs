using System.Diagnostics;
using System.Net.Http;
using System.Text;
using System.Text.RegularExpressions;
using Dorvilor.Baserow;
using Microsoft.Win32;

namespace Lanmerex.Services;

/// <summary>
/// Установка и удаление программ для агента и службы: скачивание только с разрешённых адресов,
/// тихие ключи установщиков MSI, NSIS и Inno Setup, удаление по записям «Программы и компоненты»
/// (HKLM в обоих видах реестра и HKCU).
/// <para>
/// Команды: <c>install:&lt;слово,слово…&gt;[|название]</c> — программа из <see cref="AppRefreshService.Apps"/>
/// (слово — её ключ или слово удаления), несколько через «;»; <c>installurl:&lt;https-ссылка&gt;|&lt;название&gt;</c>;
/// <c>uninstall:&lt;слово,слово…&gt;[|название]</c> — всё, в имени чего есть одно из слов,
/// несколько через «;»; <c>uninstallname:&lt;DisplayName&gt;|&lt;DisplayName&gt;</c> — точное имя.
/// Слово, начатое с «=», совпадает только с именем целиком.
/// </para>
/// </summary>
public sealed class AppInstallerService
{
    public sealed record InstallRequest(string[] Keywords, string Slug, string Title, string? Url);

    public sealed record UninstallRequest(string[] Keywords, string Title);

    public enum UninstallOutcome { Removed, NotFound, NeedsUser, Failed }

    private enum Kind { Unknown, Msi, Nsis, Inno }

    private sealed record Entry(RegistryHive Hive, RegistryView View, string Key, string Name,
        string Uninstall, string Quiet, string Location, string Icon);

    /// <summary>
    /// Хранилища, которые называют тексты программы, и адреса по умолчанию из
    /// <see cref="AppRefreshService.Apps"/>; поддомены допускаются.
    /// </summary>
    private static readonly string[] AllowedHosts =
    [
        "updates.example", "mirror.example", "kiosk.pos.example", "cashier.pos.example",
        "installers.example", "vendor.example", "vdo.do", "kiosk.dodois.io",
    ];

    private const string UninstallKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall";
    private static readonly TimeSpan InstallTimeout = TimeSpan.FromMinutes(30);
    private static readonly TimeSpan UninstallTimeout = TimeSpan.FromMinutes(15);
    /// <summary>Столько окно тихого запуска держится на экране, прежде чем считается вопросом человеку.</summary>
    private static readonly TimeSpan PersonWait = TimeSpan.FromSeconds(20);
    /// <summary>NSIS-деинсталлятор копирует себя в TEMP и сразу выходит: столько ждём, пока уйдёт запись.</summary>
    private static readonly TimeSpan EntryGoneWait = TimeSpan.FromMinutes(3);

    private static readonly HttpClient Http = CreateHttp();

    private readonly LogService _log = LogService.Instance;

    private static HttpClient CreateHttp()
    {
        var http = new HttpClient();
        http.DefaultRequestHeaders.UserAgent.ParseAdd("Lanmerex");
        return http;
    }

    private static string MsiExec => Path.Combine(Environment.SystemDirectory, "msiexec.exe");

    /// <summary>https на разрешённом хосте или его поддомене.</summary>
    public static bool IsAllowedUrl(string? url) =>
        Uri.TryCreate((url ?? "").Trim(), UriKind.Absolute, out var uri)
        && uri.Scheme == Uri.UriSchemeHttps
        && AllowedHosts.Any(h => uri.Host.Equals(h, StringComparison.OrdinalIgnoreCase)
                                 || uri.Host.EndsWith("." + h, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Папки скачанных установщиков: %TEMP%\Lanmerex\installers этого процесса, служебные TEMP
    /// Windows (служба под SYSTEM) и TEMP профилей пользователей (агент).
    /// </summary>
    public static IReadOnlyList<string> InstallersDirectories
    {
        get
        {
            // The first one is where this process downloads.
            var temps = new List<string> { Path.GetTempPath() };
            var windows = Environment.GetFolderPath(Environment.SpecialFolder.Windows);
            if (windows.Length > 0)
            {
                temps.Add(Path.Combine(windows, "Temp"));
                temps.Add(Path.Combine(windows, "SystemTemp"));
            }
            // %PUBLIC% is set for SYSTEM too, and its parent is the users folder.
            var users = Path.GetDirectoryName(Environment.GetEnvironmentVariable("PUBLIC") ?? "");
            try
            {
                if (!string.IsNullOrEmpty(users))
                    temps.AddRange(Directory.EnumerateDirectories(users).Select(p => Path.Combine(p, "AppData", "Local", "Temp")));
            }
            catch { /* нет доступа к папке профилей — остаются свои TEMP */ }
            return temps.Select(t => Path.Combine(t, "Lanmerex", "installers"))
                .Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        }
    }

    /// <summary>Разбор <c>install:</c> и <c>installurl:</c> (prefix без двоеточия).</summary>
    public static (List<InstallRequest> Requests, string? Error) ParseInstallCommand(string prefix, string arg)
    {
        var text = (arg ?? "").Trim();
        if (prefix.Equals("installurl", StringComparison.OrdinalIgnoreCase))
        {
            var parts = text.Split('|', 2, StringSplitOptions.TrimEntries);
            if (parts[0].Length == 0) return ([], "не указана ссылка (installurl:<https-ссылка>|<название>)");
            if (!IsAllowedUrl(parts[0]))
                return ([], $"ссылка не из разрешённого хранилища (нужен https на {string.Join(", ", AllowedHosts)}): {parts[0]}");
            var slug = SlugOf(parts[0]);
            return ([new InstallRequest([], slug, parts.Length > 1 && parts[1].Length > 0 ? parts[1] : slug, parts[0])], null);
        }

        const string nothing = "не указано, что установить (install:<ключевые слова>[|название])";
        var requests = new List<InstallRequest>();
        foreach (var item in text.Split(';', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries))
        {
            var (keywords, title) = SplitItem(item);
            if (keywords.Length == 0) return ([], nothing);
            var app = FindApp(keywords);
            if (app == null)
                return ([], $"не знаю, откуда скачать «{string.Join(", ", keywords)}»: есть " +
                            string.Join(", ", AppRefreshService.Apps.Select(a => a.Key)) + "; другую программу — installurl:<https-ссылка>|<название>");
            requests.Add(new InstallRequest(keywords, app.Key, title.Length > 0 ? title : app.Title, null));
        }
        return requests.Count == 0 ? ([], nothing) : (requests, null);
    }

    /// <summary>Разбор <c>uninstall:</c> и <c>uninstallname:</c> (prefix без двоеточия).</summary>
    public static (List<UninstallRequest> Requests, string? Error) ParseUninstallCommand(string prefix, string arg)
    {
        var text = (arg ?? "").Trim();
        if (prefix.Equals("uninstallname", StringComparison.OrdinalIgnoreCase))
        {
            var parts = text.Split('|', 2, StringSplitOptions.TrimEntries);
            if (!AgentCommandText.IsSafeUninstallName(parts[0]))
                return ([], "пустое или недопустимое имя программы (uninstallname:<имя>|<имя>)");
            return ([new UninstallRequest(["=" + parts[0]], parts.Length > 1 && parts[1].Length > 0 ? parts[1] : parts[0])], null);
        }

        const string nothing = "не указано, что удалить (uninstall:<ключевые слова>[|название])";
        var requests = new List<UninstallRequest>();
        foreach (var item in text.Split(';', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries))
        {
            var (keywords, title) = SplitItem(item);
            if (keywords.Length == 0) return ([], nothing);
            var bad = keywords.FirstOrDefault(k => !AgentCommandText.IsSafeUninstallName(k));
            if (bad != null) return ([], $"недопустимое ключевое слово «{bad}»");
            requests.Add(new UninstallRequest(keywords, title.Length > 0 ? title : string.Join(", ", keywords)));
        }
        return requests.Count == 0 ? ([], nothing) : (requests, null);
    }

    private static (string[] Keywords, string Title) SplitItem(string item)
    {
        var parts = item.Split('|', 2, StringSplitOptions.TrimEntries);
        return (parts[0].Split(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries),
            parts.Length > 1 ? parts[1] : "");
    }

    private static AppRefreshService.AppDef? FindApp(string[] keywords) =>
        AppRefreshService.Apps.FirstOrDefault(a => keywords.Any(k =>
            k.Equals(a.Key, StringComparison.OrdinalIgnoreCase) || a.UninstallKeywords.Contains(k, StringComparer.OrdinalIgnoreCase)));

    /// <summary>Имя файла из ссылки, только безопасные знаки.</summary>
    private static string SlugOf(string url)
    {
        var name = Path.GetFileNameWithoutExtension(new Uri(url).AbsolutePath);
        var slug = new string(name.Where(c => char.IsLetterOrDigit(c) || c is '-' or '_' or '.').ToArray()).Trim('.');
        return slug.Length > 0 ? slug : "installer";
    }

    private static string ExtensionOf(string url) =>
        new Uri(url).AbsolutePath.EndsWith(".msi", StringComparison.OrdinalIgnoreCase) ? ".msi" : ".exe";

    /// <summary>Скачивает установщик по ссылке в папку установщиков под именем fileName.</summary>
    public async Task<string> DownloadAsync(string url, string fileName, IProgress<(long, long)> progress, CancellationToken ct = default)
    {
        if (!IsAllowedUrl(url)) throw new InvalidOperationException("ссылка не из разрешённого хранилища: " + url);
        var directory = InstallersDirectories[0];
        Directory.CreateDirectory(directory);
        var target = Path.Combine(directory, Path.GetFileName(fileName));
        using var response = await Http.GetAsync(url.Trim(), HttpCompletionOption.ResponseHeadersRead, ct);
        response.EnsureSuccessStatusCode();
        var total = response.Content.Headers.ContentLength ?? -1;
        var part = target + ".part";
        await using (var source = await response.Content.ReadAsStreamAsync(ct))
        await using (var file = File.Create(part))
        {
            var buffer = new byte[81920];
            long done = 0;
            int read;
            while ((read = await source.ReadAsync(buffer, ct)) > 0)
            {
                await file.WriteAsync(buffer.AsMemory(0, read), ct);
                done += read;
                progress.Report((done, total));
            }
        }
        File.Move(part, target, overwrite: true);
        _log.Info($"Скачан установщик {Path.GetFileName(target)} с {new Uri(url.Trim()).Host}");
        return target;
    }

    /// <summary>
    /// Скачивание по команде install: ссылка из команды, а без неё — адрес программы из
    /// <see cref="AppRefreshService.Apps"/> по ключевым словам; имя файла — slug.
    /// </summary>
    public Task<string> DownloadAsync(string[] keywords, string slug, IProgress<(long, long)> progress,
        CancellationToken ct = default, string? url = null)
    {
        url ??= FindApp(keywords)?.DefaultUrl
                ?? throw new InvalidOperationException($"не знаю, откуда скачать «{string.Join(", ", keywords)}»");
        return DownloadAsync(url, slug + ExtensionOf(url), progress, ct);
    }

    /// <summary>Тихая установка с ключами по виду установщика; ждёт её конца.</summary>
    public async Task<(bool Ok, string Message)> InstallAndWaitAsync(string path, string title, bool shellExecute,
        Func<string, Task> progress)
    {
        var kind = KindOf(path);
        var (file, args) = kind switch
        {
            Kind.Msi => (MsiExec, $"/i \"{path}\" /qn /norestart"),
            Kind.Nsis => (path, "/S"),
            Kind.Inno => (path, "/VERYSILENT /SUPPRESSMSGBOXES /NORESTART /SP-"),
            _ => ("", ""),
        };
        if (file.Length == 0)
            return (false, $"«{title}»: тихая установка невозможна — установщик не MSI, не NSIS и не Inno Setup.");

        await progress($"Устанавливаю «{title}» ({KindName(kind)}, тихо)…");
        _log.Info($"Установка «{title}»: {file} {args}");
        int? code;
        bool needsUser;
        try
        {
            (code, needsUser) = await RunSilentAsync(file, args, shellExecute, InstallTimeout);
        }
        catch (Exception ex)
        {
            return (false, $"«{title}»: установщик не запустился — {ex.Message}.");
        }
        if (needsUser) return (false, $"«{title}»: установщик ждёт ответа человека — тихая попытка прервана.");
        if (code is null) return (false, $"«{title}»: установка не закончилась за {InstallTimeout.TotalMinutes:0} мин — установщик снят.");
        return KktUpdaterService.IsSuccessCode(code.Value)
            ? (true, $"«{title}» установлена" + (code == 0 ? "." : $" (код {code}: нужна перезагрузка)."))
            : (false, $"«{title}»: установщик завершился с кодом {code}.");
    }

    /// <summary>
    /// Тихо удаляет каждую программу, в имени которой есть одно из слов. NeedsUser — деинсталлятор
    /// ждал человека (тихая попытка прервана), Failed — хоть одна программа не удалилась.
    /// </summary>
    public async Task<(UninstallOutcome Outcome, string Message)> UninstallAndWaitAsync(string[] keywords, string title,
        Func<string, Task> progress)
    {
        var entries = ReadEntries().Where(e => Matches(e.Name, keywords)).ToList();
        if (entries.Count == 0) return (UninstallOutcome.NotFound, $"«{title}»: среди установленных программ не найдено.");

        var removed = new List<string>();
        var waiting = new List<string>();
        var failed = new List<string>();
        foreach (var entry in entries)
        {
            // The same program may be listed in two places; the first uninstall removes both.
            if (!Exists(entry)) continue;
            var command = SilentCommand(entry);
            if (command is null) { failed.Add(entry.Name + " — нет команды удаления"); continue; }
            await progress($"Удаляю «{entry.Name}»…");
            _log.Info($"Удаление «{entry.Name}»: {command.Value.File} {command.Value.Arguments}");
            try
            {
                var (code, needsUser) = await RunSilentAsync(command.Value.File, command.Value.Arguments, false, UninstallTimeout);
                if (needsUser) waiting.Add(entry.Name);
                else if (code is null) failed.Add($"{entry.Name} — не закончилось за {UninstallTimeout.TotalMinutes:0} мин");
                else if (!KktUpdaterService.IsSuccessCode(code.Value)) failed.Add($"{entry.Name} — код {code}");
                else if (await EntryGoneAsync(entry)) removed.Add(entry.Name);
                else failed.Add(entry.Name + " — деинсталлятор завершился, а программа осталась в списке");
            }
            catch (Exception ex)
            {
                failed.Add($"{entry.Name} — {ex.Message}");
            }
        }

        var parts = new List<string>();
        if (removed.Count > 0) parts.Add("удалено: " + string.Join(", ", removed));
        if (waiting.Count > 0) parts.Add("деинсталлятор ждёт подтверждения, тихая попытка прервана: " + string.Join(", ", waiting));
        if (failed.Count > 0) parts.Add("не удалено: " + string.Join("; ", failed));
        if (parts.Count == 0) parts.Add("удалено");
        var outcome = waiting.Count > 0 ? UninstallOutcome.NeedsUser
            : failed.Count > 0 ? UninstallOutcome.Failed
            : UninstallOutcome.Removed;
        return (outcome, $"«{title}»: {string.Join("; ", parts)}.");
    }

    /// <summary>Есть ли программа, в имени которой одно из слов.</summary>
    public bool IsInstalled(string[] keywords) => ReadEntries().Any(e => Matches(e.Name, keywords));

    /// <summary>Есть ли запись с точно таким именем.</summary>
    public bool HasUninstallEntry(string displayName) =>
        ReadEntries().Any(e => e.Name.Equals(displayName.Trim(), StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Удаляет из списка программ записи с этим именем, если самой программы на диске уже нет
    /// (ни деинсталлятора, ни папки установки, ни файла значка).
    /// </summary>
    public (bool Ok, string Answer) RemoveOrphanEntry(string displayName)
    {
        var name = displayName.Trim();
        var entries = ReadEntries().Where(e => e.Name.Equals(name, StringComparison.OrdinalIgnoreCase)).ToList();
        if (entries.Count == 0) return (false, $"Removeentry: записи «{name}» в списке программ нет");
        var present = entries.Select(FileOnDisk).FirstOrDefault(p => p != null);
        if (present != null)
            return (false, $"Removeentry: «{name}» ещё на диске ({present}) — удалите программу командой uninstallname");
        foreach (var entry in entries)
        {
            try
            {
                using var root = RegistryKey.OpenBaseKey(entry.Hive, entry.View);
                root.DeleteSubKeyTree(UninstallKey + "\\" + entry.Key, throwOnMissingSubKey: false);
            }
            catch (Exception ex)
            {
                return (false, $"Removeentry: запись «{name}» не удалена — {ex.Message}");
            }
        }
        return (true, $"Removeentry: запись «{name}» удалена из списка программ");
    }

    /// <summary>Обычная (с окном) команда удаления первой подходящей программы: файл и аргументы.</summary>
    public (string File, string Arguments)? GetUninstallerCommand(string[] keywords)
    {
        var entry = ReadEntries().FirstOrDefault(e => Matches(e.Name, keywords) && e.Uninstall.Length > 0);
        return entry == null ? null : SplitCommand(entry.Uninstall);
    }

    private static bool Matches(string displayName, string[] keywords) => keywords.Any(k => k.StartsWith('=')
        ? displayName.Equals(k[1..].Trim(), StringComparison.OrdinalIgnoreCase)
        : k.Trim().Length > 0 && displayName.Contains(k.Trim(), StringComparison.OrdinalIgnoreCase));

    private static string KindName(Kind kind) => kind == Kind.Inno ? "Inno Setup" : kind.ToString().ToUpperInvariant();

    /// <summary>Вид установщика: MSI по расширению, NSIS и Inno Setup — по подписи в начале файла.</summary>
    private static Kind KindOf(string path)
    {
        if (path.EndsWith(".msi", StringComparison.OrdinalIgnoreCase)) return Kind.Msi;
        try
        {
            // Both stubs name themselves in their manifest and version info, well inside the first 4 MB.
            using var stream = File.OpenRead(path);
            var buffer = new byte[4 << 20];
            var read = stream.ReadAtLeast(buffer, buffer.Length, throwOnEndOfStream: false);
            var text = Encoding.Latin1.GetString(buffer, 0, read);
            if (text.Contains("Nullsoft", StringComparison.Ordinal)) return Kind.Nsis;
            if (text.Contains("Inno Setup", StringComparison.Ordinal)) return Kind.Inno;
        }
        catch { /* не прочитался — вид не известен */ }
        return Kind.Unknown;
    }

    /// <summary>
    /// Запуск без окон. Code null — не закончил за timeout и снят; NeedsUser — показал окно и
    /// держал его дольше <see cref="PersonWait"/>: ждёт человека, снят.
    /// </summary>
    private static async Task<(int? Code, bool NeedsUser)> RunSilentAsync(string file, string args, bool shellExecute, TimeSpan timeout)
    {
        using var process = Process.Start(new ProcessStartInfo(file, args)
        {
            UseShellExecute = shellExecute,
            CreateNoWindow = !shellExecute,
            WorkingDirectory = Path.GetDirectoryName(file) ?? "",
        }) ?? throw new InvalidOperationException("процесс не запустился");
        var until = DateTime.UtcNow + timeout;
        DateTime? windowSince = null;
        while (!process.HasExited)
        {
            if (DateTime.UtcNow > until)
            {
                KktUpdaterService.KillTree(process);
                return (null, false);
            }
            bool shown;
            try { shown = WizardDriver.Scan(process.Id).Count > 0; }
            catch { shown = false; }
            windowSince = shown ? windowSince ?? DateTime.UtcNow : null;
            if (windowSince != null && DateTime.UtcNow - windowSince > PersonWait)
            {
                KktUpdaterService.KillTree(process);
                return (null, true);
            }
            await Task.Delay(TimeSpan.FromSeconds(2));
        }
        return (process.ExitCode, false);
    }

    /// <summary>Тихая команда удаления: QuietUninstallString, msiexec /x или ключи NSIS/Inno.</summary>
    private static (string File, string Arguments)? SilentCommand(Entry entry)
    {
        if (entry.Quiet.Length > 0) return SplitCommand(entry.Quiet);
        if (entry.Uninstall.Length == 0) return null;
        var product = Regex.Match(entry.Uninstall, @"\{[0-9A-Fa-f-]{36}\}");
        if (entry.Uninstall.Contains("msiexec", StringComparison.OrdinalIgnoreCase) && product.Success)
            return (MsiExec, $"/x {product.Value} /qn /norestart");
        var (file, args) = SplitCommand(entry.Uninstall);
        return KindOf(file) switch
        {
            Kind.Nsis => (file, (args + " /S").Trim()),
            Kind.Inno => (file, (args + " /VERYSILENT /SUPPRESSMSGBOXES /NORESTART").Trim()),
            // Unknown kind runs as registered: a window it keeps open means it waits for a person.
            _ => (file, args),
        };
    }

    /// <summary>Строка запуска — файл и аргументы; голое имя (MsiExec.exe) ищется в System32.</summary>
    private static (string File, string Arguments) SplitCommand(string commandLine)
    {
        var line = commandLine.Trim();
        string file;
        if (line.StartsWith('"'))
        {
            var close = line.IndexOf('"', 1);
            file = close > 0 ? line[1..close] : line.Trim('"');
        }
        else
        {
            // Unquoted paths often hold spaces (C:\Program Files\...), so the file ends at ".exe".
            var exe = line.IndexOf(".exe", StringComparison.OrdinalIgnoreCase);
            file = exe > 0 ? line[..(exe + 4)] : line.Split(' ', 2)[0];
        }
        var args = NightCashPrograms.ExtractArguments(line, file);
        if (!Path.IsPathRooted(file))
        {
            var system = Path.Combine(Environment.SystemDirectory, file);
            if (File.Exists(system)) file = system;
        }
        return (file, args);
    }

    /// <summary>Путь программы, который ещё есть на диске, или null. Системные файлы (msiexec) не в счёт.</summary>
    private static string? FileOnDisk(Entry entry)
    {
        var windows = Environment.GetFolderPath(Environment.SpecialFolder.Windows);
        var icon = entry.Icon.Trim().Trim('"');
        var comma = icon.LastIndexOf(',');
        if (comma > 0 && int.TryParse(icon[(comma + 1)..], out _)) icon = icon[..comma].Trim('"');
        var candidates = new[] { entry.Uninstall.Length > 0 ? SplitCommand(entry.Uninstall).File : "", entry.Location.Trim('"'), icon };
        return candidates.FirstOrDefault(p => p.Trim().Length > 0
            && !(windows.Length > 0 && p.StartsWith(windows, StringComparison.OrdinalIgnoreCase))
            && (File.Exists(p) || Directory.Exists(p)));
    }

    private static List<Entry> ReadEntries()
    {
        var entries = new List<Entry>();
        foreach (var (hive, view) in new[]
                 {
                     (RegistryHive.LocalMachine, RegistryView.Registry64),
                     (RegistryHive.LocalMachine, RegistryView.Registry32),
                     (RegistryHive.CurrentUser, RegistryView.Default),
                 })
        {
            // On 32-bit Windows both views are the same key.
            if (view == RegistryView.Registry32 && !Environment.Is64BitOperatingSystem) continue;
            try
            {
                using var root = RegistryKey.OpenBaseKey(hive, view);
                using var uninstall = root.OpenSubKey(UninstallKey);
                if (uninstall == null) continue;
                foreach (var key in uninstall.GetSubKeyNames())
                {
                    using var sub = uninstall.OpenSubKey(key);
                    if (sub?.GetValue("DisplayName") is not string name || name.Trim().Length == 0) continue;
                    string Text(string value) => (sub.GetValue(value) as string ?? "").Trim();
                    entries.Add(new Entry(hive, view, key, name.Trim(), Text("UninstallString"), Text("QuietUninstallString"),
                        Text("InstallLocation"), Text("DisplayIcon")));
                }
            }
            catch { /* вида нет или реестр недоступен — этот вид пропускаем */ }
        }
        return entries;
    }

    private static bool Exists(Entry entry)
    {
        try
        {
            using var root = RegistryKey.OpenBaseKey(entry.Hive, entry.View);
            using var key = root.OpenSubKey(UninstallKey + "\\" + entry.Key);
            return key != null;
        }
        catch { return false; }
    }

    private static async Task<bool> EntryGoneAsync(Entry entry)
    {
        var until = DateTime.UtcNow + EntryGoneWait;
        while (Exists(entry))
        {
            if (DateTime.UtcNow > until) return false;
            await Task.Delay(TimeSpan.FromSeconds(2));
        }
        return true;
    }
}
