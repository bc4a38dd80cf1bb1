using BatchPrintCN.Core;

namespace BatchPrintCN;

/// <summary>
/// <c>TaskPlanPanel.ShowPlanAsync</c> 的显式三态返回值。
/// </summary>
public enum TaskPlanOutcome
{
    /// <summary>用户在确认页点击"取消"，或窗口在确认前被关闭。</summary>
    Cancelled,
    /// <summary>用户在确认页点击"确认"。</summary>
    Confirmed,
    /// <summary>用户在确认页点击"改打印设置"，调用方应再次展示参数对话框。</summary>
    ModifySettings,
}
