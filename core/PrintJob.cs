/*
 * Defines the data passed around a batch print: a job per listed file, a record per printed file,
 * the run result, progress notifications and task-plan groups, plus the file-kind and stage enums.
 */
namespace BatchPrintCN.Core;

/// <summary>文件种类（按扩展名）。Office = Word 的旧叫法（待转换的 Office 文档）。</summary>
public enum DocKind
{
    Pdf,
    Word,
    Excel,
    PowerPoint,
    Image,
    Text,
    /// <summary>
    /// Has the same underlying value as Word, so Office and Word compare equal and cannot be told
    /// apart once assigned.
    /// </summary>
    Office = Word,
}

/// <summary>列表里的一个待打文件。</summary>
public partial class PrintJob
{
    public string FilePath { get; set; }
    public DocKind Kind { get; set; }
    /// <summary>
    /// Defaults to one copy; a row override's Copies replaces it through EffectiveOptions.Copies.
    /// </summary>
    public int Copies { get; set; } = 1;
    /// <summary>页码范围原文（1 基，如「1,3-5」）；空 = 全部。</summary>
    public string RangeText { get; set; }
    /// <summary>已算好的 0 基页序；null = 按 RangeText 重新算。</summary>
    public int[] PageIndexes { get; set; }
    /// <summary>
    /// Null means the row follows the global options entirely.
    /// </summary>
    public PerFileOverride Override { get; set; }
}

/// <summary>一条打印记录（写历史库、出统计 CSV）。</summary>
public class PrintRecord
{
    public string Name { get; set; }
    public string Ext { get; set; }
    public string Printer { get; set; }
    public string Engine { get; set; }
    public int Copies { get; set; }
    public int Pages { get; set; }
    public bool Success { get; set; }
    public DateTime Time { get; set; }
    public string SourceFolder { get; set; }
}

/// <summary>一次批量打印的结果。</summary>
public class PrintRunResult
{
    public int Ok { get; set; }
    public int Fail { get; set; }
    /// <summary>停下时还没打的任务。</summary>
    public List<PrintJob> Remaining { get; set; } = new List<PrintJob>();
    public List<PrintRecord> Records { get; set; } = new List<PrintRecord>();
}

/// <summary>逐文件进度阶段；除 Processing / Completed 外界面一律按失败处理。</summary>
public enum PrintStage
{
    Processing,
    Completed,
    Failed,
    /// <summary>文档已载入、总页数已知：同 Completed（回写总页数）。</summary>
    LoadingDocument = Completed,
}

/// <summary>逐文件进度通知。</summary>
public class PrintProgress
{
    public string FileName { get; set; }
    public PrintStage Stage { get; set; }
    /// <summary>文档总页数（已知时）。</summary>
    public int Pages { get; set; }
    /// <summary>失败原因或队列状态说明。</summary>
    public string Reason { get; set; }
}

/// <summary>任务计划中的一组（份数、页码、生效参数都相同的文件）。</summary>
public class TaskPlanGroup
{
    /// <summary>
    /// Files and Jobs are created empty and are get-only, so they can be filled but never replaced.
    /// </summary>
    public string Key { get; set; }
    public string Header { get; set; }
    public List<string> Files { get; } = new List<string>();
    public List<PrintJob> Jobs { get; } = new List<PrintJob>();
}
