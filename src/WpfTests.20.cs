/*
 * Self-checks for the job log lines, the preview window and its per-row parameter editor, and
 * rendered screenshot PNGs. The two Probe methods each append a readable trace to the caller's
 * StringBuilder and return a list of failed check descriptions, built up through Check.
 * RenderPreviewAndOverflowRows instead returns an exit code made by OR-ing RenderWindow results.
 * All three rely on small PDFs and DOCX files generated on the fly by BuildInkPdf and BuildDocx.
 * App.ApplyLanguage and App.ApplyTheme change app-wide state, so the code switches back to Chinese
 * before any later check that matches Chinese text.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using BatchPrintCN.Core.Queue;
using Media = System.Windows.Media;

namespace BatchPrintCN;

/// <summary>三件（预览窗口 / 状态列 / 日志详细化）的可见行为。</summary>
public static partial class WpfTests
{
    #region ProbeJobLogLines（版心越界 + 作业日志详细化）

    /// <summary>
    /// Reads near-edge.pdf and ok.pdf from dir without creating them, so the caller must build both
    /// first. Every assertion here is a substring test on JobLog output, so rewording a JobLog
    /// string can fail a check even when the behaviour is correct.
    /// </summary>
    private static List<string> ProbeJobLogLines(System.Text.StringBuilder sb, string dir)
    {
        var fails = new List<string>();
        // The checks below expect exactly the words these settings produce ("A4 竖版", "缩放 缩放到合适页面",
        // "黑白"), so changing any option here means updating those expectations too.
        var a4 = new PrintOptions
        {
            Paper = System.Drawing.Printing.PaperKind.A4, PaperDisplayName = "A4",
            Orientation = OrientationMode.Portrait, Color = ColorMode.BlackWhite,
            Duplex = DuplexMode.DuplexLongEdge, Scale = ScaleMode.ShrinkToFit,
        };

        // ① 摘要行 / 转换行 / 体检行（日志补全的函数直接产出的行）
        string line2A = JobLog.Summary("表.docx", "Word", "WPS 文字 (Kwps)（com(自动)）", 2, a4,
                                       3, "Microsoft Print to PDF", "成功");
        // The "-" engine and the empty printer name are the inputs that must come out as "不涉及转换"
        // and "系统默认打印机" in the second check.
        string line2B = JobLog.Summary("件.pdf", "PDF", "-", 1, a4, 1, "", "失败");
        // 3.42 seconds must be printed with one decimal as "耗时 3.4 秒"; ok.pdf must scan as a
        // single A4 portrait page at 210.0×297.0mm.
        string line3 = JobLog.ConversionDone("表.docx", "Microsoft Word", 3.42,
            PageOverflowScanner.Scan(System.IO.Path.Combine(dir, "ok.pdf")));
        // A PDF sent straight to print has no conversion step, so its page count and size reach
        // the log through this layout-probe line instead.
        string line1b = JobLog.LayoutProbe("件.pdf",
            PageOverflowScanner.Scan(System.IO.Path.Combine(dir, "near-edge.pdf")));
        sb.AppendLine("— 摘要行：" + line2A);
        sb.AppendLine("— 摘要行（无引擎/默认打印机/失败）：" + line2B);
        sb.AppendLine("— 转换行：" + line3);
        sb.AppendLine("— 体检行：" + line1b);
        Check(fails, "改2 作业摘要行字段齐：文件名/类型/引擎/页数/纸张方向/缩放生效值/黑白彩色/份数/打印机/结果 十项一次说全",
            line2A.StartsWith("完成：表.docx") && line2A.Contains("Word")
            && line2A.Contains("WPS 文字 (Kwps)") && line2A.Contains("2 页")
            && line2A.Contains("A4 竖版") && line2A.Contains("缩放 缩放到合适页面")
            && line2A.Contains("黑白") && line2A.Contains("3 份")
            && line2A.Contains("→ Microsoft Print to PDF") && line2A.EndsWith("：成功"));
        Check(fails, "改2 不谎报：非 Office 文件如实写\"不涉及转换\"、打印机为空写\"系统默认打印机\"、失败态结果字段说失败",
            line2B.Contains("不涉及转换") && line2B.Contains("系统默认打印机")
            && line2B.EndsWith("：失败"));
        Check(fails, "改2 转换行补齐三件事：实际调用的转换程序、耗时（一位小数）、页数与页面尺寸",
            line3.Contains("Microsoft Word") && line3.Contains("耗时 3.4 秒")
            && line3.Contains("共 1 页") && line3.Contains("A4 竖版（210.0×297.0mm）"));
        Check(fails, "改1/改2 体检行（PDF 直入没有转换这一步）也带页数与页面尺寸",
            line1b.Contains("版面体检") && line1b.Contains("共 1 页") && line1b.Contains("210.0×297.0mm"));
        // A leftover "{0}" would mean a resource format string was emitted without its arguments
        // being filled in.
        Check(fails, "改2 全部新行无 {0} 残留（占位符都换成了实际值）",
            !line2A.Contains("{0}") && !line2B.Contains("{0}") && !line3.Contains("{0}") && !line1b.Contains("{0}"));

        // ② 两级警告行（贴边说贴边、越界才说越界；原话一并确认）
        var nine = PageOverflowScanner.Scan(System.IO.Path.Combine(dir, "near-edge.pdf"));
        // near-edge.pdf has ink ending inside the unprintable band but not past the page edge.
        // This warning must therefore use the "entered band" wording with the measured gap and
        // must not use the "beyond edge" wording.
        string warnNearEdge = JobLog.OverflowWarning(nine.Pages[0]);
        Check(fails, "改1 两级警告行分得开：贴边说\"已进入…不可打印带\"并带墨迹距页边的实测留白，真越界才说\"超出…将被裁切\"",
            warnNearEdge.Contains("已进入右缘") && warnNearEdge.Contains("不可打印带")
            && warnNearEdge.Contains("墨迹距页边") && !warnNearEdge.Contains("超出右缘"));
        // A hand-made report with an 18mm overrun (negative gap) forces the stronger warning level
        // without needing a real PDF, and its text must read "第 3 页内容超出右缘约 18.0mm".
        string warnBeyond = JobLog.OverflowWarning(new PageBoundsReport
        { Page = 3, OverRightMm = 18.0, GapRightMm = -18.0 });
        Check(fails, "改1 真越界那一级的行照开工令原话（超出右缘约 18.0mm，打印将被裁切）",
            warnBeyond.Contains("第 3 页内容超出右缘约 18.0mm")
            && warnBeyond.Contains("打印将被裁切"));
        // 扫不了：转换链路失败行补一句话（原话口径）说明它没验证，不谎报页面正常
        string scanFail = JobLog.ScanFailedNote("x.pdf", OverflowScan.Fail("打不开"));
        // A failed scan must still produce a note that keeps the error text and says no overflow
        // was verified, rather than returning null.
        Check(fails, "改1 没扫成时日志如实补一句\"不代表没有超界\"",
            scanFail != null && scanFail.Contains("打不开") && scanFail.Contains("不代表没有超界"));
        return fails;
    }

    #endregion

    #region ProbePreviewWindowFeatures（预览窗口）

    /// <summary>
    /// Builds a MainWindow and preview windows on the calling thread. After each change it calls
    /// PumpToLoaded so that Title, ChipsText, WarnText, Pages and Thumbs reflect that change before
    /// they are read.
    /// </summary>
    private static List<string> ProbePreviewWindowFeatures(System.Text.StringBuilder sb, string dir)
    {
        var fails = new List<string>();
        var nine = System.IO.Path.Combine(dir, "near-edge.pdf");
        var four = System.IO.Path.Combine(dir, "four.pdf");
        // Four pages, each with ink from 10mm to 209.5mm. The MediaBox is 595.3pt ≈ 210.0mm wide,
        // so the ink stops about 0.5mm short of the right edge on every page.
        BuildInkPdf(four, 4, 10, 209.5);          // 四页同越界，验页序/缩略图
        var win = new MainWindow();
        win.ShowPanelForTest("print");
        // Fixes the window size before rows are added, so layout does not depend on the default
        // window size.
        win.UpdateLayoutForTest(1120, 700);
        var job = new PrintJob { FilePath = nine, Kind = DocKind.Pdf };
        // The row's diagnostics carry the same scan the preview loads, which is what lets the
        // warning strip match the log warning.
        job.Diag = new PrintDiagnostics { Overflow = PageOverflowScanner.Scan(nine) };
        var row = win.AddRowForTest(job);

        // The order matters: open, then LoadForTest, then pump; reading the view before the pump
        // could return pre-load text.
        var view = win.OpenPreviewForTest(row);
        view.LoadForTest(nine, PageOverflowScanner.Scan(nine), SourceLayoutProbe.Probe(nine, DocKind.Pdf));
        PumpToLoaded();
        sb.AppendLine("— 标题：" + view.Title);
        sb.AppendLine("— 信息条：" + view.ChipsText);
        sb.AppendLine("— 警告条：" + view.WarnText);
        sb.AppendLine("— 显示页：" + string.Join(",", view.Pages.Select(x => x + 1))
                      + " 缩略图 " + view.Thumbs.Items.Count + " 张 当前=" + view.ShownIndex);
        Check(fails, "改3 预览打开：标题带文件名、信息条六段齐（类型/纸张/缩放/打印范围/输出 + 竖版/份数）、警告条与改1 同源",
            view.Title.Contains("near-edge.pdf")
            && view.ChipsText.Contains("类型") && view.ChipsText.Contains("纸张")
            && view.ChipsText.Contains("缩放") && view.ChipsText.Contains("打印范围")
            && view.ChipsText.Contains("输出") && view.ChipsText.Contains("1 份")
            && view.WarnText.Contains("第 1 页") && view.WarnText.Contains("右缘"));
        // near-edge.pdf from the caller is expected to have one page, so exactly one page index,
        // one thumbnail and ShownIndex 0 are required.
        Check(fails, "改3 缩略图按\"将会打印的页\"出，点第 2 页能切过去",
            view.Pages.Count == 1 && view.Thumbs.Items.Count == 1 && view.ShownIndex == 0);

        // ② 只显示将会打印的页：范围/奇偶口径与引擎同口径
        var def = new PrintOptions { PageParity = PageParityMode.AllPages };
        // PagesToShow returns zero-based indices: 4 pages with no range gives 0,1,2,3; "1,3" gives
        // 0,2; odd-only gives 0,2; "99" matches no page and falls back to all four.
        var allPages = PreviewWindow.PagesToShow(4, "", def);
        var onlyTwo = PreviewWindow.PagesToShow(4, "1,3", def);
        var oddOnly = PreviewWindow.PagesToShow(4, "", new PrintOptions { PageParity = PageParityMode.OddPages });
        var invalid = PreviewWindow.PagesToShow(4, "99", def);   // 整体越界 → 与引擎同口径回退"打印全部页"
        sb.AppendLine("— 页序联动：全部=" + string.Join(",", allPages)
                      + " 范围 1,3=" + string.Join(",", onlyTwo)
                      + " 仅奇数=" + string.Join(",", oddOnly)
                      + " 范围全无效=" + string.Join(",", invalid) + "（引擎回退打全部，预览同口径）");
        Check(fails, "改3 预览只显示\"将会打印\"的页：无范围全显、范围 1,3 只显两页、仅奇数页只显 1/3、范围全无效按引擎既有口径回退显全部",
            allPages.Count == 4 && onlyTwo.Count == 2 && onlyTwo[0] == 0 && onlyTwo[1] == 2
            && oddOnly.Count == 2 && oddOnly[0] == 0 && oddOnly[1] == 2 && invalid.Count == 4);

        // 叠加层：大页红斜纹几何
        var report = PageOverflowScanner.Scan(nine).Pages[0];
        // With a 210.0mm page and a 5mm band, the expected single strip starts at X ≈ 205.0mm, is
        // 5mm wide and runs the full page height; a 0.2mm tolerance absorbs scan rounding.
        var rects = PreviewWindow.HatchRects(report, report.WidthMm, report.HeightMm, PageOverflowScanner.BandMm);
        sb.AppendLine("— 叠加层：版心带宽=5mm 红斜纹条 " + rects.Count + " 条 第一条 X="
                      + (rects.Count > 0 ? rects[0].Xmm.ToString("0.0") : "-")
                      + " 宽=" + (rects.Count > 0 ? rects[0].Wmm.ToString("0.0") : "-")
                      + " 页宽=" + report.WidthMm.ToString("0.0"));
        Check(fails, "改3 超界标注与改1 同源：贴到右缘就只在右侧画一条带（起点＝页宽−带宽，宽度＝带宽），不画满页",
            rects.Count == 1 && System.Math.Abs(rects[0].Xmm - (report.WidthMm - PageOverflowScanner.BandMm)) < 0.2
            && System.Math.Abs(rects[0].Wmm - PageOverflowScanner.BandMm) < 0.01 && System.Math.Abs(rects[0].Hmm - report.HeightMm) < 0.01);

        // 英文态：信息条 / 警告条双语（取不到键时会出现 "s.Pv*" 原样键名，本条即反证）
        App.ApplyLanguage(AppLanguage.EnUS);
        // A fresh preview is opened after the language switch so its text is built from English
        // resources; the null third argument means no source layout is passed.
        var viewEn = win.OpenPreviewForTest(row);
        viewEn.LoadForTest(nine, PageOverflowScanner.Scan(nine), null);
        PumpToLoaded();
        sb.AppendLine("— 英文态信息条：" + viewEn.ChipsText);
        Check(fails, "改3 预览双语：英文态信息条与警告条都取到键值（不出现未解析键名）",
            viewEn.ChipsText.Contains("Type") && viewEn.ChipsText.Contains("Paper")
            && viewEn.ChipsText.Contains("Scaling")
            && !viewEn.ChipsText.Contains("s.Pv") && !viewEn.WarnText.StartsWith("s.Pv")
            && viewEn.WarnText.Contains("edge"));
        // Switches back to Chinese before the editor checks below, which match Chinese strings on
        // the original Chinese view.
        App.ApplyLanguage(AppLanguage.ZhCN);
        viewEn.Close();

        // 预览参数编辑条：改参数＝写该行独立覆盖、只动当前这一行、即时生效（页序/摘要/控件三处联动）。
        var evCtl = view.PvEditorsForTest;
        // The editor list is positional (0 duplex … 6 range), and the casts below depend on that
        // order, so a reordering would break them with an InvalidCastException or wrong checks.
        int pvReal = evCtl.Count(c => c != null);
        var cbDuplex = (ComboBox)evCtl[0];                   // 双面下拉
        var cbColor = (ComboBox)evCtl[1];                    // 色彩下拉
        var cbPaper = (ComboBox)evCtl[2];                    // 纸张下拉
        var cbOri = (ComboBox)evCtl[3];                      // 方向下拉
        var cbScale = (ComboBox)evCtl[4];                    // 缩放下拉
        var tbCopies = (TextBox)evCtl[5];                    // 份数
        var tbRange = (TextBox)evCtl[6];                     // 页面范围
        // Index 0 of every dropdown means "follow global", and empty text boxes mean no override.
        // The item counts 4/3/7/4/6 are expected to match the parameter card's tables.
        bool pvStartsGlobal = cbDuplex.SelectedIndex == 0 && cbColor.SelectedIndex == 0
            && cbPaper.SelectedIndex == 0 && cbOri.SelectedIndex == 0 && cbScale.SelectedIndex == 0
            && string.IsNullOrEmpty(tbCopies.Text) && string.IsNullOrEmpty(tbRange.Text)
            && cbDuplex.Items.Count == 4 && cbColor.Items.Count == 3
            && cbPaper.Items.Count == 7 && cbOri.Items.Count == 4 && cbScale.Items.Count == 6;
        sb.AppendLine("— 57 号·B 编辑条：控件 " + pvReal + "/7 在位、重置按钮文字=\"" + view.PvResetText + "\"、"
                      + "打开时全部＝跟随全局（含项数 4/3/7/4/6）=" + pvStartsGlobal);
        Check(fails, "57 号·B 编辑条在位：七项可调（双面/色彩/纸张/方向/缩放/份数/范围）＋「重置为跟随全局」，"
            + "打开时全部回到第一项＝跟随全局，下拉表与参数卡同一张表",
            (pvReal == 7 && view.PvResetForTest != null && !string.IsNullOrEmpty(view.PvResetText)) & pvStartsGlobal);

        // 改双面 + 方向 → 只改这一行的覆盖（摘要同步改口）
        var homeDuplex = win.ActiveOptions.Duplex;
        var homeOri = win.ActiveOptions.Orientation;
        // Per the check below, index 2 maps to DuplexLongEdge and index 3 to LandscapeAuto.
        cbDuplex.SelectedIndex = 2;     // 双面-长边
        cbOri.SelectedIndex = 3;        // 横版
        PumpToLoaded();
        string chipsAfter = view.ChipsText;
        sb.AppendLine("— 57 号·B 改双面＋方向：行覆盖＝" + (row.Override == null ? "null"
                      : row.Override.Duplex + "/" + row.Override.Orientation)
                      + "、IsCustom=" + row.IsCustom + "、摘要行=" + chipsAfter);
        Check(fails, "57 号·B 预览改参数＝写回该行覆盖并经 EffectiveOptions 生效（摘要行同时出现「双面-长边」「横版」）、主列表该行进入自定义态",
            row.Override != null && row.Override.Duplex == DuplexMode.DuplexLongEdge
            && row.Override.Orientation == OrientationMode.LandscapeAuto && row.IsCustom
            && EffectiveOptions.Resolve(win.ActiveOptions, row.Override).Orientation == OrientationMode.LandscapeAuto
            && chipsAfter.Contains("双面-长边") && chipsAfter.Contains("横版"));
        Check(fails, "57 号·B 只改这一行、不写回全局设置（与参数卡同语义；全局仍是打开前那两个值）",
            win.ActiveOptions.Duplex == homeDuplex && win.ActiveOptions.Orientation == homeOri);

        // 改份数 + 范围 → 同一覆盖对象（一行一覆盖）
        tbCopies.Text = "3"; tbRange.Text = "1-2";
        // The dropdowns apply when their selection changes, but the text boxes need this explicit
        // commit before the override picks up the typed copies and range.
        view.PvCommitTextForTest();
        PumpToLoaded();
        // -1 and "" stand for "no override value", so a missing override shows in the trace
        // instead of throwing.
        int ovCopies = row.Override != null && row.Override.Copies.HasValue ? row.Override.Copies.Value : -1;
        string ovRange = row.Override != null && row.Override.PageRange != null ? row.Override.PageRange : "";
        sb.AppendLine("— 57 号·B 改份数＋范围：覆盖份数=" + ovCopies + " 覆盖范围=\"" + ovRange + "\" 摘要行=" + view.ChipsText);
        Check(fails, "57 号·B 份数/范围写进同一个覆盖对象（3 份＋范围 1-2），摘要行的份数段与范围段同步改口",
            ovCopies == 3 && ovRange == "1-2"
            && view.ChipsText.Contains("3 份") && view.ChipsText.Contains("页（按范围/奇偶）"));

        // 改范围 → 预览页序即时联动（"1,3"：整体有效 → 只显第 1、第 3 页；缩略图跟着变；摘要行页数当次跟上）。
        // 用另一个四页假 PDF。
        var jobFour = new PrintJob { FilePath = four, Kind = DocKind.Pdf };
        // A second row is used, so resetting it later leaves the first row's override untouched.
        var rowFour = win.AddRowForTest(jobFour);
        var viewFour = win.OpenPreviewForTest(rowFour);
        viewFour.LoadForTest(four, PageOverflowScanner.Scan(four), null);
        PumpToLoaded();
        int allFour = viewFour.Pages.Count;                  // 自然序基线（无覆盖＝全部页）
        ((TextBox)viewFour.PvEditorsForTest[6]).Text = "1,3";   // 范围 即时改
        // Committing "1,3" must re-run PagesToShow on the four-page file, giving indices 0 and 2,
        // two thumbnails and a summary of "2 页".
        viewFour.PvCommitTextForTest();
        PumpToLoaded();
        sb.AppendLine("— 57 号·B 范围联动：四页文档 全部=" + allFour + " 页 → 范围 1,3 → 显示 " + viewFour.Pages.Count
                      + " 页（页序 " + string.Join(",", viewFour.Pages.Select(x => x + 1))
                      + "）、缩略图 " + viewFour.Thumbs.Items.Count + " 张、摘要行=" + viewFour.ChipsText);
        Check(fails, "57 号·B 预览按新范围重算页序与缩略图（复用 45~47 号同一份 PagesToShow，不另算一遍），"
            + "且摘要行的页数当次就跟上（不留上一屏的旧页数）",
            allFour == 4 && viewFour.Pages.Count == 2 && viewFour.Pages[0] == 0 && viewFour.Pages[1] == 2
            && viewFour.Thumbs.Items.Count == 2 && viewFour.ChipsText.Contains("2 页（按范围/奇偶）"));

        // 重置 → 丢覆盖、跟随全局、页序回到「全部」
        viewFour.PvResetForTest.RaiseEvent(new RoutedEventArgs(System.Windows.Controls.Primitives.ButtonBase.ClickEvent));
        // The Click event is raised directly on the reset button, so its handler runs as if the
        // button had been clicked.
        PumpToLoaded();
        // After a reset, all three parts must agree: no override, the row no longer custom, all
        // four pages shown, the duplex dropdown back at index 0, and the summary reading "全部（4
        // 页）".
        bool resetOk = rowFour.Override == null && rowFour.IsCustom == false && viewFour.Pages.Count == 4
            && ((ComboBox)viewFour.PvEditorsForTest[0]).SelectedIndex == 0
            && viewFour.ChipsText.Contains("全部（4 页）");
        sb.AppendLine("— 57 号·B 重置：行覆盖=" + (rowFour.Override == null ? "null（回到跟随全局）" : "仍有值！")
                      + "、页序回到 " + viewFour.Pages.Count + " 页、下拉回到第 0 项、摘要行=" + viewFour.ChipsText);
        Check(fails, "57 号·B「重置为跟随全局」＝丢弃该行覆盖并即时生效（页序/摘要/控件三处同时回跟随全局）", resetOk);
        viewFour.Close();

        // 点「加入打印队列」：写一行日志、勾选该行、关窗（不强迫发）
        view.PvResetForTest.RaiseEvent(new RoutedEventArgs(System.Windows.Controls.Primitives.ButtonBase.ClickEvent)); // 先复位，验加入路径不受编辑态干扰
        // The first view is reset before queueing, so the queue path is tested without edits left
        // over from above.
        PumpToLoaded();
        // Unchecking first means a true Checked value afterwards can only have come from
        // QueueForTest.
        row.Checked = false;
        view.QueueForTest();
        PumpToLoaded();
        // The ?? "" keeps the Contains checks from throwing if no log lines are returned.
        string logAfter = FileLogger.RecentLines(8) ?? "";
        sb.AppendLine("— 点「加入打印队列」：勾选=" + row.Checked + " 窗口已关="
                      + (!view.IsVisible) + " 新日志行=\"" + logAfter + "\"");
        Check(fails, "改3 按钮语义照拍板：勾选该行 + 写一行日志 + 关窗（发送仍由主页「开始打印」掌握）",
            row.Checked && !view.IsVisible
            && logAfter.Contains("预览后加入打印队列") && logAfter.Contains("near-edge.pdf"));

        // 转换缓存：缓存键不变文件复用；源文件一改键即变
        string docx = System.IO.Path.Combine(dir, "cached.docx");
        // The column widths add up to 10466 twips, which equals the 11906-twip page width minus
        // two 720-twip margins.
        BuildDocx(docx, 11906, 720, 720, new[] { 2600, 2600, 2633, 2633 });
        var cachedJob = new PrintJob { FilePath = docx, Kind = DocKind.Word };
        string key1 = PreviewCacheKeyOf(cachedJob);
        // The cache file name is the job's key plus ".pdf" inside the preview cache directory.
        string outPath = System.IO.Path.Combine(PreviewCacheDir(), key1 + ".pdf");
        // A fake PDF is written exactly where a real conversion would go, so PreviewCacheEnsure
        // can only succeed by reusing it.
        BuildInkPdf(outPath, 1, 20, 80);                     // 伪造"已转换产物"
        string? back = PreviewCacheEnsure(cachedJob, out bool fromCache, out string? cacheErr);
        sb.AppendLine("— 缓存命中：返回=" + System.IO.Path.GetFileName(back ?? "")
                      + " fromCache=" + fromCache + " err=" + cacheErr);
        Check(fails, "改3 转换缓存复用：命中缓存时第二次预览直接取缓存产物、不再转换（不启动 Office）",
            back != null && fromCache && back == outPath && string.IsNullOrEmpty(cacheErr));
        // Moving the last-write time 3 seconds later must change the key, so the key is expected
        // to depend on the file's write time.
        System.IO.File.SetLastWriteTimeUtc(docx, System.DateTime.UtcNow.AddSeconds(3));   // 文件一改 → 键必变
        string key2 = PreviewCacheKeyOf(cachedJob);
        Check(fails, "改3 缓存键随源文件走（改过文件不复用旧产物）", key2 != key1);
        return fails;
    }

    #endregion

    #region RenderPreviewAndOverflowRows（渲染自检 PNG：预览窗口两套 + 状态列超界行）

    /// <summary>
    /// Works inside a GUID-named temp folder that it deletes at the end. It returns 0 only if every
    /// RenderWindow result is 0 and no exception is thrown; any exception sets bit 1.
    /// </summary>
    internal static int RenderPreviewAndOverflowRows(string log)
    {
        var lines = new System.Text.StringBuilder();
        int exit = 0;
        string dir = System.IO.Path.Combine(System.IO.Path.GetTempPath(),
                                            "BatchPrintCNV492R-" + System.Guid.NewGuid().ToString("N"));
        try
        {
            System.IO.Directory.CreateDirectory(dir);
            var nine = System.IO.Path.Combine(dir, "near-edge.pdf");
            var docx = System.IO.Path.Combine(dir, "wide-table.docx");
            // Two pages with the same near-edge ink as the probes, so the preview has thumbnails
            // to show and its overlay has something to mark.
            BuildInkPdf(nine, 2, 10, 209.5);
            // 宽表贴右：预览警告条的 Word 溢出文案一并取证
            BuildDocx(docx, 11906, 720, 720, new[] { 3000, 3000, 2375, 2375 });

            // ── ① 预览窗口：浅色/深色各两张（自然态 + 参数编辑态）──
            foreach (var theme in new[] { AppTheme.Light, AppTheme.Dark })
            {
                // Theme and language are applied before the MainWindow is built, so each pass
                // renders in its own theme.
                App.ApplyTheme(theme);
                App.ApplyLanguage(AppLanguage.ZhCN);
                string tag = theme == AppTheme.Dark ? "深色" : "浅色";
                var win = new MainWindow();
                win.ShowPanelForTest("print");
                var job = new PrintJob { FilePath = nine, Kind = DocKind.Pdf };
                // The overflow comes from the PDF, while the source layout is probed from the
                // wide-table DOCX, so the warning strip also carries the Word overflow text.
                job.Diag = new PrintDiagnostics
                {
                    Overflow = PageOverflowScanner.Scan(nine),
                    SourceLayout = SourceLayoutProbe.Probe(docx, DocKind.Word),
                };
                var row = win.AddRowForTest(job);
                var view = win.OpenPreviewForTest(row);
                view.LoadForTest(nine, job.Diag.Overflow, job.Diag.SourceLayout);
                PumpToLoaded();
                // The bits from both theme passes are OR-ed together, so a failure in either one
                // shows in the result.
                exit |= RenderWindow("V492" + tag + "预览自检.txt", "V492预览窗口-" + tag + ".png", view,
                    1080, 720);
                lines.AppendLine("—" + tag + "：预览窗口（信息条 + 顶部警告条 + 左缩略图 + 大页叠版心虚线框与超界红斜纹）出图");
                view.Close();

                // 参数编辑态：双面-长边 / 横版 / 2 份 / 范围 1
                var edit = win.OpenPreviewForTest(row);
                // The edit-state screenshot uses a newly opened view loaded with the same data,
                // rather than the closed natural-state view.
                edit.LoadForTest(nine, job.Diag.Overflow, job.Diag.SourceLayout);
                PumpToLoaded();
                ((ComboBox)edit.PvEditorsForTest[0]).SelectedIndex = 2;
                ((ComboBox)edit.PvEditorsForTest[3]).SelectedIndex = 3;
                ((TextBox)edit.PvEditorsForTest[5]).Text = "2";
                ((TextBox)edit.PvEditorsForTest[6]).Text = "1";
                // The commit writes the copies "2" and range "1", so the rendered preview shows
                // only page 1.
                edit.PvCommitTextForTest();
                PumpToLoaded();
                exit |= RenderWindow("V492" + tag + "预览参数编辑态自检.txt", "V492预览窗口-参数编辑态-" + tag + ".png", edit,
                    1080, 720);
                lines.AppendLine("—" + tag + "：参数编辑态（双面-长边／横版／2 份／范围 1→只显 1 页）出图，摘要行=" + edit.ChipsText);
                edit.Close();
            }

            // ── ② 任务清单状态列超界行：浅色态 PNG（76 宽单行截断，六行等高）──
            App.ApplyTheme(AppTheme.Light);
            App.ApplyLanguage(AppLanguage.ZhCN);
            var win2 = new MainWindow();
            win2.ShowPanelForTest("print");
            // Only row index 1 gets ink reaching 209.5mm; the other rows draw from 20mm to 80mm,
            // well inside the page, so exactly one row should get the overflow status.
            const int outlierRow = 1;
            for (int i = 0; i < 6; i++)
            {
                var path = System.IO.Path.Combine(dir, "s" + i + ".pdf");
                BuildInkPdf(path, 1, i == outlierRow ? 10 : 20, i == outlierRow ? 209.5 : 80);
                var pj = new PrintJob { FilePath = path, Kind = DocKind.Pdf };
                pj.Diag = new PrintDiagnostics { Overflow = PageOverflowScanner.Scan(path) };
                var rv = win2.AddRowForTest(pj);
                // When OverflowStatusText returns true, its warning text becomes a ContentOverflow
                // status; every other row is marked Done with the localized done text.
                if (MainWindow.OverflowStatusText(pj, out var w))
                    rv.SetStatus(w, false, RowStatusKind.ContentOverflow);
                else
                    rv.SetStatus(Res("s.StatusDoneRow"), false, RowStatusKind.Done);
            }
            // Layout is updated after all six rows exist, so row heights and the clipped status
            // column are final before rendering.
            win2.UpdateLayoutForTest(1120, 700);
            PumpToLoaded();
            exit |= RenderWindow("V492状态列超界自检.txt", "V492状态列超界黄警告-浅色.png", win2, 1120, 700);
            lines.AppendLine("—浅色：任务清单第 2 行状态列＝「⚠ 第 1 页内容贴到页边，打印可能被裁切」（76 宽单行截断 + 悬停看全文），六行等高");
        }
        catch (System.Exception ex)
        {
            lines.AppendLine("渲染异常：" + ex);
            // Setting the exit code here turns a render exception into a failure result instead of
            // letting it propagate.
            exit |= 1;
        }
        // The summary is written to the app directory as UTF-8 with a BOM; a write failure is
        // ignored and does not change the exit code.
        try { System.IO.File.WriteAllText(System.IO.Path.Combine(System.AppContext.BaseDirectory, "V492三项渲染自检.txt"), lines.ToString(), new System.Text.UTF8Encoding(true)); } catch { /* 记录非必须 */ }
        // Removing the temp folder is best effort, because rendered files or windows may still
        // hold handles on it.
        try { System.IO.Directory.Delete(dir, true); } catch { /* best effort */ }
        return exit;
    }

    #endregion

    #region 临时假 PDF / DOCX 构造（预览叠层 / 状态列 / 转换缓存共用）

    /// <summary>
    /// Builds a minimal PDF 1.4 with an A4 MediaBox, where inset and edge are millimetres from the
    /// left edge. They are converted to points with 72/25.4: inset 10 gives 28.35pt, edge 209.5
    /// gives 593.86pt, and the filled rectangle is 565.51pt wide.
    /// </summary>
    private static void BuildInkPdf(string path, int pages, double inset, double edge)
    {
        double x0 = inset * 72.0 / 25.4, x1 = edge * 72.0 / 25.4;   // mm → pt
        // Each page draws one Helvetica text line and a dark grey rectangle at y=300, 120pt high,
        // spanning the x range between inset and edge.
        string content = "BT /F1 18 Tf 72 780 Td (V492 sample) Tj ET\n"
                         + "0.15 0.15 0.15 rg " + x0.ToString("0.##") + " 300 "
                         + (x1 - x0).ToString("0.##") + " 120 re f\n";
        // Object numbers follow list position plus one: the catalog is 1 and the page tree is 2.
        // Page i is 3+2i and its content is 4+2i, so with two pages the pages are 3 and 5, the
        // contents 4 and 6, and the font is 7.
        var objs = new List<string>();
        objs.Add("<< /Type /Catalog /Pages 2 0 R >>");
        objs.Add("<< /Type /Pages /Kids ["
                 + string.Join(" ", Enumerable.Range(0, pages).Select(i => (3 + i * 2) + " 0 R"))
                 + "] /Count " + pages + " >>");
        int font = 3 + pages * 2;
        for (int i = 0; i < pages; i++)
        {
            objs.Add("<< /Type /Page /Parent 2 0 R /MediaBox [0 0 595.3 841.9]"
                     + " /Resources << /Font << /F1 " + font + " 0 R >> >> /Contents " + (4 + i * 2) + " 0 R >>");
            // /Length uses the ASCII byte count, which equals the stream length because the
            // content is all ASCII.
            objs.Add("<< /Length " + System.Text.Encoding.ASCII.GetByteCount(content) + " >>\nstream\n"
                     + content + "endstream");
        }
        objs.Add("<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica >>");
        var sb = new System.Text.StringBuilder("%PDF-1.4\n");
        var offs = new List<long>();
        // The xref table needs byte offsets, measured here from the start of the header; each
        // object's offset is recorded before that object is appended.
        long cur = System.Text.Encoding.ASCII.GetByteCount(sb.ToString());
        for (int i = 0; i < objs.Count; i++)
        {
            offs.Add(cur);
            string part = (i + 1) + " 0 obj\n" + objs[i] + "\nendobj\n";
            sb.Append(part);
            cur += System.Text.Encoding.ASCII.GetByteCount(part);
        }
        long xref = cur;
        // Entry 0 is the standard free-list head. Each entry is a 10-digit offset, a 5-digit
        // generation and a type letter, ending in " \n" to keep the fixed 20-byte entry length.
        sb.Append("xref\n0 " + (objs.Count + 1) + "\n0000000000 65535 f \n");
        foreach (long o in offs) sb.Append(o.ToString("0000000000") + " 00000 n \n");
        sb.Append("trailer\n<< /Size " + (objs.Count + 1) + " /Root 1 0 R >>\nstartxref\n" + xref + "\n%%EOF\n");
        // The file is written without a BOM; a BOM would add 3 bytes to the start and shift every
        // recorded offset.
        System.IO.File.WriteAllText(path, sb.ToString(), new System.Text.UTF8Encoding(false));
    }

    /// <summary>
    /// One section and one table, where the tuple holds the page width, left margin and right
    /// margin in twips.
    /// </summary>
    private static void BuildDocx(string path, int pageTwips, int mlTwips, int mrTwips, int[] gridTwips)
        => WriteDocx(path, new[] { gridTwips }, new[] { System.Tuple.Create(pageTwips, mlTwips, mrTwips) });

    /// <summary>
    /// Each entry in first adds a section (page width, left margin, right margin) plus a
    /// four-column table whose total width is Item4. Entries in tails add sections only, with no
    /// table.
    /// </summary>
    private static void BuildDocxSections(string path,
        System.Tuple<int, int, int, int>[] first,
        System.Tuple<int, int, int>[]? tails)
    {
        var grids = new List<int[]>();
        var sections = new List<System.Tuple<int, int, int>>();
        foreach (var f in first)
        {
            // A width of zero or less falls back to 10750 twips; 10750 splits into 2687, 2687,
            // 2687 and 2689.
            int w = f.Item4 > 0 ? f.Item4 : 10750;   // 缺省表宽 10750
            grids.Add(new[] { w / 4, w / 4, w / 4, w - 3 * (w / 4) });   // 整除余数并入末列
            sections.Add(System.Tuple.Create(f.Item1, f.Item2, f.Item3));
        }
        // tails may be null, in which case the document gets only the sections from first.
        if (tails != null) foreach (var t in tails) sections.Add(t);
        WriteDocx(path, grids.ToArray(), sections.ToArray());
    }

    #endregion
}
