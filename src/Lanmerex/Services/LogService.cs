/*
 * Keeps the program's text log: any thread formats a timestamped, leveled line and puts it on a
 * bounded queue, and one background thread appends queued lines to a per-day file. The writer also
 * rolls over to a new day, deletes logs older than 14 days and writes only errors once the day's
 * file reaches 20 MB. LogWritten listeners get every formatted line, including ones the writer
 * later drops.
 */
using System.Collections.Concurrent;
using System.IO;

namespace Lanmerex.Services;

/// <summary>
/// Журнал программы: файл lanmerex{FileSuffix}_ГГГГ-ММ-ДД.log в AppPaths.LogDirectory, хранится 14 дней.
/// Запись — одним фоновым потоком на процесс через очередь. За день в файл пишется не больше 20 МБ,
/// дальше — только ошибки.
/// </summary>
public sealed class LogService : IDisposable
{
    private static readonly Lazy<LogService> _instance = new(() => new LogService());

    /// <summary>
    /// Добавка к имени файла журнала.
    /// </summary>
    public static string FileSuffix { get; set; } = "";

    /// <summary>
    /// The instance is created on first access and copies FileSuffix then, so the suffix must be
    /// set before that.
    /// </summary>
    public static LogService Instance => _instance.Value;

    private readonly string _logDir;
    private readonly string _fileSuffix;
    /// <summary>
    /// Holds at most 1024 lines; Add blocks callers while the writer is that far behind.
    /// </summary>
    private readonly BlockingCollection<string> _queue = new(1024);
    private readonly CancellationTokenSource _cts = new();
    private readonly Thread _writerThread;

    public event Action<string>? LogWritten;

    private LogService()
    {
        _fileSuffix = FileSuffix;
        _logDir = AppPaths.LogDirectory;
        // A data folder problem is only logged after the writer has started and the startup line
        // is queued.
        var warning = AppPaths.EnsureDataDirectory(false);

        _writerThread = new Thread(ProcessQueue) { IsBackground = true, Name = "Lanmerex-Logger" };
        _writerThread.Start();
        CleanOldLogs();
        Info("DORVILOR ID запущен");
        if (warning != null)
            Warn("Папка данных: " + warning);
    }

    private void CleanOldLogs()
    {
        try
        {
            // Хранит 14 дней.
            var cutoff = DateTime.Now.AddDays(-14);
            // The pattern matches every file suffix, and age is judged by last write time.
            foreach (var file in Directory.EnumerateFiles(_logDir, "lanmerex*.log"))
            {
                try
                {
                    if (File.GetLastWriteTime(file) < cutoff)
                        File.Delete(file);
                }
                catch { }
            }
        }
        catch { }
    }

    public void Info(string message) => Log(LogLevel.Info, message);
    public void Warn(string message) => Log(LogLevel.Warning, message);
    public void Error(string message) => Log(LogLevel.Error, message);
    public void Error(string message, Exception ex) => Log(LogLevel.Error, $"{message}: {ex.Message}");

    /// <summary>
    /// Повторяющееся состояние по ключу <paramref name="key"/> пишется, только если текст отличается
    /// от прошлого раза.
    /// </summary>
    public void InfoIfChanged(string key, string message) => LogIfChanged(LogLevel.Info, key, message);

    public void WarnIfChanged(string key, string message) => LogIfChanged(LogLevel.Warning, key, message);

    private void LogIfChanged(LogLevel level, string key, string message)
    {
        // Example: the same key and text twice is written once; a new text is written and becomes
        // the one compared next time.
        if (_lastByKey.GetValueOrDefault(key) == message) return;
        _lastByKey[key] = message;
        Log(level, message);
    }

    private readonly ConcurrentDictionary<string, string> _lastByKey = new();

    // Лимит файла журнала за день; после него пишутся только ошибки. Поля трогает только пишущий поток.
    private const long MaxDayFileBytes = 20L * 1024 * 1024;
    private bool _dayLimitReached;
    private DateTime _writerDay = DateTime.MinValue;

    public void Log(LogLevel level, string message)
    {
        var time = DateTime.Now.ToString("HH:mm:ss.fff");
        var levelText = level switch
        {
            LogLevel.Info => "ИНФО",
            LogLevel.Warning => "ПРЕДУПР",
            LogLevel.Error => "ОШИБКА",
            _ => "ИНФО"
        };

        // Многострочное сообщение — продолжения с отступом, без метки времени.
        if (message.Contains('\n') || message.Contains('\r'))
            message = message.Replace("\r\n", "\n").Replace('\r', '\n')
                             .Replace("\n", Environment.NewLine + "    ");
        // By now a\r\nb has become a, a new line, four spaces and b, so continuation lines sit
        // indented under the entry.
        var entry = $"[{time}] [{levelText}] {message}";

        // Once Dispose has completed adding, Add throws and the line is not written, but
        // LogWritten still receives it.
        try { _queue.Add(entry); } catch (InvalidOperationException) { /* очередь уже закрыта */ }
        LogWritten?.Invoke(entry);
    }

    /// <summary>Файл журнала за текущий день.</summary>
    public string CurrentLogPath =>
        Path.Combine(_logDir, $"lanmerex{_fileSuffix}_{DateTime.Now:yyyy-MM-dd}.log");

    /// <summary>Каталог журнала.</summary>
    public string LogDirectory => _logDir;

    /// <summary>Последние строки журнала за сегодня.</summary>
    public string[] ReadLastLines(int count = 100)
    {
        // The path comes from the current date, so after midnight this reads the new day's file.
        var path = CurrentLogPath;
        if (!File.Exists(path)) return Array.Empty<string>();

        try
        {
            // Shared read-write access lets this read while the writer thread appends.
            using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            using var reader = new StreamReader(stream);
            // Splitting on \n leaves a trailing \r on each line of a CRLF file; empty entries are
            // dropped. With 250 lines and count 100, the last 100 are returned.
            var lines = reader.ReadToEnd().Split('\n', StringSplitOptions.RemoveEmptyEntries);
            return lines.Length <= count ? lines : lines[^count..];
        }
        catch { return Array.Empty<string>(); }
    }

    private void ProcessQueue()
    {
        try
        {
            foreach (var line in _queue.GetConsumingEnumerable(_cts.Token))
            {
                var day = DateTime.Today;
                // The first line after start only sets the day; cleanup runs here only on later
                // day changes, because the constructor has already cleaned.
                if (day != _writerDay)
                {
                    // Новый день — чистим старые файлы и сбрасываем лимит.
                    if (_writerDay != DateTime.MinValue) CleanOldLogs();
                    _writerDay = day;
                    _dayLimitReached = false;
                }

                // Errors are recognized by the level tag in the formatted text.
                var isError = line.Contains("] [ОШИБКА] ");
                var pending = line;
                if (!_dayLimitReached)
                {
                    try
                    {
                        var fi = new FileInfo(CurrentLogPath);
                        // Size is checked before each write until the limit is hit; the line that
                        // hits it is replaced by a warning and is kept after it only if it is an
                        // error.
                        if (fi.Exists && fi.Length >= MaxDayFileBytes)
                        {
                            _dayLimitReached = true;
                            pending = $"[{DateTime.Now:HH:mm:ss.fff}] [ПРЕДУПР] журнал за день превысил 20 МБ — дальше пишутся только ошибки" +
                                      (isError ? Environment.NewLine + line : "");
                        }
                    }
                    catch { }
                }
                else if (!isError)
                {
                    continue;
                }

                // Файл может быть на миг занят — несколько попыток.
                for (int attempt = 1; attempt <= 3; attempt++)
                {
                    // Up to 3 attempts, with a 20 to 50 ms pause after a busy-file IOException;
                    // any other error drops the line.
                    try { File.AppendAllText(CurrentLogPath, pending + Environment.NewLine); break; }
                    catch (IOException) when (attempt < 3) { Thread.Sleep(Random.Shared.Next(20, 51)); }
                    catch { break; }
                }
            }
        }
        // Dispose may free the queue while a slow write is still running here.
        catch (Exception ex) when (ex is OperationCanceledException or ObjectDisposedException) { /* конец работы */ }
    }

    /// <summary>Дописать очередь при закрытии процесса.</summary>
    public void Dispose()
    {
        // Logged before CompleteAdding, so the shutdown line still gets queued.
        Info("DORVILOR ID завершает работу");
        _queue.CompleteAdding();
        // Waits at most 2 seconds for the writer to drain, then cancels so a stuck writer ends.
        _writerThread.Join(2000);
        _cts.Cancel();
        _cts.Dispose();
        _queue.Dispose();
    }
}
