/*
 * Provides one process-wide busy flag as a singleton whose Busy and Idle properties raise change
 * notifications for data binding.
 */
namespace BatchPrintCN.Core;

using System.ComponentModel;

/// <summary>
/// 全局打印锁：打印中 Busy=true。行内控件可绑 Idle，PropertyChanged 随 Set 发出。
/// </summary>
public sealed class PrintLock : INotifyPropertyChanged
{
    public static PrintLock Instance { get; } = new PrintLock();

    private bool _busy;

    public bool Busy => _busy;
    public bool Idle => !_busy;

    public event PropertyChangedEventHandler PropertyChanged;

    public void Set(bool busy)
    {
        // Setting the current value again raises no events; a real change notifies both Busy and
        // Idle.
        if (_busy == busy) return;
        _busy = busy;
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Busy)));
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Idle)));
    }
}
