/*
 * Builds the human-readable journal lines for each file: the summary after printing, the
 * conversion or layout-check line, and per-page or source-document warnings. Every function only
 * assembles strings from the scan, options and probe values it is given, and fixed numeric
 * patterns are formatted with the invariant culture.
 */
namespace BatchPrintCN.Core;

using System.Globalization;

/// <summary>
/// 逐文件作业日志的几种行：摘要、转换、版面体检与两级警告。只拼文字，由打印引擎经日志回调写进 FileLogger。
/// </summary>
public static class JobLog
{
    /// <summary>一份文件打完（或失败）后的摘要行。engine 为 "-" 表示不涉及转换，printer 为空表示系统默认打印机。</summary>
    public static string Summary(string name, string type, string engine, int pages, PrintOptions opts,
                                 int copies, string printer, string result)
    {
        // Example: engine "-" reads as no conversion, an empty PaperDisplayName falls back to the
        // enum name such as A4, and an empty printer reads as the system default.
        string conv = engine == "-" ? "不涉及转换" : engine;
        string paper = string.IsNullOrEmpty(opts.PaperDisplayName) ? opts.Paper.ToString() : opts.PaperDisplayName;
        string to = string.IsNullOrEmpty(printer) ? "系统默认打印机" : printer;
        // Fields are separated by full-width bars; only ColorMode.Mono prints as black-and-white,
        // any other mode reads as colour.
        return "完成：" + name + "｜" + type + "｜" + conv + "｜" + pages + " 页｜" + paper + " " + OrientationText(opts.Orientation)
            + "｜缩放 " + opts.ScaleText + "｜" + (opts.Color == ColorMode.Mono ? "黑白" : "彩色")
            + "｜" + copies + " 份 → " + to + "：" + result;
    }

    /// <summary>Office 文件转成 PDF 之后：转换程序、耗时、页数与页面尺寸。</summary>
    public static string ConversionDone(string name, string converter, double seconds, OverflowScan scan)
        => "转换完成：" + name + "｜转换程序 " + converter + "｜耗时 "
           + seconds.ToString("0.0", CultureInfo.InvariantCulture) + " 秒｜" + PagesText(scan);

    /// <summary>PDF 直接打印（没有转换）时的体检行。</summary>
    public static string LayoutProbe(string name, OverflowScan scan)
        => "版面体检：" + name + "｜" + PagesText(scan)
           + (scan.Scanned ? "｜" + (scan.HasOverflow ? scan.OverflowPageCount + " 页内容贴边或越界" : "未发现内容超界") : "");

    /// <summary>一页的警告：越界说将被裁切，只进入不可打印带说贴边并带墨迹到页边的留白。</summary>
    public static string OverflowWarning(PageBoundsReport page)
    {
        // Beyond means content past the paper edge; every other kind is treated as lying only
        // inside the unprintable band, whose width comes from BandMm.
        if (page.Kind == PageOverflowKind.Beyond)
            return "⚠ 第 " + page.Page + " 页内容超出" + page.WorstEdgeText + "约 " + OverflowScan.MmText(page.MaxMm) + "，打印将被裁切";
        return "⚠ 第 " + page.Page + " 页内容已进入" + page.WorstEdgeText + " " + PageOverflowScanner.BandMm.ToString("0", CultureInfo.InvariantCulture)
            + "mm 不可打印带约 " + OverflowScan.MmText(page.MaxMm) + "（墨迹距页边 " + OverflowScan.MmText(page.WorstGapMm) + "），打印可能被裁切";
    }

    /// <summary>体检没做成时补一句，免得被当成页面正常。</summary>
    public static string ScanFailedNote(string name, OverflowScan scan)
        => "版面体检未完成：" + name + "｜" + scan.Error + "（没有检查，不代表没有超界）";

    /// <summary>源文档（docx）表格比版心宽时的警告与处置建议。</summary>
    public static string SourceLayoutWarning(SourceLayoutProbe probe)
        => "⚠ 源文档版面体检：第 " + probe.OffendingTable + " 张表格宽 " + OverflowScan.MmText(probe.WidestTableMm)
           + "，比版心 " + OverflowScan.MmText(probe.TextWidthMm) + " 宽约 " + OverflowScan.MmText(probe.OverMm)
           + "，页面 " + probe.PageText + "，转换后右侧会被裁掉；请在 Word/WPS 里选中该表 → 自动调整 → 根据窗口调整表格，再打印";

    /// <summary>
    /// An unscanned result shows the error in place of page count and sizes, so the line never
    /// shows an invented count.
    /// </summary>
    private static string PagesText(OverflowScan scan)
        => scan.Scanned ? "共 " + scan.PageCount + " 页｜" + scan.PaperText : "页数与页面尺寸未知（" + scan.Error + "）";

    /// <summary>
    /// Anything other than Portrait or Landscape reads as automatic orientation.
    /// </summary>
    private static string OrientationText(OrientationMode o) => o switch
    {
        OrientationMode.Portrait => "竖版",
        OrientationMode.Landscape => "横版",
        _ => "自动方向",
    };
}
