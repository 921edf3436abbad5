using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Security.Principal;

namespace Lanmerex.Service;

/// <summary>
/// Сеансы пользователей для службы под SYSTEM: какой сеанс активен, кто в нём вошёл, запуск
/// процесса в этом сеансе от имени пользователя (WTS, CreateProcessAsUser), при необходимости —
/// со связанным админским токеном (UAC), чтобы окно поднялось с правами без запроса.
/// </summary>
public static class SessionLauncher
{
    /// <summary>
    /// Активный сеанс с вошедшим пользователем: сначала консоль, затем удалённый сеанс.
    /// Отрицательное значение — никто не вошёл.
    /// </summary>
    public static int GetActiveSessionId()
    {
        var console = WTSGetActiveConsoleSessionId();
        if (console != NoSession && HasUserName(console))
        {
            return (int)console;
        }
        if (!WTSEnumerateSessions(IntPtr.Zero, 0, 1, out var buffer, out var count))
        {
            return -1;
        }
        try
        {
            var size = Marshal.SizeOf<WTS_SESSION_INFO>();
            for (var i = 0; i < count; i++)
            {
                var info = Marshal.PtrToStructure<WTS_SESSION_INFO>(buffer + i * size);
                // Session 0 is the services' session; nobody works in it.
                if (info.State == WtsActive && info.SessionId != 0 && HasUserName(info.SessionId))
                {
                    return (int)info.SessionId;
                }
            }
        }
        finally
        {
            WTSFreeMemory(buffer);
        }
        return -1;
    }

    /// <summary>
    /// Может ли пользователь сеанса получить права администратора: true — у токена есть связанный
    /// админский или он уже полный; false — обычный пользователь; null — не удалось выяснить.
    /// </summary>
    public static bool? CanElevate(uint sessionId)
    {
        if (!WTSQueryUserToken(sessionId, out var token))
        {
            return null;
        }
        try
        {
            return ElevationTypeOf(token) switch
            {
                TokenElevationTypeLimited or TokenElevationTypeFull => true,
                // UAC is off: the token is as it is, an administrator's one is already full.
                TokenElevationTypeDefault => IsAdministrator(token),
                _ => null,
            };
        }
        catch
        {
            return null;
        }
        finally
        {
            CloseHandle(token);
        }
    }

    /// <summary>SID пользователя активного сеанса; null — никого нет или токен не получен.</summary>
    public static string? GetActiveUserSid()
    {
        var sessionId = GetActiveSessionId();
        if (sessionId < 0 || !WTSQueryUserToken((uint)sessionId, out var token))
        {
            return null;
        }
        try
        {
            using var identity = new WindowsIdentity(token);
            return identity.User?.Value;
        }
        catch
        {
            return null;
        }
        finally
        {
            CloseHandle(token);
        }
    }

    /// <summary>Работает ли процесс с повышенными правами; null — процесс не открылся.</summary>
    public static bool? IsProcessElevated(int pid)
    {
        var process = OpenProcess(ProcessQueryLimitedInformation, false, (uint)pid);
        if (process == IntPtr.Zero)
        {
            return null;
        }
        try
        {
            if (!OpenProcessToken(process, TokenQuery, out var token))
            {
                return null;
            }
            try
            {
                return GetTokenInt(token, TokenElevation) is int elevated ? elevated != 0 : (bool?)null;
            }
            finally
            {
                CloseHandle(token);
            }
        }
        finally
        {
            CloseHandle(process);
        }
    }

    /// <summary>Вошёл ли в сеанс пользователь (есть его токен).</summary>
    public static bool HasUserToken(uint sessionId)
    {
        if (!WTSQueryUserToken(sessionId, out var token))
        {
            return false;
        }
        CloseHandle(token);
        return true;
    }

    /// <summary>Запуск в сеансе пользователя (см. форму с <c>elevated</c>).</summary>
    public static bool LaunchInSession(uint sessionId, string file, string arguments, out string error, bool visible, bool elevate)
        => LaunchInSession(sessionId, file, arguments, out error, out _, visible, elevate);

    /// <summary>
    /// Запуск <paramref name="file"/> на рабочем столе сеанса от имени его пользователя.
    /// visible — консольной программе даётся окно (иначе она работает без окна);
    /// elevate — по возможности с админским токеном пользователя, elevated сообщает, получилось ли:
    /// у обычного пользователя процесс запускается с его собственными правами.
    /// </summary>
    public static bool LaunchInSession(uint sessionId, string file, string arguments, out string error, out bool elevated,
        bool visible, bool elevate)
    {
        error = "";
        elevated = false;
        var userToken = IntPtr.Zero;
        var linked = IntPtr.Zero;
        var primary = IntPtr.Zero;
        var environment = IntPtr.Zero;
        try
        {
            if (!WTSQueryUserToken(sessionId, out userToken))
            {
                error = "нет токена пользователя сеанса " + sessionId + ": " + LastError();
                return false;
            }
            var source = userToken;
            if (elevate)
            {
                var type = ElevationTypeOf(userToken);
                if (type == TokenElevationTypeLimited)
                {
                    // The filtered token of a UAC admin carries its full twin as the linked token.
                    var handle = ReadTokenInfo(userToken, TokenLinkedToken, IntPtr.Size);
                    if (handle is null)
                    {
                        error = "связанный админский токен не получен: " + LastError();
                        return false;
                    }
                    linked = (IntPtr)handle.Value;
                    source = linked;
                    elevated = true;
                }
                else
                {
                    elevated = type == TokenElevationTypeFull || (type == TokenElevationTypeDefault && IsAdministrator(userToken));
                }
            }
            if (!DuplicateTokenEx(source, MaximumAllowed, IntPtr.Zero, SecurityImpersonation, TokenPrimary, out primary))
            {
                error = "токен не скопирован: " + LastError();
                return false;
            }
            // The linked token may belong to another session; the process must appear on the user's desktop.
            var session = (int)sessionId;
            if (!SetTokenInformation(primary, TokenSessionId, ref session, sizeof(int)))
            {
                error = "сеанс токену не назначен: " + LastError();
                return false;
            }
            if (!CreateEnvironmentBlock(out environment, primary, false))
            {
                environment = IntPtr.Zero;
            }

            var startup = new STARTUPINFO
            {
                cb = Marshal.SizeOf<STARTUPINFO>(),
                lpDesktop = @"winsta0\default",
            };
            var flags = CreateUnicodeEnvironment | (visible ? CreateNewConsole : CreateNoWindow);
            // CreateProcessAsUser may write into the command line, so it gets its own buffer.
            var commandLine = new System.Text.StringBuilder($"\"{file}\"" + (arguments.Length > 0 ? " " + arguments : ""));
            var directory = Path.GetDirectoryName(file);
            if (!CreateProcessAsUser(primary, null, commandLine, IntPtr.Zero, IntPtr.Zero, false, flags, environment,
                    string.IsNullOrEmpty(directory) ? null : directory, ref startup, out var process))
            {
                error = "процесс не запущен: " + LastError();
                elevated = false;
                return false;
            }
            CloseHandle(process.hThread);
            CloseHandle(process.hProcess);
            return true;
        }
        catch (Exception ex)
        {
            error = ex.Message;
            elevated = false;
            return false;
        }
        finally
        {
            if (environment != IntPtr.Zero) DestroyEnvironmentBlock(environment);
            if (primary != IntPtr.Zero) CloseHandle(primary);
            if (linked != IntPtr.Zero) CloseHandle(linked);
            if (userToken != IntPtr.Zero) CloseHandle(userToken);
        }
    }

    private static string LastError() => new Win32Exception(Marshal.GetLastWin32Error()).Message;

    private static bool HasUserName(uint sessionId)
    {
        if (!WTSQuerySessionInformation(IntPtr.Zero, sessionId, WtsUserName, out var buffer, out _))
        {
            return false;
        }
        try
        {
            return !string.IsNullOrEmpty(Marshal.PtrToStringUni(buffer));
        }
        finally
        {
            WTSFreeMemory(buffer);
        }
    }

    private static int ElevationTypeOf(IntPtr token)
        => GetTokenInt(token, TokenElevationType) ?? throw new Win32Exception(Marshal.GetLastWin32Error());

    private static bool IsAdministrator(IntPtr token)
    {
        using var identity = new WindowsIdentity(token);
        return new WindowsPrincipal(identity).IsInRole(WindowsBuiltInRole.Administrator);
    }

    /// <summary>Числовой класс сведений о токене (тип/признак повышения, связанный токен).</summary>
    private static long? ReadTokenInfo(IntPtr token, int infoClass, int size)
    {
        var buffer = Marshal.AllocHGlobal(size);
        try
        {
            if (!GetTokenInformation(token, infoClass, buffer, size, out _))
            {
                return null;
            }
            return size == sizeof(int) ? Marshal.ReadInt32(buffer) : Marshal.ReadIntPtr(buffer).ToInt64();
        }
        finally
        {
            Marshal.FreeHGlobal(buffer);
        }
    }

    private static int? GetTokenInt(IntPtr token, int infoClass)
        => ReadTokenInfo(token, infoClass, sizeof(int)) is long value ? (int)value : null;

    private const uint NoSession = 0xFFFFFFFF;
    private const int WtsActive = 0;
    private const int WtsUserName = 5;
    private const int TokenElevationTypeDefault = 1;
    private const int TokenElevationTypeFull = 2;
    private const int TokenElevationTypeLimited = 3;
    private const int TokenSessionId = 12;
    private const int TokenElevationType = 18;
    private const int TokenLinkedToken = 19;
    private const int TokenElevation = 20;
    private const uint ProcessQueryLimitedInformation = 0x1000;
    private const uint TokenQuery = 0x0008;
    private const uint MaximumAllowed = 0x02000000;
    private const int SecurityImpersonation = 2;
    private const int TokenPrimary = 1;
    private const uint CreateUnicodeEnvironment = 0x00000400;
    private const uint CreateNewConsole = 0x00000010;
    private const uint CreateNoWindow = 0x08000000;

    [StructLayout(LayoutKind.Sequential)]
    private struct WTS_SESSION_INFO
    {
        public uint SessionId;
        public IntPtr WinStationName;
        public int State;
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct STARTUPINFO
    {
        public int cb;
        public string? lpReserved;
        public string? lpDesktop;
        public string? lpTitle;
        public int dwX, dwY, dwXSize, dwYSize, dwXCountChars, dwYCountChars, dwFillAttribute, dwFlags;
        public short wShowWindow, cbReserved2;
        public IntPtr lpReserved2, hStdInput, hStdOutput, hStdError;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct PROCESS_INFORMATION
    {
        public IntPtr hProcess, hThread;
        public int dwProcessId, dwThreadId;
    }

    [DllImport("kernel32.dll")]
    private static extern uint WTSGetActiveConsoleSessionId();

    [DllImport("wtsapi32.dll", SetLastError = true, EntryPoint = "WTSEnumerateSessionsW")]
    private static extern bool WTSEnumerateSessions(IntPtr server, int reserved, int version, out IntPtr sessions, out int count);

    [DllImport("wtsapi32.dll", SetLastError = true, CharSet = CharSet.Unicode, EntryPoint = "WTSQuerySessionInformationW")]
    private static extern bool WTSQuerySessionInformation(IntPtr server, uint sessionId, int infoClass, out IntPtr buffer, out int bytes);

    [DllImport("wtsapi32.dll")]
    private static extern void WTSFreeMemory(IntPtr memory);

    [DllImport("wtsapi32.dll", SetLastError = true)]
    private static extern bool WTSQueryUserToken(uint sessionId, out IntPtr token);

    [DllImport("advapi32.dll", SetLastError = true)]
    private static extern bool GetTokenInformation(IntPtr token, int infoClass, IntPtr info, int length, out int returned);

    [DllImport("advapi32.dll", SetLastError = true)]
    private static extern bool SetTokenInformation(IntPtr token, int infoClass, ref int info, int length);

    [DllImport("advapi32.dll", SetLastError = true)]
    private static extern bool DuplicateTokenEx(IntPtr token, uint access, IntPtr attributes, int impersonation, int type, out IntPtr newToken);

    [DllImport("advapi32.dll", SetLastError = true)]
    private static extern bool OpenProcessToken(IntPtr process, uint access, out IntPtr token);

    [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode, EntryPoint = "CreateProcessAsUserW")]
    private static extern bool CreateProcessAsUser(IntPtr token, string? application, System.Text.StringBuilder commandLine, IntPtr processAttributes,
        IntPtr threadAttributes, bool inheritHandles, uint flags, IntPtr environment, string? directory,
        ref STARTUPINFO startup, out PROCESS_INFORMATION process);

    [DllImport("userenv.dll", SetLastError = true)]
    private static extern bool CreateEnvironmentBlock(out IntPtr environment, IntPtr token, bool inherit);

    [DllImport("userenv.dll", SetLastError = true)]
    private static extern bool DestroyEnvironmentBlock(IntPtr environment);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern IntPtr OpenProcess(uint access, bool inherit, uint pid);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool CloseHandle(IntPtr handle);
}
