using System;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Media;
using Lanmerex.Services;
using ServiceInstaller = Lanmerex.Service.ServiceInstaller;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Hosting.WindowsServices;

namespace Lanmerex
{
    /// <summary>
    /// Точка входа: служебные режимы командной строки, запуск службой
    /// и единственный экземпляр окна.
    /// </summary>
    internal static class Program
    {
        /// <summary>
        /// The name is shared by every instance. The mutex and the show event must use the same
        /// names in every build, or a second copy will not find the first.
        /// </summary>
        private const string MutexName = "Lanmerex_SingleInstance_v1";
        private const string ShowWindowEventName = "Lanmerex_ShowWindow_v1";

        // Global\\ виден из всех сеансов;
        // запасной локальный — если глобальное пространство имён не разрешено (обычный пользователь).
        private static Mutex CreateInstanceMutex()
        {
            // If the global namespace is refused, the local name only enforces one instance per
            // session.
            try { return new Mutex(false, @"Global\" + MutexName); }
            catch (UnauthorizedAccessException) { return new Mutex(false, MutexName); }
        }

        /// <summary>
        /// WPF requires an STA thread for the window and dispatcher created below.
        /// </summary>
        [STAThread]
        private static int Main(string[] args)
        {
            // --install-service: установка службы.
            // --uninstall-service — снятие службы.
            if (args.Any(a => string.Equals(a, "--install-service", StringComparison.OrdinalIgnoreCase)))
                return ServiceInstaller.Install();
            if (args.Any(a => string.Equals(a, "--uninstall-service", StringComparison.OrdinalIgnoreCase)))
                return ServiceInstaller.Uninstall();

            // --scheduled: однократный запуск задачей планировщика.
            int scheduledIdx = Array.FindIndex(args, a => string.Equals(a, "--scheduled", StringComparison.OrdinalIgnoreCase));
            // Maintenance modes are checked before the mutex, so they run even while a window
            // instance is open. Only the arguments after --scheduled are forwarded.
            if (scheduledIdx >= 0)
            {
                LogService.FileSuffix = "-task"; // свой файл лога
                return ScheduleService.RunScheduled(args.Skip(scheduledIdx + 1).ToArray());
            }

            // --resume-agent: отложенный перезапуск агента.
            if (args.Any(a => string.Equals(a, "--resume-agent", StringComparison.OrdinalIgnoreCase)))
            {
                LogService.FileSuffix = "-task";
                return AgentResumeTask.RunResume();
            }

            // --update-guard: страховка обновления.
            if (args.Any(a => string.Equals(a, "--update-guard", StringComparison.OrdinalIgnoreCase)))
            {
                LogService.FileSuffix = "-task";
                return UpdateGuard.RunGuard(MarsBridge.AgentVersion);
            }

            // Запуск службой (SCM или аргумент --service).
            if (WindowsServiceHelpers.IsWindowsService() || args.Any(a => string.Equals(a, "--service", StringComparison.OrdinalIgnoreCase)))
            {
                LogService.FileSuffix = "-service"; // службовый процесс — свой файл лога
                RunService(args);
                return 0;
            }

            // После --elevated-restart (и перезапуска после сбоя) предыдущий экземпляр может ещё
            // не выйти (ждём до 15 с), иначе успешный перезапуск уходит в тихий выход.
            bool elevatedRestart = args.Any(a => string.Equals(a, "--elevated-restart", StringComparison.OrdinalIgnoreCase));
            // 15 s lets the previous instance (elevated or crashed) release the mutex. 1.5 s is
            // normal start-up.
            TimeSpan mutexWait = elevatedRestart ? TimeSpan.FromSeconds(15) : TimeSpan.FromMilliseconds(1500);

            // Один экземпляр на машине: повторный запуск показывает уже работающее окно.
            using var showEvent = new EventWaitHandle(false, EventResetMode.AutoReset, ShowWindowEventName);
            using var instanceMutex = CreateInstanceMutex();
            bool first;
            try { first = instanceMutex.WaitOne(mutexWait); }
            catch (AbandonedMutexException) { first = true; /* брошенный Mutex — захватываем */ }
            if (!first)
            {
                // Экземпляр уже работает — просим его показать окно.
                showEvent.Set();
                return 0;
            }
            // This runs only after the mutex is held, so two simultaneous launches never both
            // attempt installation.
            ServiceInstaller.TryAutoInstallOnce();

            KktModuleLoader.Log = LogService.Instance.Info; // лог загрузки модуля ККТ
            KktSession.RegisterForKktModule();

            // Удалённый сеанс (RDP): окна рисуются программно, без видеокарты.
            if (SystemParameters.IsRemoteSession)
            {
                // This must be set before the App and any window are created.
                RenderOptions.ProcessRenderMode = System.Windows.Interop.RenderMode.SoftwareOnly;
                LogService.Instance.Info("Удалённый сеанс: окна рисуются без видеокарты");
            }

            var app = new App();
            app.InitializeComponent();
            var window = new MainWindow();

            // событие показа ждёт отдельный фоновой поток
            var watcher = new Thread(() =>
            {
                try
                {
                    // The loop exits only when the handle is disposed as Main returns, which
                    // throws ObjectDisposedException. Being a background thread, it never holds
                    // the process open.
                    while (showEvent.WaitOne())
                    {
                        // Invoke can fail once the dispatcher is shutting down. Those failures are
                        // ignored.
                        try { window.Dispatcher.Invoke(window.ShowFromTray); } catch { }
                    }
                }
                catch (ObjectDisposedException) { }
            })
            { IsBackground = true, Name = "ShowWindowWatcher" };
            watcher.Start();

            return app.Run(window);
        }

        private static void RunService(string[] args)
        {
            var builder = Host.CreateApplicationBuilder(args);
            builder.Services.AddWindowsService(o => o.ServiceName = WatchdogControl.DefaultName);
            // исключение в фоновой службе останавливает хост
            builder.Services.Configure<HostOptions>(o =>
                o.BackgroundServiceExceptionBehavior = BackgroundServiceExceptionBehavior.StopHost);
            builder.Services.AddHostedService<Service.Worker>();

            var host = builder.Build();
            try
            {
                host.Run();
            }
            catch (Exception ex)
            {
                try { LogService.Instance.Error("[служба] Host службы упал", ex); } catch { }
                Environment.ExitCode = 1;
            }

            // Передаём ненулевой код выхода наружу.
            if (Environment.ExitCode != 0)
            {
                // Without this, a failed host would still end with exit code 0.
                Environment.Exit(Environment.ExitCode);
            }
        }
    }
}
