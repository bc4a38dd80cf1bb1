namespace BatchPrintCN;

using System;
using System.Printing;

/// <summary>
/// 打印机队列操作（System.Printing，仅 Windows）。
/// </summary>
public static class PrinterQueue
{
    /// <summary>撤掉该打印机队列里能撤的作业，返回撤掉的条数；打不开队列为 0。</summary>
    public static int CancelAllJobs(string printer)
    {
        int cancelled = 0;
        using (var server = OpenServer(printer, out string name))
        using (var queue = server?.GetPrintQueue(name))
        {
            if (queue == null) return 0;
            queue.Refresh();
            using (var jobs = queue.GetPrintJobInfoCollection())
            {
                foreach (var job in jobs)
                {
                    try
                    {
                        job.Cancel();
                        cancelled++;
                    }
                    catch { }   // 别人的作业没权限撤，跳过
                }
            }
        }
        return cancelled;
    }

    /// <summary>
    /// 按打印机名开打印服务器："\\server\name" 连那台服务器，其余走本机。
    /// 名字为空或打不开返回 null。
    /// </summary>
    internal static PrintServer OpenServer(string printer, out string queueName)
    {
        queueName = (printer ?? "").Trim();
        if (queueName.Length == 0) return null;
        try
        {
            if (queueName.StartsWith(@"\\", StringComparison.Ordinal))
            {
                int cut = queueName.IndexOf('\\', 2);
                if (cut > 2)
                {
                    var server = new PrintServer(queueName.Substring(0, cut));
                    queueName = queueName.Substring(cut + 1);
                    return server;
                }
            }
            return new LocalPrintServer();
        }
        catch { return null; }
    }
}
