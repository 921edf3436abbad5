using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using Lanmerex.Services;

namespace Lanmerex
{
    public partial class App : Application
    {
        // Сенсорный экран: как только поле ввода получает фокус, поднимаем экранную клавиатуру.
        private static readonly KeyboardService Keyboard = new();

        // Когда процесс агента рушится необработанным исключением, перезапускаем его сами —
        // но не бесконечно: не больше RelaunchLimit раз за RelaunchWindow.
        private const int RelaunchLimit = 3;
        private static readonly TimeSpan RelaunchWindow = TimeSpan.FromMinutes(5);

        protected override void OnStartup(StartupEventArgs e)
        {
            // These cover the UI thread, any thread that brings the process down, and faulted
            // tasks nobody awaited.
            DispatcherUnhandledException += App_DispatcherUnhandledException;
            AppDomain.CurrentDomain.UnhandledException += App_DomainUnhandledException;
            TaskScheduler.UnobservedTaskException += App_UnobservedTaskException;

            // Регистрация на уровне класса: поле ввода в любом окне может получить фокус
            // позже, чем окна созданы на старте.
            if (KeyboardService.HasTouch)
            {
                EventManager.RegisterClassHandler(typeof(TextBox),
                    UIElement.GotKeyboardFocusEvent, new KeyboardFocusChangedEventHandler(InputFocused));
                EventManager.RegisterClassHandler(typeof(PasswordBox),
                    UIElement.GotKeyboardFocusEvent, new KeyboardFocusChangedEventHandler(InputFocused));
            }

            base.OnStartup(e);
        }

        private static void InputFocused(object sender, KeyboardFocusChangedEventArgs e)
        {
            // Read-only boxes, such as the log viewer's text, are skipped so scrolling through
            // them doesn't raise the keyboard.
            if (sender is TextBox tb && tb.IsReadOnly) return;
            // Show runs off the UI thread so the focus change isn't held up; only a failure to
            // raise is logged.
            _ = Task.Run(() =>
            {
                var (handled, how) = Keyboard.Show();
                if (!handled) LogService.Instance.Info("Клавиатура по касанию поля не поднялась: " + how);
            });
        }

        private void App_DispatcherUnhandledException(object sender, DispatcherUnhandledExceptionEventArgs e)
        {
            LogService.Instance.Error("Необработанное исключение (UI поток)", e.Exception);
            // Marking it handled keeps the agent running after a UI-thread error; it is only
            // logged, never relaunched.
            e.Handled = true;
        }

        // Исключение в задаче, которую никто не ожидал, иначе в лог не попадает: записываем
        // его вместе с первой строкой стека из нашего кода и помечаем как обработанное.
        private void App_UnobservedTaskException(object sender, UnobservedTaskExceptionEventArgs e)
        {
            var ex = e.Exception.GetBaseException();
            // First stack line from our own namespace; with no stack trace or no match the message
            // has no suffix.
            var frame = ex.StackTrace?.Split('\n').FirstOrDefault(l => l.Contains("Lanmerex"))?.Trim();
            LogService.Instance.Warn($"Необработанное исключение в фоновой задаче: {ex.Message}" +
                (string.IsNullOrEmpty(frame) ? "" : $" — {frame}"));
            e.SetObserved();
        }

        private void App_DomainUnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            if (e.ExceptionObject is Exception ex)
                LogService.Instance.Error("Фатальное необработанное исключение", ex);
            else
                LogService.Instance.Error("Фатальное необработанное исключение (без объекта)");

            // Перезапуск — только когда процесс действительно завершается.
            if (e.IsTerminating) TryRelaunch();
        }

        /// <summary>
        /// The history file holds one UTC tick count per line; lines that don't parse or are older
        /// than RelaunchWindow are dropped on read.
        /// </summary>
        private static void TryRelaunch()
        {
            try
            {
                var history = AppPaths.Flag("relaunch-history.txt");
                var now = DateTime.UtcNow;
                var recent = new System.Collections.Generic.List<DateTime>();
                try
                {
                    // If reading fails, recent stays empty and the relaunch goes ahead as if there
                    // were no earlier crashes.
                    if (System.IO.File.Exists(history))
                        foreach (var line in System.IO.File.ReadAllLines(history))
                            if (long.TryParse(line.Trim(), out var t) &&
                                now - new DateTime(t, DateTimeKind.Utc) < RelaunchWindow)
                                recent.Add(new DateTime(t, DateTimeKind.Utc));
                }
                catch (Exception ex)
                {
                    LogService.Instance.Warn("История перезапусков не прочиталась: " + ex.Message);
                }

                // Crashes at 0:00, 0:01 and 0:02 each relaunch; a fourth before 0:05 finds three
                // entries and stops, leaving the file as it was.
                if (recent.Count >= RelaunchLimit)
                {
                    LogService.Instance.Error(
                        $"Агент падал {recent.Count} раз за {RelaunchWindow.TotalMinutes:0} мин — " +
                        "больше не перезапускаю сам, чтобы не зациклиться. Разбирайтесь по логу.");
                    return;
                }

                // Only in-window entries plus this one are written back, so this write never
                // leaves more than RelaunchLimit lines.
                recent.Add(now);
                try
                {
                    AppPaths.EnsureDataDirectory(false);
                    System.IO.File.WriteAllLines(history, recent.Select(t => t.Ticks.ToString()));
                }
                catch (Exception ex)
                {
                    LogService.Instance.Warn("История перезапусков не записалась: " + ex.Message);
                }

                var exe = System.Diagnostics.Process.GetCurrentProcess().MainModule?.FileName;
                // This crash is already counted in the history even when no executable path is
                // found.
                if (string.IsNullOrEmpty(exe)) return;

                LogService.Instance.Warn($"Перезапуск после сбоя ({recent.Count} из {RelaunchLimit} за {RelaunchWindow.TotalMinutes:0} мин)");
                // Disposing releases only our handle to the child; the new agent keeps running. The
                // switch gives it the long mutex wait, since this dying process still holds the mutex.
                using var _ = System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
                {
                    FileName = exe,
                    Arguments = ElevationService.RelaunchSwitch,
                    UseShellExecute = true
                });
            }
            catch
            {
                // Перезапуск — удобство, не корректность. Падать здесь нельзя вовсе.
            }
        }
    }
}
