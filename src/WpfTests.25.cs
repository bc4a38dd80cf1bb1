/*
 * Runs one theme-and-language pass of the page-range self-check against an unshown MainWindow and
 * returns the failed check descriptions, while appending a readable trace to the shared
 * StringBuilder. It builds six rows covering the range cases and verifies each row's outputs:
 * page-column text, kind, colour and style; tooltips and the popup bubble; the invalid-range red
 * text and focus border; Office page backfill; status and log output after print progress; and
 * locked row height. The steps depend on each other in order. Later checks reuse the rows, the
 * window and the row heights measured earlier, so steps should not be reordered without
 * re-checking those dependencies.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Media;
using System.Windows.Threading;

namespace BatchPrintCN
{
    public static partial class WpfTests
    {
        // ============ 页数自检：文案/标记/逐键联动/提示/气泡/红字/零有效 ============
        private static List<string> ProbeRangeRows(AppTheme th, AppLanguage lang, StringBuilder sb)
        {
            // Every Check call appends to this list when its condition is false, so an empty list
            // means the pass succeeded; the tag prefixes each message with the theme and language
            // so results from the four passes can be told apart.
            var fails = new List<string>();
            var tag = (th == AppTheme.Dark ? "深色" : "浅色") + (lang == AppLanguage.EnUS ? "英文" : "中文");
            // Theme and language are applied globally before the window exists, so every resource
            // lookup below resolves against this pass's dictionaries.
            App.ApplyTheme(th); App.ApplyLanguage(lang);

            // A GUID-named folder under the temp path gives each pass its own place for the row
            // files, so repeated or parallel passes never share file names.
            var dir = Path.Combine(Path.GetTempPath(), "BatchPrintCNV49R-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            // The window is never shown; the grid is found by name and the content root is kept
            // for the visual-tree searches that locate cells.
            var w = new MainWindow();
            var grid = w.FindName("Grid") as DataGrid;
            var root = w.Content as FrameworkElement;

            // ---- 六种格况各造一行：有效 / 部分超出 / 零有效 / 未填 / 全角混入 / Office 未转换 ----
            var rOk = NewRangeRow(w, dir, "甲-有效.pdf"); rOk.RangeText = "1";
            // The expected values in the cases table assume a 12-page total, as the hard-coded
            // "12" tip arguments do. With that total, "1-8,13" keeps pages 1 to 8 and drops 13,
            // giving 8 valid pages and a partial mark.
            var rPart = NewRangeRow(w, dir, "乙-部分超出.pdf"); rPart.RangeText = "1-8,13";
            var rBad = NewRangeRow(w, dir, "丙-无效.pdf"); rBad.RangeText = "99";
            var rNone = NewRangeRow(w, dir, "丁-未填.pdf");
            // Full-width digits and dash must parse like "3-5", which is why the expected count is
            // 3 pages with an Ok mark.
            var rWide = NewRangeRow(w, dir, "戊-全角.pdf"); rWide.RangeText = "３－５";
            // The Office row has no known total yet, so any range on it must give the "—" text and
            // the OfficeUnknown kind instead of a count.
            var rOfUnknown = NewOfficeRow(w, dir, "己-待转换.docx"); rOfUnknown.RangeText = "3";

            // Layout runs, then the dispatcher is pumped to Loaded, then layout runs again, so row
            // containers and cell templates exist and are measured before any cell is looked up.
            w.UpdateLayoutForTest(DesignW, 820); PumpToLoaded(); w.UpdateLayoutForTest(DesignW, 820);
            // Magenta is the fallback for a missing key, so a later Magenta result shows that the
            // key did not resolve rather than showing a real colour.
            var okC = SolidColorOr(Application.Current.TryFindResource("StatusOkTextBrush"), Colors.Magenta);
            var warnC = SolidColorOr(Application.Current.TryFindResource("StatusWarnTextBrush"), Colors.Magenta);
            var badC = SolidColorOr(Application.Current.TryFindResource("StatusFailTextBrush"), Colors.Magenta);
            var grayC = SolidColorOr(Application.Current.TryFindResource("TextPrimaryBrush"), Colors.Magenta);

            sb.AppendLine("======== " + tag + " ========");
            sb.AppendLine("— 主题键：黄=" + ResolvedBrushName("StatusWarnTextBrush") + " 绿=" + ResolvedBrushName("StatusOkTextBrush") + " 红=" + ResolvedBrushName("StatusFailTextBrush"));
            Check(fails, tag + " 黄键在当前主题字典有定义（浅深两份都要有＝GridRowBgBrush 教训）", warnC != Colors.Magenta);

            // ---- 三档底色上量黄字对比度 ----
            var layersByth = new[] { "GridRowBgBrush", "GridRowHoverBrush", "GridRowSelectedBrush" }.Select(k =>
                new { k, c = SolidColorOr(Application.Current.TryFindResource(k), Colors.Black) }).ToList();
            // The worst (lowest) contrast of the warning text across the three backgrounds must
            // reach 4.5, the WCAG AA threshold for normal text; the Ok colour's worst contrast is
            // only logged.
            var worstRow = layersByth.Min(b => ContrastRatio(warnC, b.c));
            var worstOk = layersByth.Min(b => ContrastRatio(okC, b.c));
            sb.AppendLine("    黄字对比度 " + string.Join(" ", layersByth.Select(b => b.k + " " + ContrastRatio(warnC, b.c).ToString("0.00"))) + "（最差 " + worstRow.ToString("0.00") + "；同批绿 " + worstOk.ToString("0.00") + "）");
            Check(fails, tag + " 页数列/状态列的黄字在三档底色上对比度最差 " + worstRow.ToString("0.00") + " ≥4.5", worstRow >= 4.5);

            // Each case records the row, a label, the expected foreground colour, the expected
            // page-column text and the expected structured kind; a single loop checks all four
            // aspects for every case.
            var cases = new[]
            {
                new { R = rOk,      N = "全部有效", Want = okC,   Text = CountText(1, RangeTotal),   Mark = RangeMark.Ok },
                new { R = rPart,    N = "部分超出", Want = warnC, Text = CountText(8, RangeTotal),   Mark = RangeMark.Partial },
                new { R = rBad,     N = "零有效", Want = badC,   Text = Res("s.RangeBadShort"),      Mark = RangeMark.Invalid },
                new { R = rNone,    N = "未填范围", Want = grayC, Text = RangeTotal + " 页",         Mark = RangeMark.None },
                new { R = rWide,    N = "全角输入", Want = okC,   Text = CountText(3, RangeTotal),   Mark = RangeMark.Ok },
                new { R = rOfUnknown, N = "Office 未转换（页数未知）", Want = okC, Text = "—", Mark = RangeMark.OfficeUnknown },
            };
            foreach (var cs in cases)
            {
                var tb = PagesTextOf(root, grid, cs.R);
                // When the text block is missing, Black is substituted so the checks below fail
                // with a readable colour instead of throwing.
                var fc = tb == null ? System.Windows.Media.Colors.Black : SolidColorOr(tb.Foreground, System.Windows.Media.Colors.Black);
                var need = TextNeedWidth(tb, cs.R.PagesText);
                var avail = tb == null ? 0 : tb.ActualWidth;
                sb.AppendLine("    " + cs.N + "：范围=\"" + cs.R.RangeText + "\" 页数列=\"" + cs.R.PagesText + "\"（前景 " + HexRgb(fc) + "，期望 " + HexRgb(cs.Want) + "）种类=" + cs.R.RangeState + " 样式=" + StyleSourceName(tb) + " 文案需宽=" + need.ToString("0.#") + " 实得=" + avail.ToString("0.#") + "/" + ColW(grid, Res("s.ColPages")).ToString("0.#"));
                Check(fails, tag + " " + cs.N + "（范围 \"" + cs.R.RangeText + "\"）→ 页数列=\"" + cs.Text + "\"、种类=" + cs.Mark, cs.R.PagesText == cs.Text && cs.R.RangeState == cs.Mark);
                // Only the RGB channels are compared, so a brush that differs only in opacity
                // still passes.
                Check(fails, tag + " " + cs.N + " 上色只认结构化种类（期望 " + HexRgb(cs.Want) + "，实得 " + HexRgb(fc) + "）",
                    fc.R == cs.Want.R && fc.G == cs.Want.G && fc.B == cs.Want.B);
                // Style equality is by reference to the CellTextPages resource; a colour inherited
                // from a parent element would have the right value but fail this check.
                Check(fails, tag + " " + cs.N + " 上色走内容元素自身（CellTextPages 触发器，不是父级继承＝缺陷B 教训）",
                    tb != null && tb.Style != null && Equals(tb.Style, Application.Current.TryFindResource("CellTextPages")));
                // The 0.5 DIP tolerance absorbs rounding between the measured text width and the
                // cell's ActualWidth.
                Check(fails, tag + " " + cs.N + " 页数列文案在 60 DIP 列里放得下（需 " + need.ToString("0.#") + " ≤ 实得 " + avail.ToString("0.#") + "；放不下就按修2 口径缩文案、全称留气泡与提示）", tb != null && need <= avail + 0.5);
            }

            // 再测文案宽度而不是只测宽度数字：页数列文案不得撑宽 60 DIP 列
            var probeTb = PagesTextOf(root, grid, rPart);
            // The partial row's cell width is the budget for the sample strings; they are only
            // logged, and they show how much each wording variant needs.
            var cellW = probeTb == null ? 0 : probeTb.ActualWidth;
            var samples = new[] { "8/12 页", "8/12页", "8/12", "100/120 页", "100/120", "未生效", "invalid", "12 页" };
            sb.AppendLine("    列宽实测：单元格实得 " + cellW.ToString("0.#") + " DIP（列宽 " + ColW(grid, Res("s.ColPages")).ToString("0.#") + "），几种写法需宽 "
                + string.Join(" ", samples.Select(s => "\"" + s + "\"=" + TextNeedWidth(probeTb, s).ToString("0.#"))) + "；本版页数列文案=\"" + Res("s.RangeCountFmt") + "\" 短文=\"" + Res("s.RangeBadShort") + "\"");
            // The count format is filled by plain text replacement of {0} and {1} with 8 and 12,
            // so the check measures exactly the current resource wording and the short invalid
            // text against the same cell width.
            Check(fails, tag + " 修2 页数列文案在 60 DIP 列宽内不截断（列头不折行的同一预算；缩文案优先，不动列宽体系）", TextNeedWidth(probeTb, Res("s.RangeCountFmt").Replace("{0}", "8").Replace("{1}", "12")) <= cellW + 0.5 && TextNeedWidth(probeTb, Res("s.RangeBadShort")) <= cellW + 0.5);
            // The wide-input row is not included here; the check covers the zero-valid row and the
            // four other rows.
            Check(fails, tag + " 修2 只有零有效页码的行置 IsRangeInvalid，其余行不误置位", rBad.IsRangeInvalid && !rOk.IsRangeInvalid && !rPart.IsRangeInvalid && !rNone.IsRangeInvalid && !rOfUnknown.IsRangeInvalid);

            // ---- 逐键：每改一次输入框就刷新一次页数列 ----
            var hits = 0; var seq = "";
            // This handler stays subscribed for the rest of the pass; it counts PagesText
            // notifications and appends each new value after a "|" so the sequence can be compared
            // as one string.
            rNone.PropertyChanged += (s, e) => { if (e.PropertyName == "PagesText") { hits++; seq += "|" + rNone.PagesText; } };
            // Three edits mean three expected notifications: "2" gives 1 page, "2-4" gives 3
            // pages, and the empty string falls back to the plain total text.
            rNone.RangeText = "2"; rNone.RangeText = "2-4"; rNone.RangeText = "";
            sb.AppendLine("    逐键：PropertyChanged(PagesText) 次数=" + hits + " 依次=\"" + rNone.PagesText + "\"" + seq.Replace("|", " ｜"));
            Check(fails, tag + " 修2 逐键联动：打字两次→页数列通知两次（" + CountText(1, RangeTotal) + "→" + CountText(3, RangeTotal) + "），清空后回到现状文案\"" + RangeTotal + " 页\"",
                hits == 3 && seq == "|" + CountText(1, RangeTotal) + "|" + CountText(3, RangeTotal) + "|" + RangeTotal + " 页");

            // ---- 两处提示＝气泡同一份结论：页数列ToolTip 与 范围格ToolTip 和 RangeHint 同一文本 ----
            var tipOk = Tip("s.RangeTipOkFmt", new string[] { ListOf("1", RangeTotal), "1", "12" });
            var tipPart = Tip("s.RangeTipPartialFmt", new string[] { "8", ListOf("1-8,13", RangeTotal), "1" });
            var tipBad = Tip("s.RangeTipBadFmt", new string[] { "12" });
            foreach (var cs in new[]
            {
                new { R = rOk,   Want = tipOk },
                new { R = rPart, Want = tipPart },
                new { R = rBad,  Want = tipBad },
                new { R = rNone, Want = Tip("s.RangeTipEmptyFmt", new string[] { "12" }) },
                new { R = rWide, Want = Tip("s.RangeTipOkFmt", new string[] { ListOf("３－５", RangeTotal), "3", "12" }) + "\n" + Res("s.RangeTipFullWidth") },
                new { R = rOfUnknown, Want = Tip("s.RangeTipUnknownOkFmt", new string[] { ListOf("3", 0) }) },
            })
            {
                var tb = PagesTextOf(root, grid, cs.R);
                var tbx = w.RangeBoxForTest(cs.R);
                var tbTip = tb == null ? null : tb.ToolTip as string;
                var boxTip = tbx == null ? null : tbx.ToolTip as string;
                sb.AppendLine("    修5 范围=\"" + cs.R.RangeText + "\"：页数列提示=\"" + (tbTip ?? "").Replace("\n", "⏎") + "\" 范围格提示与 VM 同=" + (boxTip == cs.R.RangeHint) + " 延迟=" + (tb == null ? "-" : ToolTipService.GetInitialShowDelay(tb).ToString()));
                // Both tooltips must equal the row's RangeHint and the independently built
                // expected text, and the page cell must wait 1000 ms before showing its tip.
                Check(fails, tag + " 修5 页数格与范围格悬停＝与气泡同一份结论（\"" + (cs.R.RangeHint ?? "").Replace("\n", "⏎") + "\"），延迟 1 秒与现有单元格提示同口径",
                    tbTip == cs.R.RangeHint && boxTip == cs.R.RangeHint && tbTip == cs.Want && tb != null && ToolTipService.GetInitialShowDelay(tb) == 1000);
            }

            // ---- 浮层气泡：节点结构、聚焦/失焦事件方法体、朝上分支 ----
            var box = w.RangeBoxForTest(rOk);
            // The bubble is expected to hold a Border whose child is the TextBlock showing the
            // hint; the null-propagating casts let a different structure show up as a failed
            // check.
            var bubble = MainWindow.RangeBubbleOf(box);
            var border = bubble == null ? null : bubble.Child as Border;
            var lbl = border == null ? null : border.Child as TextBlock;
            sb.AppendLine("    修3 气泡节点：Popup 取得=" + (bubble != null) + " 锚定输入框=" + (bubble != null && bubble.PlacementTarget == box) + " 不接收焦点=" + (bubble != null && !bubble.Focusable) + " 初始收起=" + (bubble != null && !bubble.IsOpen));
            Check(fails, tag + " 修3 气泡挂在范围格模板里、锚定输入框、不接收焦点且默认收起（不占布局空间）",
                bubble != null && bubble.PlacementTarget == box && !bubble.Focusable && !bubble.IsOpen);

            // 聚焦事件方法体
            w.OpenRangeBubbleOnFocus(box);
            // The focus handler must place the bubble below the box with a vertical offset of 2.
            var focusDirOk = bubble.Placement == PlacementMode.Bottom && Math.Abs(bubble.VerticalOffset - 2) < 0.01;
            var focusLbl = lbl == null ? null : lbl.Text;
            // IsOpen is recorded right after the focus handler and again after forcing it true;
            // both are only logged, because an unshown window's popup may not open.
            var openedNow = bubble.IsOpen;                     // 无头窗口合理为假（Popup 需要 PlacementTarget 有 PresentationSource，本窗口从未上屏）
            bubble.IsOpen = true;
            var isOpenCheck = bubble.IsOpen;
            // The bubble is closed by hand first, so the blur check starts from a known state.
            bubble.IsOpen = false;                             // 收起
            // 失焦事件方法体
            w.CloseRangeBubbleOnBlur(box);
            var blurClosed = bubble.IsOpen == false;
            // 朝上分支：Placement=Top + 负偏移 2
            MainWindow.OpenRangeBubble(box, true);
            // Forcing the upward branch must switch to Top placement with an offset of -2, which
            // mirrors the downward offset.
            var flipOk = bubble.Placement == PlacementMode.Top && Math.Abs(bubble.VerticalOffset + 2) < 0.01;
            sb.AppendLine("    修3 聚焦（事件方法体）：落点朝下＋offset 2＝" + focusDirOk + "，气泡文本=\"" + (focusLbl ?? "").Replace("\n", "⏎") + "\" 与页数列同源=" + (focusLbl == rOk.RangeHint) + "；失焦→IsOpen=" + bubble.IsOpen + "（收＝" + blurClosed + "）");
            sb.AppendLine("    修3 环境对照：无头窗口里 IsOpen 置真后实取＝" + isOpenCheck + "（聚焦后＝" + openedNow + "；Popup 需要 PlacementTarget 有 PresentationSource 才能落浮层，本机自检窗口从未上屏 → 浮层可见性交渲染特写与真机复验）");
            Check(fails, tag + " 修3 聚焦→朝同一 Popup 发开请求（锚点＋落点＋offset 2 实取）、失焦→收，气泡内容就是那一条同源结论",
                focusDirOk && blurClosed && focusLbl == rOk.RangeHint && bubble.PlacementTarget == box);
            sb.AppendLine("    修3 朝上分支：Placement=" + bubble.Placement + " VerticalOffset=" + bubble.VerticalOffset + " 映射＝" + flipOk);
            Check(fails, tag + " 修3 判据命中时气泡朝上翻转（Placement=Top + 负偏移，防出屏）", flipOk);

            // 同一结论原文（提示＝气泡＝页数列，三处共一句）
            sb.AppendLine("    修3 三类结论：✓\"" + tipOk + "\" ⚠\"" + tipPart + "\" ✗\"" + tipBad + "\"；全角加注行=\"" + rWide.RangeHint.Split('\n').Last() + "\"");
            // Each hint must match its expected tip exactly, so the text shown on hover, in the
            // bubble and in the page column comes from the same result.
            Check(fails, tag + " 修3 三类结论文本各一条（✓ 将打印第 X 页 / ⚠ X 页生效+Y 个超出已忽略 / ✗ 未识别到有效页码将按全部 12 页打印），与页数列同一次解析",
                rOk.RangeHint == tipOk && rPart.RangeHint == tipPart && rBad.RangeHint == tipBad);
            Check(fails, tag + " 修3 全角输入时气泡加注\"" + Res("s.RangeTipFullWidth") + "\"，半角输入不加",
                rWide.RangeHint.EndsWith(Res("s.RangeTipFullWidth")) && !rOk.RangeHint.Contains(Res("s.RangeTipFullWidth")));

            // 朝上判据（几何，纯函数）：空间够朝下，放不下朝上
            var flipUp = MainWindow.PopupAbove(600, 1040, 60);      // 空间够 → 朝下
            var flipDown = MainWindow.PopupAbove(1000, 1040, 60);   // 放不下 → 朝上
            var flipEdge = MainWindow.PopupAbove(1033, 1040, 60);   // 放不下 → 朝上
            sb.AppendLine("    修3 翻转判据（锚点下沿/工作区底/所需高）：600,1040,60→朝上=" + flipUp + "；1000,1040,60→" + flipDown + "；1033,1040,60→" + flipEdge);
            Check(fails, tag + " 修3 翻转判据是量出来的几何：空间够朝下、放不下朝上（含 8 DIP 余量），不是按行号猜\"最后一行\"",
                flipUp == false && flipDown == true && flipEdge == true);

            // ---- 铁律：行高锁死 ----
            var rows = FindByType(grid, typeof(DataGridRow)).Cast<DataGridRow>().Where(r => r.ActualHeight > 0).ToList();
            var rowHs = rows.Select(r => r.ActualHeight).ToList();
            var distinctH = rowHs.Select(h => Math.Round(h, 2)).Distinct().ToList();
            var gridRH = grid.RowHeight;
            sb.AppendLine("    铁律：RowHeight=" + gridRH + "；实生成行 " + rows.Count + " 行，行高去重=" + "[" + string.Join(",", distinctH) + "]");
            // Every row must be within 0.2 of the first row, and that height must lie between
            // RowHeight and RowHeight+1.6, which allows for the bottom grid line.
            Check(fails, tag + " 铁律·行高锁死：六行行高只有一个值且落在 36~37.6（＝RowHeight+底边线，与修整10 同口径；上色/提示/气泡都是浮层，行内零撑高元素）", rows.Count >= 6 && rowHs.All(h => Math.Abs(h - rowHs[0]) < 0.2) && rowHs[0] >= gridRH && rowHs[0] <= gridRH + 1.6);

            // ---- Office 行由打印回写总页数 ----
            w.MergeOverrides(new List<RowVm> { rOfUnknown });
            w.PrintProgressForTest(new PrintProgress { Stage = PrintStage.LoadingDocument, FileName = rOfUnknown.Name, Pages = RangeTotal });
            w.UpdateLayoutForTest(DesignW, 820); PumpToLoaded();
            var kv = PagesTextOf(root, grid, rOfUnknown);
            var ofc = kv == null ? System.Windows.Media.Colors.Black : SolidColorOr(kv.Foreground, System.Windows.Media.Colors.Black);
            sb.AppendLine("    修2 Office 回填：总页数 0→" + rOfUnknown.PageTotal + "，页数列=\"" + rOfUnknown.PagesText + "\"（" + HexRgb(ofc) + "）种类=" + rOfUnknown.RangeState);
            Check(fails, tag + " 修2 Office 行由打印回写总页数后，页数列从\"—\"（两态）升级成\"" + CountText(1, RangeTotal) + "\"（三态·绿）",
                rOfUnknown.PageTotal == RangeTotal && rOfUnknown.PagesText == CountText(1, RangeTotal) && rOfUnknown.RangeState == RangeMark.Ok && ofc.R == okC.R && ofc.G == okC.G && ofc.B == okC.B);

            // 范围无效红字
            var badBox = w.RangeBoxForTest(rBad);
            var theBad = badBox == null ? System.Windows.Media.Colors.Black : SolidColorOr(badBox.Foreground, System.Windows.Media.Colors.Black);
            var theOk = box == null ? System.Windows.Media.Colors.Black : SolidColorOr(box.Foreground, System.Windows.Media.Colors.Black);
            // 尝试拿真实键盘焦点；拿不到就以下方 XAML 样式结构断言为准
            var focusOk = badBox != null && badBox.Focus(); PumpToLoaded();
            var thickness = badBox != null ? badBox.BorderThickness : new System.Windows.Thickness();
            // A successful focus may open the bubble, so it is closed again before the next steps.
            if (focusOk) MainWindow.CloseRangeBubble(badBox);
            sb.AppendLine("    修4 红字：无效行 " + HexRgb(theBad) + "（期望 " + HexRgb(badC) + "）、有效行 " + HexRgb(theOk) + "；尝试真实键盘焦点=" + (focusOk ? "成功（聚焦红框实测 BorderThickness=" + thickness.Top + "）" : "失败（无头窗口不合焦，红框改断样式结构）"));
            Check(fails, tag + " 修4 聚焦红框（本次真机式焦点" + (focusOk ? "已拿到" : "拿不到，以下面那条样式结构断言为准") + "）：拿到时红框宽度为 1", !focusOk || thickness.Top >= 1);
            // Changing the range to "3" and back to "99", with a relayout each time, checks that
            // the red text comes and goes with the state. "Not red" is judged on the red channel
            // alone.
            rBad.RangeText = "3"; w.UpdateLayoutForTest(DesignW, 820); PumpToLoaded();
            var recover = badBox == null ? System.Windows.Media.Colors.Black : SolidColorOr(badBox.Foreground, System.Windows.Media.Colors.Black);
            rBad.RangeText = "99"; w.UpdateLayoutForTest(DesignW, 820); PumpToLoaded();
            var recover2 = badBox == null ? System.Windows.Media.Colors.Black : SolidColorOr(badBox.Foreground, System.Windows.Media.Colors.Black);
            sb.AppendLine("    修4 复原：改成 \"3\" 后 " + HexRgb(recover) + "（不再红＝" + (recover.R != badC.R) + "），改回 \"99\" 又红＝" + (recover2.R == badC.R && recover2.G == badC.G && recover2.B == badC.B));
            Check(fails, tag + " 修4 零有效页码→范围格文字红 " + HexRgb(badC) + "，有效行不红", theBad.R == badC.R && theBad.G == badC.G && theBad.B == badC.B && theOk.R != badC.R);
            Check(fails, tag + " 修4 改回有效页码即复原（不红），再改回无效又红（两态可来回）", recover.R != badC.R && recover2.R == badC.R && recover2.G == badC.G && recover2.B == badC.B && rBad.IsRangeInvalid);

            // 结构性样式断言：红字=IsRangeInvalid 触发器，红框=无效+聚焦 多条件触发器
            var style = Application.Current.TryFindResource("CellBoxRange") as Style;
            var triggerDump = style == null ? "(取不到 CellBoxRange 样式)" : string.Join(" / ", style.Triggers.Cast<TriggerBase>().Select(t => t.ToString()));
            // The red text must come from a DataTrigger bound to IsRangeInvalid with a true value
            // that sets Foreground.
            var invalidTrig = style != null && style.Triggers.Cast<TriggerBase>().OfType<DataTrigger>().Any(dt => BindingIs(dt.Binding, "IsRangeInvalid") && IsTrue(dt.Value) && dt.Setters.Cast<Setter>().Any(s => s.Property == Control.ForegroundProperty));
            // The border must come from a MultiDataTrigger that requires the box's own
            // IsKeyboardFocused to be true and sets both BorderThickness and BorderBrush.
            var focusTrig = style != null && style.Triggers.Cast<TriggerBase>().OfType<MultiDataTrigger>().Any(mdt =>
                mdt.Conditions.Any(c => BindingIsSelf(c.Binding, "IsKeyboardFocused") && IsTrue(c.Value)) && mdt.Setters.Cast<Setter>().Any(s => s.Property == Control.BorderThicknessProperty) && mdt.Setters.Cast<Setter>().Any(s => s.Property == Control.BorderBrushProperty));
            sb.AppendLine("    修4 样式结构（" + triggerDump + "）：红字触发器认 IsRangeInvalid=" + invalidTrig + "；\"无效+聚焦\"多条件触发器加 BorderThickness/BorderBrush=" + focusTrig);
            Check(fails, tag + " 修4 红字与聚焦红框都挂在结构化布尔上（不解析文案），且红框只在聚焦时加", invalidTrig && focusTrig);

            // 范围无效打完：状态列两句、黄、单行不折行；部分忽略打完：只告警、状态列照常
            w.MergeOverrides(new List<RowVm> { rBad, rPart });
            w.PrintProgressForTest(new PrintProgress { Stage = PrintStage.LoadingDocument, FileName = rBad.Name, Pages = RangeTotal });
            w.UpdateLayoutForTest(DesignW, 820); PumpToLoaded();
            var statusCellBad = CellOf(root, rBad, grid, Res("s.ColStatus"));
            // The status cell is searched for the TextBlock whose text equals the row's Status, so
            // decorative text blocks in the cell are skipped.
            var tb2 = statusCellBad == null ? null : FindByType(statusCellBad, typeof(TextBlock)).Cast<TextBlock>().FirstOrDefault(t => t.Text == rBad.Status);
            var blkC = tb2 == null ? System.Windows.Media.Colors.Black : SolidColorOr(tb2.Foreground, System.Windows.Media.Colors.Black);
            var tipBadN = Tip("s.StatusRangeInvalidFmt", new string[] { "12" });
            sb.AppendLine("    修6 无效行：状态=\"" + rBad.Status + "\" 种类=" + rBad.StatusKind + " 前景=" + HexRgb(blkC) + " 样式=" + StyleSourceName(tb2) + " 文字宽/列宽=" + (tb2 == null ? 0 : tb2.ActualWidth).ToString("0.#") + "/" + ColW(grid, Res("s.ColStatus")).ToString("0.#") + "（超宽靠截断，不折行）");
            Check(fails, tag + " 修6 范围无效打完→状态列\"" + tipBadN + "\"（黄、单行、走现有截断），不是静默绿勾",
                rBad.StatusKind == RowStatusKind.RangeInvalid && rBad.Status == tipBadN && blkC.R == warnC.R && blkC.G == warnC.G && blkC.B == warnC.B && tb2 != null && Equals(tb2.Style, Application.Current.TryFindResource("CellTextStatus")) && tb2.TextWrapping == TextWrapping.NoWrap && tb2.TextTrimming == TextTrimming.CharacterEllipsis);

            w.PrintProgressForTest(new PrintProgress { Stage = PrintStage.LoadingDocument, FileName = rPart.Name, Pages = RangeTotal });
            w.UpdateLayoutForTest(DesignW, 820); PumpToLoaded(); // 日志异步落盘，回读需重试等刷新
            var logTip = Tip("s.LogRangeIgnored", new string[] { "1" });
            var logText = ""; var tries = 0;
            // The log is written asynchronously, so the last 40 lines are read up to 24 times, 250
            // ms apart (about 6 seconds). tries stays 0 when the first read already contains the
            // line.
            for (; tries < 24; tries++) { logText = FileLogger.RecentLines(40); if (logText.Contains(logTip)) { break; } Thread.Sleep(250); }
            sb.AppendLine("    修6 部分超出行：状态=\"" + rPart.Status + "\" 种类=" + rPart.StatusKind + "（只 1 个页码越界，不算无效，不告警）；文件日志含\"" + logTip + "\"＝" + logText.Contains(logTip) + "（回读尝试 " + tries + " 次；日志目录=" + FileLogger.LogDirectory + "；回读内容头=\"" + logText.Replace("\n", " ").Substring(0, Math.Min(60, logText.Length)) + "\" 尾=\"" + logText.Replace("\n", " ").Substring(Math.Max(0, logText.Length - 70)) + "\"）");
            // A partial range counts as done: the status stays the normal done text, and the one
            // ignored page appears only in the file log.
            Check(fails, tag + " 修6 部分忽略（1-8,13 打 1-8）不告警：状态列仍是已完成，只在文件日志补一行\"" + Tip("s.LogRangeIgnored", new string[] { "1" }) + "\"",
                rPart.StatusKind == RowStatusKind.Done && rPart.Status == Res("s.StatusDoneRow") && logText.Contains(Tip("s.LogRangeIgnored", new string[] { "1" })));

            // 铁律终核：警告上屏后整表行高【逐行】仍与上屏前一致（警告短语进状态列单行截断，不折行不撑高）
            var rowsW = FindByType(grid, typeof(DataGridRow)).Cast<DataGridRow>().Where(r => r.ActualHeight > 0).ToList();
            var rowHw = rowsW.Select(r => r.ActualHeight).ToList();
            sb.AppendLine("    铁律（警告上屏后）：行高去重=[" + string.Join(",", rowHw.Select(h => Math.Round(h, 2)).Distinct()) + "]（RowHeight " + gridRH + "）");
            // The heights are compared row by row with the earlier list, so the row count must
            // also be unchanged after the warning appears.
            Check(fails, tag + " 铁律·黄警告上屏后逐行行高与上屏前一致（状态列单行截断，不折行不撑高）", rowHw.Count == rowHs.Count && !rowHw.Where((h, i) => Math.Abs(h - rowHs[i]) >= 0.2).Any());

            // ---- 退档实拍：三位数页数下自动退成短文，不撑宽 60 DIP 列 ----
            var rBig = NewRangeRow(w, dir, "庚-厚册.pdf"); rBig.RangeText = "1-100"; rBig.SetTotalPages(120);
            w.UpdateLayoutForTest(DesignW, 820); PumpToLoaded();
            var bigTb = PagesTextOf(root, grid, rBig);
            var bigNeed = TextNeedWidth(bigTb, rBig.PagesText);
            var bigFull = TextNeedWidth(bigTb, Res("s.RangeCountFmt").Replace("{0}", "100").Replace("{1}", "120"));
            sb.AppendLine("    修2 退档：总页数 120 → 页数列=\"" + rBig.PagesText + "\"（需宽 " + bigNeed.ToString("0.#") + " ≤ 实得 " + (bigTb == null ? 0 : bigTb.ActualWidth).ToString("0.#") + "；带单位要 " + bigFull.ToString("0.#") + "，故退短文），提示=\"" + (rBig.RangeHint ?? "").Replace("\n", "⏎") + "\"");
            // The fallback to the short format is checked only when the full format would
            // overflow; if both formats are the same string, as the check allows for English, the
            // overflow condition is skipped. The hint must still contain both 100 and 120.
            Check(fails, tag + " 修2 三位数页数时页数列自动退成短文\"" + CountText(100, 120) + "\"且不被省略号截断（全称在气泡/提示；英文两档同形，退档只对中文成立）",
                rBig.PagesText == CountText(100, 120) && bigTb != null && bigNeed <= bigTb.ActualWidth + 0.5 && (bigFull > bigTb.ActualWidth || Res("s.RangeCountShortFmt") == Res("s.RangeCountFmt")) && rBig.RangeHint.Contains("100") && rBig.RangeHint.Contains("120"));
            return fails;
        }
    }
}
