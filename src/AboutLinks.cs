/*
 * Holds the about page's external link targets and folder paths, and opens them through the
 * Windows shell. Each attempt comes back as an Outcome instead of throwing. OpenUrl and OpenFolder
 * first reject blank input, and OpenFolder may create the folder. Each then either calls a static
 * test override delegate or starts a shell process, and logs success or failure through
 * FileLogger. When an override is set it fully replaces the process launch, but logging and the
 * returned Outcome stay the same.
 */
using System;
using System.Diagnostics;
using System.IO;

namespace BatchPrintCN;

/// <summary>
/// 关于页的对外链接集中在此（方便日后换站址 / 换仓库）。
/// </summary>
public static class AboutLinks
{
    /// <summary>官方更新站。</summary>
    public const string SiteBase = "https://update-site.example";

    /// <summary>官网首页（打开按钮）。</summary>
    public static readonly string HomeUrl = SiteBase;

    /// <summary>
    /// 源站备用地址。
    /// </summary>
    public const string SiteBaseCf = "https://www.update-site.example";

    public const string GitHubUrl = "https://github.com/sample-dev/BatchPrint";
    public const string GiteeUrl = "https://gitee.com/sample-dev/batch-print";

    /// <summary>给测试用的打开网址桩，避免真的拉起浏览器。</summary>
    internal static Action<string>? OpenUrlOverride;

    /// <summary>给测试用的打开目录桩，避免真的弹资源管理器。</summary>
    internal static Action<string>? OpenFolderOverride;

    /// <summary>数据目录（统一走 AppPaths）。</summary>
    public static string DataDirectory => AppPaths.DataDir;

    /// <summary>活动日志目录（复用 FileLogger，不另起一套日志）。</summary>
    public static string LogDirectory => FileLogger.LogDirectory;

    /// <summary>用系统默认浏览器打开网址。</summary>
    public static Outcome OpenUrl(string url)
    {
        // Blank or whitespace input fails at once and logs nothing; Target stays null because
        // there is nothing meaningful to report.
        if (string.IsNullOrWhiteSpace(url)) return Failed(null, "地址为空");
        try
        {
            // With a test override set, no process is started, yet success is still logged and
            // reported exactly as for a real launch.
            if (OpenUrlOverride != null) OpenUrlOverride(url);
            else
                Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
            FileLogger.Write("关于页：已用系统浏览器打开 " + url);
            return new Outcome { Ok = true, Target = url };
        }
        catch (Exception ex)
        {
            // Every exception from the override or Process.Start lands here, so callers only ever
            // see an Outcome with the exception message as Error.
            FileLogger.Write("关于页：打开地址失败 " + url + " —— " + ex.Message);
            return Failed(url, ex.Message);
        }
    }

    /// <summary>在资源管理器里打开一个目录；目录不存在则先建出来（活动日志 / 数据目录都走这里）。</summary>
    public static Outcome OpenFolder(string dir, bool createIfMissing)
    {
        if (string.IsNullOrWhiteSpace(dir)) return Failed(null, "目录为空");
        try
        {
            var created = false;
            if (!Directory.Exists(dir))
            {
                // When creation is not allowed, a missing directory fails before anything is
                // opened or logged.
                if (!createIfMissing) return Failed(dir, "目录不存在");
                Directory.CreateDirectory(dir);
                created = true;
            }

            // The directory is created before this check, so it is really made on disk even when a
            // test stub replaces the launch.
            if (OpenFolderOverride != null) OpenFolderOverride(dir);
            else
                Process.Start(new ProcessStartInfo("explorer.exe", "\"" + dir + "\"")
                { UseShellExecute = true });

            // The created flag is carried into the Outcome so the page can tell the user the
            // folder was just made.
            FileLogger.Write("关于页：已打开目录 " + dir + (created ? "（本次先创建）" : ""));
            return new Outcome { Ok = true, Target = dir, Created = created };
        }
        catch (Exception ex)
        {
            FileLogger.Write("关于页：打开目录失败 " + dir + " —— " + ex.Message);
            return Failed(dir, ex.Message);
        }
    }

    /// <summary>
    /// Shared failure builder; Created is left false because a failed attempt never reports a fresh
    /// folder.
    /// </summary>
    private static Outcome Failed(string? target, string error)
        => new() { Ok = false, Target = target, Error = error };

    /// <summary>一次打开动作的结果（页面据此给出提示，测试据此断言）。</summary>
    public sealed class Outcome
    {
        public bool Ok;
        public string? Target;
        public string? Error;
        /// <summary>目录是本次先建出来的。</summary>
        public bool Created;
    }
}
