/*
 * Keeps one lazily built notification-area icon in static fields, together with the window it
 * restores. HideToTray records the window, shows the icon and hides the window. A left click or
 * the Open menu item calls Restore, which brings the window back and hides the icon. Other buttons
 * open a context menu whose Exit item raises ExitRequested. Balloons may show the icon briefly
 * while the window is open, and Dispose clears all state so the next call builds a fresh icon.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using WinForms = System.Windows.Forms;

namespace BatchPrintCN
{
    public static class TrayIcon
    {
        private static WinForms.NotifyIcon _icon;
        private static Window _owner;
        /// <summary>
        /// Set by the host. The Exit item invokes it only when it is non-null, and this class does
        /// no shutdown of its own.
        /// </summary>
        public static Action ExitRequested;
        private static ContextMenu _menu;

        public static bool IsCreated => _icon != null;
        public static bool IsVisible => _icon != null && _icon.Visible;
        /// <summary>
        /// The resource lookup falls back to the key itself, so without the resource the tooltip
        /// shows the key text.
        /// </summary>
        public static string TipText => L("s.TrayTip");

        /// <summary>静默到托盘 —— 隐藏主窗口，托盘可见。</summary>
        public static void HideToTray(Window w)
        {
            if (w == null) return;
            _owner = w;
            Ensure();
            _icon.Text = TipText;
            _icon.Visible = true;
            w.Hide();
        }

        /// <summary>从托盘恢复主窗口，并隐藏托盘图标。</summary>
        public static void Restore()
        {
            var w = _owner;
            if (w != null)
            {
                w.Show();
                if (w.WindowState == WindowState.Minimized) w.WindowState = WindowState.Normal;
                w.ShowInTaskbar = true;
                w.Activate();
                // Turning Topmost on and straight off lifts the window above others without
                // leaving it pinned on top.
                w.Topmost = true;
                w.Topmost = false;
                try { w.Focus(); } catch { }
            }
            SetVisible(false);
        }

        public static void Dispose()
        {
            // Clearing the fields lets Ensure build a new icon later. A Restore after this shows
            // no window because _owner is null.
            try { if (_icon != null) { _icon.Visible = false; _icon.Dispose(); } } catch { }
            _icon = null; _menu = null; _owner = null;
        }

        private static void SetVisible(bool v)
        {
            try { if (_icon != null) _icon.Visible = v; } catch { }
        }

        public static void ShowBubble(string title, string text, int seconds = 5)
        {
            try
            {
                // A balloon needs a visible icon, so remember whether it was hidden in order to
                // undo that afterwards. If it was already showing, for example with the window in
                // the tray, it stays.
                bool wasVisible = IsVisible;
                Ensure();
                if (_icon == null) return;
                _icon.Text = TipText;
                if (!wasVisible) _icon.Visible = true;
                _icon.BalloonTipTitle = title ?? "";
                _icon.BalloonTipText = text ?? "";
                int ms = Math.Max(1, seconds) * 1000;
                _icon.ShowBalloonTip(ms);
                FileLogger.Write("托盘气泡：" + title + " —— " + text);
                // The hide check runs one second after the balloon's requested duration, for
                // example after 6 s for the default 5.
                if (!wasVisible) ScheduleHideAfter(seconds + 1);
            }
            catch (Exception ex)
            {
                FileLogger.Write("托盘气泡失败：" + ex.Message);
            }
        }

        private static void ScheduleHideAfter(int seconds)
        {
            var t = new DispatcherTimer { Interval = TimeSpan.FromSeconds(Math.Max(1, seconds)) };
            t.Tick += (s, e) =>
            {
                t.Stop();
                try
                {
                    if (_icon == null) return;
                    var w = _owner;
                    // If the owner window is hidden at this point, the icon stays visible. If the
                    // window is showing, or no owner was ever set, the icon is hidden.
                    SetVisible(w != null && !w.IsVisible);
                }
                catch { }
            };
            t.Start();
        }

        internal static string BubbleTextForTest { get { Ensure(); return _icon?.BalloonTipText; } }
        internal static string BubbleTitleForTest { get { Ensure(); return _icon?.BalloonTipTitle; } }

        private static void Ensure()
        {
            if (_icon != null) return;
            var icon = new WinForms.NotifyIcon();
            // A failed icon load is swallowed, so creation still completes but the tray icon has
            // no image.
            try { icon.Icon = LoadIcon(); } catch { }
            icon.Text = TipText;
            icon.Visible = false;
            icon.MouseClick += (s, e) => HandleClick(e.Button == WinForms.MouseButtons.Left);
            _icon = icon;
        }

        private static void HandleClick(bool left)
        {
            if (left) Restore();
            else ShowMenu();
        }

        internal static void HandleClickForTest(bool leftButton) => HandleClick(leftButton);

        private static System.Drawing.Icon LoadIcon()
        {
            try
            {
                var icoPath = System.IO.Path.Combine(AppContext.BaseDirectory, "app.ico");
                if (System.IO.File.Exists(icoPath))
                    return new System.Drawing.Icon(icoPath);
            }
            catch { }
            // Falls back to the icon embedded in the running executable when app.ico is absent or
            // fails to load.
            return System.Drawing.Icon.ExtractAssociatedIcon(Process.GetCurrentProcess().MainModule.FileName);
        }

        private static ContextMenu BuildMenu()
        {
            var menu = new ContextMenu { Placement = System.Windows.Controls.Primitives.PlacementMode.MousePoint };
            var open = new MenuItem { Header = L("s.TrayOpen") };
            open.Click += (s, e) => Restore();
            var exit = new MenuItem { Header = L("s.TrayExit") };
            exit.Click += (s, e) => ExitRequested?.Invoke();
            menu.Items.Add(open);
            menu.Items.Add(new Separator());
            menu.Items.Add(exit);
            return menu;
        }

        private static void ShowMenu()
        {
            // An open menu is reused. A closed one is rebuilt, so its headers are looked up again
            // from resources.
            if (_menu == null || !_menu.IsOpen) _menu = BuildMenu();
            _menu.Placement = System.Windows.Controls.Primitives.PlacementMode.MousePoint;
            _menu.IsOpen = true;
        }

        internal static ContextMenu MenuForTest() { Ensure(); _menu = BuildMenu(); return _menu; }
        internal static bool IconHandleForTest { get { Ensure(); return _icon?.Icon != null && _icon.Icon.Handle != IntPtr.Zero; } }
        internal static bool IconFileForTest => File.Exists(Path.Combine(AppContext.BaseDirectory, "app.ico"));

        private static string L(string key)
        {
            try { return System.Windows.Application.Current?.TryFindResource(key) as string ?? key; }
            catch { return key; }
        }
    }
}
