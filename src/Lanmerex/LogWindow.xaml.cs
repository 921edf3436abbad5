using System;
using System.Diagnostics;
using System.Windows;
using Lanmerex.Services;

namespace Lanmerex
{
    public partial class LogWindow : Window
    {
        private readonly LogService _log = LogService.Instance;

        public LogWindow()
        {
            InitializeComponent();
            Loaded += LogWindow_Loaded;
            _log.LogWritten += OnLogWritten;
            // The log service is a shared instance; unsubscribing on close stops it holding and
            // updating a closed window.
            Closed += (_, _) => _log.LogWritten -= OnLogWritten;
        }

        private void LogWindow_Loaded(object sender, RoutedEventArgs e)
        {
            LogPathText.Text = _log.CurrentLogPath;
            LoadLogs();
        }

        private void LoadLogs()
        {
            // Reloading replaces everything, including lines appended live, with the last 200
            // lines of the log.
            var lines = _log.ReadLastLines(200);
            LogTextBox.Text = string.Join(Environment.NewLine, lines);
            LogTextBox.ScrollToEnd();
        }

        private void OnLogWritten(string line)
        {
            // Лог пишут и фоновые потоки, а рисовать можно только в UI — поэтому
            // перебрасываем строку через диспетчер.
            Dispatcher.BeginInvoke(() =>
            {
                LogTextBox.AppendText(line + Environment.NewLine);
                LogTextBox.ScrollToEnd();
            });
        }

        private void Refresh_Click(object sender, RoutedEventArgs e)
        {
            LoadLogs();
        }

        private void OpenFolder_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // A failure to open Explorer is ignored; the path stays visible at the top of the
                // window.
                Process.Start("explorer.exe", _log.LogDirectory);
            }
            catch
            {
                // ignore
            }
        }

        private void Close_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
