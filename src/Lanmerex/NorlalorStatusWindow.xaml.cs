using System.Collections.Generic;
using System.Diagnostics;
using System.Windows;

namespace Lanmerex
{
    public partial class NorlalorStatusWindow : Window
    {
        private readonly Services.NorlalorStatusService _status;

        /// <summary>
        /// The window opens on what the service already holds; nothing is fetched until Обновить is
        /// pressed.
        /// </summary>
        public NorlalorStatusWindow(Services.NorlalorStatusService status)
        {
            InitializeComponent();
            _status = status;
            Show(_status.Active);
        }

        private void Show(IReadOnlyList<Services.NorlalorIncident> active)
        {
            IncidentsList.ItemsSource = active;
            AllGoodPanel.Visibility = active.Count == 0 ? Visibility.Visible : Visibility.Collapsed;

            var checkedText = _status.LastSuccessLocal is { } t ? $"Проверено {t:HH:mm:ss}" : "Ещё не удалось проверить";
            // A connection error outranks the incident count in the summary, even when an earlier
            // check succeeded.
            SummaryText.Text = _status.LastError != null
                ? $"{checkedText}. Последняя ошибка связи: {_status.LastError}"
                : active.Count == 0
                    ? $"{checkedText}. Источник: status.dodois.io"
                    : $"{checkedText}. Незакрытых сбоев: {active.Count}. Источник: status.dodois.io";
        }

        private async void Refresh_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // This placeholder is replaced by Show on success or by the error text on failure.
                SummaryText.Text = "Проверяю…";
                await _status.RefreshAsync();
                Show(_status.Active);
            }
            catch (System.Exception ex)
            {
                Services.LogService.Instance.Error("Проверка статуса Norlalor IS", ex);
                SummaryText.Text = "Не удалось проверить: " + ex.Message;
            }
        }

        private void OpenSite_Click(object sender, RoutedEventArgs e)
        {
            // UseShellExecute hands the link to the default browser instead of looking for an
            // executable by that name.
            try { Process.Start(new ProcessStartInfo { FileName = "https://status.dodois.io/#/events-history", UseShellExecute = true }); }
            catch (System.Exception ex) { MessageBox.Show(ex.Message, "Не удалось открыть браузер", MessageBoxButton.OK, MessageBoxImage.Warning); }
        }

        private void Close_Click(object sender, RoutedEventArgs e) => Close();
    }
}
