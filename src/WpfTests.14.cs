/*
 * Runs three self-test probes against a freshly built MainWindow. Each probe drives the window
 * through test hooks, passes its list f to every Check call and returns that list, and appends
 * readable measurements to the shared StringBuilder. ProbePrintBusyLockdown moves the window from
 * idle to busy, back to idle, then through busy and FinishPrintForTest. At each step it reads
 * which named controls, row controls, settings-page controls, drag-drop and the add-files path are
 * enabled. ProbeProgressCountAndEstimate feeds progress counts and per-file samples and compares
 * the progress text with the s.ProgCount and s.ProgFail templates. ProbeHistoryColumnsAndTooltips
 * opens the history panel at width 960 and checks column widths, tooltip setters (using SetterOf)
 * and header wrapping or clipping in both languages.
 */
using System.IO;
using System.IO.Compression;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;

namespace BatchPrintCN;

public static partial class WpfTests
{
    // ---------------------------------------------------------------
    // 打印中禁用要落到整个待操作界面
    // ---------------------------------------------------------------

    /// <summary>
    /// 五条自检（口径按实机逐项复述）：
    /// (1) 空闲态清单控件全可用、「停止」不可用；
    /// (2) 打印中点名四项 + 其它同类入口全不可用，仅「停止」可用，
    ///     主列表本体可用（锁交互不锁滚动）、拖拽入口收掉；
    /// (3) 整表行内交互控件（参数输入框/表头全选/勾选框）有效态为「不可用」；
    /// (4) 打印中添加收口拒绝任何新文件；
    /// (5) 恢复态与「停止」收尾一条出口：全部控件 / 行内交互 / 拖拽
    ///     都回到可操作（先落一行完成态让停止有东西恢复——没踩到也要确认）。
    /// </summary>
    private static List<string> ProbePrintBusyLockdown(StringBuilder sb)
    {
        var f = new List<string>();
        // A GUID-suffixed folder under the temp path keeps each run's sample PDFs apart from any
        // other run, and every NewRow call below receives it as root.
        string root = Path.Combine(Path.GetTempPath(),
            "BatchPrintCNV44Fix5B-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(root);
        var w = new MainWindow();
        var grid = w.FindName("Grid") as System.Windows.Controls.DataGrid;
        var page = w.Content as System.Windows.FrameworkElement;
        // Only the first row is kept, because its cell text box is searched for later; the second
        // row just gives the grid more than one entry.
        var row = NewRow(w, root, "锁定位甲.pdf");
        NewRow(w, root, "锁定位乙.pdf");
        // Every state change below is followed by a layout pass at this same 1120 x 660 size, so
        // the enabled states are read from a laid-out window.
        w.UpdateLayoutForTest(1120, 660);

        // Returns null for a missing name or a non-FrameworkElement, and every condition tests for
        // null first, so an absent control is skipped rather than counted as wrong.
        Func<string, System.Windows.FrameworkElement?> byName =
            n => w.FindName(n) as System.Windows.FrameworkElement;

        // BtnStop is left out because it should be disabled while idle. The count of 9 is also
        // asserted, so any change to PrintLockControlNames fails this check until the number is
        // updated.
        var bad = PrintLockControlNames.Where(n => n != "BtnStop" &&
            byName(n) != null && !byName(n)!.IsEnabled).ToList();
        Check(f, "修整19 空闲态清单控件全可用（异常项=" + string.Join(",", bad) + "）",
            bad.Count == 0 && PrintLockControlNames.Length == 9);
        Check(f, "修整19 空闲态「停止」不可用（打印中才放开）",
            byName("BtnStop") != null && !byName("BtnStop")!.IsEnabled);

        w.SetControlsBusyForTest(true);
        w.UpdateLayoutForTest(1120, 660);
        // Collects every named control except BtnStop that is still enabled after entering busy;
        // an empty list is the pass condition.
        var stillOn = PrintLockControlNames.Where(n => n != "BtnStop" &&
            byName(n) != null && byName(n)!.IsEnabled).ToList();
        Check(f, "修整19 打印中点名+同类入口全部禁用（漏网=" + string.Join(",", stillOn) + "）",
            stillOn.Count == 0);
        Check(f, "修整19 打印中「停止」保持可用",
            byName("BtnStop") != null && byName("BtnStop")!.IsEnabled);
        // The grid itself must stay enabled while busy; only its row-level controls are locked.
        Check(f, "修整19 打印中主列表本体保持可用（V4.5-3 改口径：锁交互不锁滚动，见 V45一批按钮字色与锁定位移定位.txt）",
            grid!.IsEnabled);
        // Both flags are read so that a Busy/Idle pair left out of step is caught, not just one of
        // them.
        Check(f, "修整19 打印中整表四类行内交互控件不可用（勾选项改为随 PrintLock 逐个锁）",
            PrintLock.Instance.Busy && !PrintLock.Instance.Idle);

        // These three lookups search the visual tree under page; a null result fails the check
        // just as an enabled control would.
        var input = FindTextBoxInCell(page, row, grid);
        var editBtn = FindRowEditButton(page);
        var hdr = FindHeaderCheck(page);
        Check(f, "修整19 行内输入框/参数按钮/表头全选在打印中确实不可用（IsEnabled 有效态）",
            input != null && !input.IsEnabled &&
            editBtn != null && !editBtn.IsEnabled &&
            hdr != null && !hdr.IsEnabled);

        Check(f, "修整19 打印中拖拽入口关掉（AllowDrop=false）", !w.AllowDrop);

        // The file is actually written to disk, so a refusal here can only come from the busy
        // state.
        string extra = Path.Combine(root, "打印中新来的.pdf");
        BuildSamplePdf(extra, 2);
        // AddFilesForTest's result is compared with the row total taken beforehand. While busy it
        // must equal before; after busy ends, the same file must give before + 1.
        int before = w.RowTotalForTest;
        Check(f, "修整19 添加收口在打印中拒绝新文件（按钮/拖拽/Ctrl+V 三条路共用这一道）",
            w.AddFilesForTest(new[] { extra }) == before);

        // If PageSettings is null, both pbox and pBtn stay null, which fails the busy check and
        // the recovered check alike.
        var page5 = w.PageSettings;
        var pbox = page5 == null ? null :
            page5.FindName("PrinterBox2") as System.Windows.FrameworkElement;
        var pBtn = page5 == null ? null :
            page5.FindName("BtnOpenPrinterProps") as System.Windows.FrameworkElement;
        Check(f, "修整19 设置页 F15 两处入口同步禁用（打印机下拉/打开打印机属性）",
            pbox != null && pBtn != null && !pbox.IsEnabled && !pBtn.IsEnabled);

        w.SetControlsBusyForTest(false);
        w.UpdateLayoutForTest(1120, 660);
        // BtnStart is checked separately by name. BtnStop is excluded because after recovery it
        // must be disabled again, which the next check confirms.
        var ok = PrintLockControlNames.Where(n => !(n == "BtnStart" || n == "BtnStop") &&
            byName(n) != null && !byName(n)!.IsEnabled).ToList();
        Check(f, "修整19 恢复态清单控件全可用（异常项=" + string.Join(",", ok) + "）",
            ok.Count == 0 && byName("BtnStart") != null && byName("BtnStart")!.IsEnabled);
        Check(f, "修整19 恢复态「停止」回到灰着（不是只把锁放开忘了关）",
            byName("BtnStop") != null && !byName("BtnStop")!.IsEnabled);
        Check(f, "修整19 恢复后拖拽入口打开", w.AllowDrop);
        Check(f, "修整19 恢复后设置页两处入口可用",
            pbox != null && pbox.IsEnabled && pBtn != null && pBtn.IsEnabled);
        Check(f, "修整19 恢复后添加收口照常放行（不是把入口焊死）",
            w.AddFilesForTest(new[] { extra }) == before + 1);

        // 恢复态口径之外再走一次「停止/异常收尾」：先落一行完成态，然后重进打印中再收尾。
        w.SetControlsBusyForTest(true);
        var rows = w.RowsForTest;
        // The result reports zero succeeded, zero failed and the first row's job as remaining, so
        // the finish path has a row to hand back.
        w.FinishPrintForTest(new PrintRunResult
        {
            Ok = 0, Fail = 0, Remaining = new List<PrintJob> { rows[0].Job },
        });
        w.UpdateLayoutForTest(1120, 660);
        // The condition is inverted per name: BtnStop counts as wrong while still enabled, and
        // every other name counts as wrong while disabled. PrintBusyForTest must also be false.
        var stillLocked = PrintLockControlNames.Where(n => n == "BtnStop"
            ? byName(n) != null && byName(n)!.IsEnabled
            : byName(n) != null && !byName(n)!.IsEnabled).ToList();
        Check(f, "修整19 停止/异常收尾（FinishPrint 同一出口）后全部恢复（异常项=" + string.Join(",", stillLocked) + "）",
            stillLocked.Count == 0 && !w.PrintBusyForTest);

        // Writes the full lock list into the report so the covered controls can be read without
        // the check messages.
        sb.AppendLine("打印中禁用清单（点名四项＋同类入口）：" +
            string.Join("、", PrintLockControlNames) +
            "；另整表 IsEnabled=false 覆盖行内输入/勾选/表头全选/参数「修改」/重试，" +
            "设置页 PrinterBox2+BtnOpenPrinterProps，窗口 AllowDrop，AddFiles 收口拒绝。");
        return f;
    }

    /// <summary>
    /// 两条：
    /// (a) 计数分子「第 X 个 / 共 N 个」含停止前已完成；
    /// (b) 剩余预估：样本 ≥2 且方差不过大才显示；
    ///     一条失败后失败段出现且用状态红。
    /// </summary>
    private static List<string> ProbeProgressCountAndEstimate(StringBuilder sb)
    {
        var f = new List<string>();
        // Sets the language before the window is built, so the progress text and the Res templates
        // below come from the same language.
        App.ApplyLanguage(AppLanguage.ZhCN);
        string root = Path.Combine(Path.GetTempPath(),
            "BatchPrintCNV44Fix5P-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(root);
        var w = new MainWindow();
        for (int i = 0; i < 6; i++) NewRow(w, root, "进度甲" + (i + 1) + ".pdf");
        var rows = w.RowsForTest;
        w.UpdateLayoutForTest(1120, 660);

        // (a) 设文字重渲染（此方式不触发计时，文本稳定可量）。
        w.SetProgressForTest(10, 0, 0);
        // SetProgressForTest takes total, base and done. The expected numerator is base + done +
        // 1, the file now running: (10,0,0) gives 1, (10,0,3) gives 4 and (10,4,3) gives 8, each
        // over 10.
        string noBase = w.ProgressTextForTest;
        w.SetProgressForTest(10, 0, 3);
        string third = w.ProgressTextForTest;
        w.SetProgressForTest(10, 4, 3);  // 基线 4 + 本轮 3 = 第 8 个
        string withBase = w.ProgressTextForTest;
        sb.AppendLine("计数文本：N=10 done=0 → \"" + noBase + "\"；done=3 → \"" + third +
            "\"；基线4+本轮3 → \"" + withBase + "\"");
        // Builds each expected string by filling {0} and {1} in the s.ProgCount template, so the
        // check follows the resource wording rather than a hard-coded sentence.
        Check(f, "修整20a 计数「第 X / N 个」分子含停止前已完成（基线4+本轮3 → 第 8 / 10）",
            noBase == Res("s.ProgCount").Replace("{0}", "1").Replace("{1}", "10") &&
            third == Res("s.ProgCount").Replace("{0}", "4").Replace("{1}", "10") &&
            withBase == Res("s.ProgCount").Replace("{0}", "8").Replace("{1}", "10"));

        // (b) 预估触发条件：样本≥2 且方差不过大。
        const string tilde = "≈";
        // The presence of ≈ is the marker for an estimate; withBase was read before any sample
        // existed.
        Check(f, "修整20b 样本不足（0/1 个）不显示预估", !withBase.Contains(tilde));

        w.AddFileSampleForTest(6);
        Check(f, "修整20b 只有 1 个样本仍不显示预估", !w.ProgressTextForTest.Contains(tilde));
        // With samples 6 and 7 and the last call at total 10, base 4 and done 3, three files
        // remain; these two close values should produce the estimate.
        w.AddFileSampleForTest(7);
        string predEarly = w.ProgressTextForTest;
        sb.AppendLine("样本[6,7] 剩余 3 → \"" + predEarly + "\"");
        Check(f, "修整20b 样本 ≥2 且一致 → 显示预估（" + predEarly + "）",
            predEarly.Contains(tilde) && predEarly.Contains("预计剩余"));

        // The reset clears the earlier samples, so only 1 and 90 are present and their spread
        // alone decides whether an estimate appears.
        w.ResetFileSamplesForTest();
        w.AddFileSampleForTest(1);
        w.AddFileSampleForTest(90);
        string predVar = w.ProgressTextForTest;
        sb.AppendLine("样本[1,90]（方差过大）→ \"" + predVar + "\"");
        Check(f, "修整20b 方差过大不显示预估（宁缺勿错）", !predVar.Contains(tilde));

        // 一条失败 → 失败段 + 红色。
        w.ResetFileSamplesForTest();
        w.AddFileSampleForTest(5);
        w.AddFileSampleForTest(5);
        w.PrintProgressForTest(new PrintProgress
        {
            Stage = PrintStage.Failed,
            FileName = rows[0].Name,
            Reason = "test"
        });
        string withFail = w.ProgressTextForTest;
        // Formats the fail colour as #RRGGBB, or as the placeholder text when no colour is set.
        sb.AppendLine("一条失败后 → \"" + withFail + "\" 失败段字色=" +
            (w.ProgressFailColorForTest is { } fc
                ? "#" + fc.R.ToString("X2") + fc.G.ToString("X2") + fc.B.ToString("X2")
                : "(未上色)"));
        // The expected colour comes from SolidColorOr applied to the StatusFailTextBrush resource,
        // with Black as the fallback, and is compared with ProgressFailColorForTest.
        Check(f, "修整20a 失败数>0 追加「失败 Z」且用状态红（Run 自身上色，非继承）",
            withFail.Contains(Res("s.ProgFail").Replace("{0}", "1")) &&
            w.ProgressFailColorForTest.HasValue &&
            w.ProgressFailColorForTest!.Value ==
                SolidColorOr(System.Windows.Application.Current.TryFindResource(
                    "StatusFailTextBrush") as System.Windows.Media.Brush,
                    System.Windows.Media.Colors.Black));

        // 轮次一结束（N 归零）计数清空。
        w.SetProgressForTest(0, 0, 0);
        // After total 0, both null and empty text count as cleared.
        Check(f, "修整20 一轮结束（N 归零）计数文本清空", string.IsNullOrEmpty(w.ProgressTextForTest));
        return f;
    }

    /// <summary>
    /// 历史页会截断的文本列挂气泡，气泡参数与主页 CellTextName 逐项同值；
    /// 历史页最小窗 960 下固定列合计 + 文件名保底不超内层可视而不横滚；
    /// 时间列 134 够显 yyyy-MM-dd HH:mm；中英文列头都单行且不被裁。
    /// </summary>
    private static List<string> ProbeHistoryColumnsAndTooltips(StringBuilder sb)
    {
        var f = new List<string>();
        // The header loop below switches to EnUS, so Chinese is set here and set again once that
        // loop ends.
        App.ApplyLanguage(AppLanguage.ZhCN);
        var w = new MainWindow();
        w.ShowPanelForTest("history");
        w.UpdateLayoutForTest(960, 660);
        var page = w.Content as System.Windows.FrameworkElement;
        var hp = FindByType(page, typeof(HistoryPage)).Cast<HistoryPage>().FirstOrDefault();
        var grid = hp == null ? null :
            hp.FindName("Grid") as System.Windows.Controls.DataGrid;
        // Every later check needs the grid, so a missing grid ends the probe with this single
        // failure.
        if (grid == null) { f.Add("修整21 最小窗 960 里取不到历史页表格"); return f; }

        var cols = grid.Columns.ToList();
        // ColName is excluded because it is the star column, and its Width.Value would not be a
        // pixel width; it enters the sum only through MinWidth.
        var fixedCols = cols.Where(c => c != hp!.ColName).ToList();
        double fixedSum = fixedCols.Sum(c => c.Width.Value);
        // Worst case: the fixed columns plus ColName.MinWidth must not exceed 694.4.
        double budget = 694.4;
        var textStyle = System.Windows.Application.Current.TryFindResource("CellTextTip") as System.Windows.Style;
        var plainStyle = System.Windows.Application.Current.TryFindResource("CellText") as System.Windows.Style;
        // Columns are matched to styles by reference to the resource instances, so a copied style
        // with the same setters would not count.
        var textCols = cols.Where(c => c is System.Windows.Controls.DataGridTextColumn tc &&
            ReferenceEquals(tc.ElementStyle, textStyle)).ToList();
        // ColPages and ColCopies must not carry the tooltip style, so this list has to be empty.
        var numCols = cols.Where(c => (ReferenceEquals(c, hp!.ColPages) ||
            ReferenceEquals(c, hp!.ColCopies)) &&
            c is System.Windows.Controls.DataGridTextColumn tc &&
            ReferenceEquals(tc.ElementStyle, textStyle)).ToList();
        sb.AppendLine("— 历史页列宽：列数=" + cols.Count + " 固定列合计=" + fixedSum.ToString("0.#") +
            " 文件名保底=" + hp!.ColName!.MinWidth.ToString("0.#") +
            " → 最坏合计 " + (fixedSum + hp!.ColName!.MinWidth).ToString("0.#") +
            "（预算 " + budget + "）");
        sb.AppendLine("    各列：" + string.Join(" | ", cols.Select(c =>
            ColumnHeaderText(c) + "=" + (ReferenceEquals(c, hp!.ColName) ? "*" : c.Width.Value.ToString("0.#")))));
        Check(f, "修整21a 历史页固定列合计 + 文件名保底 ≤ 960 档内层可视（" +
            (fixedSum + hp!.ColName!.MinWidth).ToString("0.#") +
            " ≤ " + budget + "）", fixedSum + hp.ColName!.MinWidth <= budget);
        Check(f, "修整21a 挂气泡的五列都是 DataGridTextColumn（数字列走 CellText）",
            cols.All(c => c is System.Windows.Controls.DataGridTextColumn));
        Check(f, "修整21b 会截断的文本列五列都挂 CellTextTip（实挂 " + textCols.Count + "）",
            textCols.Count >= 5);
        Check(f, "修整21b 数字列（页数/份数）仍走 CellText 不加气泡",
            cols.Count(c => c is System.Windows.Controls.DataGridTextColumn tc &&
                ReferenceEquals(tc.ElementStyle, plainStyle)) >= 2 && numCols.Count == 0);

        // The tooltip checks run only when at least one column uses CellTextTip.
        if (textCols.FirstOrDefault() != null)
        {
            // A throwaway TextBlock takes the style so the ToolTipService attached values can be
            // read back: 1000 ms delay, Right placement, vertical offset 14 and BetweenShowDelay
            // 0.
            var probe = new System.Windows.Controls.TextBlock { Style = textStyle! };
            sb.AppendLine("    气泡参数：延迟=" + System.Windows.Controls.ToolTipService.GetInitialShowDelay(probe) +
                " 位置=" + System.Windows.Controls.ToolTipService.GetPlacement(probe) +
                " 下压=" + System.Windows.Controls.ToolTipService.GetVerticalOffset(probe) +
                " Between=" + System.Windows.Controls.ToolTipService.GetBetweenShowDelay(probe));
            Check(f, "修整21b 气泡口径与主页 CellTextName 一致（1 秒 / Right + 下压 14 / Between 0）",
                System.Windows.Controls.ToolTipService.GetInitialShowDelay(probe) == 1000 &&
                System.Windows.Controls.ToolTipService.GetPlacement(probe) ==
                    System.Windows.Controls.Primitives.PlacementMode.Right &&
                System.Windows.Controls.ToolTipService.GetVerticalOffset(probe) == 14 &&
                System.Windows.Controls.ToolTipService.GetBetweenShowDelay(probe) == 0);
            Check(f, "修整21b 气泡内容绑自身 Text（一份样式管所有列）",
                textStyle!.Setters.Cast<System.Windows.Setter>().Any(x =>
                    x.Property == System.Windows.Controls.TextBlock.ToolTipProperty &&
                    x.Value is System.Windows.Data.Binding b && b.Path?.Path == "Text"));

            var nameStyle = System.Windows.Application.Current.TryFindResource("CellTextName") as System.Windows.Style;
            var nameToolTip = nameStyle == null ? null :
                nameStyle.Setters.Cast<System.Windows.Setter>()
                    .FirstOrDefault(x => x.Property == System.Windows.Controls.TextBlock.ToolTipProperty)
                    ?.Value as System.Windows.Data.Binding;
            // Setter values are compared with Equals. A property that neither style sets compares
            // null with null and counts as matching.
            var mismatches = new[] {
                    System.Windows.Controls.ToolTipService.InitialShowDelayProperty,
                    System.Windows.Controls.ToolTipService.BetweenShowDelayProperty,
                    System.Windows.Controls.ToolTipService.PlacementProperty,
                    System.Windows.Controls.ToolTipService.VerticalOffsetProperty
                }.Where(p => !Equals(
                    SetterOf(nameStyle, p)?.Value,
                    SetterOf(textStyle, p)?.Value))
                .Select(p => p.Name).ToList();
            // The main-page tooltip must bind to Name, and no mismatched property may remain.
            Check(f, "修整21b 主页 CellTextName 气泡在位，历史页气泡参数与主页逐项同值（主页 ToolTip 绑定=" +
                (nameToolTip == null ? "无" : nameToolTip.Path.Path) +
                "，不同项=" + string.Join("，", mismatches) + "）",
                nameToolTip != null && nameToolTip.Path.Path == "Name" && mismatches.Count == 0);
        }
        // timeNat is -1 when no column is 134 wide, which fails the check below because it also
        // needs timeNat > 0.
        double timeNat = cols.FirstOrDefault(c => c.Width.Value == 134)
            == null ? -1 : MeasureTextWidth(grid, "2026-09-23 12:34", false);
        sb.AppendLine("    时间列实测文本宽（" + (timeNat < 0 ? "列宽不是 134" : "2026-09-23 12:34") + "）=" +
            timeNat.ToString("0.#") + " + 单元格内边距 12 = " + (timeNat + 12).ToString("0.#") + " ≤ 134 ?");
        Check(f, "修整21a 时间列 134 够显 yyyy-MM-dd HH:mm（文本 " + timeNat.ToString("0.#") +
            "+内边距 12 ≤ 134）", timeNat > 0 && timeNat + 12 <= 134);

        // Reported only: each fixed header needs bold text + 16 + 12, plus 30 when its StackPanel
        // holds a Button, and the largest need is kept.
        double worstOverBy = -1;
        string worstCol = "";
        foreach (var wc in fixedCols)
        {
            var hdr = ColumnHeaderText(wc);
            // Skips the placeholder text for headers that are not yet built, and empty headers.
            if (hdr == "(表头未实例化)" || hdr.Length == 0) continue;
            double hdrW = MeasureTextWidth(grid, hdr, bold: true) + 16 + 12;
            bool sortable = wc.Header is System.Windows.Controls.StackPanel sp &&
                sp.Children.OfType<System.Windows.Controls.Button>().Any();
            double need = hdrW + (sortable ? 30 : 0);
            if (need > worstOverBy) { worstOverBy = need; worstCol = hdr + "=" + wc.Width.Value.ToString("0.#"); }
        }
        sb.AppendLine("    列头最吃紧的一列（加粗文本 + 列头内边距 16 + ⇅ 约 12，打印机列另算漏斗 30）：" +
            worstCol + " 需 " + worstOverBy.ToString("0.#"));

        // 中英文两档各量一次：列头都必须单行、不被裁。
        foreach (var lang in new[] { AppLanguage.ZhCN, AppLanguage.EnUS })
        {
            App.ApplyLanguage(lang);
            w.UpdateLayoutForTest(960, 660);
            // A TextBlock taller than 30 is treated as wrapped; Take(4) limits how many appear in
            // the message.
            var wrapped = FindByType(grid, typeof(System.Windows.Controls.TextBlock))
                .Cast<System.Windows.Controls.TextBlock>()
                .Where(t => t.ActualWidth > 0).ToList()
                .Where(t => t.ActualHeight > 30).Select(t => t.Text).Take(4).ToList();
            Check(f, "修整21a " + (lang == AppLanguage.ZhCN ? "中文" : "英文") + "列头压窄后仍单行（折行项=" +
                string.Join("，", wrapped) + "）", wrapped.Count == 0);
            // 直量「列头是否被裁」：列头内 StackPanel 各元素 DesiredSize.Width 之和
            // 大于列头可视宽，即有内容被剪切或叠字。
            var headers = FindDerived(grid, typeof(System.Windows.Controls.Primitives.DataGridColumnHeader))
                .Cast<System.Windows.Controls.Primitives.DataGridColumnHeader>()
                .Where(c => c.ActualWidth > 0)
                .ToList();
            var cutHeaders = new List<string>();
            foreach (var hdr in headers)
            {
                if (hdr.Content is not System.Windows.Controls.StackPanel sp) continue;
                var label = sp.Children.OfType<System.Windows.Controls.TextBlock>().FirstOrDefault();
                double contentW = sp.Children.OfType<System.Windows.FrameworkElement>().Sum(e => e.DesiredSize.Width);
                if (label == null) continue;
                // The 0.5 margin absorbs rounding. For a header 100 wide, 84 is available, so
                // content of 84.4 passes and 84.6 is reported.
                if (contentW > hdr.ActualWidth - 16.0 + 0.5)   // 16 为列头内边距
                    cutHeaders.Add("\"" + label.Text + "\"需" + contentW.ToString("0.#") +
                        "/有" + (hdr.ActualWidth - 16).ToString("0.#"));
            }
            // At least 7 visible headers are required, so an empty search cannot pass.
            Check(f, "修整21a " + (lang == AppLanguage.ZhCN ? "中文" : "英文") +
                "列头（含 ⇅ 与漏斗）在 960 档不被裁（被裁项=" + string.Join("，", cutHeaders) +
                "，量得列头 " + headers.Count + " 个）",
                headers.Count >= 7 && cutHeaders.Count == 0);
        }
        App.ApplyLanguage(AppLanguage.ZhCN);

        // The order is seed 40 rows, lay out, request star fill, pump, lay out again, so the
        // widths measured next reflect all of these steps.
        int seeded = hp!.SeedRowsForTest(40);
        w.UpdateLayoutForTest(960, 660);
        hp.RequestStarFill();
        w.UpdateLayoutForTest(960, 660);
        PumpToLoaded();
        w.UpdateLayoutForTest(960, 660);
        int rowsGen = FindDerived(grid, typeof(System.Windows.Controls.DataGridRow))
            .Cast<System.Windows.Controls.DataGridRow>().Count(r => r.ActualWidth > 0);
        // The widest ScrollViewer is taken as the grid's inner one; a vertical bar is reported
        // when its ScrollableHeight is over 0.5.
        var innerSV = FindDerived(grid, typeof(System.Windows.Controls.ScrollViewer))
            .Cast<System.Windows.Controls.ScrollViewer>().OrderByDescending(s => s.ActualWidth).FirstOrDefault();
        // Also returns the summed column width and the inner viewport width through out parameters
        // for the report line.
        double scrollR = GridScrollableWidth(grid, out double sumFixed, out double viewInner);
        sb.AppendLine("— 历史页布局实测（灌 " + seeded + " 行 / 已生成行 " + rowsGen +
            "，纵向滚动条=" + (innerSV != null && innerSV.ScrollableHeight > 0.5 ? "占位" : "未占位") +
            "）：列合计 " + sumFixed.ToString("0.#") + " / 内层可视 " + viewInner.ToString("0.#") +
            " → ScrollableWidth=" + scrollR.ToString("0.#") + "；文件名列实得 " +
            hp.ColName!.ActualWidth.ToString("0.#"));
        // A tolerance of 0.5 allows for layout rounding while still failing on real horizontal
        // scrolling.
        Check(f, "修整21a 历史页最小窗 960 + 长列表实测不滚（ScrollableWidth=" +
            scrollR.ToString("0.#") + "，内层可视 " + viewInner.ToString("0.#") + "）", scrollR <= 0.5);
        // 119.5 gives the 120 minimum a half-pixel margin for rounding.
        Check(f, "修整21a 文件名星号列实得宽度 ≥ 保底 120（实得 " +
            hp.ColName!.ActualWidth.ToString("0.#") + "）",
            hp.ColName!.ActualWidth >= 119.5);
        return f;
    }

    /// <summary>从样式里取出指定属性的 Setter（样式为空或没有该属性时返回 null）。</summary>
    private static System.Windows.Setter? SetterOf(System.Windows.Style? s, System.Windows.DependencyProperty p) =>
        s == null ? null : s.Setters.Cast<System.Windows.Setter>()
            .FirstOrDefault(x => Equals(x.Property, p));
}
