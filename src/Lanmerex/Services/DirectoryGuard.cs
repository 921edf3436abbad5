using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Text;
using Microsoft.Win32.SafeHandles;

namespace Lanmerex.Services;

/// <summary>
/// Обход папки очистки без выхода за её пределы. Корень открывается и удерживается
/// (<see cref="Hold"/>): пока он открыт, его нельзя переименовать или подменить ссылкой на другую
/// папку. Ссылки, junction-точки и прочие точки повторной обработки не проходятся ни на каком уровне.
/// </summary>
public static class DirectoryGuard
{
    /// <summary>Удерживаемый корень. На Windows — открытый дескриптор папки без общего доступа на удаление.</summary>
    public sealed class Hold : IDisposable
    {
        private readonly SafeFileHandle? _handle;

        internal Hold(SafeFileHandle? handle) => _handle = handle;

        internal bool IsDisposed { get; private set; }

        public void Dispose()
        {
            IsDisposed = true;
            _handle?.Dispose();
        }
    }

    private const uint FileListDirectory = 0x0001;
    private const uint FileReadAttributes = 0x0080;
    private const uint FileShareRead = 0x1, FileShareWrite = 0x2;
    private const uint OpenExisting = 3;
    private const uint FlagBackupSemantics = 0x02000000;
    private const uint FlagOpenReparsePoint = 0x00200000;
    private const uint AttributeDirectory = 0x10;
    private const uint AttributeReparsePoint = 0x400;

    // Pack 4: the native FILETIMEs sit at 4-byte offsets, a C# long would be padded to 8.
    [StructLayout(LayoutKind.Sequential, Pack = 4)]
    private struct ByHandleFileInformation
    {
        public uint FileAttributes;
        public long CreationTime, LastAccessTime, LastWriteTime;
        public uint VolumeSerialNumber, FileSizeHigh, FileSizeLow, NumberOfLinks, FileIndexHigh, FileIndexLow;
    }

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern SafeFileHandle CreateFileW(string name, uint access, uint share, IntPtr security,
        uint disposition, uint flags, IntPtr template);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool GetFileInformationByHandle(SafeFileHandle handle, out ByHandleFileInformation info);

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern uint GetFinalPathNameByHandleW(SafeFileHandle handle, StringBuilder path, uint size, uint flags);

    /// <summary>
    /// Открыть корень. null — корня нет (why пустая), он сам ссылка или не открылся (why — причина;
    /// denied — отказано в доступе). contained — настоящий путь открытой папки: если по дороге к корню
    /// стоит junction, он отличается от <paramref name="root"/>.
    /// </summary>
    public static Hold? OpenRoot(string root, out string contained, out string why, out bool denied)
    {
        contained = "";
        why = "";
        denied = false;
        try
        {
            string full = Path.GetFullPath(root);
            var info = new DirectoryInfo(full);
            if (!info.Exists)
            {
                return null;
            }
            if ((info.Attributes & FileAttributes.ReparsePoint) != 0)
            {
                why = "это ссылка на другое место, по ссылкам очистка не ходит";
                return null;
            }
            if (!OperatingSystem.IsWindows())
            {
                contained = full;
                return new Hold(null);
            }

            // Без FILE_SHARE_DELETE корень нельзя переименовать, пока он открыт; OPEN_REPARSE_POINT
            // открывает саму ссылку, если корень успели подменить после проверки выше.
            var handle = CreateFileW(full, FileListDirectory | FileReadAttributes, FileShareRead | FileShareWrite,
                IntPtr.Zero, OpenExisting, FlagBackupSemantics | FlagOpenReparsePoint, IntPtr.Zero);
            if (handle.IsInvalid)
            {
                int error = Marshal.GetLastWin32Error();
                handle.Dispose();
                denied = error == 5;
                // 2/3 — папку удалили между проверкой и открытием: чистить нечего.
                why = denied ? "нет доступа" : error is 2 or 3 ? "" : new Win32Exception(error).Message;
                return null;
            }
            if (!GetFileInformationByHandle(handle, out var opened)
                || (opened.FileAttributes & AttributeReparsePoint) != 0
                || (opened.FileAttributes & AttributeDirectory) == 0)
            {
                handle.Dispose();
                why = "папку подменили ссылкой или файлом";
                return null;
            }
            contained = FinalPath(handle) ?? full;
            return new Hold(handle);
        }
        catch (UnauthorizedAccessException)
        {
            denied = true;
            why = "нет доступа";
            return null;
        }
        catch (Exception ex)
        {
            why = ex.Message;
            return null;
        }
    }

    /// <summary>Путь открытой папки без префикса \\?\ или null.</summary>
    private static string? FinalPath(SafeFileHandle handle)
    {
        var buffer = new StringBuilder(1024);
        uint length = GetFinalPathNameByHandleW(handle, buffer, (uint)buffer.Capacity, 0);
        if (length == 0 || length >= buffer.Capacity)
        {
            return null;
        }
        string path = buffer.ToString(0, (int)length);
        if (path.StartsWith(@"\\?\UNC\", StringComparison.Ordinal))
        {
            return @"\\" + path[8..];
        }
        return path.StartsWith(@"\\?\", StringComparison.Ordinal) ? path[4..] : path;
    }

    /// <summary>
    /// Файлы под корнем, по папкам. Ссылки (и облачные заглушки OneDrive) пропускаются: за ними чужая
    /// папка или файл, которого на диске нет. Папка без доступа пропускается с вызовом <paramref name="onDenied"/>.
    /// </summary>
    public static IEnumerable<string> EnumerateFiles(string root, Hold guard, Action onDenied, CancellationToken ct)
    {
        ObjectDisposedException.ThrowIf(guard.IsDisposed, guard);
        var pending = new Stack<string>();
        pending.Push(root);
        while (pending.Count > 0)
        {
            ct.ThrowIfCancellationRequested();
            string dir = pending.Pop();
            List<FileSystemInfo> entries;
            try
            {
                entries = new DirectoryInfo(dir).EnumerateFileSystemInfos().ToList();
            }
            catch (UnauthorizedAccessException)
            {
                onDenied();
                continue;
            }
            catch (IOException)
            {
                // папку удалили во время обхода
                continue;
            }
            foreach (var entry in entries)
            {
                if ((entry.Attributes & FileAttributes.ReparsePoint) != 0)
                {
                    continue;
                }
                if (entry is DirectoryInfo)
                {
                    pending.Push(entry.FullName);
                }
                else
                {
                    yield return entry.FullName;
                }
            }
        }
    }

    /// <summary>Удалить пустые папки под корнем снизу вверх; сам корень и ссылки остаются.</summary>
    public static void RemoveEmptyDirectories(string root, Hold guard, CancellationToken ct)
    {
        ObjectDisposedException.ThrowIf(guard.IsDisposed, guard);
        RemoveEmptyBelow(new DirectoryInfo(root), ct);
    }

    private static void RemoveEmptyBelow(DirectoryInfo dir, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        DirectoryInfo[] subs;
        try
        {
            subs = dir.GetDirectories();
        }
        catch
        {
            return;
        }
        foreach (var sub in subs)
        {
            if ((sub.Attributes & FileAttributes.ReparsePoint) != 0)
            {
                continue;
            }
            RemoveEmptyBelow(sub, ct);
            try
            {
                // Без рекурсии: непустая папка не удаляется (IOException), так и задумано.
                sub.Delete(false);
            }
            catch
            {
            }
        }
    }
}
