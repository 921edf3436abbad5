/*
 * Shows one always-on-top banner strip at the top of the primary screen during remote work and
 * lets only the static ShowBanner, UpdateBanner and HideBanner calls change or close it. All three
 * go through OnUi onto the application's UI dispatcher, so they can be called from any thread, and
 * they share the single static _current window. A close started by the user is cancelled unless
 * HideBanner set the closing flag first.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace Lanmerex
{
    /// <summary>
    /// Плашка «Идёт удалённая работа»: всегда сверху, пользователь закрыть её не может —
    /// её закрывает только агент.
    /// </summary>
    public partial class RemoteWorkBanner : Window
    {
        /// <summary>
        /// The only live banner; HideBanner or the Closed handler clears it, so the next ShowBanner
        /// builds a new window.
        /// </summary>
        private static RemoteWorkBanner _current;
        private bool _closingByAgent;

        public RemoteWorkBanner()
        {
            InitializeComponent();
            // Полоса по центру у верхнего края экрана, шириной от 360 до 920 px.
            double screenW = SystemParameters.PrimaryScreenWidth;
            // On a 1920 px screen 1880 is capped to 920; on a 380 px screen 340 is raised to 360.
            Width = Math.Min(920, Math.Max(360, screenW - 40));
            Left = (screenW - Width) / 2;
            Top = 0;
            Closing += (_, e) => { if (!_closingByAgent) e.Cancel = true; };
            // The reference check keeps a late-closing old window from clearing a newer banner.
            Closed += (_, _) => { if (ReferenceEquals(_current, this)) _current = null; };
        }

        public static void ShowBanner(string action = null)
        {
            OnUi(() =>
            {
                _current ??= new RemoteWorkBanner();
                if (action != null) _current.ActionText.Text = action;
                if (!_current.IsVisible) _current.Show();
                _current.Topmost = false; // заново поднимаем поверх всех окон
                _current.Topmost = true;
            });
        }

        public static void UpdateBanner(string action)
        {
            OnUi(() => { if (_current is { IsVisible: true }) _current.ActionText.Text = action; });
        }

        public static void HideBanner()
        {
            OnUi(() =>
            {
                // The flag has to be set before Close, otherwise the Closing handler cancels it;
                // exceptions from Close are swallowed and _current is cleared anyway.
                if (_current != null) { _current._closingByAgent = true; try { _current.Close(); } catch { } }
                _current = null;
            });
        }

        private static void OnUi(Action action)
        {
            var dispatcher = Application.Current?.Dispatcher;
            // With no application or during dispatcher shutdown the call is silently dropped.
            if (dispatcher == null || dispatcher.HasShutdownStarted) return;
            if (dispatcher.CheckAccess()) action();
            else dispatcher.BeginInvoke(action, System.Windows.Threading.DispatcherPriority.Normal);
        }
    }
}
