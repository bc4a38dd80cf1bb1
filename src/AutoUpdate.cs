/*
 * Schedules one background update check 30 seconds after Start, limited to once per 24 hours
 * through the LastAutoCheckUtc setting. Start arms a one-shot DispatcherTimer; its Tick clears the
 * timer and calls RunOnceAsync without awaiting it. Stop cancels a timer that has not fired yet.
 * RunOnceAsync stamps the check time before calling UpdateChecker. On Found it logs, shows the
 * tray bubble or test stub, reports to UpdateState and raises NewVersionFound; on Failed or an
 * exception it only logs. Clock and BubbleOverride are static hooks that tests replace.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;

namespace BatchPrintCN
{
    /// <summary>
    /// 启动后自动检查更新一次（24h 节流）。
    /// ⚠️ 后台安静：有新版本写日志 + 托盘气泡；失败 = 界面零动作、写一行日志。
    /// ⚠️ 门控模式（--selftest / --themetest / --formtest / --dialogtest）不启动。
    /// </summary>
    public static class AutoUpdate
    {
        /// <summary>节流间隔：24h 内只查一次。</summary>
        public static readonly TimeSpan Interval = TimeSpan.FromHours(24);

        /// <summary>启动后首查延迟。</summary>
        public const int FirstDelaySeconds = 30;

        /// <summary>可注入的时钟（测试用）。</summary>
        internal static IClock Clock = new SystemClock();

        /// <summary>门控测试桩：非 null 时发现新版本走桩，不碰托盘气泡。</summary>
        internal static Action<string, string> BubbleOverride;

        /// <summary>发现新版本时的补充通知。</summary>
        internal static event Action<UpdateChecker.Result, Version> NewVersionFound;

        /// <summary>
        /// Non-null only while the first check is waiting; IsRunning reports exactly this.
        /// </summary>
        private static DispatcherTimer _firstTimer;

        /// <summary>
        /// 到点与否（纯函数；开关关 = 永远 false）：
        ///   · 从没查过（lastUtc 为 null）= 到点；
        ///   · 距上次 ≥ Interval = 到点；
        ///   · 距上次 &lt; Interval = 没到；
        ///   · lastUtc 在未来（手挪系统时钟） ⇒ 不查。
        /// </summary>
        public static bool Due(bool enabled, DateTime? lastUtc, DateTime nowUtc)
        {
            if (!enabled) return false;
            if (lastUtc == null) return true;
            // Example: last check at 10:00 on day 1 and now 09:59 on day 2 gives 23h59m, so not
            // due; at 10:00 it is due. A future lastUtc gives a negative span, which stays below
            // Interval.
            return (nowUtc - lastUtc.Value) >= Interval;
        }

        /// <summary>
        /// 这枚正在运行的 EXE 的程序集版本（发版比对的当前版本）。
        /// </summary>
        public static Version CurrentVersion()
        {
            return typeof(AutoUpdate).Assembly.GetName().Version;
        }

        /// <summary>
        /// 自动检查一次：
        /// ① 到点判定（Due）；到点先盖 LastAutoCheckUtc = now 再发网；
        /// ② CheckAsync；
        /// ③ Found ⇒ 日志一行 + 托盘气泡 + UpdateState.ReportFound + NewVersionFound；Failed ⇒ 日志一行。
        /// 返回值：本次实际执行了检查返回 true；没到点、开关关 ⇒ false。
        /// </summary>
        public static async Task<bool> RunOnceAsync(Version current)
        {
            // Now is read once and used both for the Due test and for the stamp.
            var now = (Clock ?? new SystemClock()).UtcNow;
            if (!Due(SettingsService.AutoCheckUpdate, SettingsService.LastAutoCheckUtc, now))
                return false;

            // Stamping before the network call means a failed or slow check still uses up the 24h
            // window. A second call in the meantime returns false.
            SettingsService.SetLastAutoCheckUtc(now);          // 先盖戳
            try
            {
                // A null current falls back to this assembly's version.
                var result = await UpdateChecker.CheckAsync(current ?? CurrentVersion());
                // A null result still counts as an executed check.
                if (result == null) return true;
                if (result.Outcome == UpdateChecker.Outcome.Found)
                {
                    // A null Latest gives an empty version string in the log and the bubble.
                    var nv = result.Latest == null ? "" : result.Latest.Version;
                    FileLogger.Write("自动检查更新：发现新版本 " + nv + "（渠道 stable）");
                    NotifyBubble(nv);
                    // 记录发现的新版本
                    UpdateState.ReportFound(result.Latest);
                    var h = NewVersionFound;
                    // The handler is copied to a local first, so an unsubscribe between the null
                    // test and the call cannot leave a null delegate.
                    if (h != null) h(result, current ?? CurrentVersion());
                }
                else if (result.Outcome == UpdateChecker.Outcome.Failed)
                {
                    FileLogger.Write("自动检查更新失败（界面零动作）：" + (result.Error ?? result.Fail.ToString()));
                }
            }
            catch (Exception ex)
            {
                FileLogger.Write("自动检查更新异常（界面零动作）：" + ex.Message);
            }
            // Returns true even after an exception, because the check was attempted and the stamp
            // is already written.
            return true;
        }

        /// <summary>打托盘气泡（有测试桩时走桩）。</summary>
        private static void NotifyBubble(string version)
        {
            var title = L("s.AboutUpdateTitle");
            // "{0}" is replaced literally rather than through string.Format, so other braces in
            // the translated text cannot throw.
            var body = L("s.TrayNewVersionFmt").Replace("{0}", version ?? "");
            var over = BubbleOverride;
            // When a stub is set it fully replaces the tray bubble.
            if (over != null) { over(title, body); return; }
            try { TrayIcon.ShowBubble(title, body, 5); }
            catch (Exception ex) { FileLogger.Write("自动检查更新：托盘气泡没发出去：" + ex.Message); }
        }

        /// <summary>测试端口：气泡行文案的渲染。</summary>
        internal static string BubbleTextForTest(string version)
        {
            return L("s.TrayNewVersionFmt").Replace("{0}", version ?? "");
        }

        /// <summary>首查计时器是否在等待。</summary>
        public static bool IsRunning { get { return _firstTimer != null; } }

        /// <summary>测试端口：读运行态。</summary>
        internal static bool RunningForTest { get { return IsRunning; } }

        /// <summary>
        /// 启动一次性首查计时器（门控模式或已在等待时不挂）：
        /// 首查延迟 FirstDelaySeconds 秒后跑 RunOnceAsync（完事自己停，不再响）。
        /// </summary>
        public static void Start()
        {
            // Start does nothing in gate mode or while a first check is already pending.
            if (App.GateMode || IsRunning) return;
            _firstTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(FirstDelaySeconds) };
            _firstTimer.Tick += delegate
            {
                // Stopping and clearing the timer before Fire makes it one-shot, and lets
                // IsRunning read false and Start rearm during the check.
                _firstTimer.Stop();
                _firstTimer = null;
                Fire();
            };
            _firstTimer.Start();
        }

        private static void Fire()
        {
            // The returned task is not awaited; exceptions raised inside RunOnceAsync's try are
            // logged there.
            RunOnceAsync(CurrentVersion());   // 即发即弃；检查中的异常在 RunOnceAsync 内部写日志
        }

        /// <summary>
        /// 关闭善后：首查计时器未到点就取消。
        /// </summary>
        public static void Stop()
        {
            // Safe to call repeatedly or with no timer pending.
            try { if (_firstTimer != null) _firstTimer.Stop(); } catch { }
            _firstTimer = null;
        }

        /// <summary>当前语言的文案（取不到就回 key 本身）。</summary>
        private static string L(string key)
        {
            try
            {
                // A missing resource, or one that is not a string, returns the key itself.
                return (Application.Current == null ? null : Application.Current.TryFindResource(key)) as string ?? key;
            }
            catch { return key; }
        }
    }
}
