/*
 * Startup takes one of three paths. The instance probe exits at once with its own code. A
 * self-test gate flag runs one WpfTests renderer and finishes through FinishGate without taking
 * the single-instance slot. Otherwise the process either claims the single-instance slot or hands
 * off to the running copy and shuts down. Both the gate path and the normal path set up paths, run
 * legacy cleanup and install the three global exception hooks before they branch. Normal startup
 * then loads settings, applies the language, syncs autostart, applies the theme, seeds templates,
 * empties the tmp folder and shows MainWindow. Themes and languages are switched by replacing the
 * matching merged resource dictionary.
 */
using System;
using System.Linq;
using System.Text;
using System.Windows;

namespace BatchPrintCN
{
    /// <summary>
    /// 应用程序入口。
    /// 使用 WPF + Wpf.Ui 主题（浅色/深色）。
    /// </summary>
    public partial class App : Application
    {
        /// <summary>一次性冒烟 / 真开窗测试门（--selftest / --formtest / --dialogtest / --themetest）。</summary>
        public static bool GateMode { get; private set; }

        /// <summary>
        /// 启动入口。命令行：
        ///   --instance-probe  单实例探针，跑完即以其返回码退出
        ///   --selftest        引擎自检
        ///   --formtest        渲染主窗体
        ///   --dialogtest      渲染弹窗
        ///   --themetest       渲染主题
        /// </summary>
        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);

            // Null args become an empty array, so the flag scans below can loop without null
            // checks.
            var cmd = e.Args ?? new string[0];

            // 测试探针：跑完单实例探针即退出
            if (HasFlag(cmd, "instance-probe"))
            {
                // Environment.Exit ends the process with the probe's return code, so nothing after
                // this runs in practice.
                Environment.Exit(SingleInstance.RunProbe());
                return;
            }

            // 一次性冒烟 / 真开窗测试门（永不占用进程级单实例槽位）
            string gate = SelfTestGate(cmd);
            // GateMode is read by later startup steps and by AutoUpdate.Start, so it must be set
            // before any of them run.
            GateMode = gate != null;

            if (gate == null)
            {
                // 单实例：已经开着一枚就把那枚顶到前台、本轮结束；没开才往下走
                var exe = SingleInstance.CurrentExePath;
                // If another instance already holds the slot, this launch brings that one forward
                // and shuts down before paths, logging or settings are touched.
                if (!SingleInstance.TryAcquire(exe))
                {
                    SingleInstance.NotifyExisting(exe);
                    Shutdown();
                    return;
                }
                // The callback runs in this first instance whenever a later launch calls
                // NotifyExisting.
                SingleInstance.Watch(() => RestoreMainWindow());
            }

            // Runs on both the gate path and the normal path, before the exception hooks and the
            // gate branch.
            AppPaths.Init();

            LegacyCleanup.Run();

            // 全局异常兜底，避免静默崩溃
            DispatcherUnhandledException += (s, args) =>
            {
                FileLogger.Write("DispatcherUnhandledException: " + args.Exception);
                // Handled = true keeps the dispatcher running. False lets the exception end the
                // app, which is what ConfirmFatal returns in gate mode.
                args.Handled = ConfirmFatal(args.Exception);
            };
            // An AppDomain-level exception cannot be marked handled here, so it is only logged.
            AppDomain.CurrentDomain.UnhandledException += (s, args) =>
                FileLogger.Write("AppDomain.UnhandledException: " + args.ExceptionObject);
            System.Threading.Tasks.TaskScheduler.UnobservedTaskException += (s, args) =>
            {
                FileLogger.Write("UnobservedTaskException: " + args.Exception);
                // After logging, the task exception is marked observed.
                args.SetObserved();
            };

            if (gate != null)
            {
                int code;
                // SelfTestGate only ever returns one of four names, so the final else handles
                // themetest.
                if (gate == "dialogtest") code = WpfTests.RenderDialog();
                else if (gate == "formtest") code = WpfTests.RenderMain();
                else if (gate == "selftest") code = WpfTests.EngineSelfTest();
                else code = WpfTests.RenderTheme();     // themetest
                WpfTests.FinishGate(gate, code);
                // Returning here skips settings, theme, templates and the main window. FinishGate
                // receives the renderer's code.
                return;
            }

            SettingsService.Load();
            ApplyLanguage(SettingsService.Language);          // 必须赶在任何一张窗体 InitializeComponent 之前
            // 开机自启（Run 键）启动时自愈
            if (!GateMode) AutoStart.SyncOnStartup();
            ThemeService.ScanUserThemes();
            // The saved theme name is resolved, then looked up with Find. If Find returns null,
            // DefaultTheme is used.
            ThemeService.Apply(ThemeService.Find(SettingsService.ResolveThemeName(
                SettingsService.ThemeName, SettingsService.Theme))
                ?? ThemeService.DefaultTheme);

            // 默认模板：首次启动播种进模板库
            if (!GateMode)
            {
                BuiltinTemplates.EnsureSeeded();
            }

            // 清理临时投递文件
            CleanupTmp();

            // The main window is created only after the language and theme dictionaries are in
            // place.
            var win = new MainWindow();
            win.Show();
        }

        /// <summary>
        /// 启动命令行里有没有自检/开窗测试旗标，对大小写、前置横杠/斜杠都宽容。
        /// 有就返回旗标本名（selftest/formtest/dialogtest/themetest 之一），没有就返回 null。
        /// </summary>
        internal static string SelfTestGate(string[] cmd)
        {
            // Returns the first gate flag in argument order. For example, {"/FormTest",
            // "--selftest"} yields "formtest".
            foreach (var raw in cmd)
            {
                var a = NormalizeFlag(raw);
                if (a == "selftest" || a == "formtest" || a == "dialogtest" || a == "themetest")
                    return a;
            }
            return null;
        }

        /// <summary>命令行有没有这个具名旗标。</summary>
        internal static bool HasFlag(string[] cmd, string name)
        {
            // Only the argument side is normalized, so name must already be lower-case and have no
            // leading dashes or slashes.
            foreach (var raw in cmd) if (NormalizeFlag(raw) == name) return true;
            return false;
        }

        private static string NormalizeFlag(string a)
        {
            // Example: " --SelfTest " becomes "selftest". TrimStart removes any mix of leading '-'
            // and '/', so "/-x" becomes "x". Null becomes "".
            return (a ?? "").Trim().TrimStart('-', '/').ToLowerInvariant();
        }

        /// <summary>第二枚启动时，第一枚重新站到台前。</summary>
        internal static bool RestoreMainWindow()
        {
            // Returns false when there is no application or main window yet, so the caller knows
            // nothing was restored.
            var win = Application.Current == null ? null : Application.Current.MainWindow;
            if (win == null) return false;
            // 最小化走系统托盘：这时要连图标一起带回来，否则只是把藏起来的窗亮起来
            if (TrayIcon.IsVisible || win.Visibility != Visibility.Visible) { TrayIcon.Restore(); return true; }
            // A minimized but still visible window is set back to Normal before it is activated.
            if (win.WindowState == WindowState.Minimized) win.WindowState = WindowState.Normal;
            // Setting Topmost on and then off raises the window above others without leaving it
            // pinned on top.
            try { win.Activate(); win.Topmost = true; win.Topmost = false; }
            catch { /* 置顶失败不是错 */ }
            return true;
        }

        /// <summary>
        /// 启动时清理临时投递目录（tmp\）里残留的文件。
        /// </summary>
        private static void CleanupTmp()
        {
            try
            {
                // Only files directly in tmp are deleted; subfolders stay. Each delete has its own
                // try, so one locked file does not stop the rest.
                if (System.IO.Directory.Exists(AppPaths.TmpDir))
                {
                    foreach (var f in System.IO.Directory.GetFiles(AppPaths.TmpDir))
                        try { System.IO.File.Delete(f); } catch { /* 占用中则跳过 */ }
                }
            }
            catch { }
        }

        /// <summary>切换应用级（Theme Dictionary 外壳）浅色/深色配色。</summary>
        public static void ApplyTheme(AppTheme theme)
        {
            var app = Current;
            if (app == null) return;
            var merged = app.Resources.MergedDictionaries;
            // Finds the first dictionary whose source ends in LightTheme.xaml or DarkTheme.xaml.
            // If there is none, idx stays -1 and the new dictionary is appended.
            int idx = -1;
            for (int i = 0; i < merged.Count; i++)
            {
                var src = merged[i].Source;
                if (src != null &&
                    (src.OriginalString.EndsWith("LightTheme.xaml", StringComparison.OrdinalIgnoreCase) ||
                     src.OriginalString.EndsWith("DarkTheme.xaml", StringComparison.OrdinalIgnoreCase)))
                { idx = i; break; }
            }
            string uri = theme == AppTheme.Dark ? "Themes/DarkTheme.xaml" : "Themes/LightTheme.xaml";
            var dict = new ResourceDictionary { Source = new Uri(uri, UriKind.Relative) };
            // Putting the new dictionary back at the same index keeps merge order, so dictionaries
            // after it still override its keys.
            if (idx >= 0) { merged.RemoveAt(idx); merged.Insert(idx, dict); }
            else { merged.Add(dict); }

            try
            {
                // Wpf.Ui's own theme is switched after the app dictionaries, with no backdrop and
                // with the accent left unchanged.
                Wpf.Ui.Appearance.ApplicationThemeManager.Apply(
                    theme == AppTheme.Dark
                        ? Wpf.Ui.Appearance.ApplicationTheme.Dark
                        : Wpf.Ui.Appearance.ApplicationTheme.Light,
                    Wpf.Ui.Controls.WindowBackdropType.None,
                    updateAccent: false);
            }
            catch { /* 主题切换失败不影响正常使用 */ }
        }

        /// <summary>
        /// 切换应用界面语言。
        /// 做法：从字典里摘掉当前在位的那本 Localization 词典、挂上目标语言那本。
        /// ⚠️ 必须赶在创建任何一张窗体 InitializeComponent 之前调。
        /// </summary>
        public static void ApplyLanguage(AppLanguage lang)
        {
            var app = Current;
            if (app == null) return;
            var merged = app.Resources.MergedDictionaries;
            // Only the first matching localization dictionary is removed.
            var cur = merged.FirstOrDefault(d =>
                d.Source != null &&
                (d.Source.OriginalString.EndsWith("zh-CN.xaml", StringComparison.OrdinalIgnoreCase) ||
                 d.Source.OriginalString.EndsWith("en-US.xaml", StringComparison.OrdinalIgnoreCase)));
            if (cur != null) merged.Remove(cur);
            // Any value other than EnUS falls back to the zh-CN dictionary.
            var uri = lang == AppLanguage.EnUS ? "Localization/en-US.xaml" : "Localization/zh-CN.xaml";
            // The new dictionary is appended last, so its keys take precedence over same-named
            // keys in earlier merged dictionaries.
            merged.Add(new ResourceDictionary { Source = new Uri(uri, UriKind.Relative) });
        }

        /// <summary>
        /// 未捕获异常的处理：
        ///   · 门控模式（--dialogtest 等） → false（让冒烟脚本收到失败退出码）
        ///   · 其它 → 自诊断窗，由用户决定 继续运行/退出（true 表示继续运行）。
        /// </summary>
        private static bool ConfirmFatal(Exception ex)
        {
            string[] cmd;
            // The command line is read again here rather than using the startup args. Its first
            // element is the exe path, which normalizes to a non-flag.
            try { cmd = Environment.GetCommandLineArgs(); }
            catch { cmd = new string[0]; }

            // In gate mode no dialog is shown, so the unhandled exception fails the run.
            if (SelfTestGate(cmd) != null) return false;

            try
            {
                var panel = new DiagnosticWindow(BuildDiagnostic(ex));
                // An owner is set only when a main window exists. Any failure while assigning it
                // is ignored, and the dialog then shows without an owner.
                if (Application.Current != null && Application.Current.MainWindow != null)
                {
                    try { panel.Owner = Application.Current.MainWindow; } catch { }
                }
                panel.ShowDialog();
                // The user's choice in the dialog becomes the Handled value in the dispatcher
                // hook.
                return panel.ContinueRunning;
            }
            catch { return true; }                  // 自诊断自身出错时不卡死
        }

        /// <summary>
        /// 组装给诊断窗的文本：版本/系统/.NET/日志目录/最近 20 行日志/异常堆栈。
        /// </summary>
        private static string BuildDiagnostic(Exception ex)
        {
            var sb = new StringBuilder();
            // If any diagnostic line throws, the text written so far is kept and the exception
            // text is appended after it.
            try
            {
                sb.AppendLine("版本：" + BatchPrintCN.AppVersion.Display + "（" + BatchPrintCN.AppVersion.Full + "）");
                sb.AppendLine("系统：" + Environment.OSVersion + (Environment.Is64BitOperatingSystem ? " x64" : " x86"));
                sb.AppendLine(".NET：" + Environment.Version);
                sb.AppendLine("日志目录：" + FileLogger.LogDirectory);
                sb.AppendLine();
                sb.AppendLine("---- 最近日志 ----");
                sb.AppendLine(FileLogger.RecentLines(20));
                sb.AppendLine();
                sb.AppendLine("---- 异常 ----");
                sb.AppendLine(ex.ToString());
            }
            catch
            {
                sb.AppendLine(ex.ToString());
            }
            return sb.ToString();
        }
    }
}
