using System;
using System.Linq;
using System.Windows;
using System.Windows.Threading;

namespace Lanmerex;

/// <summary>
/// Предупреждение кассиру перед обновлением: какие программы сейчас закроются. Поверх всех окон,
/// отсчитывает секунды и на нуле закрывается само — вызывающий ждёт на ShowDialog.
/// </summary>
public partial class UpdateWarningWindow : Window
{
    private readonly DispatcherTimer _timer = new() { Interval = TimeSpan.FromSeconds(1) };
    private int _left;

    public UpdateWarningWindow(string[] titles, int seconds)
    {
        InitializeComponent();
        TitlesText.Text = string.Join(Environment.NewLine, titles.Select(t => "• " + t));
        _left = seconds;
        ShowLeft();
        _timer.Tick += (_, _) =>
        {
            _left--;
            ShowLeft();
            if (_left <= 0) Close();
        };
        Loaded += (_, _) => _timer.Start();
        // Closing early (the title bar's button) stops the countdown, so no tick closes it twice.
        Closed += (_, _) => _timer.Stop();
    }

    private void ShowLeft() => CountdownText.Text = $"Закроются через {Math.Max(_left, 0)} с";
}
