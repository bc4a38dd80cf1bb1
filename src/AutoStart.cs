/*
 * Manages the per-user Run registry value that points at the current exe. Apply writes or deletes
 * the value according to a switch. ReadState and ReadValue read it, and RestoreValue puts back a
 * previously saved string. SyncOnStartup re-applies the saved AutoStart setting on each normal
 * launch, so an exe that has moved gets its new path written. Each registry method catches every
 * exception and reports the result through its return value or not at all.
 */
using System;
using System.Diagnostics;
using Microsoft.Win32;

namespace BatchPrintCN
{
    /// <summary>
    /// 开机自启：HKCU\Software\Microsoft\Windows\CurrentVersion\Run \ PrintPile —— 不需要管理员权限；
    /// 值 = 带引号的 exe 绝对路径（取不到路径时不动它）。
    /// 启动时自愈（SyncOnStartup）：手动搬了 exe 也按当前路径重写。
    ///
    /// 手工核验：
    ///   reg query "HKCU\Software\Microsoft\Windows\CurrentVersion\Run" /v PrintPile
    /// 能读到值 = 开机自启已登记；读不到 = 未登记。关掉开关即删该值。
    /// </summary>
    internal static class AutoStart
    {
        /// <summary>Run 键路径（HKCU）。</summary>
        internal const string RunKeyPath = @"Software\Microsoft\Windows\CurrentVersion\Run";

        /// <summary>Run 键里的值名。</summary>
        internal const string ValueName = "PrintPile";

        /// <summary>
        /// 值的内容形状：exe 绝对路径 加双引号（含空格的安装目录也能起）。纯函数。
        /// </summary>
        internal static string BuildRunKeyValue(string exePath)
        {
            // Example: "  C:\Program Files\X\a.exe " becomes the same path trimmed and wrapped in
            // double quotes. A null input gives just two quotes.
            return "\"" + (exePath ?? "").Trim() + "\"";
        }

        /// <summary>
        /// 当前 exe 绝对路径。拿不到就回 null，绝不补瞎猜的"默认路径"。
        /// </summary>
        internal static string CurrentExePath()
        {
            try
            {
                // Environment.ProcessPath is tried first and MainModule is the fallback. Any
                // exception yields null.
                if (!string.IsNullOrWhiteSpace(Environment.ProcessPath)) return Environment.ProcessPath;
                return Process.GetCurrentProcess().MainModule.FileName;
            }
            catch { return null; }
        }

        /// <summary>
        /// 按开关把 Run 值加上/删掉：永不抛 —— 键打不开/写不进去就保持原样并回 false。
        /// OpenSubKey(..., true) 打不开即止，不去建键。
        /// </summary>
        internal static bool Apply(bool on)
        {
            try
            {
                // The key is opened writable. If it is missing the method returns false and the
                // key is not created.
                using (var key = Registry.CurrentUser.OpenSubKey(RunKeyPath, true))
                {
                    if (key == null) return false;
                    if (on)
                    {
                        var exe = CurrentExePath();
                        if (string.IsNullOrWhiteSpace(exe)) return false;   // 取不到真值不瞎猜
                        // Overwrites any existing value, so a stale path is replaced.
                        key.SetValue(ValueName, BuildRunKeyValue(exe), RegistryValueKind.String);
                    }
                    else
                    {
                        // Passing false means removing a value that is already absent still counts
                        // as success.
                        key.DeleteValue(ValueName, false);
                    }
                }
                // True means the value was written, or removed, or was already absent.
                return true;
            }
            catch { return false; }
        }

        /// <summary>
        /// Run 里是否登记着非空的值。读不出来一律当未登记。
        /// </summary>
        internal static bool ReadState()
        {
            try
            {
                using (var key = Registry.CurrentUser.OpenSubKey(RunKeyPath))
                {
                    if (key == null) return false;
                    var v = key.GetValue(ValueName) as string;
                    // A value that is not a string becomes null through "as", and a
                    // whitespace-only string also counts as not registered.
                    return v != null && !string.IsNullOrWhiteSpace(v);
                }
            }
            catch { return false; }
        }

        /// <summary>
        /// 读 Run 键当前这枚值的原样字符串（没有就回 null）。
        /// </summary>
        internal static string ReadValue()
        {
            try
            {
                using (var key = Registry.CurrentUser.OpenSubKey(RunKeyPath))
                    return key == null ? null : key.GetValue(ValueName) as string;
            }
            catch { return null; }
        }

        /// <summary>
        /// 把 Run 键值恢复成之前备下的样子（null 或空白 = 删掉它）。
        /// </summary>
        internal static void RestoreValue(string original)
        {
            try
            {
                using (var key = Registry.CurrentUser.OpenSubKey(RunKeyPath, true))
                {
                    if (key == null) return;
                    // Null or whitespace deletes the value instead of writing an empty string.
                    if (string.IsNullOrWhiteSpace(original)) key.DeleteValue(ValueName, false);
                    else key.SetValue(ValueName, original, RegistryValueKind.String);
                }
            }
            catch { /* 恢复失败照旧不影响任何东西 */ }
        }

        /// <summary>
        /// 启动时按开关把 Run 自愈：exe 挪了/改名了也按新路径对齐。
        /// 门控模式下不调用（GateMode 守卫在调用处）。
        /// </summary>
        internal static bool SyncOnStartup()
        {
            // The return value is the setting itself, not whether Apply succeeded. A failed write
            // is ignored here.
            bool on = SettingsService.AutoStart;
            Apply(on);
            return on;
        }
    }
}
