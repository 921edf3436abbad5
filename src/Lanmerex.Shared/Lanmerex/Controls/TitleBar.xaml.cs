/*
 * Attaches a custom title bar to its host Window when loaded. It mirrors the window title unless
 * Title is set, shows an optional minimize button, and minimizes or closes the window. On load it
 * subscribes to the window's Title and StateChanged, and it hooks the HWND message loop to swallow
 * two non-client drawing messages. It also strips the maximize style and sets the window border so
 * a maximized window's overhang is offset. After load, and on each return to Normal, it queues
 * KeepOnScreen, which shrinks and moves the window into the monitor work area. Unloaded removes
 * the subscriptions and the hook.
 */
using System;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;

namespace Lanmerex.Controls
{
    public partial class TitleBar : UserControl
    {
        /// <summary>
        /// A change refreshes the text at once. A null Title falls back to the window's own title
        /// in UpdateTitle.
        /// </summary>
        public static readonly DependencyProperty TitleProperty =
            DependencyProperty.Register(nameof(Title), typeof(string), typeof(TitleBar),
                new PropertyMetadata(null, (d, _) => ((TitleBar)d).UpdateTitle()));
        public string? Title { get => (string?)GetValue(TitleProperty); set => SetValue(TitleProperty, value); }

        public static readonly DependencyProperty ShowMinimizeProperty =
            DependencyProperty.Register(nameof(ShowMinimize), typeof(bool), typeof(TitleBar),
                new PropertyMetadata(false, (d, _) => ((TitleBar)d).UpdateButtons()));
        public bool ShowMinimize { get => (bool)GetValue(ShowMinimizeProperty); set => SetValue(ShowMinimizeProperty, value); }

        public static readonly DependencyProperty LogoTextProperty =
            DependencyProperty.Register(nameof(LogoText), typeof(string), typeof(TitleBar),
                new PropertyMetadata("K"));
        public string? LogoText { get => (string?)GetValue(LogoTextProperty); set => SetValue(LogoTextProperty, value); }

        public static readonly DependencyProperty CloseToolTipProperty =
            DependencyProperty.Register(nameof(CloseToolTip), typeof(string), typeof(TitleBar),
                new PropertyMetadata("Закрыть", (d, _) => ((TitleBar)d).UpdateButtons()));
        public string? CloseToolTip { get => (string?)GetValue(CloseToolTipProperty); set => SetValue(CloseToolTipProperty, value); }

        /// <summary>
        /// These are set in OnLoaded and cleared in OnUnloaded. While _window is non-null, the
        /// title, state and hook handlers are attached.
        /// </summary>
        private Window? _window;
        private HwndSource? _source;
        /// <summary>
        /// The window's BorderThickness as captured on attach. It is restored whenever the window
        /// is not maximized.
        /// </summary>
        private Thickness _normalBorder;

        // Сообщения отрисовки non-client area и стили окна.
        private const int WM_NCUAHDRAWCAPTION = 0x00AE;
        private const int WM_NCUAHDRAWFRAME = 0x00AF;
        private const int GWL_STYLE = -16;
        private const int WS_MAXIMIZEBOX = 0x00010000;
        private const int WS_VISIBLE = 0x10000000;

        public TitleBar()
        {
            InitializeComponent();
            // Property callbacks run only on change, so the default tooltip and the collapsed
            // minimize button are applied here once.
            UpdateButtons();
            Loaded += OnLoaded;
            Unloaded += OnUnloaded;
        }

        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            var window = Window.GetWindow(this);
            // A second Loaded for the window already attached returns early, so the handlers and
            // hook are not added twice.
            if (window == null || ReferenceEquals(window, _window)) return;
            _window = window;
            _normalBorder = window.BorderThickness;

            DependencyPropertyDescriptor
                .FromProperty(Window.TitleProperty, typeof(Window))
                .AddValueChanged(window, OnWindowTitleChanged);
            window.StateChanged += OnWindowStateChanged;

            // If the window is not hosted in an HwndSource, the cast yields null and no messages
            // are filtered.
            _source = PresentationSource.FromVisual(window) as HwndSource;
            _source?.AddHook(WndProc);
            // This runs after _window is set, so a null Title can fall back to the window title.
            UpdateTitle();

            RemoveMaximizeBox(window);
            ApplyMaximizedBorder();

            // Окно могло позиционироваться после загрузки панели (ShowDialog(owner) /
            // WindowStartupLocation) — выравниваем на рабочей области, когда layout
            // дошёл до стадии окна (ActualWidth/Height валидны).
            Dispatcher.BeginInvoke(new Action(() => KeepOnScreen(window)),
                System.Windows.Threading.DispatcherPriority.Loaded);
        }

        private void OnUnloaded(object sender, RoutedEventArgs e)
        {
            if (_window == null) return;
            DependencyPropertyDescriptor
                .FromProperty(Window.TitleProperty, typeof(Window))
                .RemoveValueChanged(_window, OnWindowTitleChanged);
            _window.StateChanged -= OnWindowStateChanged;
            _source?.RemoveHook(WndProc);
            _source = null;
            // Clearing _window lets a later Loaded attach again, even to the same window.
            _window = null;
        }

        /// <summary>
        /// Marking these two messages handled keeps them from the default window procedure. Every
        /// other message passes through with handled left unchanged.
        /// </summary>
        private static IntPtr WndProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
        {
            // Скрыть отрисовку системного заголовка/рамки поверх шапки окна.
            if (msg is WM_NCUAHDRAWCAPTION or WM_NCUAHDRAWFRAME) handled = true;
            return IntPtr.Zero;
        }

        private void OnWindowTitleChanged(object? sender, EventArgs e) => UpdateTitle();

        private void OnWindowStateChanged(object? sender, EventArgs e)
        {
            ApplyMaximizedBorder();
            // Captured in a local because Unloaded may clear _window before the queued call runs.
            var window = _window;
            // При переходе в Normal окно снова выравнивается на рабочей области.
            if (window != null && window.WindowState == WindowState.Normal)
                Dispatcher.BeginInvoke(new Action(() => KeepOnScreen(window)),
                    System.Windows.Threading.DispatcherPriority.Loaded);
        }

        /// <summary>
        /// An explicit Title wins, then the window title, then empty text.
        /// </summary>
        private void UpdateTitle() => TitleText.Text = Title ?? _window?.Title ?? "";

        private void UpdateButtons()
        {
            MinimizeButton.Visibility = ShowMinimize ? Visibility.Visible : Visibility.Collapsed;
            CloseButton.ToolTip = CloseToolTip;
        }

        /// <summary>Развёрнутое окно свешивается за край рабочей области;
        /// рамка окна компенсирует этот свес.</summary>
        private void ApplyMaximizedBorder()
        {
            if (_window == null) return;
            // For example, a maximized window whose rectangle sits 8 px past each work-area edge
            // at 96 DPI gets an 8-unit border all round, which pulls its content back inside the
            // work area.
            _window.BorderThickness = _window.WindowState == WindowState.Maximized
                ? ScreenArea.GetMaximizedOverhang(_window)
                : _normalBorder;
        }

        /// <summary>Окно не шире и не выше рабочей области экрана и полностью на экране.
        /// Только для видимого окна в состоянии Normal.</summary>
        private static void KeepOnScreen(Window window)
        {
            if (window.WindowState != WindowState.Normal || !window.IsVisible) return;
            var work = ScreenArea.GetWorkArea(window);

            // When SizeToContent covers height, the content keeps driving the size, so only
            // MaxHeight is capped; otherwise Height is set directly. MinHeight is lowered first so
            // a larger minimum cannot hold the window taller than the work area.
            if (window.ActualHeight > work.Height)
            {
                window.MinHeight = Math.Min(window.MinHeight, work.Height);
                if (window.SizeToContent is SizeToContent.Height or SizeToContent.WidthAndHeight)
                    window.MaxHeight = work.Height;
                else
                    window.Height = work.Height;
            }
            // This is the same width logic, using MinWidth, MaxWidth and Width.
            if (window.ActualWidth > work.Width)
            {
                window.MinWidth = Math.Min(window.MinWidth, work.Width);
                if (window.SizeToContent is SizeToContent.Width or SizeToContent.WidthAndHeight)
                    window.MaxWidth = work.Width;
                else
                    window.Width = work.Width;
            }

            // Размер окна ограничивается рабочей областью, иначе
            // ужатое сейчас окно выравнивается по прежним (увеличенным) размерам.
            var h = Math.Min(window.ActualHeight, work.Height);
            var w = Math.Min(window.ActualWidth, work.Width);
            // For example, with a work area 1040 high starting at 0, a window 600 high at Top 700
            // exceeds 1040 − 600 = 440, so Top becomes 440 and the bottom edge meets the work-area
            // bottom.
            if (window.Top < work.Top) window.Top = work.Top;
            else if (window.Top > work.Bottom - h) window.Top = work.Bottom - h;
            if (window.Left < work.Left) window.Left = work.Left;
            else if (window.Left > work.Right - w) window.Left = work.Right - w;
        }

        /// <summary>Убирает у окна системный стиль кнопки «Развернуть».</summary>
        private static void RemoveMaximizeBox(Window window)
        {
            if (window.WindowState == WindowState.Maximized) return;
            var hwnd = new WindowInteropHelper(window).Handle;
            if (hwnd == IntPtr.Zero) return;
            var style = GetWindowLong(hwnd, GWL_STYLE);
            if ((style & WS_MAXIMIZEBOX) == 0) return;
            var without = style & ~WS_MAXIMIZEBOX;
            // The style is written first with WS_VISIBLE cleared and then with it back as before,
            // followed by a non-erasing repaint request. The window ends without the maximize box
            // and with its original visibility bit.
            SetWindowLong(hwnd, GWL_STYLE, without & ~WS_VISIBLE);
            SetWindowLong(hwnd, GWL_STYLE, without);
            InvalidateRect(hwnd, IntPtr.Zero, false);
        }

        /// <summary>
        /// Both buttons act only on the attached window, so before Loaded or after Unloaded they do
        /// nothing.
        /// </summary>
        private void Minimize_Click(object sender, RoutedEventArgs e)
        {
            if (_window != null) _window.WindowState = WindowState.Minimized;
        }

        private void Close_Click(object sender, RoutedEventArgs e) => _window?.Close();

        [DllImport("user32.dll", EntryPoint = "GetWindowLongW")]
        private static extern int GetWindowLong(IntPtr hWnd, int nIndex);

        [DllImport("user32.dll", EntryPoint = "SetWindowLongW")]
        private static extern int SetWindowLong(IntPtr hWnd, int nIndex, int dwNewLong);

        [DllImport("user32.dll")]
        private static extern bool InvalidateRect(IntPtr hWnd, IntPtr lpRect, bool bErase);
    }
}
