/*
 * Keeps the update state for the whole process in static properties. Callers change it only
 * through ReportFound, SetDownloading and ClearForInstall, and each of these raises Changed
 * afterwards. Installing is a one-way latch: once set, ReportFound ignores further entries, so
 * ButtonVisible stays false for the rest of the session.
 */
using System;

namespace BatchPrintCN
{
    /// <summary>
    /// 应用内更新的共享状态（主窗左下角按钮、更新弹窗、自动检查都读写这一份）：
    /// 报到新版 → 按钮显示；下载中 → 按钮置灰；交棒安装 → 按钮消失，本会话不再提示。
    /// Changed 可能在后台线程触发，订阅方自己回 UI 线程。
    /// </summary>
    public static class UpdateState
    {
        public static event Action Changed;

        /// <summary>待装的新版本条目；没有为 null。</summary>
        public static UpdateChecker.Entry Pending { get; private set; }

        public static bool Downloading { get; private set; }

        /// <summary>已交棒给安装程序（锁存到本会话结束）。</summary>
        public static bool Installing { get; private set; }

        /// <summary>
        /// Downloading does not affect visibility; while a download runs the button stays shown.
        /// </summary>
        public static bool ButtonVisible => Pending != null && !Installing;

        /// <summary>检查发现新版（手动或自动）。交棒安装之后不再接收。</summary>
        public static void ReportFound(UpdateChecker.Entry entry)
        {
            // Null entries are dropped, so a check that finds nothing never clears an earlier
            // finding.
            if (entry == null || Installing) return;
            Pending = entry;
            Raise();
        }

        public static void SetDownloading(bool on)
        {
            // Changed is raised even when the value does not change.
            Downloading = on;
            Raise();
        }

        /// <summary>安装程序已起：清掉待装条目并锁存 Installing。</summary>
        public static void ClearForInstall()
        {
            // All three fields are set before Raise, so subscribers never see Installing together
            // with a leftover Pending.
            Installing = true;
            Downloading = false;
            Pending = null;
            Raise();
        }

        internal static void ResetForTest()
        {
            Pending = null;
            Downloading = false;
            Installing = false;
            Raise();
        }

        private static void Raise() => Changed?.Invoke();
    }
}
