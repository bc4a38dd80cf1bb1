using System;
using System.Printing;
using BatchPrintCN.Core.Queue;

namespace BatchPrintCN
{
    /// <summary>
    /// 轮询打印机队列里某个文档的作业状态（System.Printing，仅 Windows）。
    /// </summary>
    public static class QueueMonitor
    {
        /// <summary>按作业名找 docName 的作业；找不到或队列打不开返回 null。</summary>
        public static QueueJobStatus PollJobStatus(string printer, string docName)
        {
            try
            {
                using (var server = PrinterQueue.OpenServer(printer, out string name))
                using (var queue = server?.GetPrintQueue(name))
                {
                    if (queue == null) return null;
                    queue.Refresh();
                    using (var jobs = queue.GetPrintJobInfoCollection())
                    {
                        foreach (var job in jobs)
                        {
                            // 有的驱动在作业名前面加程序名，所以认结尾
                            if ((job.JobName ?? "").EndsWith(docName, StringComparison.OrdinalIgnoreCase))
                                return Map(job.JobStatus, queue.QueueStatus);
                        }
                    }
                }
            }
            catch { }
            return null;
        }

        private static QueueJobStatus Map(PrintJobStatus job, PrintQueueStatus queue)
        {
            if ((job & (PrintJobStatus.Deleting | PrintJobStatus.Deleted)) != 0)
                return new QueueJobStatus(QueueState.Failed, QueueReason.Deleting);
            if ((job & PrintJobStatus.PaperOut) != 0 || (queue & PrintQueueStatus.PaperOut) != 0)
                return new QueueJobStatus(QueueState.Failed, QueueReason.PaperOut);
            if ((job & PrintJobStatus.Offline) != 0 || (queue & PrintQueueStatus.Offline) != 0)
                return new QueueJobStatus(QueueState.Failed, QueueReason.Offline);
            if ((job & (PrintJobStatus.Error | PrintJobStatus.Blocked | PrintJobStatus.UserIntervention)) != 0
                || (queue & (PrintQueueStatus.Error | PrintQueueStatus.PaperJam | PrintQueueStatus.NotAvailable
                             | PrintQueueStatus.UserIntervention | PrintQueueStatus.DoorOpen)) != 0)
                return new QueueJobStatus(QueueState.Failed, QueueReason.Blocked);
            if ((job & (PrintJobStatus.Completed | PrintJobStatus.Printed)) != 0)
                return new QueueJobStatus(QueueState.Completed, QueueReason.None);
            if ((job & (PrintJobStatus.Printing | PrintJobStatus.Spooling)) != 0)
                return new QueueJobStatus(QueueState.Printing, QueueReason.None);
            return new QueueJobStatus(QueueState.Queued, QueueReason.None);
        }
    }
}
