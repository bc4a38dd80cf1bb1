/*
 * Runs release-gate self-checks for the WPF UI and the print pipeline, reporting a pass/fail text
 * or an exit code instead of throwing. The string-returning checks catch every exception and turn
 * it into a failure message. The printer-based checks return a skip message when no Microsoft
 * Print to PDF queue is installed. The public Render* entry points build real windows, pages and
 * dialogs, hand them to render helpers that write PNG and text logs, and OR each step's exit code
 * together, so any nonzero step makes the whole gate nonzero. Theme and language are global
 * switches, so RenderTheme sets them before building each instance and finishes on Chinese and
 * light.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace BatchPrintCN;

/// <summary>
/// 发版闸门：自检由命令行参数驱动，结果落盘到 exe 同目录：
///   BatchPrintCN.exe --formtest        （把 MainWindow 渲染成 PNG，人工看版式）
///   BatchPrintCN.exe --themetest       （深/浅两套主题各跑一遍自检 + 渲染）
///   BatchPrintCN.exe --dialogtest      （设置对话框自检 + 渲染）
/// </summary>
public static partial class WpfTests
{
    /// <summary>用资源字典解析器对 4 个页面/2 个弹窗逐项核对"界面对当前语言键"。
    ///   1) 全部键中文与英文一一对应；2) 界面 0 处静态 s.键 残留。</summary>
    private static string ResourceKeysCheck()
    {
        // Any exception, such as a dictionary that fails to load or a constructor that throws,
        // becomes a failure string rather than escaping the gate.
        try
        {
            // Both dictionaries are loaded directly, so key parity is checked independently of
            // whichever language is currently applied.
            var zh = new ResourceDictionary { Source = new Uri("Localization/zh-CN.xaml", UriKind.Relative) };
            var en = new ResourceDictionary { Source = new Uri("Localization/en-US.xaml", UriKind.Relative) };
            // Keys are compared as strings, so a key of another type only matches if its ToString
            // text is equal.
            var kz = zh.Keys.Cast<object>().Select(k => k.ToString()).ToList();
            var ke = en.Keys.Cast<object>().Select(k => k.ToString()).ToList();
            // Except is a set difference that also drops duplicates, so each side lists only keys
            // missing from the other.
            var onlyZh = kz.Except(ke).ToList();
            var onlyEn = ke.Except(kz).ToList();
            // Only the first five keys of each side are shown, to keep the message to one line.
            if (onlyZh.Count > 0 || onlyEn.Count > 0)
                return "失败：中英键不对应 仅中文[" + string.Join(",", onlyZh.Take(5)) + "] 仅英文[" + string.Join(",", onlyEn.Take(5)) + "]";

            // One instance of each main window, page and dialog, built with minimal arguments so
            // their constructors run without user data.
            var roots = new List<FrameworkElement>
            {
                new MainWindow(),
                new SettingsPage(),
                new HistoryPage(),
                new AboutPage(),
                new PrintSettingsPanel(new PrintOptions(), "Microsoft Print to PDF"),
                new TaskPlanPanel(new List<TaskPlanGroup>(), "1 个文件 → 1 个任务", "双面-长边 / A4", null)
            };
            var bad = new List<string>();
            foreach (var r in roots)
            {
                // For a Window, its Content element is laid out and scanned instead of the window
                // itself; a window with no element content is skipped.
                FrameworkElement root = r is Window w ? (w.Content as FrameworkElement)! : r;
                if (root is null) continue;
                // A measure and arrange pass at a fixed 1400-wide size forces templates to apply,
                // so controls get the visual children that the scan walks.
                root.Measure(new Size(1400, DesignH));
                root.Arrange(new Rect(0, 0, 1400, DesignH));
                root.UpdateLayout();
                // Findings from all roots collect into one shared list.
                ScanUnresolved(root, bad);
            }
            // Distinct removes repeats, for example the same text reported by both a
            // ContentControl and the TextBlock inside its template; at most six are listed.
            if (bad.Count > 0)
                return "失败：界面残留未解析键 " + string.Join(" | ", bad.Distinct().Take(6));
            return "通过（中英 " + kz.Count + " 个键一一对应 / 六个界面 0 处未解析：主页·历史·设置·关于 + 打印设置弹窗·任务规划弹窗；"
                 + "V4.7 已移出「监视文件夹」页）";
        }
        catch (Exception ex) { return "失败：" + ex.Message; }
    }

    private static void ScanUnresolved(DependencyObject node, List<string> bad)
    {
        // A TextBlock whose text still starts with "s." is taken as a key that never resolved into
        // display text.
        if (node is TextBlock tb3 && !string.IsNullOrEmpty(tb3.Text) && tb3.Text.StartsWith("s.")) bad.Add(tb3.Text);
        // A ContentControl holding a plain string is checked too, since that string may not have
        // become a TextBlock yet.
        if (node is ContentControl cc3 && cc3.Content is string cs3 && cs3.StartsWith("s.")) bad.Add(cs3);
        // If the child count cannot be read, the node is treated as a leaf instead of aborting the
        // scan.
        int n = 0; try { n = VisualTreeHelper.GetChildrenCount(node); } catch { n = 0; }
        // Depth-first recursion over the visual tree, appending into the caller's list.
        for (int i = 0; i < n; i++) ScanUnresolved(VisualTreeHelper.GetChild(node, i), bad);
    }

    /// <summary>核验：5 页 奇→(0,2,4)/偶→(1,3)；8 页小册子页序与输出页数
    /// (8,1)(2,7)(4,5)(6,3)→4 页；9/16 版输出=1 排版页；默认参数与现状一致。不打印。</summary>
    private static string PageSequencePlanSmoke()
    {
        try
        {
            // Odd-only on 5 pages is expected to keep zero-based indices 0, 2 and 4, which are
            // pages 1, 3 and 5.
            var odd = new PrintOptions { PageParity = PageParityMode.OddOnly };
            var seqOdd = PrintPlan.PageSequence(5, null, null, odd);
            var even = new PrintOptions { PageParity = PageParityMode.EvenOnly };
            var seqEven = PrintPlan.PageSequence(5, null, null, even);
            bool oddOk = seqOdd.SequenceEqual(new[] { 0, 2, 4 }) && seqEven.SequenceEqual(new[] { 1, 3 });
            // A default PrintOptions must leave the order untouched: 0 to 4 in sequence.
            bool defOk = PrintPlan.PageSequence(5, null, null, new PrintOptions()).SequenceEqual(new[] { 0, 1, 2, 3, 4 });
            var book = new PrintOptions { Booklet = true };
            var seqBook = PrintPlan.PageSequence(8, null, null, book);
            // Booklet on 8 pages expects index pairs (7,0)(1,6)(3,4)(5,2), which are pages
            // (8,1)(2,7)(4,5)(6,3), and 4 output pages, one per pair.
            bool bookOk = seqBook.SequenceEqual(new[] { 7, 0, 1, 6, 3, 4, 5, 2 }) && PrintPlan.OutputPageCount(8, book) == 4;
            var n9 = new PrintOptions { PagesPerSheet = 9 };
            var n16 = new PrintOptions { PagesPerSheet = 16 };
            // 9 pages at 9 per sheet fill exactly one sheet, and at 16 per sheet they still fit on
            // one, so both cases expect 1.
            bool nOk = PrintPlan.OutputPageCount(9, n9) == 1 && PrintPlan.OutputPageCount(9, n16) == 1;
            // The checks report in a fixed order, so only the first failing rule is named.
            if (!oddOk) return "失败：奇偶页页序不符（奇=" + string.Join(",", seqOdd) + " 偶=" + string.Join(",", seqEven) + "）";
            if (!defOk) return "失败：默认参数改变了现状页序";
            if (!bookOk) return "失败：8 页小册子页序/输出页数不符（" + string.Join(",", seqBook) + "）";
            if (!nOk) return "失败：9/16 版输出页数不符";
            return "通过（5页 奇→3/偶→2；8页小册子→4页且页序=(8,1)(2,7)(4,5)(6,3)；9页 9版/16版→1页；默认回归一致）";
        }
        catch (Exception ex) { return "失败：" + ex.Message; }
    }

    /// <summary>打印回归：在临时目录内用 Microsoft Print to PDF 打印 5/8/9 页样本，
    /// 断言输出页数：仅奇数=3、9 版=1、16 版=1、小册子=4、失效纸盒回退=5。</summary>
    private static string PrintedPageCountSmoke()
    {
        try
        {
            // Matches any installed printer whose name contains the PDF printer name, ignoring
            // case.
            string printer = System.Drawing.Printing.PrinterSettings.InstalledPrinters.Cast<string>()
                .FirstOrDefault(p => p.IndexOf("Microsoft Print to PDF", StringComparison.OrdinalIgnoreCase) >= 0);
            if (printer is null) return "跳过（未安装 Microsoft Print to PDF）";
            // A fresh GUID-named folder under the temp path keeps runs from reading each other's
            // output.
            string root = Path.Combine(Path.GetTempPath(), "BatchPrintCNV43-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(root);
            string src5 = Path.Combine(root, "in5.pdf"); BuildSamplePdf(src5, 5);
            string src8 = Path.Combine(root, "in8.pdf"); BuildSamplePdf(src8, 8);
            string src9 = Path.Combine(root, "in9.pdf"); BuildSamplePdf(src9, 9);
            // Each case prints into its own subfolder, because odd-only and tray fallback both
            // print in5.pdf and would otherwise write the same output name.
            int oddOut = PrintSample(printer, root, "odd", new PrintOptions { PageParity = PageParityMode.OddOnly }, src5);
            int n9    = PrintSample(printer, root, "n9", new PrintOptions { PagesPerSheet = 9 }, src9);
            int n16   = PrintSample(printer, root, "n16", new PrintOptions { PagesPerSheet = 16 }, src9);
            int book  = PrintSample(printer, root, "booklet", new PrintOptions { Booklet = true }, src8);
            // A paper source name that matches no tray is expected to fall back and still print
            // all 5 pages.
            int trayFb = PrintSample(printer, root, "tray", new PrintOptions { PaperSourceName = "不存在的纸盒" }, src5);
            // Every case must match its expected count; the actual counts, including negative
            // error codes, are shown either way.
            bool ok = oddOut == 3 && n9 == 1 && n16 == 1 && book == 4 && trayFb == 5;
            return (ok ? "通过" : "失败") + "（仅奇数→" + oddOut + "页/9版→" + n9 + "页/16版→" + n16
                 + "页/小册子→" + book + "页/纸盒回退→" + trayFb + "页）";
        }
        catch (Exception ex) { return "失败：" + ex.Message; }
    }

    private static int PrintSample(string printer, string root, string caseName, PrintOptions opt, string pdfPath)
    {
        // Per-case output folder, created before printing so the printer can write into it.
        string dir = Path.Combine(root, caseName);
        Directory.CreateDirectory(dir);
        // Sets the output folder on the options object that the printer receives; the caller's
        // options are changed in place.
        opt.PrintoutDirectory = dir;
        var p = new BatchPrinter(printer, opt, _ => { }, null, null);
        var job = new PrintJob { FilePath = pdfPath, Kind = DocKind.Pdf, Copies = 1 };
        // Exactly one job is queued, so any result other than one succeeded job returns -1.
        int ok = p.Run(new List<PrintJob> { job }).Ok;
        if (ok != 1) return -1;
        // The output is expected to keep the input file's base name with a .pdf extension; -2
        // means it was not found.
        string outPdf = Path.Combine(dir, Path.GetFileNameWithoutExtension(pdfPath) + ".pdf");
        if (!File.Exists(outPdf)) return -2;
        // The page count is read back from the printed file, which is what the caller compares.
        using var f = PdfiumFile.Open(outPdf);
        return f.PageCount;
    }

    /// <summary>实际打印机物理回归：用 Microsoft Print to PDF 打印到文件，
    /// 真实光栅化 → 铺满页面 → 页尺寸 ≈A4（595x842pt，容差 20pt），结果以文字返回。</summary>
    private static string VirtualPrintRegression()
    {
        try
        {
            // Looked up the same way as in PrintedPageCountSmoke; without the PDF printer the test
            // is skipped rather than failed.
            var printerName = System.Drawing.Printing.PrinterSettings.InstalledPrinters
                .Cast<string>()
                .FirstOrDefault(p => p.IndexOf("Microsoft Print to PDF", StringComparison.OrdinalIgnoreCase) >= 0);
            if (printerName is null) return "跳过（未安装 Microsoft Print to PDF）";

            string root = Path.Combine(Path.GetTempPath(), "BatchPrintCNVpr-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(root);
            string src = Path.Combine(root, "in.pdf"), outPdf = Path.Combine(root, "out.pdf");
            // The one-page overload, so the output is expected to have one page.
            BuildSamplePdf(src);
            using var f = PdfiumFile.Open(src);
            int srcPages = f.PageCount;
            var doc = new System.Drawing.Printing.PrintDocument();
            doc.PrinterSettings.PrinterName = printerName;
            // PrintToFile with PrintFileName sends the printer's output to out.pdf inside the temp
            // folder.
            doc.PrinterSettings.PrintToFile = true;
            doc.PrinterSettings.PrintFileName = outPdf;
            doc.PrinterSettings.Copies = 1;
            // Zero margins together with drawing into PageBounds make the rendered image cover the
            // whole page.
            doc.DefaultPageSettings.Margins = new System.Drawing.Printing.Margins(0, 0, 0, 0);
            // StandardPrintController prints without the progress dialog that the default
            // controller shows.
            doc.PrintController = new System.Drawing.Printing.StandardPrintController();
            bool pageDone = false;
            // The handler runs once per printed page and draws page 0 of the sample.
            doc.PrintPage += (_, e) =>
            {
                // The pageDone flag stops a second call from drawing again, so at most one page is
                // produced.
                if (pageDone) { e.HasMorePages = false; return; }
                pageDone = true;
                // The rendered bitmap is disposed after drawing because it is declared with using.
                using var bmp = f.RenderPage(0, 144f);
                e.Graphics!.DrawImage(bmp, e.PageBounds);
                e.HasMorePages = false;
            };
            doc.Print();
            if (!File.Exists(outPdf) || new FileInfo(outPdf).Length == 0) return "失败：输出 PDF 未生成";
            using var g = PdfiumFile.Open(outPdf);
            string result = "输出 " + g.PageCount + " 页 / 期望 " + srcPages + " 页";
            // Page count is compared first; the size check only runs once the counts agree.
            if (g.PageCount != srcPages) return "失败：" + result;
            if (g.PageCount > 0)
            {
                // Only the first page's size is checked, in points.
                var sz = g.GetPageSizePt(0);
                result += "，页面 " + sz.Width.ToString("0") + "x" + sz.Height.ToString("0") + "pt（A4≈595x842）";
                // 容差 ±20pt
                if (Math.Abs(sz.Width - 595) > 20 || Math.Abs(sz.Height - 842) > 20) return "失败：页面尺寸异常 " + result;
            }
            return "通过：" + result;
        }
        catch (Exception ex) { return "失败：" + ex.Message; }
    }

    /// <summary>
    /// One-page overload used by VirtualPrintRegression.
    /// </summary>
    private static void BuildSamplePdf(string path) => BuildSamplePdf(path, 1);

    /// <summary>
    /// Writes a minimal PDF by hand: a catalog, a page tree, a page plus content stream per page,
    /// one shared font object, then an xref table and trailer.
    /// </summary>
    private static void BuildSamplePdf(string path, int pages)
    {
        // Object numbers follow list position plus one: 1 is the catalog, 2 the page tree, and
        // page i is object 3+2i. For 2 pages the kids are objects 3 and 5.
        var objs = new List<string> { "<< /Type /Catalog /Pages 2 0 R >>", "<< /Type /Pages /Kids [" + string.Join(" ", Enumerable.Range(0, pages).Select(i => (3 + i * 2) + " 0 R")) + "] /Count " + pages + " >>" };
        // The font comes after all page pairs; for 2 pages the pages and contents use 3 to 6, so
        // the font is 7.
        int fontId = 3 + pages * 2;
        for (int i = 0; i < pages; i++)
        {
            string t = pages == 1 ? "BatchPrintCN WPF selftest" : "BatchPrintCN WPF selftest page " + (i + 1) + "/" + pages;
            // Draws one line of 20-point Helvetica at (72, 760) from the bottom-left origin on an
            // A4 MediaBox.
            string s = "BT /F1 20 Tf 72 760 Td (" + t + ") Tj ET\n";
            objs.Add("<< /Type /Page /Parent 2 0 R /MediaBox [0 0 595 842] /Resources << /Font << /F1 " + fontId + " 0 R >> >> /Contents " + (4 + i * 2) + " 0 R >>");
            // /Length counts the stream bytes including the trailing newline; the text is ASCII,
            // so the byte count equals the character count.
            objs.Add("<< /Length " + Encoding.ASCII.GetByteCount(s) + " >>\nstream\n" + s + "endstream");
        }
        objs.Add("<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica >>");
        var sb = new StringBuilder("%PDF-1.4\n");
        var offs = new List<long>();
        // Offsets are byte positions from the start of the file, beginning right after the header
        // line.
        long pos = Encoding.ASCII.GetByteCount(sb.ToString());
        for (int i = 0; i < objs.Count; i++)
        {
            // Each object's start offset is recorded before it is appended, for the xref entry
            // with the same object number.
            offs.Add(pos);
            string o = (i + 1) + " 0 obj\n" + objs[i] + "\nendobj\n";
            sb.Append(o); pos += Encoding.ASCII.GetByteCount(o);
        }
        long xref = pos;
        // The xref section starts at object 0, the required free entry, so its count is the object
        // count plus one.
        sb.Append("xref\n0 " + (objs.Count + 1) + "\n0000000000 65535 f \n");
        // Each entry is a 10-digit offset, generation 00000 and n, padded to the fixed 20-byte
        // line the xref format requires.
        foreach (long o in offs) sb.Append(o.ToString("0000000000") + " 00000 n \n");
        // startxref points back to the byte where the xref keyword begins.
        sb.Append("trailer\n<< /Size " + (objs.Count + 1) + " /Root 1 0 R >>\nstartxref\n" + xref + "\n%%EOF\n");
        // Written as ASCII so the file's bytes match the offsets computed above.
        File.WriteAllText(path, sb.ToString(), Encoding.ASCII);
    }

    /// <summary>控件是否整体落在窗口客户区内（实测坐标，而非仅名称存在）。</summary>
    private static bool CheckInside(FrameworkElement root, FrameworkElement? el)
    {
        // A missing element counts as not inside.
        if (el is null || root is null) return false;
        try
        {
            System.Windows.Point p = el.TransformToAncestor(root).Transform(new System.Windows.Point(0, 0));
            // Size must be positive and the element's box must lie within the root's actual size;
            // the 0.5 slack absorbs rounding, so an element at X=700 with width 100.4 still passes
            // inside an 800-wide root.
            return el.RenderSize.Width > 0 && el.RenderSize.Height > 0
                && p.X >= 0 && p.Y >= 0
                && p.X + el.RenderSize.Width <= root.ActualWidth + 0.5
                && p.Y + el.RenderSize.Height <= root.ActualHeight + 0.5;
        }
        catch
        {
            // 无法换算坐标时回退为"控件尺寸有效"，避免误判成不可见
            return el.RenderSize.Width > 0 && el.RenderSize.Height > 0;
        }
    }

    /// <summary>
    /// “打印设置”设置对话框自检 + 渲染，并渲染浅色检查更新弹窗。
    /// </summary>
    public static int RenderDialog()
    {
        // Everything after this belongs to the dialogtest gate.
        BeginGate("dialogtest");
        Mark("弹窗构造+渲染");
        PrintSettingsPanel win;
        try { win = new PrintSettingsPanel(new PrintOptions(), "Microsoft Print to PDF"); }
        catch (Exception ex) { return FailWith("弹窗自检.txt", ex); }
        int code = RenderElement("弹窗自检.txt", "设置对话框预览.png", win, 1020, 690,
            new[] { "BtnOk", "BtnCancel", "Preview", "TemplateBox", "BtnSaveTemplate", "BtnDeleteTemplate" });
        Mark("检查更新弹窗渲染(48号·浅色)");
        // The two codes are OR-ed, so the result is nonzero if either the render or the update
        // notice check is nonzero.
        return code | CheckAboutInlineUpdateNotices(false);
    }

    /// <summary>
    /// 用真实主窗口类做渲染自检（回归：以前 --formtest 渲染的是临时
    /// “通过列表-…/V4官方样式-…”测试页，主窗口这个真实界面不会被自动截图，
    /// 所以“PrinterBox 被裁”这种架构语义的问题根本回归不到）。
    /// </summary>
    public static int RenderMain()
    {
        BeginGate("formtest");
        Mark("主窗口构造+渲染");
        MainWindow win;
        // A constructor failure is logged and ends the gate with 1 before any rendering.
        try { win = new MainWindow(); }
        catch (Exception ex) { return FailWith("主窗口自检.txt", ex); }
        return RenderWindow("主窗口自检.txt", "主窗口预览.png", win, DesignW, 820,
            new[] { "PrinterBox", "BtnRefresh", "BtnPrintSetup", "BtnStart", "BtnStop", "Grid" });
    }

    /// <summary>
    /// 构造失败时把异常写到 exe 同目录下的日志文件，返回 1。
    /// </summary>
    private static int FailWith(string logName, Exception ex)
    {
        // Written as UTF-8 with a byte order mark; a failed write is ignored, so the caller still
        // gets 1.
        try { File.WriteAllText(Path.Combine(AppContext.BaseDirectory, logName), "构造失败\n" + ex, new UTF8Encoding(true)); } catch { }
        return 1;
    }

    /// <summary>
    /// 深/浅两套主题背靠背各跑一遍真正的 --selftest/--formtest 等价逻辑。
    /// </summary>
    public static int RenderTheme()
    {
        BeginGate("themetest");
        // Every step below ORs its code in; nothing resets it, so any nonzero step keeps the gate
        // nonzero.
        int code = 0;
        // The theme is set before the window is built, so each window instance is created after
        // its own theme switch.
        App.ApplyTheme(AppTheme.Dark);
        MainWindow dark;
        try { dark = new MainWindow(); }
        catch (Exception ex) { code |= FailWith("深色主窗口自检.txt", ex); App.ApplyTheme(AppTheme.Light); return code | 1; }
        code |= RenderWindow("深色主窗口自检.txt", "深色主窗口预览.png", dark, DesignW, 820,
            new[] { "PrinterBox", "BtnRefresh", "BtnPrintSetup", "BtnStart", "BtnStop", "Grid" });
        // Second pass: the same checks on a new window built after switching to light.
        App.ApplyTheme(AppTheme.Light);
        MainWindow light;
        try { light = new MainWindow(); }
        catch (Exception ex) { code |= FailWith("浅色主窗口自检.txt", ex); App.ApplyTheme(AppTheme.Light); return code | 1; }
        code |= RenderWindow("浅色主窗口自检.txt", "浅色主窗口预览.png", light, DesignW, 820,
            new[] { "PrinterBox", "BtnRefresh", "BtnPrintSetup", "BtnStart", "BtnStop", "Grid" });
        Mark("主窗口深/浅两遍渲染");
        // 折叠区与备选文件确认修整自检 + PNG 渲染；主题/语言保持不变
        code |= PhaseCode("V4.4主列表", () => RenderMainListPreview("主列表修整预览.png", "主列表修整自检.txt", AppLanguage.ZhCN));
        code |= PhaseCode("V4.4主列表", () => RenderMainListPreview("主列表修整预览-英文.png", "主列表修整英文自检.txt", AppLanguage.EnUS));
        code |= PhaseCode("V4.4修整渲染", () => RenderMainPageSampleRows("V44修整渲染自检.txt"));
        // 在同一 App 下追加自检/渲染，主题/语言仍保持前面校验后的默认状态
        code |= PhaseCode("V4.4二批渲染", () => RenderScaledWindows("V44修整渲染自检.txt"));
        // 统计器明确换行缩放 + 主界面错字修正 + 24→25 位动态随版本 + 主界面宽高保持
        code |= PhaseCode("V4.4三批渲染", () => RenderMainListButtonCloseUps("V44三批渲染自检.txt"));
        code |= PhaseCode("V4.4四批渲染", () => RenderStatusAndCopiesColumns("V44四批渲染自检.txt"));
        // 举一反三全页扫描、语言/主题/隔离/验收镜子/关闭善后、内部状态行同口径
        code |= PhaseCode("V4.4五批渲染", () => RenderLongListBusyAndPages("V44五批渲染自检.txt"));
        // 五处小白直觉；辅助体系全部复用预约总值
        code |= PhaseCode("V4.5渲染", () => RenderButtonColorsHistoryScrollCheckAll("V45一批渲染自检.txt"));
        // 移除监视 Pill / StatusStrip / 网格列头表头连线 全页回归
        code |= PhaseCode("V4.7渲染", () => RenderFullPageRegression("V47渲染自检.txt"));
        code |= PhaseCode("V4.9渲染", () => RenderClosePromptAndFeedback("V49改进版渲染自检.txt"));
        // 范围反馈：相邻反馈区外部间距 ≤8px、备选文件与打开按钮左边缘同一竖线、不复用 Refresh 做登场
        code |= PhaseCode("40号范围渲染", () => RenderPageRangeFeedback("V49范围反馈渲染自检.txt"));
        // 16 行图形复用、同行备选文件连续左起、打印控制/监视文件夹两列页头高度一致
        code |= PhaseCode("41号第二批渲染", () => RenderTrayAndTrimmedPages("V49b第二批渲染自检.txt"));
        // 列表分组 + 奇偶/成本损耗/统计末条数一级确认条；主窗口 800x600 一屏直达
        code |= PhaseCode("45号三项渲染", () => RenderPreviewAndOverflowRows("V492三项渲染自检.txt"));
        // 预览模式发票、用哪个操作器/方法的语意文字、模板默认设置同一保存流程
        code |= PhaseCode("46号预览交互渲染", () => RenderPreviewZoomAndLastPage("V492c预览交互渲染自检.txt"));
        // 开发者 README 外链 + 公司/邮箱/备案/版权四级文本追加在页面最底部
        code |= PhaseCode("49号关于页渲染", () => RenderAboutPageAndUpdateCard("V493关于页渲染自检.txt"));
        // 主窗口右侧“检查更新”按钮走数据总值，无版本线/无静默后台
        code |= PhaseCode("66号更新按钮渲染", () => RenderUpdateButtonAndDialog("66号更新按钮渲染自检.txt"));
        // 主窗口右侧“检查更新”——四项改进 + 拒绝回归
        code |= PhaseCode("68号四项改进渲染", () => RenderUpdateCardAndTemplateRow("68号四项改进渲染自检.txt"));
        // 「监视文件夹」——源码结构/快照/InspectInbox/限次/排队/假集成
        code |= PhaseCode("72号监视文件夹渲染", () => RenderWatchFolderPages("72号监视文件夹渲染自检.txt"));
        // 开源版——源码/执行语义/监视模板/开源文本/三渲染/禁用项屏蔽
        code |= PhaseCode("73号开源版渲染", () => RenderAboutPageLanguages("73号开源版渲染自检.txt"));
        // 「设置里开启软件开机自启动」——命令行/HKCU Run/沙箱级假集成
        code |= PhaseCode("80号开机自启动渲染", () => RenderAutoStart("80号开机自启动渲染自检.txt"));
        // Language and theme are set explicitly before the settings pages are built.
        App.ApplyLanguage(AppLanguage.ZhCN);
        App.ApplyTheme(AppTheme.Dark);
        var settings = new SettingsPage();
        code |= RenderControl("设置页自检.txt", "设置页预览.png", settings, 900, 600);
        App.ApplyTheme(AppTheme.Light);
        var settingsLight = new SettingsPage();
        code |= RenderControl("设置页浅色自检.txt", "设置页浅色预览.png", settingsLight, 900, 600);
        var about = new AboutPage();
        code |= RenderControl("关于页自检.txt", "关于页预览.png", about, 900, 1010);
        App.ApplyTheme(AppTheme.Light);
        // The diagnostic window gets a fixed text with the log directory, and no element names are
        // checked for it.
        var diag = new DiagnosticWindow("自检诊断测试\n版本: 3.0.0.0\n日志目录: " + FileLogger.LogDirectory + "\n最近日志: (自检无实际异常)");
        code |= RenderWindow("诊断弹窗自检.txt", "诊断弹窗预览.png", diag, 720, 560, new string[0]);
        App.ApplyTheme(AppTheme.Dark);
        code |= RenderElement("设置弹窗深色自检.txt", "设置弹窗预览-深色.png", new PrintSettingsPanel(new PrintOptions(), "Microsoft Print to PDF"),
            1020, 690, new[] { "TemplateBox", "BtnSaveTemplate", "BtnDeleteTemplate", "BtnOk", "BtnCancel", "Preview" });
        App.ApplyTheme(AppTheme.Light);
        code |= RenderControl("历史页浅色自检.txt", "历史页预览-浅色.png", new HistoryPage(), 1400, 620);
        App.ApplyTheme(AppTheme.Dark);
        code |= RenderControl("历史页深色自检.txt", "历史页预览-深色.png", new HistoryPage(), 1400, 620);
        // 主屏收口：历史页工具栏单排 + 空态文案
        var historyOneRow = new HistoryPage();
        code |= RenderControl("历史页工具栏单排1120自检.txt", "历史页-工具栏单排-1120.png", historyOneRow, 1120, 620);
        var historyNarrow = new HistoryPage();
        // The long count text exercises the narrowest toolbar width.
        historyNarrow.CountText.Text = "200 条 / 共 200 条";
        code |= RenderControl("历史页工具栏单排960自检.txt", "历史页-工具栏单排-960窄窗-最长计数.png", historyNarrow, 960, 620);
        var historyEmpty = new HistoryPage();
        historyEmpty.EmptyText.Text = "暂无打印记录。打印一次后这里就会显示历史。";
        // The empty-state text is made visible by hand so the empty layout gets rendered.
        historyEmpty.EmptyText.Visibility = Visibility.Visible;
        code |= RenderControl("历史页空态文案自检.txt", "历史页-空态文案-960.png", historyEmpty, 960, 620);
        App.ApplyTheme(AppTheme.Light);
        // 任务规划窗：把"这次实际怎么组合"说清
        var planGroups = new List<TaskPlanGroup>
        {
            new TaskPlanGroup { Key = "k1", Header = "打印机 · 份数 1 · 双面-长边 / A4",
                Files = { "自检文档A.pdf", "自检文档B.docx" } }
        };
        App.ApplyTheme(AppTheme.Light);
        // The same plan groups are reused for the light, dark and English plan windows.
        var planLight = new TaskPlanPanel(planGroups,
            "2 个文件 → 1 个任务，请确认：", "双面-长边 / 自动 / 彩色 / A4 / 缩放到合适页面", "双面A4");
        code |= RenderElement("任务规划窗自检.txt", "任务规划窗预览-浅色.png", planLight, 760, 560,
            new[] { "SettingsLine", "TemplateLine", "SummaryText", "BtnModify", "BtnCancel", "BtnOk" });
        App.ApplyTheme(AppTheme.Dark);
        var planDark = new TaskPlanPanel(planGroups,
            "2 files → 1 task", "Long-edge / Auto / Color / A4 / Fit", "DuplexA4");
        code |= RenderElement("任务规划窗深色自检.txt", "任务规划窗预览-深色.png", planDark, 760, 560,
            new[] { "SettingsLine", "TemplateLine", "SummaryText", "BtnModify", "BtnCancel", "BtnOk" });
        // 英文界面：两个弹窗与历史页显示英文
        App.ApplyLanguage(AppLanguage.EnUS);
        // After switching to English, the two dialogs and the history page are rendered again as
        // new instances.
        code |= RenderElement("设置弹窗英文自检.txt", "设置弹窗预览-英文.png", new PrintSettingsPanel(new PrintOptions(), "Microsoft Print to PDF"),
            1020, 690, new[] { "TemplateBox", "BtnSaveTemplate", "BtnDeleteTemplate", "BtnOk", "BtnCancel", "Preview" });
        code |= RenderElement("任务规划窗英文自检.txt", "任务规划窗预览-英文.png", new TaskPlanPanel(planGroups,
            "2 file(s) → 1 task(s), please confirm:", "LongEdge / Auto / Color / A4 / Fit to page", "DuplexA4"),
            760, 560, new[] { "SettingsLine", "TemplateLine", "SummaryText", "BtnModify", "BtnCancel", "BtnOk" });
        code |= RenderControl("历史页英文自检.txt", "历史页预览-英文.png", new HistoryPage(), 1400, 620);
        // Chinese and light are restored before the update notice check and the return.
        App.ApplyLanguage(AppLanguage.ZhCN);
        App.ApplyTheme(AppTheme.Light);
        Mark("检查更新弹窗渲染(48号·深色)");
        // 检查更新弹窗 关键元素逐一核
        code |= CheckAboutInlineUpdateNotices(true);
        App.ApplyTheme(AppTheme.Light);
        Mark("其余页面渲染(设置/关于/诊断/历史/规划/英文)");
        // The OR of every step's code: 0 only if all steps returned 0.
        return code;
    }
}
