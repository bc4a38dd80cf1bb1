namespace BatchPrintCN;

using System;

/// <summary>
/// 抽象时间源，生产环境用 <see cref="DateTime.UtcNow"/>，
/// 测试环境可注入固定值或可控制的假时钟，避免 <c>Task.Delay</c> 真实等待。
/// </summary>
public interface IClock
{
    /// <summary>
    /// Read time through this property rather than DateTime.UtcNow so that tests control it. A
    /// fixed clock returns the same value on every read, so elapsed time measured against it stays
    /// at zero until a test moves the fake clock forward.
    /// </summary>
    DateTime UtcNow { get; }
}

/// <summary>
/// 应用界面语言。
/// </summary>
public enum AppLanguage
{
    /// <summary>简体中文（默认值）。</summary>
    ZhCN,
    /// <summary>英语（美国）。</summary>
    EnUS,
}

/// <summary>
/// 应用主题。
/// </summary>
public enum AppTheme
{
    /// <summary>亮色主题（默认值）。</summary>
    Light,
    /// <summary>暗色主题。</summary>
    Dark,
}

/// <summary>
/// 转换引擎选择。
/// </summary>
public enum ConverterEngine
{
    /// <summary>自动选择当前平台最优引擎（默认值）。</summary>
    Auto,
    /// <summary>使用 MiniPdf 转换器。</summary>
    MiniPdf,
    /// <summary>调用 Office COM 组件，需要已安装 Word 或 WPS。</summary>
    Com,
}

/// <summary>
/// 关闭按钮动作。
/// </summary>
public enum CloseBehavior
{
    /// <summary>每次关闭前询问（默认值）。</summary>
    Ask,
    /// <summary>直接最小化到托盘。</summary>
    Minimize,
    /// <summary>直接退出程序。</summary>
    Exit,
}

/// <summary>
/// 历史记录保留策略。
/// </summary>
public enum HistoryLimit
{
    /// <summary>最多保留 200 条（默认值）。</summary>
    R200,
    /// <summary>最多保留 100 条。</summary>
    R100,
    /// <summary>保留最近 10 天的记录。</summary>
    TenDays,
    /// <summary>隐藏历史记录功能（不记录也不显示）。</summary>
    Hidden,
    /// <summary>无限保留。</summary>
    Unlimited,
    /// <summary>同 Unlimited。</summary>
    All = Unlimited,
}

/// <summary>
/// 行状态指示的语义类型。
/// </summary>
public enum RowStatusKind
{
    /// <summary>无特殊状态（等待中）。</summary>
    Plain,
    /// <summary>正在打印中。</summary>
    Printing,
    /// <summary>打印成功。</summary>
    Done,
    /// <summary>打印失败。</summary>
    Failed,
    /// <summary>页码区间无效。</summary>
    RangeInvalid,
    /// <summary>内容溢出（超出单页打印范围）。</summary>
    ContentOverflow,
    /// <summary>警告（黄字），同 ContentOverflow。</summary>
    Warn = ContentOverflow,
}

/// <summary>
/// 每行打印作业的状态指示（映射为图标和文本颜色）。
/// </summary>
public enum QueueState
{
    /// <summary>无数据 / 初始状态。</summary>
    Unknown,
    /// <summary>已加入打印队列等待中。</summary>
    Queued,
    /// <summary>打印机正在处理该作业。</summary>
    Printing,
    /// <summary>打印完成。</summary>
    Completed,
    /// <summary>打印失败。</summary>
    Failed,
}

/// <summary>
/// 打印机不可用的原因（细粒度说明）。
/// </summary>
public enum QueueReason
{
    /// <summary>无特定原因。</summary>
    None,
    /// <summary>打印纸已用尽。</summary>
    PaperOut,
    /// <summary>打印机离线。</summary>
    Offline,
    /// <summary>正在删除该作业。</summary>
    Deleting,
    /// <summary>作业被阻止（安全限制等）。</summary>
    Blocked,
}

/// <summary>
/// 更新包的发布渠道。
/// </summary>
public enum UpdateChannel
{
    /// <summary>稳定正式版。</summary>
    Stable,
    /// <summary>预览版（可能包含未经完整验证的功能）。</summary>
    Preview,
}
