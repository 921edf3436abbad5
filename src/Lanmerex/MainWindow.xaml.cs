using System;
using System.ComponentModel;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using DORVILOR.License;
using Lanmerex.Services;
using Forms = System.Windows.Forms;

namespace Lanmerex;

/// <summary>
/// Главное окно агента: состояние (ID, права, версия, связь с MARS, ключ, сбои Norlalor IS),
/// кнопки окон и значок в трее. Запускает фоновую работу агента и останавливает её на выходе.
/// Закрытие окна прячет его в трей; по-настоящему агент закрывает только «Выход».
/// </summary>
public partial class MainWindow : Window
{
    private static readonly TimeSpan HeartbeatPeriod = TimeSpan.FromMinutes(5);
    private static readonly TimeSpan StatusPeriod = TimeSpan.FromMinutes(5);

    private readonly LogService _log = LogService.Instance;
    private readonly ConfigManager _config = new();
    private readonly AgentIdSheet _idSheet = new();
    private readonly AgentSheets _sheets = new();
    private readonly NorlalorStatusService _status = new();
    private readonly KktNightService _night = new();
    private readonly LiteTakeover _lite = new();
    private readonly KktMonitorService _monitor = new(MarsBridge.PublishMonitorAsync);
    private readonly CancellationTokenSource _cts = new();
    private readonly Forms.NotifyIcon _tray;
    private readonly string? _id;
    private readonly bool _startHidden =
        Environment.GetCommandLineArgs().Any(a => string.Equals(a, "--minimized", StringComparison.OrdinalIgnoreCase));
    private Timer? _heartbeat;
    private SystemWindow? _system;
    private SettingsWindow? _settings;
    private bool _reallyExit;

    public MainWindow()
    {
        InitializeComponent();
        _tray = CreateTray();

        try { _id = ConfigManager.ReadIdForService(); }
        catch (Exception ex) { _log.Warn("RustDesk ID не прочитан: " + ex.Message); }
        IdText.Text = _id ?? "не найден (RustDesk)";
        RightsText.Text = ElevationService.RightsText;
        VersionText.Text = MarsBridge.AgentVersion;

        // Program.Main shows the window through app.Run; --minimized hides it again as soon as it
        // loads, minimized and off the taskbar meanwhile so it does not flash.
        if (_startHidden)
        {
            ShowInTaskbar = false;
            ShowActivated = false;
            WindowState = WindowState.Minimized;
            Loaded += (_, _) =>
            {
                Hide();
                WindowState = WindowState.Normal;
                ShowInTaskbar = true;
                ShowActivated = true;
            };
        }

        _status.Businesses = _config.Businesses;
        ConfigManager.BusinessChanged += OnBusinessChanged;
        _status.Updated += _ => Dispatcher.BeginInvoke(ShowIncidents);
        _status.IncidentAppeared += i => Dispatcher.BeginInvoke(() =>
            _tray.ShowBalloonTip(15000, "Сбой Norlalor IS: " + i.SeverityText, i.Title + "\n" + i.ComponentsText,
                Forms.ToolTipIcon.Warning));
        _status.Start(StatusPeriod);

        _night.Start();
        _lite.Start();
        _monitor.Start();
        MarsBridge.StartAgentPoll(_lite, _night);
        _ = LicenseCheck.RunAsync(r => Dispatcher.BeginInvoke(() => ShowLicense(r)), _cts.Token);
        _ = StartAsync();
    }

    private Forms.NotifyIcon CreateTray()
    {
        var menu = new Forms.ContextMenuStrip();
        menu.Items.Add("Открыть", null, (_, _) => ShowFromTray());
        menu.Items.Add("Выход", null, (_, _) => Exit());
        var tray = new Forms.NotifyIcon
        {
            Text = "DORVILOR ID",
            Icon = (Environment.ProcessPath is { } exe ? System.Drawing.Icon.ExtractAssociatedIcon(exe) : null)
                   ?? System.Drawing.SystemIcons.Application,
            ContextMenuStrip = menu,
            Visible = true,
        };
        tray.DoubleClick += (_, _) => ShowFromTray();
        return tray;
    }

    /// <summary>Запуск агента: всё, что ждёт процессов, служб, реестра и сети, — не в UI-потоке.</summary>
    private async Task StartAsync()
    {
        try
        {
            await StartCoreAsync();
        }
        catch (Exception ex)
        {
            _log.Error("Запуск агента прошёл не полностью", ex);
        }
    }

    private async Task StartCoreAsync()
    {
        await Task.Run(() =>
        {
            // Агент снова работает: служба может его поднимать, отложенный возврат не нужен.
            AgentStopFlag.Clear();
            AgentResumeTask.Delete();
            WatchdogControl.StartStopped();
            AutostartService.EnsureEnabled();
            ExplorerLauncher.RestoreShellIfLeftOver();
        });

        var (_, message) = await _idSheet.TestConnectionAsync();
        MarsText.Text = message;

        await Task.Run(async () =>
        {
            await UpsertIdAsync();
            if (!_cts.IsCancellationRequested)
                _heartbeat = new Timer(_ => _ = HeartbeatAsync(), null, HeartbeatPeriod, HeartbeatPeriod);
            try
            {
                if (await AgentUpdate.ReportAfterRestartAsync(_sheets, MarsBridge.AgentVersion) is { } followUp)
                    await RunFollowUpAsync(followUp);
            }
            catch (Exception ex) { _log.Error("Итог самообновления в MARS не записан", ex); }
            try { await ModuleRemoval.ReportAfterRestartAsync(_sheets); }
            catch (Exception ex) { _log.Error("Итог удаления модуля в MARS не записан", ex); }
        });
    }

    private static string UtcNow => DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss");

    private async Task UpsertIdAsync()
    {
        if (_id == null)
        {
            _log.Warn("RustDesk ID этой машины не найден — строка агента в листе «ID» не пишется");
            return;
        }
        await _idSheet.UpsertByIdAsync(_id, UtcNow, Environment.MachineName, Environment.UserName,
            RuntimeInformation.OSDescription, ElevationService.RightsText, MarsBridge.AgentVersion);
    }

    private async Task HeartbeatAsync()
    {
        if (_id == null) return;
        try { await _idSheet.TouchHeartbeatAsync(_id, UtcNow, Environment.MachineName, Environment.UserName); }
        catch (Exception ex) { _log.Warn("Отметка связи с MARS не удалась: " + ex.Message); }
    }

    /// <summary>Действие «+kkt:…» после установки модуля ККТ: итог дописывается к итогу установки.</summary>
    private async Task RunFollowUpAsync(AgentUpdate.FollowUp followUp)
    {
        var cell = $"MARS_Commands!E{followUp.Row}";
        try
        {
            // The row already says "Выполняю…"; progress goes to the log so no late line can
            // overwrite the final answer.
            var answer = await KktRemoteService.ExecuteAsync(followUp.Then, t => _log.Info("  " + t),
                () => Task.FromResult<string?>(null), _ => Task.FromResult(false));
            await _sheets.UpdateCellAsync(cell, $"{followUp.Prefix}{answer} ({UtcNow} UTC)");
        }
        finally { AgentUpdate.CompleteFollowUp(followUp); }
    }

    private void ShowIncidents()
    {
        var count = _status.Active.Count;
        IncidentsText.Text = _status.LastError != null && _status.LastSuccessLocal == null
            ? "Сбои Norlalor IS: нет связи со статус-страницей"
            : count == 0 ? "Незакрытых сбоев Norlalor IS нет" : $"Незакрытых сбоев Norlalor IS: {count}";
    }

    /// <summary>Показать окно (значок в трее, повторный запуск программы).</summary>
    public void ShowFromTray()
    {
        Show();
        if (WindowState == WindowState.Minimized) WindowState = WindowState.Normal;
        Activate();
    }

    /// <summary>Следующее закрытие окна — настоящее (выход, перезапуск с правами администратора).</summary>
    public void MarkReallyExit() => _reallyExit = true;

    protected override void OnClosing(CancelEventArgs e)
    {
        // Крестик и Alt+F4 только прячут агента в трей.
        if (!_reallyExit)
        {
            e.Cancel = true;
            Hide();
        }
        base.OnClosing(e);
    }

    protected override void OnClosed(EventArgs e)
    {
        _cts.Cancel();
        ConfigManager.BusinessChanged -= OnBusinessChanged;
        _heartbeat?.Dispose();
        MarsBridge.StopAgentPoll();
        _monitor.Dispose();
        _lite.Dispose();
        _night.Dispose();
        _status.Dispose();
        _idSheet.Dispose();
        _sheets.Dispose();
        _tray.Visible = false;
        _tray.Dispose();
        base.OnClosed(e);
        // Процесс сейчас выйдет: дописать журнал, как RunGuard и RunResume.
        _log.Dispose();
    }

    /// <summary>«Выход» в трее: агент закрыт пользователем — служба его не поднимает до автовозврата.</summary>
    private async void Exit()
    {
        if (_system is { IsBusy: true })
        {
            ShowFromTray();
            MessageBox.Show("Закрыть агент сейчас нельзя: в окне «Система» идёт операция. Дождитесь её окончания и повторите.",
                "DORVILOR ID", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        if (!KktSession.ConfirmInterrupt("Закрыть агент")) return;

        try
        {
            AgentStopFlag.Set();
            await Task.Run(StopWatchdog);
        }
        catch (Exception ex) { _log.Error("Остановка службы наблюдения при выходе", ex); }
        _log.Info("Агент закрыт пользователем (Выход)");
        MarkReallyExit();
        Application.Current.Shutdown();
    }

    private static void StopWatchdog()
    {
        var at = DateTime.Now.Add(AgentStopFlag.ResumeAfter);
        var auto = AgentStopFlag.AutoResumeEnabled;
        if (ElevationService.IsElevated)
        {
            WatchdogControl.StopAll();
            if (auto) AgentResumeTask.ScheduleAsSystem(at);
            return;
        }
        var services = WatchdogControl.FindOwnServices();
        if (services.Count == 0)
        {
            // Службы нет — вернуть агента может только задача от имени пользователя.
            if (auto) AgentResumeTask.ScheduleAsUser(at);
            return;
        }
        // Одно окно UAC: остановка служб и задача возврата под SYSTEM. Если в UAC отказали, служба
        // работает дальше и сама поднимет агента, когда метка выхода истечёт.
        var resume = auto ? AgentResumeTask.PrepareSystemCommand(at) : null;
        WatchdogControl.StopElevated(services, resume == null ? null : new[] { resume });
    }

    private void Incidents_Click(object sender, RoutedEventArgs e) => new NorlalorStatusWindow(_status).Show();

    private void System_Click(object sender, RoutedEventArgs e)
    {
        if (_system != null)
        {
            _system.Activate();
            return;
        }
        _system = new SystemWindow { Owner = this };
        _system.Closed += (_, _) => _system = null;
        _system.Show();
    }

    private void Settings_Click(object sender, RoutedEventArgs e)
    {
        _settings = new SettingsWindow(_config) { Owner = this };
        _settings.ShowDialog();
        _settings = null;
    }

    /// <summary>MARS прислал бизнес: аварии — только его, открытые «Настройки» показывают новый.</summary>
    private void OnBusinessChanged(int business)
    {
        _status.Businesses = _config.Businesses;
        Dispatcher.BeginInvoke(() => _settings?.ShowBusiness());
    }

    private void Log_Click(object sender, RoutedEventArgs e) => new LogWindow().Show();

    private void ShowLicense(LicenseResult r) => LicenseText.Text = r.Allowed ? "есть" : "нет — " + r.Reason;

    private async void CheckLicense_Click(object sender, RoutedEventArgs e)
    {
        LicenseText.Text = "проверяю…";
        try { ShowLicense(await LicenseCheck.CheckNowAsync()); }
        catch (Exception ex) { LicenseText.Text = "проверка не удалась — " + ex.GetBaseException().Message; }
    }

    private async void CheckMars_Click(object sender, RoutedEventArgs e)
    {
        MarsText.Text = "проверяю…";
        var (ok, detail) = await AgentIdSheet.ProbeBaserowAsync();
        MarsText.Text = ok ? "Сервер MARS " + detail : "Нет связи с сервером MARS — " + detail;
    }
}
