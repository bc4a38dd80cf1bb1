/*
 * Appends timestamped lines to a daily log under the logs folder and reads back the newest ones.
 * One lock serialises writers and readers inside the process, and every I/O error is swallowed so
 * logging never breaks the caller.
 */
namespace BatchPrintCN.Core;

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

/// <summary>
/// 按天滚动的文本日志：logs/yyyy-MM-dd.log，每行带时间戳。写入失败静默丢弃。
/// </summary>
public static class FileLogger
{
    private static readonly object Gate = new();

    public static string LogDirectory => AppPaths.LogsDir;

    /// <summary>
    /// Computed on every call, so writes after midnight go to the next day's file.
    /// </summary>
    private static string TodayFile => Path.Combine(LogDirectory, DateTime.Now.ToString("yyyy-MM-dd") + ".log");

    public static void Write(string message)
    {
        try
        {
            lock (Gate)
            {
                // Recreated on each write so a missing folder never stops logging.
                Directory.CreateDirectory(LogDirectory);
                File.AppendAllText(TodayFile,
                    DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + " " + message + Environment.NewLine, Encoding.UTF8);
            }
        }
        catch { }
    }

    /// <summary>今天日志的最后 count 行（无日志时为空串）。</summary>
    public static string RecentLines(int count)
    {
        try
        {
            lock (Gate)
            {
                if (!File.Exists(TodayFile)) return "";
                var lines = File.ReadAllLines(TodayFile, Encoding.UTF8);
                // Example: 10 lines with count 3 return the last 3; count 0 or below returns
                // empty, and a count above the total returns everything.
                return string.Join(Environment.NewLine, lines.Skip(Math.Max(0, lines.Length - count)));
            }
        }
        catch { return ""; }
    }
}
