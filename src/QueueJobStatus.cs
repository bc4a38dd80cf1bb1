namespace BatchPrintCN.Core.Queue;

/// <summary>队列里一条作业的状态与卡住的原因。</summary>
public sealed class QueueJobStatus
{
    public QueueJobStatus(QueueState state, QueueReason reason)
    {
        State = state;
        Reason = reason;
    }

    public QueueState State { get; }
    public QueueReason Reason { get; }
}
