/*
 * Backs a WPF window that lists volumes and physical disks, checks one volume's file system,
 * switches Windows settings and the display and sleep timeouts, counts or deletes files from
 * chosen cleanup targets, and schedules or runs at once a reinstall of a chosen point-of-sale
 * program. Handlers pass the real work to service objects, mostly through Task.Run so the UI
 * thread stays free, and report through the status line and message boxes. One _busy flag, set
 * only by SetBusy, makes most handlers refuse to start while another operation runs, and disables
 * their buttons. List controls are bound once in the constructor to observable collections that
 * later refreshes clear and refill in place. Progress callbacks from background work reach the
 * controls through Dispatcher.Invoke.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using Lanmerex.Services;

namespace Lanmerex;

/// <summary>
/// Окно «Система»: свойства томов, проверка файловой системы, состояние дисков,
/// настройки Windows, очистка места и обновление кассовой программы.
/// Пока идёт операция, кнопки окна недоступны.
/// </summary>
public partial class SystemWindow : Window
{
    /// <summary>
    /// Changed only through SetBusy. Handlers test it first so a second operation is not started
    /// while one runs. Tweak_Click and Timeout_SelectionChanged also use it to take back a change
    /// the user made while busy.
    /// </summary>
    private bool _busy;

    /// <summary>Идёт операция.</summary>
    internal bool IsBusy => _busy;

    /// <summary>
    /// Each window gets its own service instances. The log is the shared LogService.Instance, so
    /// errors from this window go to the same journal as the rest of the program.
    /// </summary>
    private readonly DiskService _disks = new();
    private readonly TweakService _tweaks = new();
    private readonly CleanupService _cleanup = new();
    private readonly AppRefreshService _refresh = new();
    private readonly LogService _log = LogService.Instance;

    /// <summary>
    /// Bound as ItemsSource in the constructor. Refreshes clear and refill these collections rather
    /// than replace them, so the bindings stay attached.
    /// </summary>
    private readonly ObservableCollection<VolumeRow> _volumes = new();
    private readonly ObservableCollection<DiskService.PhysicalDiskInfo> _physical = new();
    private readonly ObservableCollection<TweakRow> _tweakRows = new();
    private readonly ObservableCollection<CleanupRow> _cleanupRows = new();

    /// <summary>
    /// Cancelled when the window starts closing. Its token is handed to the disk check, the cleanup
    /// and the program update so those services can stop.
    /// </summary>
    private readonly System.Threading.CancellationTokenSource _cts = new();
    /// <summary>
    /// True while RefreshTimeoutsAsync fills the two timeout boxes. The SelectionChanged raised by
    /// that programmatic fill is then not taken as a user choice and is not sent to Windows.
    /// </summary>
    private bool _fillingTimeouts;

    public SystemWindow()
    {
        // Named controls exist only after InitializeComponent, so every ItemsSource assignment
        // below must come after it.
        InitializeComponent();
        VolumesList.ItemsSource = _volumes;
        PhysicalDisksList.ItemsSource = _physical;
        TweaksList.ItemsSource = _tweakRows;
        CleanupList.ItemsSource = _cleanupRows;
        // These set default selections. RefreshAppBox.SelectedIndex = 0 fires
        // RefreshApp_SelectionChanged, which fills the URL box with the first program's default.
        InitCleanup();
        InitRefresh();

        // Reading waits for Loaded. The quick synchronous reads run first so volumes, free space
        // and the plan appear at once. Then the slower tweak and WMI disk reads are awaited. An
        // exception from any step is caught here; otherwise it would escape this async void lambda
        // to the dispatcher.
        Loaded += async (_, _) =>
        {
            try
            {
                ShowElevationState();
                RefreshVolumes();
                ShowFreeSpace();
                ShowRefreshPlan();
                await RefreshTweaksAsync();
                await RefreshPhysicalDisksAsync();
            }
            catch (Exception ex)
            {
                Fail("Не удалось прочитать сведения о системе", ex);
            }
        };

        // Only signals cancellation. Closing is not delayed to wait for running work.
        Closing += (_, _) => _cts.Cancel();
    }

    // ---------------------------------------------------------------- диски

    private void RefreshVolumes()
    {
        // Runs synchronously on the UI thread. Each VolumeInfo is wrapped in a VolumeRow so its
        // bar color is worked out once, when the row is made.
        _volumes.Clear();
        foreach (var v in _disks.GetVolumes())
        {
            _volumes.Add(new VolumeRow(v));
        }
    }

    private async System.Threading.Tasks.Task RefreshPhysicalDisksAsync()
    {
        // Сведения о накопителях WMI отдаёт медленно, поэтому запрос уходит в фоне,
        // а индикатор показывается, пока он идёт (текст — заново: прошлый сбой мог его сменить).
        DisksLoadingText.Text = "Читаю сведения о накопителях…";
        DisksLoadingText.Visibility = Visibility.Visible;
        // GetPhysicalDisks runs on a pool thread. The collection is touched only after the await,
        // back on the UI thread.
        var disks = await System.Threading.Tasks.Task.Run(() => _disks.GetPhysicalDisks());
        _physical.Clear();
        foreach (var d in disks)
        {
            _physical.Add(d);
        }

        // An empty result is taken as a failed query, so the indicator stays visible and its text
        // becomes the failure message. Example: zero disks leaves it Visible with the new text;
        // two disks collapses it.
        DisksLoadingText.Visibility = disks.Count > 0 ? Visibility.Collapsed : Visibility.Visible;
        if (disks.Count == 0)
        {
            DisksLoadingText.Text = "Сведения о накопителях недоступны (WMI не ответил).";
        }
    }

    /// <summary>
    /// No SetBusy here, so the button stays enabled while the WMI read runs. Only an operation
    /// already marked busy blocks it.
    /// </summary>
    private async void RefreshDisks_Click(object sender, RoutedEventArgs e)
    {
        if (_busy)
        {
            return;
        }
        try
        {
            RefreshVolumes();
            await RefreshPhysicalDisksAsync();
            SetStatus("Сведения о дисках обновлены");
        }
        catch (Exception ex)
        {
            Fail("Не удалось обновить сведения о дисках", ex);
        }
    }

    private async void CheckVolume_Click(object sender, RoutedEventArgs e)
    {
        // The volume root comes from the clicked button's Tag. A click from anything else, or
        // while busy, is ignored.
        if (_busy || sender is not Button { Tag: string root })
        {
            return;
        }

        SetBusy(true, $"Проверяю {root}…");
        // The previous check's output is hidden before the new check starts, so stale text is not
        // read as the new result.
        CheckOutputPanel.Visibility = Visibility.Collapsed;
        try
        {
            // Each progress line from the check is passed synchronously to the UI thread and shown
            // in the status line.
            var result = await _disks.CheckAsync(root, line =>
                Dispatcher.Invoke(() => SetStatus(line)), _cts.Token);

            CheckOutputText.Text = result.Output;
            // The output panel appears only when the check returned some text.
            CheckOutputPanel.Visibility = result.Output.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
            SetStatus(result.Summary);

            // result.Ok only picks the icon. The summary is shown either way.
            MessageBox.Show(result.Summary, "DORVILOR ID — проверка диска", MessageBoxButton.OK,
                result.Ok ? MessageBoxImage.Information : MessageBoxImage.Warning);

            // Свободное место могло измениться после проверки.
            RefreshVolumes();
        }
        catch (OperationCanceledException)
        {
            // Reached when the check stops through the window token, for example when the window
            // is closed during the check.
            SetStatus("Проверка отменена");
        }
        catch (Exception ex)
        {
            Fail("Проверка диска не удалась", ex);
        }
        finally
        {
            // Buttons come back whether the check finished, was cancelled or threw.
            SetBusy(false);
        }
    }

    // ---------------------------------------------------------------- очистка места

    /// <summary>Варианты отбора файлов по давности.</summary>
    private static readonly AgeOption[] AgeOptions =
    [
        new("all", "Всё подряд"),
        new("1h", "Старше 1 часа"),
        new("12h", "Старше 12 часов"),
        new("1d", "Старше 1 дня"),
        new("7d", "Старше 7 дней"),
        new("30d", "Старше 30 дней"),
        new("90d", "Старше 90 дней"),
        new("180d", "Старше полугода"),
        new("custom", "Указать дату и время…"),
    ];

    /// <summary>
    /// Adds one row per definition in CleanupService.All. Each row starts with its definition's
    /// DefaultOn state.
    /// </summary>
    private void InitCleanup()
    {
        foreach (var def in CleanupService.All)
        {
            _cleanupRows.Add(new CleanupRow(def));
        }

        CleanupAgeBox.ItemsSource = AgeOptions;
        // First requires an entry with value "7d" in AgeOptions. Without it, window construction
        // throws.
        CleanupAgeBox.SelectedItem = AgeOptions.First(o => o.Value == "7d");
        // Prefills the custom field thirty days back, so the field is not empty the first time the
        // custom option is picked.
        CleanupCustomDateBox.Text = DateTime.Now.AddDays(-30).ToString("dd.MM.yyyy HH:mm");
    }

    private void CleanupAge_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // SelectionChanged может прийти, пока InitializeComponent ещё не создал
        // панель с датой.
        if (CleanupCustomDatePanel is null)
        {
            return;
        }
        // The date field is shown only for the custom option.
        CleanupCustomDatePanel.Visibility = SelectedAgeOption?.Custom == true
            ? Visibility.Visible
            : Visibility.Collapsed;
        // Per-row figures are cleared because they were counted with the old cutoff.
        ClearCleanupResults();
    }

    private void CleanupCustomDate_TextChanged(object sender, TextChangedEventArgs e)
    {
        // Clears the figures on every keystroke, for the same reason as a change of age option.
        ClearCleanupResults();
    }

    /// <summary>
    /// Null when nothing is selected.
    /// </summary>
    private AgeOption? SelectedAgeOption => CleanupAgeBox.SelectedItem as AgeOption;

    /// <summary>Граница отбора по возрасту и ошибка разбора даты, если она есть.</summary>
    private (DateTime? cutoff, string? error) CurrentAge()
    {
        // With no selection there is no cutoff and no error, and a null cutoff goes on to Run. For
        // the custom option the typed text goes to ParseAge; otherwise the option key does, for
        // example "30d".
        var option = SelectedAgeOption;
        return option is null
            ? (null, null)
            : CleanupService.ParseAge(option.Custom ? CleanupCustomDateBox.Text : option.Value);
    }

    /// <summary>Убирает числа из строк: прежние значения устарели.</summary>
    private void ClearCleanupResults()
    {
        // Rows only reset their text. ResultColor keeps its last value until the next ShowResult.
        foreach (var row in _cleanupRows)
        {
            row.ClearResult();
        }
    }

    /// <summary>«Сколько освободится?» — подсчёт без удаления.</summary>
    private async void CleanupScan_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // A dry run only counts what could be freed. It asks for no confirmation and closes no
            // programs.
            await RunCleanupAsync(dryRun: true);
        }
        catch (Exception ex)
        {
            Fail("Подсчёт места не удался", ex);
        }
    }

    /// <summary>«Очистить выбранное» — подтверждение и удаление.</summary>
    private async void CleanupRun_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            await RunCleanupAsync(dryRun: false);
        }
        catch (Exception ex)
        {
            Fail("Очистка не удалась", ex);
        }
    }

    /// <summary>
    /// Shared by both cleanup buttons. It checks the selection and the age filter first. For a real
    /// run it then confirms and closes busy programs. Next it runs the service on a pool thread,
    /// and last it shows per-row and summary results.
    /// </summary>
    private async System.Threading.Tasks.Task RunCleanupAsync(bool dryRun)
    {
        if (_busy)
        {
            return;
        }

        // Takes a snapshot of the checked rows. Checkbox changes made during the run do not change
        // which targets are processed.
        var chosen = _cleanupRows.Where(r => r.IsOn).ToList();
        if (chosen.Count == 0)
        {
            SetStatus("Не выбрано ни одной цели очистки");
            return;
        }

        // A parse error in the custom date stops both counting and deleting before anything runs
        // or SetBusy is called.
        var (cutoff, error) = CurrentAge();
        if (error is not null)
        {
            SetStatus(error);
            MessageBox.Show(error, "DORVILOR ID — очистка места", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        if (!dryRun)
        {
            // Targets flagged AskTwice add a warning paragraph to the same confirmation. No second
            // dialog is shown.
            var twice = chosen.Where(r => r.AskTwice).Select(r => r.Title).ToList();
            // Titles are joined with the first letter lower-cased so they read inside the
            // sentence. The age description is built from the same cutoff that is later passed to
            // Run.
            var question =
                $"Удалить выбранное ({string.Join(", ", chosen.Select(r => CleanupService.LowerFirst(r.Title)))})?\n\n" +
                $"Отбор: {CleanupService.DescribeAge(cutoff)}.\n" +
                "Файлы удаляются мимо корзины — вернуть их будет нельзя.";
            if (twice.Count > 0)
            {
                question += $"\n\nВнимание: {string.Join(", ", twice)} — это файлы человека, " +
                            "а не кеш программы. Проверьте отбор по дате.";
            }

            // Открытые программы закрываются перед очисткой: иначе Windows не даёт
            // удалить занятые ими файлы.
            var openApps = CleanupService.RunningApps(chosen.Select(r => r.Id));
            // The dialog names the programs that will be closed, so the user sees them before
            // agreeing.
            if (openApps.Count > 0)
            {
                question += "\n\nПеред очисткой будут закрыты: " +
                            $"{string.Join(", ", openApps)}. Сохраните работу в них.";
            }

            // Any answer but Yes, including closing the dialog, returns before SetBusy, so nothing
            // needs undoing.
            if (MessageBox.Show(question, "DORVILOR ID — очистка места",
                    MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
            {
                return;
            }
        }

        // The ids are fixed here and used both to close programs and to run the cleanup.
        var ids = chosen.Select(r => r.Id).ToList();
        SetBusy(true, dryRun ? "Считаю, сколько можно освободить…" : "Чищу…");
        // Cleared before the run, so a row missing from result.Targets shows no figure from an
        // earlier pass.
        ClearCleanupResults();

        try
        {
            string? closedNote = null;
            if (!dryRun)
            {
                // Programs are closed only for a real run, and before the file pass. The returned
                // note, when not null, is added to the final message.
                closedNote = await _cleanup.CloseAppsAsync(
                    ids, null,
                    line => Dispatcher.Invoke(() => SetStatus(line)),
                    _cts.Token);
            }

            // Run is synchronous, so it is moved to a pool thread. Progress lines come back
            // through Dispatcher.Invoke.
            var result = await System.Threading.Tasks.Task.Run(() =>
                _cleanup.Run(ids, cutoff, dryRun, line => Dispatcher.Invoke(() => SetStatus(line)), _cts.Token));

            foreach (var target in result.Targets)
            {
                // Results are matched to rows by Id. A result whose Id has no row is skipped by
                // the null-conditional call.
                _cleanupRows.FirstOrDefault(r => r.Id == target.Id)?.ShowResult(target, dryRun);
            }

            SetStatus(result.Summary);
            var message = result.Summary;
            if (closedNote is not null)
            {
                // Turns the note into a sentence: the first letter is upper-cased and a period is
                // added at the end.
                message += "\n\n" + char.ToUpper(closedNote[0]) + closedNote[1..] + ".";
            }
            if (result.Warnings.Count > 0)
            {
                message += "\n\n" + string.Join("\n", result.Warnings);
            }
            // NeedsAdmin on the whole result only turns the icon into a warning. The text comes
            // from Summary and Warnings.
            MessageBox.Show(message, dryRun ? "DORVILOR ID — сколько можно освободить" : "DORVILOR ID — очистка места",
                MessageBoxButton.OK, result.NeedsAdmin ? MessageBoxImage.Warning : MessageBoxImage.Information);

            // После очистки свободное место изменилось.
            if (!dryRun)
            {
                // Only a real run changes disk usage, so only then are the volume bars and the
                // free-space line read again.
                RefreshVolumes();
                ShowFreeSpace();
            }
        }
        catch (OperationCanceledException) { SetStatus("Очистка прервана"); }
        catch (Exception ex)
        {
            // Errors during the run are logged and shown here. Errors from the checks before
            // SetBusy reach the click handler's catch and Fail instead.
            _log.Error("Очистка места сорвалась", ex);
            SetStatus("Очистка не удалась: " + ex.Message);
            MessageBox.Show("Очистка не удалась: " + ex.Message, "DORVILOR ID — очистка места",
                MessageBoxButton.OK, MessageBoxImage.Warning);
        }
        finally
        {
            // Buttons come back after success, cancellation or error.
            SetBusy(false);
        }
    }

    /// <summary>
    /// Reads the volumes again from the service instead of using _volumes, and takes the first one
    /// flagged IsSystem. With none, the text is blank. Example: 12.34 free of 237.91 prints as 12.3
    /// and 237.9 through the 0.0 format.
    /// </summary>
    private void ShowFreeSpace()
    {
        var system = _disks.GetVolumes().FirstOrDefault(v => v.IsSystem);
        CleanupFreeText.Text = system is null
            ? ""
            : $"на {system.Letter} свободно {system.FreeGb:0.0} ГБ из {system.TotalGb:0.0} ГБ";
    }

    // ---------------------------------------------------------------- обновление программы

    /// <summary>Сроки предупреждения кассира перед закрытием программы.</summary>
    private static readonly WarnOption[] WarnOptions =
    {
        new(0, "Не предупреждать"), new(1, "1 минуту"), new(2, "2 минуты"),
        new(5, "5 минут"), new(10, "10 минут"), new(15, "15 минут"),
    };

    private void InitRefresh()
    {
        // Setting SelectedIndex fires RefreshApp_SelectionChanged, which loads that program's
        // default URL.
        RefreshAppBox.ItemsSource = AppRefreshService.Apps;
        RefreshAppBox.SelectedIndex = 0;

        RefreshWarnBox.ItemsSource = WarnOptions;
        // First requires a two-minute entry in WarnOptions.
        RefreshWarnBox.SelectedItem = WarnOptions.First(o => o.Minutes == 2);

        // Each repeat key is paired with its label, first letter upper-cased. The box shows the
        // label while the plan stores the key.
        RefreshRepeatBox.ItemsSource = AppRefreshService.Repeats.All
            .Select(r => new RepeatOption(r, Capitalize(AppRefreshService.Repeats.Label(r)))).ToList();
        RefreshRepeatBox.SelectedIndex = 0;

        // The default run time is 03:00 tomorrow, written in the first format BuildPlanFromForm
        // accepts.
        RefreshWhenBox.Text = DateTime.Today.AddDays(1).AddHours(3).ToString("dd.MM.yyyy HH:mm");
    }

    private void RefreshApp_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Can fire while InitializeComponent is still building controls, before the URL box
        // exists.
        if (RefreshUrlBox is null)
        {
            return;
        }
        if (RefreshAppBox.SelectedItem is AppRefreshService.AppDef def)
        {
            // Picking a program replaces any URL typed by hand with that program's default.
            RefreshUrlBox.Text = def.DefaultUrl;
        }
    }

    /// <summary>Показывает текущее назначение и доступна ли кнопка «Отменить».</summary>
    private void ShowRefreshPlan()
    {
        // Read gives the saved plan or null. Cancel is enabled only when a plan exists and nothing
        // is running.
        var plan = AppRefreshService.Read();
        RefreshPlanText.Text = plan?.Describe() ?? "Обновление не назначено";
        RefreshCancelButton.IsEnabled = !_busy && plan is not null;
    }

    /// <summary>
    /// Собирает план из полей формы и проверяет их. Если что-то не так,
    /// показывает причину и возвращает null.
    /// </summary>
    private AppRefreshService.Plan? BuildPlanFromForm()
    {
        // Checks run in a fixed order: program, at least one action, URL, date. The first failure
        // is reported and stops the build.
        if (RefreshAppBox.SelectedItem is not AppRefreshService.AppDef def)
        {
            SetStatus("Не выбрана программа");
            return null;
        }

        var uninstall = RefreshUninstallToggle.IsChecked == true;
        var clean = RefreshCleanToggle.IsChecked == true;
        var install = RefreshInstallToggle.IsChecked == true;
        if (!uninstall && !clean && !install)
        {
            Warn("Не выбрано ни одного действия: удалить, почистить кеш или поставить новую версию.");
            return null;
        }

        var url = RefreshUrlBox.Text.Trim();
        // The URL is checked only when installing. Uninstall or cache cleaning alone accepts any
        // text in the field.
        if (install && !AppInstallerService.IsAllowedUrl(url))
        {
            Warn("Ссылка на установщик не подходит.\n\nРазрешены только адреса Norlalor: updates.example, installers.example, vendor.example (по https).");
            return null;
        }

        // Only these three exact forms are accepted, with the invariant culture. A time with
        // seconds also parses; a date alone does not.
        if (!DateTime.TryParseExact(RefreshWhenBox.Text.Trim(),
                new[] { "dd.MM.yyyy HH:mm", "dd.MM.yyyy HH:mm:ss", "yyyy-MM-dd HH:mm" },
                System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.None, out var at))
        {
            Warn("Не понял дату и время. Введите их в виде 20.09.2026 03:00.");
            return null;
        }

        // When a combo has no valid item, WarnMinutes falls back to 2 and Repeat to Once.
        // CreatedBy marks plans made from this window.
        return new AppRefreshService.Plan
        {
            AppKey = def.Key,
            Url = url,
            RunAt = at,
            Uninstall = uninstall,
            CleanCache = clean,
            Install = install,
            WarnMinutes = (RefreshWarnBox.SelectedItem as WarnOption)?.Minutes ?? 2,
            Repeat = (RefreshRepeatBox.SelectedItem as RepeatOption)?.Value ?? AppRefreshService.Repeats.Once,
            CreatedBy = "окно агента",
        };
    }

    private void RefreshPlan_Click(object sender, RoutedEventArgs e)
    {
        if (_busy)
        {
            return;
        }
        var plan = BuildPlanFromForm();
        if (plan is null)
        {
            return;
        }

        // A run time in the past needs an extra Yes. The && means the question is asked only in
        // that case.
        if (plan.RunAt < DateTime.Now &&
            MessageBox.Show(
                $"Время {plan.RunAt:dd.MM.yyyy HH:mm} уже прошло.\n\n" +
                "Обновление начнётся при ближайшей проверке — то есть почти сразу. Назначить?",
                "DORVILOR ID — обновление кассы", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
        {
            return;
        }

        // Save returns a flag and a message. The message fills the status line whether or not the
        // save succeeded.
        var (saved, message) = AppRefreshService.Save(plan);
        SetStatus(saved ? $"Назначено: {message}" : message);
        // The plan text and Cancel button are refreshed even after a failed save, so they show
        // what is actually stored.
        ShowRefreshPlan();
        if (!saved)
        {
            Warn("Не удалось сохранить план: " + message);
        }
    }

    private void RefreshCancel_Click(object sender, RoutedEventArgs e)
    {
        if (_busy)
        {
            return;
        }
        // The message is shown in the status line either way, and also in a warning box when
        // nothing was cancelled.
        var (cancelled, message) = AppRefreshService.Cancel();
        SetStatus(message);
        ShowRefreshPlan();
        if (!cancelled)
        {
            Warn(message);
        }
    }

    private async void RefreshNow_Click(object sender, RoutedEventArgs e)
    {
        if (_busy)
        {
            return;
        }
        // Uses the same form checks as scheduling, so a bad URL or date also blocks an immediate
        // run.
        var plan = BuildPlanFromForm();
        if (plan is null)
        {
            return;
        }
        // The text depends on WarnMinutes. With 5 it names a five-minute delay after the cashier
        // is warned; with 0 it says the program closes at once.
        if (MessageBox.Show(
                $"Выполнить сейчас: {plan.StepsText}?\n\n" +
                $"Программа «{plan.Title}» будет закрыта" +
                (plan.WarnMinutes > 0 ? $" через {plan.WarnMinutes} мин после предупреждения кассира." : " сразу.") +
                "\nЗакрывать окно до конца работы не нужно.",
                "DORVILOR ID — обновление кассы", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
        {
            return;
        }

        SetBusy(true, $"Обновляю «{plan.Title}»…");
        try
        {
            // The status callback must return a Task, so it updates the status synchronously and
            // returns a completed task. ShowCashierWarningAsync is the warning callback. The true
            // argument and the token go to the service unchanged.
            var (ok, message) = await _refresh.RunAsync(plan,
                text =>
                {
                    Dispatcher.Invoke(() => SetStatus(text));
                    return System.Threading.Tasks.Task.CompletedTask;
                },
                ShowCashierWarningAsync,
                true, _cts.Token);

            SetStatus(message);
            MessageBox.Show(message, "DORVILOR ID — обновление кассы", MessageBoxButton.OK,
                ok ? MessageBoxImage.Information : MessageBoxImage.Warning);
        }
        catch (OperationCanceledException)
        {
            SetStatus("Обновление прервано");
        }
        catch (Exception ex)
        {
            _log.Error("Обновление кассового ПО из окна не удалось", ex);
            SetStatus("Обновление не удалось: " + ex.Message);
            Warn("Обновление не удалось: " + ex.Message);
        }
        finally
        {
            SetBusy(false);
            // Runs after SetBusy(false) because ShowRefreshPlan enables Cancel only when _busy is
            // false.
            ShowRefreshPlan();
        }
    }

    /// <summary>Предупреждение кассиру перед закрытием программы.</summary>
    private System.Threading.Tasks.Task ShowCashierWarningAsync(string appTitle, int seconds)
    {
        // The returned task completes only after the modal UpdateWarningWindow closes.
        // Dispatcher.Invoke blocks a background caller until then, and runs the dialog directly
        // when called on the UI thread.
        var shown = new System.Threading.Tasks.TaskCompletionSource();
        Dispatcher.Invoke(() =>
        {
            new UpdateWarningWindow(new[] { appTitle }, seconds).ShowDialog();
            shown.SetResult();
        });
        return shown.Task;
    }

    // ---------------------------------------------------------------- тюнинг Windows

    /// <summary>Вариант срока отключения дисплея или перехода в сон.</summary>
    public sealed record TimeoutOption(int Minutes, string Title);

    /// <summary>
    /// Значения выпадающего списка. Своё значение на машине подставляется и в
    /// список, чтобы не пропадало при показе.
    /// </summary>
    private static readonly TimeoutOption[] TimeoutOptions =
    {
        new(0, "Никогда"), new(1, "1 минута"), new(2, "2 минуты"), new(5, "5 минут"),
        new(10, "10 минут"), new(15, "15 минут"), new(20, "20 минут"), new(30, "30 минут"),
        new(45, "45 минут"), new(60, "1 час"), new(120, "2 часа"), new(180, "3 часа"),
    };

    /// <summary>Заполняет список сроков; значение, которого в нём нет, добавляется.</summary>
    internal static void FillTimeouts(ComboBox box, int? minutes)
    {
        // Example: with 25 minutes, which is not in the list, an entry titled "25 мин" is added
        // and sorted between 20 and 30. With null nothing is added and nothing is selected.
        var options = TimeoutOptions.ToList();
        if (minutes is { } value && options.All(o => o.Minutes != value))
        {
            options.Add(new TimeoutOption(value, $"{value} мин"));
        }
        // The selection is looked up in the sorted list the box now holds, so SelectedItem is one
        // of its own items.
        box.ItemsSource = options.OrderBy(o => o.Minutes).ToList();
        box.SelectedItem = minutes is { } m
            ? ((List<TimeoutOption>)box.ItemsSource).FirstOrDefault(o => o.Minutes == m)
            : null;
    }

    /// <summary>
    /// Reads every tweak's state on a pool thread, then the timeouts, then updates the rows. Rows
    /// are made only on the first call and reused later, so the bound items stay the same objects.
    /// </summary>
    private async System.Threading.Tasks.Task RefreshTweaksAsync()
    {
        var states = await System.Threading.Tasks.Task.Run(() =>
            TweakService.All.ToDictionary(t => t.Id, t => _tweaks.GetState(t.Id)));
        await RefreshTimeoutsAsync();

        if (_tweakRows.Count == 0)
        {
            foreach (var def in TweakService.All)
            {
                _tweakRows.Add(new TweakRow(def));
            }
        }
        foreach (var row in _tweakRows)
        {
            row.Apply(states.GetValueOrDefault(row.Id));
        }

        // Restore is possible only when the service reports a saved backup.
        RestoreTweaksButton.IsEnabled = _tweaks.HasBackup();
    }

    /// <summary>Показывает текущие сроки отключения дисплея и сна, заданные в Windows.</summary>
    private async System.Threading.Tasks.Task RefreshTimeoutsAsync()
    {
        // The two reads run one after the other, each on a pool thread.
        var display = await System.Threading.Tasks.Task.Run(() => _tweaks.GetTimeoutMinutes("screenoff"));
        var sleep = await System.Threading.Tasks.Task.Run(() => _tweaks.GetTimeoutMinutes("sleep"));

        // The flag covers both fills and is reset in finally, even if a fill throws.
        _fillingTimeouts = true;
        try
        {
            FillTimeouts(DisplayTimeoutBox, display);
            FillTimeouts(SleepTimeoutBox, sleep);
        }
        finally
        {
            _fillingTimeouts = false;
        }
    }

    private async void Timeout_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Programmatic fills and changes made while busy are not applied; a refused choice is
        // taken back, so the box shows what Windows has.
        if (_fillingTimeouts || _busy)
        {
            // While busy, the user's pick is taken back by reading the values again. That reread
            // sets _fillingTimeouts, so the SelectionChanged it raises returns at once instead of
            // coming back here.
            if (!_fillingTimeouts) await RefreshTimeoutsAsync();
            return;
        }
        // The box's Tag names the timeout. A missing Tag or item stops here with nothing applied.
        if (sender is not ComboBox { Tag: string id } box || box.SelectedItem is not TimeoutOption option)
        {
            return;
        }

        // Any Tag other than "sleep" is described as the display timeout. The id itself goes to
        // SetTimeoutMinutes unchanged.
        var what = id == "sleep" ? "спящий режим" : "отключение дисплея";
        SetBusy(true, $"Применяю {what}: {option.Title.ToLowerInvariant()}…");
        try
        {
            // The chosen minutes go as they are. The "Никогда" entry sends 0.
            var (ok, message) = await System.Threading.Tasks.Task.Run(() =>
                _tweaks.SetTimeoutMinutes(id, option.Minutes));
            SetStatus(message);
            if (!ok)
            {
                MessageBox.Show(message, "DORVILOR ID — настройки Windows", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }
        catch (Exception ex)
        {
            Fail("Не удалось применить " + what, ex);
        }
        finally
        {
            SetBusy(false);
            // Показ подтягивается заново: значение могло не примениться, а
            // в списке должно стоять реальное время.
            await RefreshTweaksSafeAsync();
        }
    }

    /// <summary>
    /// No busy check and no SetBusy. After the Yes, Suspend runs directly on the UI thread and only
    /// its message is used.
    /// </summary>
    private void SleepNow_Click(object sender, RoutedEventArgs e)
    {
        if (MessageBox.Show(
                "Перевести машину в спящий режим?\n\n" +
                "Связь с MARS и RustDesk прервётся до пробуждения. Разбудить можно кнопкой питания, " +
                "мышью или по Wake-on-LAN.",
                "DORVILOR ID — спящий режим", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
        {
            return;
        }

        var (_, message) = _tweaks.Suspend(3);
        SetStatus(message);
    }

    private async void RefreshTweaks_Click(object sender, RoutedEventArgs e)
    {
        if (_busy)
        {
            return;
        }
        try
        {
            await RefreshTweaksAsync();
            SetStatus("Состояние настроек обновлено");
        }
        catch (Exception ex)
        {
            Fail("Не удалось прочитать настройки Windows", ex);
        }
    }

    /// <summary>
    /// The CheckBox has already flipped when Click fires, so IsChecked is the requested state.
    /// Every path after the Tag check either applies that state or reads the real states back.
    /// </summary>
    private async void Tweak_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not CheckBox { Tag: string id } box)
        {
            return;
        }
        if (_busy)
        {
            // Переключатель уже изменился нажатием — возвращаем его на место.
            await RefreshTweaksSafeAsync();
            return;
        }

        var enable = box.IsChecked == true;
        // The title falls back to the raw id when the definition is not found.
        var title = TweakService.Find(id)?.Title ?? id;

        // Only turning "updates" off asks for confirmation. Turning it on, or any other tweak,
        // applies straight away.
        if (id == "updates" && !enable)
        {
            if (MessageBox.Show(
                    "Выключить Центр обновления Windows?\n\n" +
                    "Машина перестанет получать исправления безопасности. " +
                    "Так делают только на время разбора проблемы — потом службу нужно вернуть.",
                    "DORVILOR ID — настройки Windows", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
            {
                await RefreshTweaksSafeAsync();
                return;
            }
        }

        SetBusy(true, $"Применяю «{title}»…");
        try
        {
            // SetState runs on a pool thread. A false result is shown as a warning; an exception
            // goes to Fail.
            var (ok, message) = await System.Threading.Tasks.Task.Run(() => _tweaks.SetState(id, enable));
            SetStatus(message);
            if (!ok)
            {
                MessageBox.Show(message, "DORVILOR ID — настройки Windows", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }
        catch (Exception ex)
        {
            Fail($"Не удалось применить «{title}»", ex);
        }
        finally
        {
            SetBusy(false);
            // The rows are read again after SetBusy(false), so each checkbox shows the state
            // Windows actually has.
            await RefreshTweaksSafeAsync();
        }
    }

    private async void RestorePoint_Click(object sender, RoutedEventArgs e)
    {
        if (_busy)
        {
            return;
        }

        SetBusy(true, "Создаю точку восстановления (это занимает до минуты)…");
        try
        {
            // The string passed is the restore point's description.
            var (ok, message) = await System.Threading.Tasks.Task.Run(() =>
                _tweaks.CreateRestorePoint("DORVILOR ID: перед изменением настроек"));
            SetStatus(message);
            MessageBox.Show(message, "DORVILOR ID — точка восстановления", MessageBoxButton.OK,
                ok ? MessageBoxImage.Information : MessageBoxImage.Warning);
        }
        catch (Exception ex)
        {
            Fail("Не удалось создать точку восстановления", ex);
        }
        finally
        {
            SetBusy(false);
        }
    }

    private async void RestoreTweaks_Click(object sender, RoutedEventArgs e)
    {
        if (_busy)
        {
            return;
        }
        if (MessageBox.Show(
                "Вернуть все настройки в состояние, в котором их застал DORVILOR ID?",
                "DORVILOR ID — откат настроек", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
        {
            return;
        }

        SetBusy(true, "Возвращаю настройки как было…");
        try
        {
            // Runs on a pool thread. The rows are read again afterwards to show the restored
            // values.
            var (ok, message) = await System.Threading.Tasks.Task.Run(() => _tweaks.RestoreOriginal());
            SetStatus(message);
            MessageBox.Show(message, "DORVILOR ID — откат настроек", MessageBoxButton.OK,
                ok ? MessageBoxImage.Information : MessageBoxImage.Warning);
        }
        catch (Exception ex)
        {
            Fail("Не удалось вернуть настройки", ex);
        }
        finally
        {
            SetBusy(false);
            await RefreshTweaksSafeAsync();
        }
    }

    // ---------------------------------------------------------------- повышение прав

    private void ShowElevationState()
    {
        // The panel offering elevation is visible only when the process is not elevated.
        TweakElevationPanel.Visibility = ElevationService.IsElevated ? Visibility.Collapsed : Visibility.Visible;
    }

    /// <summary>
    /// Order matters. If already elevated, only the panel is hidden. Otherwise a running operation
    /// blocks the restart, then KktSession must confirm the interruption, and only then is the
    /// restart tried.
    /// </summary>
    private void Elevate_Click(object sender, RoutedEventArgs e)
    {
        if (ElevationService.IsElevated)
        {
            ShowElevationState();
            return;
        }

        if (_busy)
        {
            Warn("Перезапустить агент с правами администратора сейчас нельзя: идёт операция. " +
                 "Дождитесь её окончания и повторите.");
            return;
        }

        if (!KktSession.ConfirmInterrupt("Перезапустить агент с правами администратора"))
        {
            return;
        }

        // On success, MarkReallyExit is called on the owner when it is a MainWindow, then the
        // whole application shuts down.
        if (ElevationService.RestartElevated(out var error))
        {
            // Текущий экземпляр передаёт работу новому и выходит.
            (Owner as MainWindow)?.MarkReallyExit();
            Application.Current.Shutdown();
        }
        else
        {
            // An empty error is shown as a refused request.
            MessageBox.Show("Не удалось получить права администратора.\n\n" +
                            (string.IsNullOrEmpty(error) ? "Запрос отклонён." : error),
                "DORVILOR ID — права администратора", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    private void SetStatus(string text)
    {
        StatusText.Text = text;
    }

    /// <summary>
    /// Logs first, then reports. The report is wrapped in an empty catch, so an exception from the
    /// status update or the message box is swallowed.
    /// </summary>
    private void Fail(string what, Exception ex)
    {
        _log.Error(what, ex);
        try
        {
            SetStatus(what + ": " + ex.Message);
            Warn(what + ".\n\n" + ex.Message);
        }
        catch
        {
        }
    }

    /// <summary>
    /// Перечитывает состояния после действия. Сбой здесь только пишется в журнал:
    /// само действие уже отработало.
    /// </summary>
    private async System.Threading.Tasks.Task RefreshTweaksSafeAsync()
    {
        // Used after every action that changes tweaks or timeouts, so a failed reread does not
        // hide the action's own result.
        try
        {
            await RefreshTweaksAsync();
        }
        catch (Exception ex)
        {
            _log.Warn("Не удалось перечитать настройки Windows: " + ex.Message);
        }
    }

    // ---------------------------------------------------------------- окно целиком

    private static void Warn(string text)
    {
        // The box has no owner window and uses the short common title.
        MessageBox.Show(text, "DORVILOR ID", MessageBoxButton.OK, MessageBoxImage.Warning);
    }

    /// <summary>
    /// Sets the flag and switches the listed controls. Restore and Cancel also need a backup or a
    /// saved plan, so those are checked again on every call. The timeout boxes, tweak checkboxes
    /// and volume check buttons are not in this list, so their handlers test _busy themselves.
    /// </summary>
    private void SetBusy(bool busy, string? status = null)
    {
        _busy = busy;
        BusyBar.Visibility = busy ? Visibility.Visible : Visibility.Collapsed;
        RefreshDisksButton.IsEnabled = !busy;
        RestorePointButton.IsEnabled = !busy;
        RestoreTweaksButton.IsEnabled = !busy && _tweaks.HasBackup();
        CleanupScanButton.IsEnabled = !busy;
        CleanupRunButton.IsEnabled = !busy;
        RefreshRepeatBox.IsEnabled = !busy;
        RefreshPlanButton.IsEnabled = !busy;
        RefreshNowButton.IsEnabled = !busy;
        // Reads the stored plan on every call, so Cancel reflects any change the finished
        // operation made.
        RefreshCancelButton.IsEnabled = !busy && AppRefreshService.Read() is not null;
        if (status is not null)
        {
            SetStatus(status);
        }
    }

    private void Close_Click(object sender, RoutedEventArgs e) => Close();

    /// <summary>
    /// An empty string is returned unchanged instead of failing on text[0].
    /// </summary>
    private static string Capitalize(string text) => text.Length == 0 ? text : char.ToUpper(text[0]) + text[1..];

    // ---------------------------------------------------------------- строки и варианты списков

    /// <summary>Вариант повторения обновления: ключ и подпись.</summary>
    public sealed record RepeatOption(string Value, string Title)
    {
        /// <summary>
        /// The combo box shows Title when it displays the item through ToString.
        /// </summary>
        public override string ToString() => Title;
    }

    /// <summary>Вариант срока предупреждения кассира: минуты и подпись.</summary>
    public sealed record WarnOption(int Minutes, string Title)
    {
        /// <summary>
        /// The combo box shows Title when it displays the item through ToString.
        /// </summary>
        public override string ToString() => Title;
    }

    /// <summary>
    /// Вариант очистки по давности: ключ отбора и подпись. «Custom» —
    /// точная дата, её вводят в отдельное поле.
    /// </summary>
    public sealed record AgeOption(string Value, string Title)
    {
        /// <summary>
        /// Must match the value of the custom entry in AgeOptions. Custom compares against it.
        /// </summary>
        public const string CustomValue = "custom";
        public bool Custom => Value == CustomValue;
        public override string ToString() => Title;
    }

    /// <summary>Строка тома: буква, метка и доля занятого места.</summary>
    public sealed class VolumeRow
    {
        /// <summary>
        /// Copies the volume's fields once, so the row does not change if the service's data
        /// changes later.
        /// </summary>
        public VolumeRow(DiskService.VolumeInfo volume)
        {
            Root = volume.Root;
            Letter = volume.Letter;
            Label = volume.Label;
            Format = volume.Format;
            UsedPercent = volume.UsedPercent;
            UsageText = volume.UsageText;
            // The thresholds are checked from the top. Example: 96 gets the first color, 92 the
            // second, 89 the third.
            BarColor = volume.UsedPercent switch
            {
                >= 95 => "#EF5350",
                >= 90 => "#FBBF24",
                _ => "#7F6EFF",
            };
        }

        public string Root { get; }
        public string Letter { get; }
        public string Label { get; }
        public string Format { get; }
        public int UsedPercent { get; }
        public string UsageText { get; }
        public string BarColor { get; }
    }

    /// <summary>Строка переключателя настройки Windows.</summary>
    public sealed class TweakRow : INotifyPropertyChanged
    {
        private bool _isOn;
        private bool _unknown;

        public TweakRow(TweakService.TweakDef def)
        {
            Id = def.Id;
            Title = def.Title;
            Hint = def.Hint;
            // Recommended is a nullable bool. Null gives empty text, which also hides the hint
            // through RecommendVisibility.
            RecommendText = def.Recommended switch
            {
                true => "советуем включить",
                false => "советуем выключить",
                _ => "",
            };
        }

        public string Id { get; }
        public string Title { get; }
        public string Hint { get; }
        public string RecommendText { get; }
        /// <summary>
        /// Needs no change notification, because RecommendText is fixed in the constructor.
        /// </summary>
        public Visibility RecommendVisibility =>
            RecommendText.Length > 0 ? Visibility.Visible : Visibility.Collapsed;

        public bool IsOn
        {
            get => _isOn;
            // The setter is private, so only Apply changes IsOn. A user click flips the box, and
            // the next Apply sets it to the real state.
            private set
            {
                _isOn = value;
                Raise();
            }
        }

        public Visibility UnknownVisibility => _unknown ? Visibility.Visible : Visibility.Collapsed;

        /// <summary>Состояние прочитано. null — параметр не заведён или недоступен.</summary>
        public void Apply(bool? state)
        {
            // Null means unknown, with IsOn false; true or false means known. UnknownVisibility
            // has no setter, so its change is raised here after IsOn.
            _unknown = state is null;
            IsOn = state == true;
            Raise(nameof(UnknownVisibility));
        }

        public event PropertyChangedEventHandler? PropertyChanged;
        /// <summary>
        /// CallerMemberName fills in the calling property's name, so a setter's plain Raise()
        /// announces that property.
        /// </summary>
        private void Raise([CallerMemberName] string? property = null) =>
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(property));
    }

    /// <summary>
    /// Цель очистки места: флажок выбора и результат подсчёта или очистки.
    /// </summary>
    public sealed class CleanupRow : INotifyPropertyChanged
    {
        private bool _isOn;
        private string _resultText = "";
        /// <summary>
        /// Starts in the same color used for "nothing to clean".
        /// </summary>
        private string _resultColor = "#8E97B3";

        public CleanupRow(CleanupService.TargetDef def)
        {
            Id = def.Id;
            Title = def.Title;
            Hint = def.Hint;
            AskTwice = def.AskTwice;
            // Set through the field, because no binding listens yet inside the constructor.
            _isOn = def.DefaultOn;
        }

        public string Id { get; }
        public string Title { get; }
        public string Hint { get; }
        public bool AskTwice { get; }

        public bool IsOn
        {
            get => _isOn;
            // The setter is public, unlike in TweakRow. RunCleanupAsync reads IsOn as the user's
            // choice of target.
            set
            {
                _isOn = value;
                Raise();
            }
        }

        public string ResultText
        {
            get => _resultText;
            private set
            {
                _resultText = value;
                Raise();
                // ResultVisibility is derived from the text, so it is announced together with it.
                Raise(nameof(ResultVisibility));
            }
        }

        public string ResultColor
        {
            get => _resultColor;
            private set
            {
                _resultColor = value;
                Raise();
            }
        }

        public Visibility ResultVisibility
            => _resultText.Length == 0 ? Visibility.Collapsed : Visibility.Visible;

        /// <summary>
        /// Only the text is reset. With empty text the result line is hidden whatever the color.
        /// </summary>
        public void ClearResult() => ResultText = "";

        public void ShowResult(CleanupService.TargetResult result, bool dryRun)
        {
            // Zero files means either nothing matched or access was refused, and NeedsAdmin tells
            // which. Otherwise the label depends on dryRun and is followed by the service's own
            // Text.
            if (result.Files == 0)
            {
                ResultText = result.NeedsAdmin ? "Нет доступа — нужны права администратора" : "Чистить нечего";
                ResultColor = result.NeedsAdmin ? "#FBBF24" : "#8E97B3";
                return;
            }
            ResultText = (dryRun ? "Можно освободить: " : "Освобождено: ") + result.Text;
            ResultColor = "#4CAF50";
        }

        public event PropertyChangedEventHandler? PropertyChanged;
        private void Raise([CallerMemberName] string? property = null) =>
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(property));
    }
}
