/*
 * Runs self-check probes against the print preview window and against the overflow scan, status
 * column and job log features. It builds small synthetic PDF and docx files in a temporary folder
 * and drives MainWindow and PreviewWindow through their test hooks. Each reading goes into a
 * StringBuilder report, and every failed Check adds a description to a list.
 * OverflowLogAndPreviewUi runs five probe groups in turn under explicit shutdown and writes the
 * report next to the executable. RenderPreviewZoomAndLastPage captures preview screenshots in both
 * themes. Theme and language are shared application state, and on the normal path both entry
 * points reset them to Light and ZhCN.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Numerics;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Text;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace BatchPrintCN;

public static partial class WpfTests
{
    // ==================== 打印预览（双击入口·范围联动·超界标注·缓存复用） ====================
    private static List<string> ProbePreviewPaging(StringBuilder sb, string dir)
    {
        // Returns the descriptions of failed checks, and appends a line of readings to sb for each
        // step. The folder dir must already exist, because the sample PDF is written into it.
        var fails = new List<string>();
        // 三页贴边样张——翻页据点对整个文档算
        string pdf = Path.Combine(dir, "three.pdf");
        // Inset 10 with the right edge at 209.5 is the near-edge geometry that the scan probe
        // treats as entering the unprintable band, so the preview gets a non-empty finding to
        // mark.
        BuildInkPdf(pdf, 3, inset: 10, edge: 209.5);
        var mw = new MainWindow();
        mw.ShowPanelForTest("print");
        RowVm row = mw.AddRowForTest(new PrintJob { FilePath = pdf, Kind = DocKind.Pdf });
        PreviewWindow pv = mw.OpenPreviewForTest(row);
        // Loads directly with a fresh scan result, so paging is tested without the double-click
        // path.
        pv.LoadForTest(pdf, PageOverflowScanner.Scan(pdf), null);
        // Pumps the dispatcher so that Pages and the page readout are filled before they are read.
        PumpToLoaded();
        int total = pv.Pages.Count;
        string first = pv.PageReadoutForTest;
        sb.AppendLine($"— 页数：{total}（三页文档）　首页读数=\"{first}\"");
        // ① GoToPage 前进／后退：「下一页」「上一页」按钮与 PgUp／PgDn 都调它
        pv.GoToPage(pv.ShownIndex + 1);
        int afterNext = pv.ShownIndex;
        pv.GoToPage(pv.ShownIndex + 1);
        int afterNext2 = pv.ShownIndex;
        pv.GoToPage(pv.ShownIndex - 1);
        int afterPrev = pv.ShownIndex;
        sb.AppendLine($"— GoToPage：下={afterNext} 再下={afterNext2} 上={afterPrev}　读数=\"{pv.PageReadoutForTest}\"");
        Check(fails, "修3 GoToPage 前进／后退各走一页（「下一页」「上一页」按钮与 PgUp／PgDn 都调它），页码指示同步",
            afterNext == 1 && afterNext2 == 2 && afterPrev == 1);
        // The StartsWith test catches a raw resource key being shown in place of the formatted
        // text.
        Check(fails, "修3 页码读数＝「第 x / N 页」随页更新，加载后总页数已填好（不是「第 x / 0 页」半成品、也不是未解析键名）",
            first != null && !first.StartsWith("s.Pv") && first == "第 1 / 3 页" && pv.PageReadoutForTest == "第 2 / 3 页");
        // ② 边界 no-op：末页可再进但画面不动；首页可再退但画面不动；按钮置灰随边界
        pv.GoToPage(total - 1);
        int last = pv.ShownIndex;
        var nextAtLast = pv.NextPageEnabledForTest;
        var prevAtLast = pv.PrevPageEnabledForTest;
        pv.GoToPage(last + 1);
        int pastLast = pv.ShownIndex;
        pv.GoToPage(0);
        int back = pv.ShownIndex;
        var prevAtZero = pv.PrevPageEnabledForTest;
        var nextAtZero = pv.NextPageEnabledForTest;
        pv.GoToPage(-1);
        int belowZero = pv.ShownIndex;
        sb.AppendLine($"— 边界：末页={last}（「下一页」可用={nextAtLast} 「上一页」可用={prevAtLast}）末页再进={pastLast}　首页={back}（「上一页」可用={prevAtZero} 「下一页」可用={nextAtZero}）首页再退={belowZero}");
        Check(fails, "修3 边界 no-op：末页向前、首页向后都原地不动（不环绕、不弹窗、不报错）",
            last == total - 1 && pastLast == total - 1 && back == 0 && belowZero == 0);
        Check(fails, "修3 按钮置灰随边界：首页禁「上一页」、末页禁「下一页」，另一侧仍可用（与 GoToPage 的 no-op 双保险）",
            !nextAtLast && prevAtLast && !prevAtZero && nextAtZero);
        // ③ 翻页保留当前缩放；新页重渲染（出图 DPI 须随缩放抬到 192）
        pv.ZoomToForTest(200);
        PumpToLoaded();
        double z200 = pv.ZoomPercentForTest;
        // The highlighted thumbnail must follow the shown page: before the turn it is 0, and
        // afterwards it must be exactly one more.
        int thumbAt0 = SelectedThumbIndex(pv);
        pv.GoToPage(pv.ShownIndex + 1);
        double afterPage = pv.ZoomPercentForTest;
        PumpToLoaded();
        int thumbAt1 = SelectedThumbIndex(pv);
        sb.AppendLine($"— 缩放保留：翻页前={z200}% 翻页后={afterPage}%（页码 {pv.ShownIndex}、出图 DPI={pv.LastRenderDpiForTest}）　缩略图高亮：翻页前={thumbAt0} 翻页后={thumbAt1}");
        Check(fails, "修3 翻页保留当前缩放值（新页按同一缩放重新出图，不回到适合页面）",
            Math.Abs(afterPage - z200) < 0.01 && afterPage == 200 && pv.LastRenderDpiForTest == PreviewWindow.RenderDpi(200));
        Check(fails, "修3 翻页时缩略图选中态同步切换（高亮那一格就是正在显示的那一页）",
            thumbAt1 == pv.ShownIndex && thumbAt0 >= 0 && thumbAt1 == thumbAt0 + 1);
        // ④ 非 Ctrl 滚轮取消翻页——页码不变、缩放不变、图不重出；Ctrl 滚轮仍只缩放
        int pageBefore = pv.ShownIndex;
        double zoomBefore = pv.ZoomPercentForTest;
        int rrBefore = pv.RerenderCountForTest;
        pv.WheelForTest(-120, false, 0, 0);
        pv.WheelForTest(120, false, 0, 0);
        int pageAfter = pv.ShownIndex;
        double zoomAfter = pv.ZoomPercentForTest;
        int rrAfter = pv.RerenderCountForTest;
        sb.AppendLine($"— 修1 非 Ctrl 滚轮（上下各一轮）：前 页={pageBefore} 缩放={zoomBefore}% 重渲染={rrBefore} → 后 页={pageAfter} 缩放={zoomAfter}% 重渲染={rrAfter}");
        Check(fails, "修1 取消滚轮翻页：非 Ctrl 滚轮后页码不变、缩放不变、一次图都不重出（滚动权已交还 ScrollViewer 做页内滚动）",
            pageAfter == pageBefore && Math.Abs(zoomAfter - zoomBefore) < 0.01 && rrAfter == rrBefore);
        // A Ctrl wheel notch at (5,5) must change zoom away from the 200% snapshot but leave the
        // page alone.
        pv.WheelForTest(120, true, 5, 5);
        int pageAfterCtrl = pv.ShownIndex;
        double zoomAfterCtrl = pv.ZoomPercentForTest;
        sb.AppendLine($"— Ctrl 滚轮：页={pageAfterCtrl}（滚前 {pageAfter}）缩放={zoomAfterCtrl}%");
        Check(fails, "增1 与修1 合起来：按 Ctrl 的滚轮仍只缩放、不翻页",
            pageAfterCtrl == pageAfter && zoomAfterCtrl != zoomBefore);
        // ⑤ 键盘：PgDn／PgUp 调同一段 GoToPage（键盘意图→一档）；Ctrl+0／Ctrl+1 原样保留
        bool handlePgDn = pv.KeyForTest(false, Key.PageDown);
        int afterPgDn = pv.ShownIndex;
        bool handlePgUp = pv.KeyForTest(false, Key.PageUp);
        int afterPgUp = pv.ShownIndex;
        // An ordinary key without Ctrl must come back unhandled so it can still reach other
        // controls.
        bool stray = pv.KeyForTest(false, Key.A);
        // Covers both digit-key forms: the main-row D0 for fit mode and the keypad NumPad1 for
        // 100%.
        bool ctrl0 = pv.KeyForTest(true, Key.D0);
        bool fitNow = pv.FitModeForTest;
        bool ctrl1pad = pv.KeyForTest(true, Key.NumPad1);
        double zoomNow = pv.ZoomPercentForTest;
        sb.AppendLine($"— 键盘：PgDn 已处理={handlePgDn} 页→{afterPgDn}　PgUp 已处理={handlePgUp} 页→{afterPgUp}　无关键 A 已处理={stray}　Ctrl+0 已处理={ctrl0} 适合页面={fitNow}　Ctrl+1(小键盘) 已处理={ctrl1pad} 缩放={zoomNow}%");
        Check(fails, "修3 PgUp／PgDn 与按钮走同一段 GoToPage（键盘意图→下一页／上一页各一档）",
            handlePgDn && afterPgDn == pageAfterCtrl + 1 && handlePgUp && afterPgUp == afterPgDn - 1);
        Check(fails, "修3 不吞无关按键：非 Ctrl 的普通键不置 Handled（否则文本框一类会收不到键）",
            !stray);
        Check(fails, "增1 两个恢复口原样保留：Ctrl+0＝适合页面、Ctrl+1（含小键盘 NumPad1）＝实际像素 100%",
            ctrl0 && fitNow && ctrl1pad && Math.Abs(zoomNow - 100) < 0.01);
        pv.Close();
        return fails;
    }

    /// <summary>
    /// Walks the first thumbnail's element tree: a StackPanel whose first child is a Border,
    /// holding either a Grid that contains an Image or the Image itself. It returns that Image's
    /// Width, or 0 when the list is empty or the shape differs.
    /// </summary>
    private static double ThumbImageWidth(PreviewWindow pv)
    {
        var items = pv.Thumbs.Items;
        if (items.Count == 0) return 0;
        if (items[0] is not StackPanel sp) return 0;
        if (sp.Children[0] is not Border border) return 0;
        var inner = border.Child;
        Image? img = inner is Grid g
            ? g.Children.OfType<Image>().FirstOrDefault()
            : inner as Image;
        return img != null ? img.Width : 0;
    }

    /// <summary>
    /// Finds the selected thumbnail by its border thickness rather than by a selection property. It
    /// returns the first index whose left border is at least 2, skips items of another shape, and
    /// returns -1 when none matches.
    /// </summary>
    private static int SelectedThumbIndex(PreviewWindow pv)
    {
        var items = pv.Thumbs.Items;
        for (int i = 0; i < items.Count; i++)
        {
            if (items[i] is not StackPanel sp || sp.Children[0] is not Border border)
                continue;
            // 选中态：边框加粗到 2 像素及以上
            if (border.BorderThickness.Left >= 2) return i;
        }
        return -1;
    }

    /// <summary>
    /// Returns -1 when the preview has no page ScrollViewer. The first UpdateLayout makes
    /// ExtentWidth reflect the current zoomed sheet, and the second lets HorizontalOffset reflect
    /// the scroll just requested.
    /// </summary>
    private static double ScrollToSheetRight(PreviewWindow pv)
    {
        var sv = pv.PageScrollForTest;
        if (sv == null) return -1;
        sv.UpdateLayout();
        sv.ScrollToHorizontalOffset(sv.ExtentWidth);   // 横向滚到右缘；返回过裁剪后的实际偏移
        sv.UpdateLayout();
        return sv.HorizontalOffset;
    }

    /// <summary>
    /// Returns 0 only when every RenderWindow call returns 0 and no exception occurs. Otherwise it
    /// holds the OR of the render results, with bit 1 set on an exception.
    /// </summary>
    internal static int RenderPreviewZoomAndLastPage(string log)
    {
        var txt = new StringBuilder();
        int probeFails = 0;

        // A GUID in the folder name keeps each run's files apart from earlier runs; the folder is
        // deleted at the end.
        string societyDir = Path.Combine(Path.GetTempPath(), "BatchPrintCNV492cR-" + Guid.NewGuid().ToString("N"));
        try
        {
            Directory.CreateDirectory(societyDir);
            string pdf = Path.Combine(societyDir, "near2.pdf");
            BuildInkPdf(pdf, 2, inset: 10, edge: 209.5);
            // The two-page sample is scanned once, and the same finding is reused by every preview
            // window below.
            var findNear = PageOverflowScanner.Scan(pdf);

            // Language is reapplied after each theme switch, so both captures read the same ZhCN
            // strings.
            foreach (var theme in new[] { AppTheme.Light, AppTheme.Dark })
            {
                App.ApplyTheme(theme);
                App.ApplyLanguage(AppLanguage.ZhCN);
                string t = theme == AppTheme.Dark ? "深色" : "浅色";
                var mw = new MainWindow();
                mw.ShowPanelForTest("print");
                var rowNear = new PrintJob { FilePath = pdf, Kind = DocKind.Pdf };
                var vm = mw.AddRowForTest(rowNear);
                var pv = mw.OpenPreviewForTest(vm);
                pv.LoadForTest(pdf, findNear, null);
                pv.ZoomToForTest(200);
                bool isDark = theme == AppTheme.Dark;
                double scrolledTo = -1;
                PumpToLoaded();
                // Only the dark pass gets a callback, which scrolls to the sheet's right edge and
                // stores the offset. The light pass leaves scrolledTo at -1, but its report text
                // never prints that value.
                probeFails |= RenderWindow("V492c缩放200" + t + "自检.txt", "V492c预览缩放200-" + t + ".png", pv, 1080, 720, new string[0], 0,
                    isDark ? () => { scrolledTo = ScrollToSheetRight(pv); } : null);
                txt.AppendLine($"—{t}：预览大页 200% 态，信息条读数「视图缩放 200%」，页面宽 {pv.SheetWidthForTest:0.#} DIP＞可视区；信息条左侧翻页组读数「{pv.PageReadoutForTest}」（「上一页」此时可用={pv.PrevPageEnabledForTest}），右侧缩放组＝−／读数／＋／适合页面／实际大小；" + (isDark ? $"视口已横向滚到右缘（横向偏移 {scrolledTo:0.#} DIP）＝滚动条生效，且超界红斜纹与版心虚线框随页同步放大。出图" : "视口停在左上＝200% 下文字边缘锐利，是按 192 DPI 重新出图而非拉伸旧位图。出图"));
                pv.Close();
            }
            // Restores the defaults before the last-page capture, which is taken in light theme
            // only.
            App.ApplyTheme(AppTheme.Light);
            App.ApplyLanguage(AppLanguage.ZhCN);

            // 末页边界态（按钮置灰）：跳到末页，「下一页」应置灰、「上一页」可用，页码读数＝第 N / N 页
            var mwEnd = new MainWindow();
            mwEnd.ShowPanelForTest("print");
            var rowEnd = new PrintJob { FilePath = pdf, Kind = DocKind.Pdf };
            var vmEnd = mwEnd.AddRowForTest(rowEnd);
            var pvEnd = mwEnd.OpenPreviewForTest(vmEnd);
            pvEnd.LoadForTest(pdf, findNear, null);
            // With two pages the first call moves 0→1, the last index. The second asks for 2 and
            // must change nothing.
            pvEnd.GoToPage(pvEnd.ShownIndex + 1);    // 先往前一次（末页）
            pvEnd.GoToPage(pvEnd.ShownIndex + 1);    // 再进一次应 no-op
            // Pumps before the readout, the button states and the render are read, so they show
            // the settled state.
            PumpToLoaded();
            txt.AppendLine($"—末页边界态：当前页下标={pvEnd.ShownIndex}（共 {pvEnd.Pages.Count} 页）　页码读数=\"{pvEnd.PageReadoutForTest}\"　「上一页」可用={pvEnd.PrevPageEnabledForTest}　「下一页」可用={pvEnd.NextPageEnabledForTest}　缩放读数={pvEnd.ZoomReadoutForTest}");
            probeFails |= RenderWindow("V492c末页边界自检.txt", "V492c预览末页边界-浅色.png", pvEnd, 1080, 720, new string[0], 0, null);
            txt.AppendLine("—浅色：末页（缩略图末格高亮、页码读数＝第 N / N 页、「下一页」置灰）＋再进一次不变化（边界 no-op）出图");
            pvEnd.Close();
        }
        catch (Exception ex) { txt.AppendLine("渲染异常：" + ex); probeFails |= 1; }
        try
        {
            // Writes the report as UTF-8 with a byte-order mark. A failed write is ignored and
            // does not change the returned result.
            File.WriteAllText(System.IO.Path.Combine(AppContext.BaseDirectory, "V492c预览交互渲染自检.txt"), txt.ToString(), new UTF8Encoding(true));
        }
        catch { }
        try
        {
            // Deletes the temporary folder recursively; a failure to delete is ignored.
            Directory.Delete(societyDir, true);
        }
        catch { }
        return probeFails;
    }

// ==================== 扫描／状态列／日志摘要 ====================
    internal static string OverflowLogAndPreviewUi()
    {
        // Each probe group returns its own failure list, and these are concatenated into one list.
        // An empty list at the end means the pass text is returned.
        var txt = new StringBuilder();
        var fails = new List<string>();
        // Saves the current ShutdownMode, then switches to OnExplicitShutdown so that closing the
        // test windows cannot end the application. The finally block restores the saved mode.
        var prevMode = Application.Current.ShutdownMode;
        string tmp = Path.Combine(Path.GetTempPath(), "BatchPrintCNV492-" + Guid.NewGuid().ToString("N"));
        try
        {
            Directory.CreateDirectory(tmp);
            Application.Current.ShutdownMode = ShutdownMode.OnExplicitShutdown;
            App.ApplyTheme(AppTheme.Light);
            App.ApplyLanguage(AppLanguage.ZhCN);

            // The header lines split the report into the five groups, in the same order as the
            // calls.
            txt.AppendLine("======== 45 号·改1 B 口径：PDF 墨迹体检（真越界 / 进入页边不可打印带）========");
            fails.AddRange(ProbeInkOverflowScan(txt, tmp));
            txt.AppendLine("======== 45 号·改1 A 口径：源文档版面体检（docx 版心 vs 表格栅格）========");
            fails.AddRange(ProbeDocxSourceLayout(txt, tmp));
            txt.AppendLine("======== 45 号·改1 状态列「内容超界」黄警告（行高不动）========");
            fails.AddRange(ProbeOverflowStatusText(txt, tmp));
            txt.AppendLine("======== 45 号·改2 逐文件作业摘要行与转换行字段 ======== ");
            fails.AddRange(ProbeJobLogLines(txt, tmp));
            txt.AppendLine("======== 45 号·改3 打印预览（双击入口·范围联动·超界标注·缓存复用）========");
            fails.AddRange(ProbePreviewWindowFeatures(txt, tmp));

            // ProbeOverflowStatusText switches the language to English partway through. Resetting here leaves
            // the shared theme and language at their defaults for whatever runs next.
            App.ApplyTheme(AppTheme.Light);
            App.ApplyLanguage(AppLanguage.ZhCN);
        }
        catch (Exception ex) { fails.Add("V4.92 异常 " + ex.Message); txt.AppendLine(ex.ToString()); }
        finally
        {
            // Runs even after an exception, so the shutdown mode is restored in every case.
            Application.Current.ShutdownMode = prevMode;
        }
        try
        {
            File.WriteAllText(Path.Combine(AppContext.BaseDirectory, "V492三项定位.txt"), txt.ToString(), new UTF8Encoding(true));
        }
        catch { }
        // Cleanup failure is ignored, so it cannot turn a pass into a failure.
        try { Directory.Delete(tmp, true); } catch { }
        // The failure form joins the descriptions with a full-width semicolon.
        return fails.Count == 0 ? "通过（改1：合成样张逐条命中——正常样张不误报、贴边样张报进带深度、双页样张按页数汇总，扫描全程只读（扫描前后文件字节数与修改时间一字不变），A 口径按表格所在节的版心算（多分节文档不再拿错页边距），非 docx 如实回\"暂不体检\"；状态列新增种类走 40 号同一套结构化上色、六行行高仍只剩 36.8；改2：作业摘要行逐字段齐（类型/引擎/页数/纸张方向/缩放生效值/黑白彩色/份数/打印机/结果）、转换行含耗时与页面尺寸、两级警告行措辞分得开、无 {0} 残留；改3：预览标题与信息条逐字段、页序与打印同源（范围/奇偶联动只显将打印的页）、超界标注数值与改1 同源、点缩略图切页、「加入打印队列」＝勾选该行 + 一句日志 + 关窗、缓存命中第二次不再转换；全程离线不启动 Office）"
            : "失败：" + string.Join("；", fails);
    }

    /// <summary>
    /// Four samples differ only in page count, inset and where the right edge of the ink sits:
    /// 20/80 stays well inside the page, 10/209.5 comes within 0.5mm of the right edge, and 10/225
    /// runs past the page width.
    /// </summary>
    private static List<string> ProbeInkOverflowScan(StringBuilder sb, string dir)
    {
        var fails = new List<string>();
        string ok = Path.Combine(dir, "ok.pdf");               // 四周 20mm＞不可打印带 → 干净
        string near = Path.Combine(dir, "near-edge.pdf");      // 右缘贴进不可打印带 → NearEdge
        string beyond = Path.Combine(dir, "beyond-page.pdf");  // 右缘落在页框以外 → NearEdge（真越界）
        string twoPages = Path.Combine(dir, "two-pages.pdf");  // 两页各一枚近贴边
        BuildInkPdf(ok, 1, inset: 20, edge: 80);
        BuildInkPdf(near, 1, inset: 10, edge: 209.5);
        BuildInkPdf(beyond, 1, inset: 10, edge: 225);
        BuildInkPdf(twoPages, 2, inset: 10, edge: 209.5);
        var cleanFind = PageOverflowScanner.Scan(ok);
        var nearFind = PageOverflowScanner.Scan(near);
        var beyondFind = PageOverflowScanner.Scan(beyond);
        var multiFind = PageOverflowScanner.Scan(twoPages);
        // Each Pages[0] read is guarded by HasOverflow, so a clean or failed scan prints
        // placeholders instead of indexing an empty list.
        sb.AppendLine($"— 正常样张：Scanned={cleanFind.Scanned} 纸张={cleanFind.PaperText} 问题页={cleanFind.OverflowPageCount}；贴边样张：问题页={nearFind.OverflowPageCount} 级别={(nearFind.HasOverflow ? nearFind.Pages[0].Kind.ToString() : "无")} 最严重={(nearFind.HasOverflow ? nearFind.Pages[0].WorstEdgeText : "-")} {(nearFind.HasOverflow ? nearFind.Pages[0].MaxMm.ToString("0.0") : "0")}mm 距页边={(nearFind.HasOverflow ? nearFind.Pages[0].GapRightMm.ToString("0.0") : "-")}mm");
        Check(fails, "改1 正常样张不误报（四边留白都超过不可打印带），且页面尺寸认成 A4 竖版",
            cleanFind.Scanned && cleanFind.OverflowPageCount == 0 && cleanFind.PaperText.StartsWith("A4 竖版") && cleanFind.PaperText.Contains("210.0×297.0mm"));
        // Worked case: the ink's right edge at 209.5 on a 210mm page leaves a 0.5mm gap. Against a
        // 5mm band that is 5 − 0.5 = 4.5mm of depth, which falls inside the accepted range of more
        // than 4.0 and at most 5.0.
        Check(fails, "改1 贴边样张命中：级别＝进入不可打印带（NearEdge）、边＝右缘、深度按 5mm 带宽算出来（4.5~5.0mm）",
            nearFind.Scanned && nearFind.OverflowPageCount == 1 && nearFind.Pages[0].Kind == PageOverflowKind.NearEdge
            && nearFind.Pages[0].WorstEdge == OverflowEdge.Right
            && nearFind.Pages[0].IntoRightMm > 4.0 && nearFind.Pages[0].IntoRightMm <= 5.0
            && nearFind.Pages[0].GapRightMm >= 0 && nearFind.Pages[0].GapRightMm < 5.0);
        // Ink drawn to 225, past the page box, is still expected to count as NearEdge, with no
        // beyond-page pages.
        Check(fails, "改1 如实：画到框外的样张在 PDF 层面也只能报贴边（pdfium 把内容裁在页面框内，随包 DLL 的取对象边界接口一调就崩）——所以 A 口径（源文档体检）才是附7 这类案子的主信号",
            beyondFind.Scanned && beyondFind.OverflowPageCount == 1 && beyondFind.BeyondPageCount == 0
            && beyondFind.Pages[0].Kind == PageOverflowKind.NearEdge);
        // Two near-edge pages must give an overflow count of 2, out of a page count of 2.
        Check(fails, "改1 多页：两页都贴边时报 2 页（状态列与日志按页数汇总）", multiFind.Scanned && multiFind.OverflowPageCount == 2 && multiFind.PageCount == 2);
        // 只读复核：扫描前后字节数与修改时间一字不变
        var fi1 = new FileInfo(near);
        long len1 = fi1.Length;
        var wtime1 = fi1.LastWriteTimeUtc;
        PageOverflowScanner.Scan(near);
        var fi2 = new FileInfo(near);
        sb.AppendLine($"— 只读复核：扫描前后字节 {len1}→{fi2.Length} 修改时间不变={(wtime1 == fi2.LastWriteTimeUtc)}");
        Check(fails, "改1 扫描全程只读（不 Save、不落盘：文件字节数与修改时间一字不变）", fi2.Length == len1 && fi2.LastWriteTimeUtc == wtime1);
        // A missing file must come back as Scanned=false with a reason. If it threw, the whole
        // OverflowLogAndPreviewUi run would end in its catch and skip the later groups.
        var brokenFind = PageOverflowScanner.Scan(Path.Combine(dir, "没有这个文件.pdf"));
        sb.AppendLine($"— 打不开时如实回报：Scanned={brokenFind.Scanned} err={brokenFind.Error}");
        Check(fails, "改1 扫不成时不谎报\"没有超界\"（Scanned=false 且带原因）", !brokenFind.Scanned && !brokenFind.HasOverflow && !string.IsNullOrEmpty(brokenFind.Error));
        return fails;
    }

    private static List<string> ProbeDocxSourceLayout(StringBuilder sb, string dir)
    {
        // Returns the failed check descriptions for the docx source-layout probe.
        var fails = new List<string>();
        // A4 竖版、左右页边各 720 DXA，版心 11906-720-720=10466 DXA(184.6mm)；超宽样张的表格栅格合计 10750 DXA(189.6mm)；刚好放得下的合计 10466 DXA
        string wide = Path.Combine(dir, "wide-table.docx");
        // Worked case: the columns sum to 3000+3000+2375+2375 = 10750 DXA, against 10466 DXA of
        // text width. The difference is 284 DXA, and at 1440 DXA per inch that is 284/1440×25.4 ≈
        // 5.0mm.
        BuildDocx(wide, 11906, 720, 720, new[] { 3000, 3000, 2375, 2375 });
        string fits = Path.Combine(dir, "fits.docx");
        // These columns sum to 2600+2600+2633+2633 = 10466 DXA, exactly the text width. A table
        // that fits exactly must not be reported.
        BuildDocx(fits, 11906, 720, 720, new[] { 2600, 2600, 2633, 2633 });
        string multi = Path.Combine(dir, "multi-section.docx");
        // The first section holds the 10750 DXA table with 720 DXA margins; the second section has
        // 1800 DXA margins, giving 11906−3600 = 8306 DXA of text width. Measuring the table
        // against that last section would give 2444 DXA ≈ 43.1mm, not about 5mm.
        BuildDocxSections(multi, new[] { Tuple.Create(11906, 720, 720, 10750) }, new[] { Tuple.Create(11906, 1800, 1800) });
        var findWide = SourceLayoutProbe.Probe(wide, DocKind.Word);
        var findFits = SourceLayoutProbe.Probe(fits, DocKind.Word);
        var findMulti = SourceLayoutProbe.Probe(multi, DocKind.Word);
        // A .pdf path with DocKind.Pdf is never built on disk. The probe must still decline it as
        // unsupported rather than reporting it clean.
        var findPdf = SourceLayoutProbe.Probe(wide.Replace(".docx", ".pdf"), DocKind.Pdf);
        sb.AppendLine($"— 超宽 docx：Checked={findWide.Checked} Found={findWide.Found} 页面={findWide.PageText} 版心={findWide.TextWidthMm:0.0}mm 最宽表={findWide.WidestTableMm:0.0}mm（第 {findWide.OffendingTable} 张）超出={findWide.OverMm:0.0}mm");
        sb.AppendLine($"— 刚好放得下：Found={findFits.Found} 版心={findFits.TextWidthMm:0.0} 表宽={findFits.WidestTableMm:0.0}");
        sb.AppendLine($"— 多分节：Found={findMulti.Found} 版心={findMulti.TextWidthMm:0.0} 超出={findMulti.OverMm:0.0} 多节标记={findMulti.MultipleSections}");
        sb.AppendLine($"— 非 docx：{findPdf.Error}（Checked={findPdf.Checked}）");
        Check(fails, "改1 A 口径命中：表格栅格合计比版心宽 5mm 时 Found=true 且超出量在 4.5~6.0mm（附7 原件同口径实测 5.2mm）",
            findWide.Checked && findWide.Found && findWide.OverMm >= 4.5 && findWide.OverMm <= 6.0
            && findWide.PageText.StartsWith("A4") && findWide.TableCount == 1);
        Check(fails, "改1 A 口径不误报：表格正好放得进版心时 Found=false", findFits.Checked && !findFits.Found);
        Check(fails, "改1 A 口径按表格所在节算：多分节文档不再拿末节页边距（拿错会把 5.1mm 报成 43mm）",
            findMulti.Found && findMulti.MultipleSections && findMulti.OverMm >= 4.5 && findMulti.OverMm <= 6.0);
        Check(fails, "改1 A 口径覆盖范围如实限定：非 docx 回\"暂不体检\"，不猜、也不算\"没有超宽\"",
            !findPdf.Checked && findPdf.Error != null && findPdf.Error.Contains("暂不体检"));
        // 10750 DXA is about 189.6mm and 10466 DXA about 184.6mm, so the warning line must contain
        // both figures.
        var warnLine = JobLog.SourceLayoutWarning(findWide);
        Check(fails, "改1 A 口径警告行带得出三个数（表宽/版心宽/超出量）并给处置建议",
            warnLine != null && warnLine.Contains("源文档版面体检") && warnLine.Contains("189") && warnLine.Contains("184.6") && warnLine.Contains("mm") && warnLine.Contains("根据窗口调整表格"));
        return fails;
    }

    private static List<string> ProbeOverflowStatusText(StringBuilder sb, string dir)
    {
        // Five jobs cover the status cases: one overflowing page, two overflowing pages, docx
        // source width only, a clean scan, and a job with no Diag at all.
        var fails = new List<string>();
        string onePage = Path.Combine(dir, "one.pdf");   BuildInkPdf(onePage, 1, inset: 10, edge: 209.5);
        string twoPages = Path.Combine(dir, "two2.pdf"); BuildInkPdf(twoPages, 2, inset: 10, edge: 209.5);
        string wideDocx = Path.Combine(dir, "wide2.docx"); BuildDocx(wideDocx, 11906, 720, 720, new[] { 3000, 3000, 2375, 2375 });
        var jbOne = new PrintJob { FilePath = onePage, Kind = DocKind.Pdf };
        jbOne.Diag = new PrintDiagnostics { Overflow = PageOverflowScanner.Scan(onePage), Pages = 1 };
        var jbMany = new PrintJob { FilePath = twoPages, Kind = DocKind.Pdf };
        jbMany.Diag = new PrintDiagnostics { Overflow = PageOverflowScanner.Scan(twoPages), Pages = 2 };
        var jbSource = new PrintJob { FilePath = wideDocx, Kind = DocKind.Word };
        jbSource.Diag = new PrintDiagnostics { SourceLayout = SourceLayoutProbe.Probe(wideDocx, DocKind.Word) };
        var jbQuiet = new PrintJob
        {
            FilePath = Path.Combine(dir, "ok2.pdf"), Kind = DocKind.Pdf
        };
        BuildInkPdf(jbQuiet.FilePath, 1, inset: 20, edge: 80);
        jbQuiet.Diag = new PrintDiagnostics { Overflow = PageOverflowScanner.Scan(jbQuiet.FilePath) };
        var jbUn = new PrintJob { FilePath = onePage, Kind = DocKind.Pdf };   // 还没体检
        string outOne, outMany, outSource, outQ, outUn;
        // OverflowStatusText returns whether there is something to show and passes the text
        // through its out parameter. Both the clean job and the unscanned job must return false.
        bool hasOne = MainWindow.OverflowStatusText(jbOne, out outOne);
        bool hasMany = MainWindow.OverflowStatusText(jbMany, out outMany);
        bool hasSource = MainWindow.OverflowStatusText(jbSource, out outSource);
        bool hasQ = MainWindow.OverflowStatusText(jbQuiet, out outQ);
        bool hasUn = MainWindow.OverflowStatusText(jbUn, out outUn);
        sb.AppendLine($"— 中文态：单页=\"{outOne}\" 多页=\"{outMany}\" 仅 A 口径=\"{outSource}\" 没问题={hasQ} 没体检={hasUn}");
        Check(fails, "改1 状态列三种情形各一条：单页报第几页、多页报数量、只有源文档体检时报超出毫米数",
            hasOne && outOne.Contains("第 1 页") && outOne.Contains("裁切")
            && hasMany && outMany.Contains("2 页") && outMany.Contains("详见日志")
            && hasSource && outSource.Contains("源文档表格") && outSource.Contains("mm")
            && !hasQ && !hasUn);
        // Switches to English to compare the same three texts, then returns to ZhCN right away so
        // the row-height test below uses Chinese strings.
        App.ApplyLanguage(AppLanguage.EnUS);
        string outOneE, outManyE, outSourceE;
        MainWindow.OverflowStatusText(jbOne, out outOneE);
        MainWindow.OverflowStatusText(jbMany, out outManyE);
        MainWindow.OverflowStatusText(jbSource, out outSourceE);
        App.ApplyLanguage(AppLanguage.ZhCN);
        sb.AppendLine($"— 英文态：单页=\"{outOneE}\" 多页=\"{outManyE}\" 源文档=\"{outSourceE}\"");
        Check(fails, "改1 状态列文案中英成对（都走资源键，不出现未解析键名）",
            outOneE.Contains("page edge") && outManyE.Contains("pages") && outSourceE.Contains("wider")
            && !outOneE.StartsWith("s.Status") && !outManyE.StartsWith("s.Status") && !outSourceE.StartsWith("s.Status"));

        // ---------- 行高铁律：六行（正常样张与超界样张混排）状态列行高仍只 36.8 ----------
        var mw = new MainWindow();
        // Sizes the window before rows are added and again afterwards, so the grid lays out with
        // all six rows in place.
        mw.UpdateLayoutForTest(1120, 700);
        mw.ShowPanelForTest("print");
        var rows = new List<RowVm>();
        for (int i = 0; i < 6; i++)
        {
            string f = Path.Combine(dir, "row" + i + ".pdf");
            // Only the row at index 2 gets near-edge ink; the other five use the clean 20/80
            // layout.
            BuildInkPdf(f, 1, inset: i == 2 ? 10 : 20, edge: i == 2 ? 209.5 : 80);
            var jb = new PrintJob { FilePath = f, Kind = DocKind.Pdf };
            jb.Diag = new PrintDiagnostics { Overflow = PageOverflowScanner.Scan(f) };
            var vm = mw.AddRowForTest(jb);
            string oStr; bool oHas = MainWindow.OverflowStatusText(jb, out oStr);
            // A row with an overflow text gets it with Warn; every other row gets the done text
            // with Done.
            vm.SetStatus(oHas ? oStr : Res("s.StatusDoneRow"), false, oHas ? RowStatusKind.Warn : RowStatusKind.Done);
            rows.Add(vm);
        }
        mw.UpdateLayoutForTest(1120, 700);
        PumpToLoaded();
        var grid = mw.FindName("Grid") as DataGrid;
        var heights = new List<double>();
        if (grid != null)
        {
            foreach (var vm in rows)
            {
                // A row may have no generated container. Those rows, and rows with zero height,
                // are skipped, so fewer than six heights can be collected; the check needs at
                // least four.
                var c = grid.ItemContainerGenerator.ContainerFromItem(vm);
                var r = c as DataGridRow ?? NearestAncestorOfType(c, typeof(DataGridRow)) as DataGridRow;
                if (r != null && r.ActualHeight > 0) heights.Add(r.ActualHeight);
            }
        }
        // Distinct compares the doubles exactly. One unique value means every measured row has the
        // same height, and that height must lie between 36.0 and 37.6.
        var uniqueH = heights.Count == 0 ? new List<double>() : heights.Distinct().OrderBy(x => x).ToList();
        sb.AppendLine($"— 行高复量（六行含两行超界黄警告）：取到 {heights.Count} 格，去重后={string.Join("/", uniqueH.Select(x => x.ToString("0.0")))}（40 号口径 36~37.6）");
        Check(fails, "改1 铁律复量：状态列写\"内容超界\"文案后六行行高仍只剩一档（40 号 36~37.6 区间，不撑高）",
            heights.Count >= 4 && uniqueH.Count == 1 && uniqueH[0] >= 36.0 && uniqueH[0] <= 37.6);
        return fails;
    }
}
