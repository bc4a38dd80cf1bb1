/*
 * Holds the result model of the ink-bounds scan. PageBoundsReport keeps one page's gaps and band
 * depths in millimetres and derives its severity, its worst edge and the amount on that edge.
 * OverflowScan collects only the flagged pages, plus the page count, the first-page paper text and
 * a failure reason. The scanner fills both, and the static helpers convert points to millimetres
 * and name standard paper sizes.
 */
namespace BatchPrintCN.Core;

using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

public enum PageOverflowKind { None, NearEdge, Beyond }

public enum OverflowEdge { Left, Top, Right, Bottom }

/// <summary>
/// 一页墨迹相对四条页边的位置（mm）。Gap＝墨迹距页边（负数＝画出了页外），
/// Into＝进入页边不可打印带的深度，Over＝超出页边的量。
/// </summary>
public sealed class PageBoundsReport
{
    /// <summary>页码，从 1 起。</summary>
    public int Page { get; set; }
    public double WidthMm { get; set; }
    public double HeightMm { get; set; }

    internal double GapLeftMm { get; set; }
    internal double GapTopMm { get; set; }
    public double GapRightMm { get; set; }
    internal double GapBottomMm { get; set; }

    public double IntoLeftMm { get; set; }
    public double IntoTopMm { get; set; }
    public double IntoRightMm { get; set; }
    public double IntoBottomMm { get; set; }

    public double OverRightMm { get; set; }

    /// <summary>有超出页边的算越界，否则进入不可打印带的算贴边。</summary>
    public PageOverflowKind Kind =>
        Over.Any(v => v > 0) ? PageOverflowKind.Beyond
        : Into.Any(v => v > 0) ? PageOverflowKind.NearEdge
        : PageOverflowKind.None;

    /// <summary>最严重的那条边：越界看超出量，贴边看进带深度。</summary>
    public OverflowEdge WorstEdge
    {
        get
        {
            // Ties keep the earlier edge in Left, Top, Right, Bottom order, so Into = {0, 2.4,
            // 2.4, 0} gives Top; with nothing above zero the result is Left.
            var vals = Kind == PageOverflowKind.Beyond ? Over : Into;
            int worst = 0;
            for (int i = 1; i < vals.Length; i++) if (vals[i] > vals[worst]) worst = i;
            return (OverflowEdge)worst;
        }
    }

    /// <summary>
    /// Reads from the same array WorstEdge searched, so a near-edge page with IntoTopMm 2.4 returns
    /// 2.4, and a page of kind None returns 0.
    /// </summary>
    public double MaxMm => (Kind == PageOverflowKind.Beyond ? Over : Into)[(int)WorstEdge];

    public string WorstEdgeText => EdgeText(WorstEdge);

    /// <summary>最严重那条边上墨迹距页边的留白。</summary>
    internal double WorstGapMm => new[] { GapLeftMm, GapTopMm, GapRightMm, GapBottomMm }[(int)WorstEdge];

    internal static string EdgeText(OverflowEdge e) => e switch
    {
        OverflowEdge.Left => "左缘",
        OverflowEdge.Top => "上缘",
        OverflowEdge.Right => "右缘",
        _ => "下缘",
    };

    // 按 OverflowEdge 的顺序：左、上、右、下
    private double[] Into => new[] { IntoLeftMm, IntoTopMm, IntoRightMm, IntoBottomMm };
    // 越界只记右缘（扫描只报贴边，渲染裁在页内）
    private double[] Over => new[] { 0, 0, OverRightMm, 0 };
}

/// <summary>一份 PDF 的版面扫描结果；Pages 只列有问题的页。</summary>
public sealed class OverflowScan
{
    /// <summary>扫成了才为 true；扫不成时 Error 说原因，不代表没有超界。</summary>
    public bool Scanned { get; internal set; }
    public string Error { get; internal set; }
    public int PageCount { get; internal set; }
    /// <summary>首页纸张，如「A4 竖版（210.0×297.0mm）」。</summary>
    public string PaperText { get; internal set; }
    public List<PageBoundsReport> Pages { get; } = new();

    public bool HasOverflow => Pages.Count > 0;
    public int OverflowPageCount => Pages.Count;
    /// <summary>
    /// Counts only the Beyond pages in Pages; the rest of the list is near-edge pages.
    /// </summary>
    public int BeyondPageCount => Pages.Count(p => p.Kind == PageOverflowKind.Beyond);

    public static OverflowScan Fail(string reason) => new() { Error = reason };

    /// <summary>毫米数的统一写法：一位小数带单位，如「5.0mm」。</summary>
    public static string MmText(double mm) => mm.ToString("0.0", CultureInfo.InvariantCulture) + "mm";

    /// <summary>
    /// 72 points per inch and 25.4 mm per inch, so 595.28 pt → 210.0 mm.
    /// </summary>
    internal static double PtToMm(double pt) => pt * 25.4 / 72.0;

    // 常见纸张（竖向宽×高，mm）；两边各差 2mm 以内算同一种
    private static readonly (string Name, double W, double H)[] Papers =
    {
        ("A3", 297, 420), ("A4", 210, 297), ("A5", 148, 210),
        ("B4", 257, 364), ("B5", 182, 257), ("Letter", 215.9, 279.4), ("Legal", 215.9, 355.6),
    };

    /// <summary>「A4 竖版（210.0×297.0mm）」；认不出的纸张写「自定义尺寸」。</summary>
    internal static string DescribePaper(double wMm, double hMm)
    {
        // The short side is matched against W and the long side against H, so orientation does not
        // matter for matching; 297×210 still hits A4 and is then labelled 横版.
        double s = Math.Min(wMm, hMm), l = Math.Max(wMm, hMm);
        // With no match, FirstOrDefault yields the default tuple whose Name is null, which turns
        // into 自定义尺寸 below; when several entries match, the first in table order wins.
        var hit = Papers.FirstOrDefault(p => Math.Abs(p.W - s) <= 2 && Math.Abs(p.H - l) <= 2);
        string size = wMm.ToString("0.0", CultureInfo.InvariantCulture) + "×" + hMm.ToString("0.0", CultureInfo.InvariantCulture) + "mm";
        // A square page counts as portrait because the test is wMm <= hMm.
        return (hit.Name ?? "自定义尺寸") + (wMm <= hMm ? " 竖版" : " 横版") + "（" + size + "）";
    }
}
