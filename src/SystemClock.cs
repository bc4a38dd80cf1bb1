/*
 * Production IClock that returns DateTime.UtcNow on every read.
 */
using System;

namespace BatchPrintCN
{
    /// <summary>系统时间实现。</summary>
    public sealed class SystemClock : IClock
    {
        public DateTime UtcNow { get { return DateTime.UtcNow; } }
    }
}
