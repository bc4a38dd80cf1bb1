/*
 * Groups one file's diagnostics: the ink scan, the source layout probe and the page count.
 */
namespace BatchPrintCN.Core;

/// <summary>一份文件打印时做的版面体检：PDF 墨迹扫描、源文档版面、页数。</summary>
public sealed class PrintDiagnostics
{
    public OverflowScan Overflow { get; set; }
    public SourceLayoutProbe SourceLayout { get; set; }
    public int Pages { get; set; }
}
