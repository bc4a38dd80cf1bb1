/*
 * Shows short-lived notifications inside a window. A message and a kind are queued onto the
 * application dispatcher, then turned into a snackbar with a matching icon and colour. That
 * snackbar goes to the presenter the target window exposes under the name ToastHost. A window
 * without that element, a missing application or a blank message produces no toast and no error.
 */
using System;
using System.Windows;
using Wpf.Ui.Controls;

namespace BatchPrintCN
{
    /// <summary>
    /// ToastAlert：浮动 Toast 提示。
    /// 用 WPF-UI 官方 Snackbar 组件 + SnackbarPresenter 宿主，Appearance 区分 Info/Success/Error 三档。
    /// </summary>
    public static class ToastAlert
    {
        public enum Kind { Info, Success, Error }

        public static void ShowInfo(string message, Window owner = null) => Show(message, Kind.Info, owner);
        public static void ShowSuccess(string message, Window owner = null) => Show(message, Kind.Success, owner);
        public static void ShowError(string message, Window owner = null) => Show(message, Kind.Error, owner);

        public static void Show(string message, Kind kind, Window owner = null)
        {
            if (string.IsNullOrWhiteSpace(message)) return;
            // BeginInvoke lets callers on any thread use this and returns before the toast
            // appears. If Application.Current is null the call does nothing.
            System.Windows.Application.Current?.Dispatcher.BeginInvoke(new Action(() => Create(message, kind, owner)));
        }

        private static void Create(string message, Kind kind, Window owner)
        {
            var app = System.Windows.Application.Current;
            if (app == null) return;
            // With no owner the main window is used. A null main window also leads FindHost to
            // return null, and nothing is shown.
            var target = owner ?? app.MainWindow;
            var host = FindHost(target);
            if (host == null) return;

            SymbolRegular symbol;
            ControlAppearance appearance;
            switch (kind)
            {
                case Kind.Success:
                    symbol = SymbolRegular.CheckmarkCircle20;
                    appearance = ControlAppearance.Success;
                    break;
                case Kind.Error:
                    symbol = SymbolRegular.ErrorCircle20;
                    appearance = ControlAppearance.Danger;
                    break;
                default:
                    symbol = SymbolRegular.Info20;
                    appearance = ControlAppearance.Info;
                    break;
            }

            // The snackbar closes itself after 3.5 seconds, and the close button lets the user
            // dismiss it earlier.
            var snack = new Snackbar(host)
            {
                Content = message,
                Appearance = appearance,
                Icon = new SymbolIcon { Symbol = symbol, FontSize = 20 },
                Timeout = TimeSpan.FromMilliseconds(3500),
                IsCloseButtonEnabled = true
            };
            snack.Show();
        }

        private static SnackbarPresenter FindHost(Window window)
        {
            try { return window?.FindName("ToastHost") as SnackbarPresenter; }
            catch { return null; }
        }
    }
}
