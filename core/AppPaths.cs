/*
 * Derives every working folder from the program directory, so logs, settings and scratch files
 * live beside the executable. Each path is recomputed from Root on every read. Init must run
 * before anything relies on the logs, data or tmp folders existing; printout is not created here.
 */
namespace BatchPrintCN.Core;

using System;
using System.IO;

/// <summary>
/// 便携目录布局：程序目录即根，其下 logs / data / tmp / printout 各一格。
/// </summary>
public static class AppPaths
{
    /// <summary>程序所在目录（AppContext.BaseDirectory，带末尾分隔符）。</summary>
    public static string Root { get; private set; } = AppContext.BaseDirectory;

    public static string LogsDir => Path.Combine(Root, "logs");
    public static string DataDir => Path.Combine(Root, "data");
    public static string TmpDir => Path.Combine(Root, "tmp");
    public static string PrintoutDir => Path.Combine(Root, "printout");
    public static string SettingsPath => Path.Combine(DataDir, "settings.json");

    /// <summary>建好 logs / data / tmp 三个目录；失败只记日志，不阻断启动。</summary>
    public static void Init()
    {
        // Each folder is tried on its own, so one failure still lets the others be created.
        // CreateDirectory does nothing for folders that already exist.
        foreach (var dir in new[] { LogsDir, DataDir, TmpDir })
        {
            try { Directory.CreateDirectory(dir); }
            catch (Exception ex) { FileLogger.Write("AppPaths.Init " + dir + " 失败：" + ex.Message); }
        }
    }

    /// <summary>一行目录说明，供自检报告使用。</summary>
    public static string Describe() =>
        $"Root={Root} Logs={LogsDir} Data={DataDir} Tmp={TmpDir} Printout={PrintoutDir}";
}
