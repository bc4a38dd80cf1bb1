/*
 * Runs UI checks against real windows and pages and appends a readable report to a StringBuilder
 * while collecting failed check labels in a list of strings. One probe covers native button
 * caption colours in both themes, one covers the history page status column text and colour in
 * both languages, and one covers scrolling the file grid while printing is marked busy. Each probe
 * builds its own MainWindow, lays it out at a fixed size, and reads values from the visual tree
 * through FindByType and FindDerived. Probes that switch theme or language put the light theme or
 * Chinese back before returning.
 */
using System.IO;
using System.IO.Compression;
using System.Text;
using System.Windows;
using System.Windows.Automation.Peers;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Threading;
using BatchPrintCN.Core;
using Microsoft.Data.Sqlite;

namespace BatchPrintCN;

public static partial class WpfTests
{
    // ---------- 原生按钮的内容字样色（读真引擎予 TextBlock.Foreground）----------

    private static TextBlock? ButtonCaptionTextBlock(Button b)
    {
        if (b == null) return null;
        var tbs = FindByType(b, typeof(TextBlock)).Cast<TextBlock>()
            .Where(t => !string.IsNullOrEmpty(t.Text)).ToList();
        // Picks the caption in this order: the TextBlock whose text equals a string Content, then
        // the first one with no Unicode Private Use Area characters, then any non-empty TextBlock.
        // Returns null when the button has no non-empty TextBlock.
        return tbs.FirstOrDefault(t => b.Content is string s && t.Text == s)
               ?? tbs.FirstOrDefault(t => !t.Text.Any(c => c >= '\uE000' && c <= '\uF8FF'))
               ?? tbs.FirstOrDefault();
    }

    /// <summary>
    /// Writes one report line per button, then adds checks only when assert is true. Checks stop
    /// early for a missing button, a disabled button, or BtnRemove, which gets its own fixed-colour
    /// check.
    /// </summary>
    private static void CheckButtonTextColor(Button? b, string bn, AppTheme th, bool assert, StringBuilder sb, List<string> bad)
    {
        string tn = th == AppTheme.Dark ? "深色" : "浅色";
        if (b == null) { sb.AppendLine($"    {tn} 按钮 {bn} 未找到"); if (assert) bad.Add($"{tn} 按钮 {bn} 未找到"); return; }
        // Missing or non-solid brushes fall back to white background and black foreground, so the
        // hex strings compare in a predictable way.
        string bgK = HexRgb(SolidColorOr(b.Background, Colors.White));
        string fgK = HexRgb(SolidColorOr(b.Foreground, Colors.Black));
        var tb = ButtonCaptionTextBlock(b);
        // With no caption TextBlock found, the button's own Foreground is measured instead.
        string cH = HexRgb(SolidColorOr(tb?.Foreground ?? b.Foreground, Colors.Black));
        double cr = ContrastRatio(SolidColorOr(b.Background, Colors.White), SolidColorOr(tb?.Foreground ?? b.Foreground, Colors.Black));
        // The background counts as light only if alpha is above 200 and the 0.299/0.587/0.114
        // weighted luma is above 200. For example, #ECF5FF gives about 242, so it is light. A
        // background with low alpha is never light.
        bool light = SolidColorOr(b.Background, Colors.White) is { A: > 200 } bg
                     && (0.299 * bg.R + 0.587 * bg.G + 0.114 * bg.B) > 200;
        sb.AppendLine($"    {tn} {bn} 启用={b.IsEnabled} 底={bgK} 样式前景={fgK} 内容字色={cH} 对比度={cr:0.00}{(light ? "（浅底）" : "（实底）")}");
        if (!assert) return;
        // Passes only when a caption TextBlock exists and its colour equals the style foreground,
        // which shows that nothing local overrides the inherited brush.
        Check(bad, $"{tn} {bn} 字色仍钉在内容元素上＝按钮样式前景（三批修复B 骨架不回退）",
              tb != null && cH == fgK);
        if (!b.IsEnabled) return;
        if (bn == "BtnRemove")
        { Check(bad, $"{tn} BtnRemove 朴素红字色仍＝拍板 #F56C6C（白底红字配对，V4.5-1 明确不动）", cH == "#F56C6C"); return; }
        // Light backgrounds expect the light-area key and solid backgrounds the solid key. The
        // expected colour comes from ExpectedButtonTextColor for the current theme, not from the
        // live resource.
        string want = light ? "BtnLightAreaTextBrush" : "BtnSolidTextBrush";
        var expect = ExpectedButtonTextColor(want, th);
        Check(bad, $"{tn} {bn} {(light ? "浅底" : "实底")}字色＝{want}（期望 {HexRgb(expect)} 实测 {cH}）",
              cH == HexRgb(expect));
        // Light backgrounds, and every button in the light theme, need a contrast of at least 4.5.
        // Dark solid buttons instead need a caption with every channel at 250 or above, which is
        // near-white.
        if (light || th == AppTheme.Light)
            Check(bad, $"{tn} {bn} 对比度≥4.5（实测 {cr:0.00}，字 {cH} 底 {bgK}）", cr >= 4.5);
        else
            Check(bad, $"{tn} {bn} 深色实底＝三批白字零回退（对比度 {cr:0.00} 与三批同值：白字压拍板底色，底色层本批未动）",
                  SolidColorOr(tb?.Foreground ?? b.Foreground, Colors.Black) is { R: >= 250, G: >= 250, B: >= 250 });
    }

    // 按钮样式：主页与历史页工具栏的原生按钮字色＋悬停态，浅色/深色两主题各走一遍。
    private static List<string> ProbeButtonTextColors(StringBuilder sb)
    {
        var bad = new List<string>();
        // Both themes run the same sequence: first the resource keys, then the main window
        // buttons, the history toolbar and the hover trigger.
        foreach (var th in new[] { AppTheme.Light, AppTheme.Dark })
        {
            string tn = th == AppTheme.Dark ? "深色" : "浅色";
            // Theme and language are applied before the window is built, so its styles resolve
            // against the current dictionaries.
            App.ApplyTheme(th);
            App.ApplyLanguage(AppLanguage.ZhCN);
            sb.AppendLine($"— 主题键（{tn}）");
            foreach (var key in new[] { "BtnLightAreaTextBrush", "BtnSolidTextBrush", "BtnAccentTextBrush" })
            {
                var cur = ResourceBrushColor(key); var wantc = ExpectedButtonTextColor(key, th);
                sb.AppendLine($"    键 {key} = {HexRgb(cur)}（期望 {HexRgb(wantc)}）");
                // Colours are compared as hex RGB strings, so alpha differences are ignored.
                Check(bad, $"{tn} 主题键 {key} 值正确（{HexRgb(cur)}）", HexRgb(cur) == HexRgb(wantc));
            }

            // A new window per theme makes sure no control keeps brushes resolved under the
            // previous theme.
            var w = new MainWindow();
            w.UpdateLayoutForTest(1120, 700);
            sb.AppendLine($"— 主页真按钮（{tn}）");
            foreach (var bn in new[] { "BtnAddFiles", "BtnAddFolder", "BtnRemove", "BtnClear",
                                       "BtnRefresh", "BtnPrintSetup", "BtnStart", "BtnStop" })
                CheckButtonTextColor(w.FindName(bn) as Button, bn, th, true, sb, bad);

            // 历史页工具栏两只按钮
            w.ShowPanelForTest("history");
            w.UpdateLayoutForTest(1120, 700);
            // The history page is found by type inside the window content after switching panels.
            // It may be null, and then every toolbar check reports the button as not found.
            var hp = FindByType(w.Content as FrameworkElement, typeof(HistoryPage)).Cast<HistoryPage>().FirstOrDefault();
            sb.AppendLine($"— 历史页工具栏（{tn}）");
            foreach (var bn in new[] { "BtnRefresh", "BtnExport" })
                CheckButtonTextColor(hp?.FindName(bn) as Button, "历史页 " + bn, th, true, sb, bad);

            // 悬停态：样式 IsMouseOver 触发器改前景，解析值＝键值
            var addf = w.FindName("BtnAddFolder") as Button;
            string hoverShown = "(未取到)";
            if (addf?.Style != null)
            {
                // Only the first IsMouseOver trigger is examined. The loop breaks whether or not
                // it resolves, so an unresolved hover setter leaves the placeholder text and the
                // final check fails.
                foreach (TriggerBase tr in addf.Style.Triggers)
                {
                    if (tr is not Trigger t2 || t2.Property.Name != "IsMouseOver") continue;
                    var fg = t2.Setters.OfType<Setter>().FirstOrDefault(s2 => s2.Property.Name == "Foreground");
                    if (fg == null) break;
                    if (ResolveSetterBrush(fg.Value) is not SolidColorBrush hb) break;
                    hoverShown = HexRgb(hb.Color); break;
                }
            }
            var wantA = ExpectedButtonTextColor("BtnAccentTextBrush", th);
            sb.AppendLine($"    {tn} 悬停字色（样式触发器解析值）={hoverShown}；键={HexRgb(wantA)} 配浅蓝底 #ECF5FF 对比度=" +
                          $"{ContrastRatio(wantA, Color.FromRgb(0xEC, 0xF5, 0xFF)):0.00}（Element Plus 拍板蓝字属底色/边框层，本批未动；数字随本批如实报需求方）");
            Check(bad, $"{tn} 悬停态解析出的字色＝键值（{HexRgb(wantA)}，两主题同值）", hoverShown == HexRgb(wantA));
        }
        // Ends on the light theme so that later probes start from a known state.
        App.ApplyTheme(AppTheme.Light);
        return bad;
    }

    private static System.Windows.Media.Brush? ResolveSetterBrush(object v) // Setter.Value 是 DynamicResourceExtension
    {
        // A setter value can be a Brush, a DynamicResourceExtension with a string key, or a bare
        // string key. Other values, or keys that do not name a Brush, give null.
        if (v is System.Windows.Media.Brush b) return b;
        string? key = v is System.Windows.DynamicResourceExtension dr ? dr.ResourceKey as string : v as string;
        return key == null ? null : System.Windows.Application.Current.TryFindResource(key) as System.Windows.Media.Brush;
    }

    // ---------- 历史页状态列：文案取自资源键，上色与主页同键 ----------
    private static List<DataGridCell> CellsOfRow(DataGridRow row) =>
        FindDerived(row, typeof(DataGridCell)).Cast<DataGridCell>().ToList();

    private static FrameworkElement? LayoutAndGetContent(MainWindow w, double wid = 1120, double hei = 700)
    { w.UpdateLayoutForTest(wid, hei); return w.Content as FrameworkElement; }

    // 取视口高度大于 0 的内层滚动容器
    private static ScrollViewer? GridInnerScrollViewer(DataGrid grid) =>
        FindDerived(grid, typeof(ScrollViewer)).Cast<ScrollViewer>().FirstOrDefault(sv => sv.ViewportHeight > 0);

    /// <summary>
    /// Only rows with ActualHeight above zero count, so virtualized rows that have not been laid
    /// out are left out.
    /// </summary>
    private static List<CheckBox> RealizedRowCheckBoxes(DataGrid grid) =>
        FindDerived(grid, typeof(DataGridRow)).Cast<DataGridRow>().Where(r => r.ActualHeight > 0)
            .SelectMany(r => FindDerived(r, typeof(CheckBox)).Cast<CheckBox>()).ToList();

    private static List<T> RealizedRowElements<T>(DataGrid grid) where T : FrameworkElement =>
        FindDerived(grid, typeof(DataGridRow)).Cast<DataGridRow>().Where(r => r.ActualHeight > 0)
            .SelectMany(r => FindDerived(r, typeof(T)).Cast<T>()).ToList();

    /// <summary>
    /// Uses the element's Name where set, otherwise its type name. Duplicates are removed to keep
    /// the report line short.
    /// </summary>
    private static string ElementNameList<T>(List<T> els) where T : FrameworkElement =>
        string.Join(",", els.Select(e => string.IsNullOrEmpty(e.Name) ? e.GetType().Name : e.Name).Distinct());

    // 向表头全选框发一次 Click 路由事件
    private static void ClickHeaderCheckBox(CheckBox hcb)
    {
        // Raises ButtonBase.ClickEvent directly, so Click handlers run without a mouse. The
        // checkbox's IsChecked is not toggled by this call.
        hcb.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
    }

    private static List<string> ProbeHistoryStatusColumn(StringBuilder sb)
    {
        var bad = new List<string>();
        var w = new MainWindow();
        w.ShowPanelForTest("history");
        // Layout must run before the search, because the history page only appears in the visual
        // tree after the panel switch has been laid out.
        var hp = FindByType(LayoutAndGetContent(w), typeof(HistoryPage)).Cast<HistoryPage>().FirstOrDefault();
        if (hp == null) { bad.Add("历史页未找到"); return bad; }
        var grid = hp.FindName("Grid") as DataGrid;

        // The same grid is reseeded under each language, so the row templates pick up the newly
        // applied resource strings.
        foreach (var lang in new[] { AppLanguage.ZhCN, AppLanguage.EnUS })
        {
            App.ApplyLanguage(lang);
            hp.SeedRowsForTest(12);
            grid!.UpdateLayout();
            // Two layout passes around the dispatcher pump are needed for the grid to generate
            // visible rows.
            PumpToLoaded(); // 激活出现才有呈现行（视口虚拟化）
            grid.UpdateLayout();
            string tag = lang == AppLanguage.EnUS ? "英文" : "中文";
            var rows = FindDerived(grid, typeof(DataGridRow)).Cast<DataGridRow>().Where(r => r.ActualHeight > 0).ToList();
            sb.AppendLine($"— 历史页状态列（{tag}）已呈现行 {rows.Count}；资源键 ok=\"{Res("s.HistStatusOk")}\" " +
                          $"fail=\"{Res("s.HistStatusFail")}\"");
            var okVals = new List<string>(); Color? okC = null, failC = null;
            int failIdx = 0;
            foreach (var row in rows)
            {
                var cells = CellsOfRow(row);
                // Rows with fewer than five cells, or no TextBlock in the fifth cell, are skipped.
                // failIdx still advances so that it keeps matching the row position.
                if (cells.Count < 5) { failIdx++; continue; }
                var tb = FindByType(cells[4], typeof(TextBlock)).Cast<TextBlock>().FirstOrDefault();
                if (tb == null) { failIdx++; continue; }
                okVals.Add(tb.Text);
                var fg = SolidColorOr(tb.Foreground, Colors.Black);
                // Seeded data is assumed to mark every fifth row as failed. With 12 rows,
                // positions 0, 5 and 10 set failC and the rest set okC, and each overwrites the
                // previous value.
                if (failIdx % 5 != 0) okC = fg; else failC = fg; // 样本：每 5 行 1 条失败
                failIdx++;
            }
            var wantOk = lang == AppLanguage.EnUS ? "Success" : "成功";
            var wantFail = lang == AppLanguage.EnUS ? "Failed" : "失败";
            Check(bad, $"{tag} 状态列文案取自资源键（应为 \"{wantOk}\"/\"{wantFail}\"，实取样例 [{string.Join(",", okVals.Distinct().Take(4))}]）",
                okVals.Count > 0 && okVals.All(t => t == wantOk || t == wantFail));
            if (lang == AppLanguage.EnUS)
                Check(bad, "英文界面状态列不再出现中文「成功/失败」", okVals.All(t => !t.Contains("成功") && !t.Contains("失败")));
            // Expected colours are read from the live resources, so the check follows the theme
            // that is active.
            Color want_ok = ResourceBrushColor("StatusOkTextBrush"), want_fail = ResourceBrushColor("StatusFailTextBrush");
            Check(bad, $"{tag} 状态列上色与主页修整16 同键（成功 {(okC == null ? "(无量)" : HexRgb(okC.Value))} 期望 {HexRgb(want_ok)}／失败 {(failC == null ? "(无量)" : HexRgb(failC.Value))} 期望 {HexRgb(want_fail)}）",
                okC != null && failC != null && okC == want_ok && failC == want_fail);
        }
        // Restores Chinese after the English pass so that later probes see the default language.
        App.ApplyLanguage(AppLanguage.ZhCN);
        sb.AppendLine("    CSV 导出口径不变：仍写同一字段（导出语言跟界面语言）");
        return bad;
    }

    // ---------- 打印中滚动仍可用：行内控件禁用，表格本体仍可滚 ----------
    // 直采 DataGrid→内层 ScrollViewer→ScrollableHeight→ScrollToVerticalOffset→VerticalOffset。
    private static List<string> ProbeScrollWhileBusy(StringBuilder sb)
    {
        var bad = new List<string>();
        // A unique temp folder per run keeps the generated PDFs apart from earlier runs.
        string dir = Path.Combine(Path.GetTempPath(), "BatchPrintCNV45S-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        var w = new MainWindow();

        // —— 环境：40 行，够高才能滚 ——
        for (int i = 0; i < 40; i++)
            NewRow(w, dir, "可滚动取证" + (i + 1) + ".pdf");
        // A height of 620 is shorter than the other probes use, so that the 40 rows overflow the
        // viewport.
        var root = LayoutAndGetContent(w, 1120, 620);
        var grid = (DataGrid)w.FindName("Grid")!;
        var sv = GridInnerScrollViewer(grid);
        // A value of -1 means no inner ScrollViewer with a positive viewport was found, and the
        // next check fails.
        double hv0 = sv == null ? -1 : sv.ScrollableHeight;
        sb.AppendLine($"— 取证环境：内层 ScrollViewer ScrollableHeight={hv0:0.#}（无窗口渲染下虚拟化只按已生成行估 extent，行数灌 40 也只有这一截；判定看的是「能滚＋偏移真的变」，不是绝对高度）");
        Check(bad, $"V4.5-3 取证环境：确实有可滚高度（ScrollableHeight {hv0:0.#} > 0）", hv0 > 0);

        // Kept as a delegate so that each call walks the tree again, because rows that have been
        // realized change after layout and scrolling.
        Func<List<CheckBox>> rowBoxes = () => RealizedRowCheckBoxes(grid);
        // —— 空闲态：先要有基线（证明这个环境的表格本来是可操作的）——
        sb.AppendLine($"— 空闲态：表格可用={grid.IsEnabled} 行勾选框可用数={rowBoxes().Count(c => c.IsEnabled)}/{rowBoxes().Count}");
        // The idle baseline needs at least one realized checkbox, all of them enabled, and
        // PrintLock showing idle. This shows that later disabled states come from the busy flag.
        Check(bad, "V4.5-3 空闲态：表格可用 + 行内勾选框/输入框/参数按钮都可用",
              grid.IsEnabled && rowBoxes().Count > 0 && rowBoxes().All(c => c.IsEnabled)
              && PrintLock.Instance.Idle && !PrintLock.Instance.Busy);

        // —— 打印态：真实置 Busy=true ——
        w.SetControlsBusyForTest(true);
        w.UpdateLayoutForTest(1120, 620);
        // The scroll viewer is fetched again after the busy relayout, in case the template rebuilt
        // it.
        sv = GridInnerScrollViewer(grid);
        var brows = rowBoxes();
        int cbN = brows.Count, cbOff = brows.Count(c => !c.IsEnabled);
        var tbs = RealizedRowElements<TextBox>(grid); int tbN = tbs.Count, tbOff = tbs.Count(t => !t.IsEnabled);
        var btns = RealizedRowElements<Button>(grid); int bN = btns.Count, bOff = btns.Count(b => !b.IsEnabled);
        var hcb = FindHeaderCheck(root);
        sb.AppendLine($"— 打印态实取：DataGrid IsEnabled={grid.IsEnabled}；行勾选框禁用 {cbOff}/{cbN}；格内输入框禁用 {tbOff}/{tbN}；参数/重试按钮禁用 {bOff}/{bN}；表头全选框可用={(hcb == null ? "(无)" : hcb.IsEnabled.ToString())}；输入框={ElementNameList(tbs)} 按钮={ElementNameList(btns)}");
        Check(bad, "V4.5-3 打印态：DataGrid 本体保持 IsEnabled=true（滚动与选中不受影响）", grid.IsEnabled);
        Check(bad, "V4.5-3 打印态：PrintLock.Busy=true 且 Idle=false（行内控件绑的就是它）",
              PrintLock.Instance.Busy && !PrintLock.Instance.Idle);
        // Every count must be above zero, so an empty row set cannot pass by having nothing to
        // disable.
        Check(bad, $"V4.5-3 打印态：行内四类控件全部禁用（勾选框 {cbOff}/{cbN}、输入框 {tbOff}/{tbN}、按钮 {bOff}/{bN}、表头全选框）",
              cbN > 0 && cbOff == cbN && tbN > 0 && tbOff == tbN && bN > 0 && bOff == bN && hcb != null && !hcb.IsEnabled);

        // —— 打印态里仍能滚 ——
        double ofs0 = sv == null ? -1 : sv.VerticalOffset;
        // Asks for 180 more than the current offset. ScrollViewer applies offset changes during
        // layout, so the value is read only after UpdateLayout.
        sv?.ScrollToVerticalOffset(ofs0 + 180);
        grid.UpdateLayout(); // 让偏移真的变，不是方法返回成功就算过
        double ofs1 = sv == null ? -1 : sv.VerticalOffset;
        sb.AppendLine($"— 打印态真实滚动：VerticalOffset {ofs0:0.#} → {ofs1:0.#}");
        // Passes when the offset grows at all, even if the scroll was clamped short of the full
        // 180.
        Check(bad, $"V4.5-3 打印态：滚动条仍可操作（ScrollToVerticalOffset 之后偏移真的变了 {ofs0:0.#}→{ofs1:0.#}）", ofs1 > ofs0);

        // —— 恢复态：放开后全部还原 ——
        w.SetControlsBusyForTest(false);
        w.UpdateLayoutForTest(1120, 620);
        brows = rowBoxes();
        // The header checkbox is searched for again after the state change, rather than reusing
        // the earlier reference.
        var hcb3 = FindHeaderCheck(root);
        sb.AppendLine($"— 恢复态：行勾选框可用 {brows.Count(c => c.IsEnabled)}/{brows.Count}，表头全选框可用={(hcb3 == null ? "(无)" : hcb3.IsEnabled.ToString())}");
        Check(bad, "V4.5-3 恢复态：行内控件全部还原可用（不是只把表格放开）",
              brows.Count > 0 && brows.All(c => c.IsEnabled) && hcb3 != null && hcb3.IsEnabled
              && PrintLock.Instance.Idle && !PrintLock.Instance.Busy);
        string more = Path.Combine(dir, "打印后新来的.pdf"); BuildSamplePdf(more);
        int before = w.RowTotalForTest;
        // Adding one real file through the window's add path must raise the row total by exactly
        // one, which shows that adding files is not blocked after printing.
        Check(bad, "V4.5-3 恢复后添加收口照常放行（不是把入口焊死）", w.AddFilesForTest(new[] { more }) == before + 1); // 用真实添加入口
        return bad;
    }
}
