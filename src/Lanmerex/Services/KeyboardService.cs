/*
 * Shows, hides and toggles an on-screen keyboard: the touch keyboard run by TabTip.exe when the
 * machine reports touch input and that file exists, otherwise osk.exe. Show, Hide and Toggle take
 * the static Gate lock and pass the work to the *Locked methods. Those methods decide what is on
 * screen by walking top-level windows (FindTouchKeyboardWindow, FindOskWindow), not by checking
 * which processes run. The touch keyboard is flipped through ITipInvocation.Toggle, but only after
 * EnsureTabTipRunning has started TabTip and polled until its COM class can be created. osk.exe is
 * started through the shell and closed first by SC_CLOSE, then by killing the process. Every wait
 * is a polling loop in Wait, so these calls block the caller for up to several seconds and report
 * an (Ok, Message) pair that is also logged.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text;

namespace Lanmerex.Services;

/// <summary>
/// Экранная клавиатура на время сложного редактирования.
/// 
/// На сенсорной машине с TabTip.exe поднимается штатная сенсорная клавиатура,
/// на остальных или при неудаче — штатный osk.exe.
/// </summary>
public sealed partial class KeyboardService
{
    /// <summary>GetSystemMetrics: признаки сенсорного ввода (MSDN, enum SYSTEM_DIGITIZER).</summary>
    private const int SmDigitizer = 94;
    /// <summary>
    /// GetSystemMetrics index whose result HasTouch treats as touch support when it is above zero.
    /// </summary>
    private const int SmMaximumTouches = 95;
    /// <summary>
    /// Bit flags tested against the SmDigitizer result; either one alone is enough to count as
    /// touch.
    /// </summary>
    private const int NidIntegratedTouch = 0x01;
    private const int NidExternalTouch = 0x02;

    /// <summary>ITipInvocation.Toggle(HWND) — показывает или убирает сенсорную клавиатуру.</summary>
    [ComImport]
    [Guid("37c994e7-432b-4834-a2f7-dce1f13b834b")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface ITipInvocation
    {
        /// <summary>
        /// Toggle only flips the state, so callers check the keyboard window before and after the
        /// call; the desktop window handle is passed as the argument.
        /// </summary>
        void Toggle(nint hwnd);
    }

    /// <summary>
    /// EnumWindows calls the callback synchronously for each top-level window and stops as soon as
    /// the callback returns false; the other user32 imports inspect the windows it reports.
    /// </summary>
    [DllImport("user32.dll")]
    private static extern int GetSystemMetrics(int index);

    [DllImport("user32.dll")]
    private static extern nint GetDesktopWindow();

    [DllImport("user32.dll")]
    private static extern bool EnumWindows(EnumWindowsProc callback, nint param);

    [DllImport("user32.dll")]
    private static extern bool IsWindowVisible(nint hwnd);

    [DllImport("user32.dll")]
    private static extern bool GetWindowRect(nint hwnd, out Rect rect);

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern int GetClassName(nint hwnd, StringBuilder buffer, int size);

    [DllImport("user32.dll")]
    private static extern int GetWindowThreadProcessId(nint hwnd, out int processId);

    [DllImport("user32.dll")]
    private static extern bool PostMessage(nint hwnd, uint msg, nint wParam, nint lParam);

    /// <summary>
    /// Returns an HRESULT, and 0 means success; it is used with DwmwaCloaked to skip windows that
    /// DWM hides while they still count as visible.
    /// </summary>
    [DllImport("dwmapi.dll")]
    private static extern int DwmGetWindowAttribute(nint hwnd, int attribute, out int value, int size);

    private delegate bool EnumWindowsProc(nint hwnd, nint param);

    private const uint WmSysCommand = 0x0112;
    /// <summary>
    /// Kept as uint because the value is above int.MaxValue; it is compared with
    /// COMException.HResult through an unchecked cast.
    /// </summary>
    private const uint RegdbClassNotReg = 0x80040154;            // класс COM не зарегистрирован
    private const int DwmwaCloaked = 14;

    /// <summary>osk.exe: <c>PostMessage(hwnd, WM_SYSCOMMAND, SC_CLOSE (0xF060), 0)</c>
    /// (MSDN: SC_CLOSE = 0xF060).</summary>
    private static readonly nint ScClose = 0xF060;

    /// <summary>Сериализует show/hide: иначе быстрый тумблер успевает сработать дважды,
    /// пока у процесса TabTip и osk.exe ещё не появилось окно.</summary>
    private static readonly object Gate = new();

    private readonly LogService _log = LogService.Instance;

    /// <summary>Есть ли сенсорный ввод: встроенный или внешний дигитайзер либо
    /// поддержка касаний.</summary>
    public static bool HasTouch
    {
        get
        {
            try
            {
                // Touch is reported when either digitizer bit is set or any maximum touch count
                // above zero is returned. For example, a digitizer value of 0x02 is enough, even
                // if the touch count is 0.
                return (GetSystemMetrics(SmDigitizer) & (NidIntegratedTouch | NidExternalTouch)) != 0
                    || GetSystemMetrics(SmMaximumTouches) > 0;
            }
            catch
            {
                // Any exception from the native call, such as a missing entry point, is treated as
                // no touch.
                return false;
            }
        }
    }

    /// <summary>
    /// Path under Common Program Files\microsoft shared\ink; Detect and ToggleTouchKeyboard check
    /// that the file exists before using it.
    /// </summary>
    private static string TabTipPath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonProgramFiles),
        "microsoft shared", "ink", "TabTip.exe");

    /// <summary>osk.exe: 32-битный процесс на 64-битной Windows запускает 64-битную
    /// копию через Sysnative.</summary>
    private static string OskPath
    {
        get
        {
            // Only a 32-bit process on 64-bit Windows goes through Sysnative; every other case
            // uses SystemDirectory directly.
            if (Environment.Is64BitOperatingSystem && !Environment.Is64BitProcess)
                return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "Sysnative", "osk.exe");
            return Path.Combine(Environment.SystemDirectory, "osk.exe");
        }
    }

    public enum Kind
    {
        /// <summary>Сенсорная: есть сенсорный ввод и TabTip.exe.</summary>
        Touch,

        /// <summary>Классическая: штатный osk.exe.</summary>
        Osk,

        /// <summary>Ничего из штатных файлов нет (сборка без этих компонентов).</summary>
        None
    }

    /// <summary>Что поставится на эту машину: TabTip.exe — только при сенсорном вводе
    /// и наличии самого файла, иначе — osk.exe.</summary>
    public static Kind Detect()
    {
        // Both conditions are needed, so a touch machine without TabTip.exe falls through to the
        // osk.exe check.
        if (HasTouch && File.Exists(TabTipPath))
            return Kind.Touch;

        if (File.Exists(OskPath))
            return Kind.Osk;

        return Kind.None;
    }

    /// <summary>Код варианта: touch/osk/none.</summary>
    public static string KindCode()
    {
        // Anything other than Touch or Osk, which here means None, maps to "none".
        return Detect() switch
        {
            Kind.Touch => "touch",
            Kind.Osk => "osk",
            _ => "none"
        };
    }

    /// <summary>Видима ли экранная клавиатура — сенсорная или классическая.</summary>
    public bool IsVisible()
    {
        // Either keyboard counts as visible, so this can walk all top-level windows twice.
        return FindTouchKeyboardWindow() != nint.Zero || FindOskWindow() != nint.Zero;
    }

    /// <summary>Показывает экранную клавиатуру. Сенсорную поднимает штатный TabTip.exe
    /// (ITipInvocation.Toggle, MSDN); иначе или при неудаче — osk.exe.</summary>
    public (bool Ok, string Message) Show()
    {
        // Gate is static, so calls are serialised across every KeyboardService instance, not just
        // this one.
        lock (Gate)
            return ShowLocked();
    }

    private (bool Ok, string Message) ShowLocked()
    {
        // Reports success without doing anything, so repeated Show calls are harmless.
        if (IsVisible())
        {
            _log.Info("Экранная клавиатура уже на экране");
            return (true, "Экранная клавиатура уже на экране");
        }

        var notes = new List<string>();

        // Detect computes HasTouch and the file check again instead of reusing an earlier result.
        if (Detect() == Kind.Touch)
        {
            var (toggled, toggleProblem) = ToggleTouchKeyboard();
            // A successful Toggle call is not enough on its own; the touch keyboard window must
            // appear within 2 s.
            if (toggled && Wait(() => FindTouchKeyboardWindow() != nint.Zero, 2000))
            {
                _log.Info("Показана сенсорная экранная клавиатура");
                return (true, "Экранная клавиатура показана (сенсорная)");
            }
            // The reason is kept and the code falls through to osk.exe as the fallback.
            notes.Add(toggled ? "сенсорная клавиатура не появилась" : "сенсорная клавиатура: " + toggleProblem);
        }
        else if (!HasTouch)
        {
            // A touch machine that lacks TabTip.exe reaches neither branch, so no note explains
            // why osk.exe was used.
            notes.Add("сенсорного экрана нет");
        }

        var (started, startProblem) = StartOsk();
        // osk.exe gets 5 s for its window, longer than the touch keyboard gets.
        if (started && Wait(() => FindOskWindow() != nint.Zero, 5000))
        {
            // Any notes are joined with "; " in parentheses, so a fallback success still explains
            // why the touch keyboard was not used.
            var note = notes.Count > 0 ? " (" + string.Join("; ", notes) + ")" : "";
            _log.Info("Показана классическая экранная клавиатура" + note);
            return (true, "Экранная клавиатура показана (классическая)" + note);
        }
        // Either the launch failed or the window never appeared; both end up in the final failure
        // message.
        notes.Add(started ? "окно osk.exe не появилось" : "osk.exe: " + startProblem);

        var problem = "Показать экранную клавиатуру не удалось: " + string.Join("; ", notes);
        _log.Warn(problem);
        return (false, problem);
    }

    /// <summary>Убирает экранную клавиатуру — и сенсорную (TabTip.exe), и классическую
    /// (osk.exe).</summary>
    public (bool Ok, string Message) Hide()
    {
        lock (Gate)
            return HideLocked();
    }

    private (bool Ok, string Message) HideLocked()
    {
        // Nothing is on screen, so this counts as success.
        if (!IsVisible())
        {
            _log.Info("Экранной клавиатуры на экране нет");
            return (true, "Экранной клавиатуры на экране нет");
        }

        var problems = new List<string>();

        // Both keyboards are handled one after the other, and their problems are collected
        // separately.
        if (FindTouchKeyboardWindow() != nint.Zero)
        {
            var (toggled, toggleProblem) = ToggleTouchKeyboard();
            // After Toggle, the method waits up to 2 s for the touch keyboard window to disappear.
            if (!toggled || !Wait(() => FindTouchKeyboardWindow() == nint.Zero, 2000))
                problems.Add(toggled ? "сенсорная клавиатура не убралась" : "сенсорная клавиатура: " + toggleProblem);
        }

        // CloseOsk runs only when an osk.exe window is found; its out message is added only on
        // failure.
        if (FindOskWindow() != nint.Zero && !CloseOsk(out var oskProblem))
            problems.Add(oskProblem);

        if (problems.Count == 0)
        {
            _log.Info("Экранная клавиатура убрана");
            return (true, "Экранная клавиатура убрана");
        }

        var message = "Убрать экранную клавиатуру не удалось: " + string.Join("; ", problems);
        _log.Warn(message);
        return (false, message);
    }

    /// <summary>Видима — убирает, не видна — показывает.</summary>
    public (bool Ok, string Message) Toggle()
    {
        // Visibility is checked and acted on under a single hold of Gate, so another Show or Hide
        // cannot slip in between.
        lock (Gate)
            return IsVisible() ? HideLocked() : ShowLocked();
    }

    private (bool Ok, string Message) ToggleTouchKeyboard()
    {
        if (!File.Exists(TabTipPath))
            return (false, "TabTip.exe не найден");

        // Toggle needs the COM class registered by a running TabTip.exe; this call starts TabTip
        // if needed and waits for the class.
        var (started, startProblem) = EnsureTabTipRunning();
        if (!started)
            return (false, startProblem);

        // COM-класс доступен, пока работает TabTip.exe — EnsureTabTipRunning дождался этого.
        try
        {
            // The COM object is released in finally, even when Toggle throws.
            var invocation = (ITipInvocation)new UIHostNoLaunch();
            try
            {
                invocation.Toggle(GetDesktopWindow());
            }
            finally
            {
                Marshal.ReleaseComObject(invocation);
            }

            return (true, "");
        }
        catch (COMException ex) when (ex.HResult == unchecked((int)RegdbClassNotReg))
        {
            return (false, "TabTip.exe не зарегистрировал COM-класс");
        }
        catch (Exception ex)
        {
            return (false, ex.Message);
        }
    }

    private (bool Ok, string Message) EnsureTabTipRunning()
    {
        try
        {
            // The returned Process objects are only counted and then disposed. TabTip is started
            // only when none is running.
            var running = Process.GetProcessesByName("TabTip");
            if (running.Length == 0)
                Process.Start(new ProcessStartInfo { FileName = TabTipPath, UseShellExecute = true })?.Dispose();
            foreach (var p in running) p.Dispose();
        }
        catch (Exception ex)
        {
            return (false, "не удалось запустить TabTip.exe: " + ex.Message);
        }

        // The poll runs even when TabTip was already running, for up to 3 s.
        return Wait(IsTipClassReady, 3000)
            ? (true, "")
            : (false, "TabTip.exe не отозвался за 3 с");
    }

    /// <summary>Готов ли COM-класс TabTip.exe: создание и немедленное освобождение
    /// объекта.</summary>
    private static bool IsTipClassReady()
    {
        try
        {
            // Creating the object throws while the class is unavailable, and that turns into
            // false.
            Marshal.ReleaseComObject(new UIHostNoLaunch());
            return true;
        }
        catch
        {
            return false;
        }
    }

    private (bool Ok, string Message) StartOsk()
    {
        if (!File.Exists(OskPath))
            return (false, "osk.exe не найден");

        try
        {
            // Success here means osk.exe was launched or was already running; whether its window
            // appears is checked by the caller.
            var running = Process.GetProcessesByName("osk");
            if (running.Length == 0)
                Process.Start(new ProcessStartInfo { FileName = OskPath, UseShellExecute = true })?.Dispose();
            foreach (var p in running) p.Dispose();
            return (true, "");
        }
        catch (Exception ex)
        {
            return (false, ex.Message);
        }
    }

    /// <summary>Закрывает osk.exe: сначала SC_CLOSE его окну, если не помогло —
    /// завершает процесс.</summary>
    private bool CloseOsk(out string problem)
    {
        problem = "";

        var window = FindOskWindow();
        if (window != nint.Zero)
        {
            // PostMessage only queues the close request and its result is ignored, so success is
            // judged by the window disappearing within 2 s.
            PostMessage(window, WmSysCommand, ScClose, nint.Zero);
            if (Wait(() => FindOskWindow() == nint.Zero, 2000))
                return true;
        }

        // Each osk process is killed; when more than one fails, the last error message is the one
        // kept.
        foreach (var process in Process.GetProcessesByName("osk"))
        {
            try
            {
                process.Kill();
            }
            catch (Exception ex)
            {
                // The message depends on elevation: unelevated users are told to close the
                // keyboard with its own close button.
                problem = ElevationService.IsElevated
                    ? "классическую клавиатуру не удалось закрыть: " + ex.Message
                    : "классическую клавиатуру нельзя закрыть без прав администратора — её закрывают крестиком на самой клавиатуре";
            }
            finally
            {
                process.Dispose();
            }
        }

        // Even after killing the processes, success requires the window to be gone.
        if (Wait(() => FindOskWindow() == nint.Zero, 2000))
            return true;

        // A kill error already recorded is kept in preference to this generic message.
        if (problem.Length == 0)
            problem = "окно классической клавиатуры не закрылось";
        return false;
    }

    /// <summary>`OSKMainClass` верхнего уровня видимого osk.exe — его основное окно.</summary>
    private static nint FindOskWindow()
    {
        // Captured by the callback, which stores the first match here.
        var found = nint.Zero;

        EnumWindows((hwnd, _) =>
        {
            // Returning true keeps the enumeration going; returning false stops it at the first
            // visible OSKMainClass window.
            if (!IsWindowVisible(hwnd) || ClassOf(hwnd) != "OSKMainClass")
                return true;

            found = hwnd;
            return false;
        }, nint.Zero);

        return found;
    }

    /// <summary>Видимое окно сенсорной клавиатуры — для проверки «встала/убралась»:
    /// `IPTip_Main_Window` либо не скрытое DWM окно `Windows.UI.Core.CoreWindow`
    /// процесса TextInputHost высотой не меньше 100 пикселей.</summary>
    private static nint FindTouchKeyboardWindow()
    {
        var found = nint.Zero;

        EnumWindows((hwnd, _) =>
        {
            if (!IsWindowVisible(hwnd))
                return true;

            var className = ClassOf(hwnd);
            // An IPTip_Main_Window window is accepted without the process, cloak and size checks.
            if (className == "IPTip_Main_Window")
            {
                found = hwnd;
                return false;
            }
            if (className != "Windows.UI.Core.CoreWindow")
                return true;

            // A CoreWindow counts only when it belongs to TextInputHost; if the process lookup
            // fails, the empty name rejects the window.
            if (!ProcessNameOf(hwnd).Equals("TextInputHost", StringComparison.OrdinalIgnoreCase))
                return true;

            // A nonzero cloaked value means DWM hides the window. If the call itself fails, the
            // window is not skipped for this reason.
            if (DwmGetWindowAttribute(hwnd, DwmwaCloaked, out var cloaked, sizeof(int)) == 0 && cloaked != 0)
                return true;

            // Windows shorter than 100 px are skipped. For example, Top 900 and Bottom 960 give
            // 60, so the window is ignored.
            if (!GetWindowRect(hwnd, out var rect) || rect.Bottom - rect.Top < 100)
                return true;

            found = hwnd;
            return false;
        }, nint.Zero);

        return found;
    }

    private static string ClassOf(nint hwnd)
    {
        // Class names of 64 characters or more are cut short; the names compared here are shorter.
        // A failed call yields an empty string.
        var name = new StringBuilder(64);
        return GetClassName(hwnd, name, name.Capacity) > 0 ? name.ToString() : "";
    }

    /// <summary>
    /// Field order must match the native RECT layout, because GetWindowRect fills this struct
    /// directly.
    /// </summary>
    private struct Rect
    {
        public int Left;
        public int Top;
        public int Right;
        public int Bottom;
    }

    private static string ProcessNameOf(nint hwnd)
    {
        try
        {
            // The return value is ignored; if the process has exited, GetProcessById throws and
            // the catch returns an empty name.
            GetWindowThreadProcessId(hwnd, out var processId);
            using var process = Process.GetProcessById(processId);
            return process.ProcessName;
        }
        catch
        {
            return "";
        }
    }

    private static bool Wait(Func<bool> condition, int timeoutMs)
    {
        // The condition is checked about every 100 ms until the deadline, e.g. about 20 checks for
        // 2000 ms. A last check after the deadline catches a change during the final sleep. The
        // calling thread is blocked throughout.
        var deadline = Environment.TickCount64 + timeoutMs;
        do
        {
            if (condition())
                return true;
            Thread.Sleep(100);
        }
        while (Environment.TickCount64 < deadline);

        return condition();
    }
}
