/*
 * Decides how a downloaded update package is handed over, and starts that handover. LooksInstalled
 * tells an installed copy from a portable one by the app's uninstall registry key or an
 * unins000.exe file near the running directory. Launch runs the package through the shell, and
 * OpenFolder opens Explorer with the package selected. Each of these returns false instead of
 * throwing. When LaunchOverride or OpenFolderOverride is set, it replaces the process start
 * completely.
 */
using System;
using System.Diagnostics;
using System.IO;
using Microsoft.Win32;

namespace BatchPrintCN
{
    /// <summary>
    /// 下载完的更新包交给谁：安装版起安装程序（Setup.exe）；便携版只打开所在文件夹，由用户解压覆盖。
    /// 安装版判据：卸载注册表项在位，或运行目录（含上一级）有安装程序留下的 unins000.exe。
    /// </summary>
    public static class UpdateInstaller
    {
        /// <summary>安装程序的 AppId（卸载项键名 = AppId + "_is1"）。</summary>
        private const string AppId = "{30253F37-6E3C-4CA1-BD52-0A4D31DDC8BF}";

        /// <summary>
        /// Relative to a hive root; HasRegistryUninstallEntry looks it up under both HKCU and HKLM.
        /// </summary>
        private const string UninstallKey = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\" + AppId + "_is1";

        /// <summary>测试挂点：取代起安装程序；返回是否起来了。</summary>
        internal static Func<string, bool> LaunchOverride;

        /// <summary>测试挂点：取代打开资源管理器；返回是否打开了。</summary>
        internal static Func<string, bool> OpenFolderOverride;

        /// <summary>
        /// The registry is checked first; the file check only runs when no uninstall key is found.
        /// </summary>
        public static bool LooksInstalled()
            => HasRegistryUninstallEntry() || HasUninstallerFile(AppContext.BaseDirectory);

        /// <summary>HKCU / HKLM 下有本程序的卸载项。不抛（非 Windows 或无权限时 false）。</summary>
        public static bool HasRegistryUninstallEntry()
        {
            try
            {
                foreach (var hive in new[] { Registry.CurrentUser, Registry.LocalMachine })
                {
                    // Opened read-only; the key only needs to exist, so none of its values are
                    // read.
                    using (var k = hive.OpenSubKey(UninstallKey, false))
                        if (k != null) return true;
                }
            }
            catch { }
            return false;
        }

        /// <summary>dir 或它的上一级目录里有 unins000.exe。</summary>
        public static bool HasUninstallerFile(string dir)
        {
            var d = new DirectoryInfo(dir);
            // Only one level up is searched, so a build nested two directories below the
            // uninstaller counts as portable.
            return File.Exists(Path.Combine(d.FullName, "unins000.exe"))
                || (d.Parent != null && File.Exists(Path.Combine(d.Parent.FullName, "unins000.exe")));
        }

        /// <summary>起安装程序。</summary>
        public static bool Launch(string setupPath)
        {
            var over = LaunchOverride;
            if (over != null) return over(setupPath);
            try
            {
                // UseShellExecute lets the shell start the file, which leaves any elevation prompt
                // to the OS.
                Process.Start(new ProcessStartInfo(setupPath) { UseShellExecute = true });
                FileLogger.Write("更新：已启动安装程序 " + setupPath);
                return true;
            }
            catch (Exception ex)
            {
                FileLogger.Write("更新：启动安装程序失败：" + ex.Message);
                return false;
            }
        }

        /// <summary>在资源管理器里打开更新包所在文件夹并选中它。</summary>
        public static bool OpenFolder(string packagePath)
        {
            var over = OpenFolderOverride;
            if (over != null) return over(packagePath);
            try
            {
                // The path is wrapped in quotes so that a temp path containing spaces still
                // reaches the select switch as one argument.
                Process.Start(new ProcessStartInfo("explorer.exe", "/select,\"" + packagePath + "\"") { UseShellExecute = true });
                return true;
            }
            catch (Exception ex)
            {
                FileLogger.Write("更新：打开文件夹失败：" + ex.Message);
                return false;
            }
        }
    }
}
