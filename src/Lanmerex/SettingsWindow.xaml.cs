/*
 * Settings dialog that shows the per-user autostart preference as an editable checkbox and the
 * business from ConfigManager as read-only text. Loaded fills both from their sources. Save writes
 * and logs only the autostart choice, shows a confirmation and closes itself one second later
 * through a one-shot DispatcherTimer. If saving throws, the error is logged and shown in a message
 * box, and the window stays open. Cancel closes without writing anything.
 */
using System;
using System.Windows;
using System.Windows.Threading;
using Lanmerex.Services;

namespace Lanmerex
{
    // Настройки: автозапуск и бизнес (только просмотр — его назначают в MARS).
    public partial class SettingsWindow : Window
    {
        private readonly ConfigManager _config;
        private readonly LogService _log = LogService.Instance;

        public SettingsWindow(ConfigManager config)
        {
            InitializeComponent();
            _config = config;
            Loaded += SettingsWindow_Loaded;
        }

        private void SettingsWindow_Loaded(object sender, RoutedEventArgs e)
        {
            AutostartCheck.IsChecked = AutostartService.GetUserPreference();
            ShowBusiness();
            _log.Info("Окно настроек открыто");
        }

        /// <summary>Бизнес из MARS.</summary>
        internal void ShowBusiness()
        {
            BusinessText.Text = ConfigManager.BusinessLabel(_config.GetBusiness());
            // The hint depends on whether a business is set; without one, failures of both
            // businesses are shown.
            BusinessHint.Text = _config.HasBusiness
                ? "Берётся из MARS по объекту, к которому привязана машина. От этого зависит, сбои какого бизнеса показывать в плашке Contoso."
                : "MARS ещё не прислал вид оборудования — показываются сбои обоих бизнесов. Он придёт, когда машину привяжут к объекту в MARS.";
        }

        private void Save_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // An unset (null) checkbox state is saved and logged as false.
                AutostartService.SetUserPreference(AutostartCheck.IsChecked ?? false);
                _log.Info($"Настройки сохранены: автозапуск={AutostartCheck.IsChecked ?? false}");

                StatusMessage.Text = "Настройки сохранены.";
                StatusMessage.Visibility = Visibility.Visible;

                // закрываемся через 1 с, чтобы пользователь увидел подтверждение
                var timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
                timer.Tick += (_, _) =>
                {
                    // Stopping in the first tick makes the timer fire only once.
                    timer.Stop();
                    // The window may already be closed, for example by Cancel within that second,
                    // so Close runs only while it is still shown.
                    if (IsVisible) Close();
                };
                timer.Start();
            }
            catch (Exception ex)
            {
                // No timer is started here, so the dialog stays open for another attempt.
                _log.Error("Не удалось сохранить настройки", ex);
                MessageBox.Show($"Ошибка сохранения настроек:\n{ex.Message}", "DORVILOR ID",
                    MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void Cancel_Click(object sender, RoutedEventArgs e) => Close();
    }
}
