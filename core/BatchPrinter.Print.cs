/*
 * Turns any source (PDF pages, image frames or laid-out text) into one page set, then feeds it
 * side by side through a PrintDocument. A page set gives each page's natural size in inches and a
 * draw callback. PrintSheets groups the planned sequence into sides, SideLandscape picks each
 * side's orientation, DrawSide splits the paper into cells and DrawPage scales each page into its
 * box. NewDocument fixes printer, paper and output file first, and text is paginated against that
 * same configuration.
 */
namespace BatchPrintCN.Core;

using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Drawing.Printing;
using System.IO;
using System.Linq;
using System.Text;

// 出纸部分：System.Drawing.Printing（仅 Windows）。页面一律按 1/100 英寸排。
public sealed partial class BatchPrinter
{
    /// <summary>一份可打的页集合：每页的尺寸（英寸）和把第 i 页画进目标框的方法（最后一参是渲染 dpi）。</summary>
    private sealed class PageSet
    {
        /// <summary>
        /// The index is a 0-based page number taken from the sequence; both callbacks are only ever
        /// called with non-negative values.
        /// </summary>
        public Func<int, SizeF> SizeIn;
        public Action<Graphics, int, RectangleF, float> Draw;
    }

    /// <summary>
    /// PDF sizes come in points, so dividing by 72 gives inches. Each draw renders a fresh bitmap
    /// at the requested dpi and disposes it after drawing.
    /// </summary>
    private static PageSet PdfPages(PdfiumFile pdf) => new PageSet
    {
        SizeIn = i => { var pt = pdf.GetPageSizePt(i); return new SizeF(pt.Width / 72f, pt.Height / 72f); },
        Draw = (g, i, dest, dpi) =>
        {
            using var bmp = pdf.RenderPage(i, dpi);
            g.DrawImage(bmp, dest);
        }
    };

    /// <summary>
    /// Size is pixels over stored resolution, with 96 dpi assumed when the file records none; e.g.
    /// 2480 px at 300 dpi is 8.27 in. The frame is selected before both measuring and drawing
    /// because the Image has a single active frame.
    /// </summary>
    private static PageSet ImagePages(Image img) => new PageSet
    {
        SizeIn = i =>
        {
            SelectFrame(img, i);
            float hx = img.HorizontalResolution > 0 ? img.HorizontalResolution : 96f;
            float hy = img.VerticalResolution > 0 ? img.VerticalResolution : 96f;
            return new SizeF(img.Width / hx, img.Height / hy);
        },
        Draw = (g, i, dest, dpi) =>
        {
            SelectFrame(img, i);
            g.DrawImage(img, dest);
        }
    };

    private static int FrameCount(Image img)
    {
        // Images with no page dimension (the catch) or a zero count are treated as one frame.
        try { return Math.Max(1, img.GetFrameCount(FrameDimension.Page)); }
        catch { return 1; }
    }

    private static void SelectFrame(Image img, int i)
    {
        if (FrameCount(img) > 1) img.SelectActiveFrame(FrameDimension.Page, i);
    }

    /// <summary>按页序出纸：booklet 一面两页，否则一面 PagesPerSheet 页；序号小于 0 是空白位。</summary>
    private void PrintSheets(PageSet set, int[] seq, PrintOptions eff, int copies, string sourcePath)
    {
        // Booklet always packs two slots per side and overrides PagesPerSheet; a zero or negative
        // count falls back to one.
        int perSheet = eff.Booklet ? 2 : Math.Max(1, eff.PagesPerSheet);
        // Example: 5 slots at 2 per side give (5+1)/2 = 3 sides, the last holding one page and an
        // empty half. An empty sequence returns before any printer is touched.
        int sides = (seq.Length + perSheet - 1) / perSheet;
        if (sides == 0) return;
        using var doc = NewDocument(eff, copies, sourcePath);
        // Both handlers share this index: QueryPageSettings is raised before each PrintPage, so it
        // sees the side about to be drawn, and PrintPage advances it only after drawing.
        int side = 0;
        doc.QueryPageSettings += (s, e) => e.PageSettings.Landscape = SideLandscape(set, seq, side * perSheet, perSheet, eff);
        doc.PrintPage += (s, e) =>
        {
            DrawSide(e, set, seq, side * perSheet, perSheet, eff);
            side++;
            e.HasMorePages = side < sides;
        };
        doc.Print();
    }

    // 方向：指定了就照办；小册子横放；自动时看这一面第一页的宽高，2/6 版把竖页拼到横纸上
    private static bool SideLandscape(PageSet set, int[] seq, int first, int perSheet, PrintOptions eff)
    {
        if (eff.Booklet) return true;
        if (eff.Orientation == OrientationMode.Landscape) return true;
        if (eff.Orientation == OrientationMode.Portrait) return false;
        // Leading blank slots are skipped; a side with no real page falls back to portrait.
        int page = seq.Skip(first).Take(perSheet).FirstOrDefault(p => p >= 0, -1);
        if (page < 0) return false;
        var size = set.SizeIn(page);
        bool wide = size.Width > size.Height;
        // Example: at 2 per side a portrait 8.5×11 in page is not wide, so the sheet turns
        // landscape and two pages sit side by side; at other counts the sheet follows the page.
        return perSheet == 2 || perSheet == 6 ? !wide : wide;
    }

    private static void DrawSide(PrintPageEventArgs e, PageSet set, int[] seq, int first, int perSheet, PrintOptions eff)
    {
        var g = e.Graphics;
        var ps = e.PageSettings;
        // 原点移到纸的左上角；可打印区按对称硬边距算
        g.TranslateTransform(-ps.HardMarginX, -ps.HardMarginY);
        var paper = new RectangleF(0, 0, e.PageBounds.Width, e.PageBounds.Height);
        var area = RectangleF.Inflate(paper, -ps.HardMarginX, -ps.HardMarginY);
        // Render resolution follows the printer, taken as 300 when it reports none and capped at
        // 600.
        float deviceDpi = Math.Min(g.DpiX > 0 ? g.DpiX : 300f, 600f);
        if (perSheet == 1)
        {
            // Only the one-up path uses the job's scale mode and ScalePercent.
            if (first < seq.Length && seq[first] >= 0) DrawPage(g, set, seq[first], paper, area, eff.EffectiveScale, eff.ScalePercent, deviceDpi);
            return;
        }
        // The grid depends on the paper orientation SideLandscape chose: 6-up is 3×2 on landscape
        // paper and 2×3 on portrait.
        bool landscape = paper.Width > paper.Height;
        int cols, rows;
        switch (perSheet)
        {
            case 2: cols = landscape ? 2 : 1; rows = landscape ? 1 : 2; break;
            case 4: cols = 2; rows = 2; break;
            case 6: cols = landscape ? 3 : 2; rows = landscape ? 2 : 3; break;
            case 9: cols = 3; rows = 3; break;
            case 16: cols = 4; rows = 4; break;
            default:
                // Other counts get a near-square grid: 8-up gives cols ceil(√8)=3 and rows
                // (8+2)/3=3, leaving one cell empty.
                cols = (int)Math.Ceiling(Math.Sqrt(perSheet));
                rows = (perSheet + cols - 1) / cols;
                break;
        }
        float cw = area.Width / cols, ch = area.Height / rows;
        for (int k = 0; k < perSheet && first + k < seq.Length; k++)
        {
            int page = seq[first + k];
            if (page < 0) continue;
            // Slots fill row by row: 4-up on an 800×1050 area makes 400×525 cells, and slot 3
            // lands at column 1, row 1.
            var cell = new RectangleF(area.X + (k % cols) * cw, area.Y + (k / cols) * ch, cw, ch);
            // Cells always use Fit at 100%, with the cell serving as both paper and printable box.
            DrawPage(g, set, page, cell, cell, ScaleMode.Fit, 100, deviceDpi);
        }
    }

    // 一页放进框里：适合=等比放满可打印区，缩小=只缩不放，拉伸=铺满，不缩放/自定义=按原尺寸（乘百分比）居中在纸上
    private static void DrawPage(Graphics g, PageSet set, int page, RectangleF paper, RectangleF area, ScaleMode mode, int percent, float deviceDpi)
    {
        var size = set.SizeIn(page);
        // Sizes become hundredths of an inch to match the page units; a zero-sized page draws
        // nothing.
        float w = size.Width * 100f, h = size.Height * 100f;
        if (w <= 0 || h <= 0) return;
        RectangleF box = area, dest;
        if (mode == ScaleMode.Stretch) dest = area;
        else
        {
            float k;
            if (mode == ScaleMode.Fit) k = Math.Min(area.Width / w, area.Height / h);
            else if (mode == ScaleMode.Shrink) k = Math.Min(1f, Math.Min(area.Width / w, area.Height / h));
            else
            {
                // Custom takes at least 1 percent; the remaining modes use natural size, and box
                // switches to the whole paper for centring.
                k = mode == ScaleMode.Custom ? Math.Max(1, percent) / 100f : 1f;
                box = paper;
            }
            // Example of Fit: an 850×1100 page in a 780×1030 area gives k = min(0.918, 0.936) =
            // 0.918, so dest is about 780×1010, centred vertically.
            dest = new RectangleF(box.X + (box.Width - w * k) / 2, box.Y + (box.Height - h * k) / 2, w * k, h * k);
        }
        // 按设备分辨率渲染：目标框多宽，位图就多少设备像素
        float dpi = Math.Clamp(deviceDpi * dest.Width / w, 36f, 600f);
        set.Draw(g, page, dest, dpi);
    }

    /// <summary>
    /// 文本文件：先按纸张可打印区（再留 15mm）逐页排字，再和其他类型一样按计划页序出纸。
    /// 返回排出的页数，printed 为打出的页数。
    /// </summary>
    private int PrintText(PrintJob job, string path, PrintOptions eff, int copies, string range, out int printed)
    {
        // Line endings are normalised and tabs expanded before measuring, so pagination and
        // drawing see the same text.
        string text = ReadText(path).Replace("\r\n", "\n").Replace("\t", "    ");
        using var font = new Font("SimSun", 10.5f, GraphicsUnit.Point);
        using var fmt = new StringFormat(StringFormatFlags.LineLimit);
        var pages = new List<string>();
        SizeF size;
        RectangleF box;
        // The probe document only supplies page settings and measuring graphics; it is disposed
        // without printing.
        using (var probe = NewDocument(eff, copies, path))
        {
            // 一页文本＝纸张可打印区，正文框再往里收 15mm（59 个 1/100 英寸）
            var ps = probe.DefaultPageSettings;
            // Only an explicit Landscape turns text pages; Auto lays text out portrait.
            ps.Landscape = eff.Orientation == OrientationMode.Landscape;
            size = RectangleF.Inflate(ps.Bounds, -ps.HardMarginX, -ps.HardMarginY).Size;
            box = RectangleF.Inflate(new RectangleF(PointF.Empty, size), -59f, -59f);
            using var g = probe.PrinterSettings.CreateMeasurementGraphics(ps);
            int pos = 0;
            do
            {
                string rest = text.Substring(pos);
                // LineLimit makes MeasureString count only characters on whole lines that fit the
                // box, so each page takes exactly what it can show.
                g.MeasureString(rest, font, box.Size, fmt, out int fitted, out _);
                pages.Add(rest.Substring(0, fitted));
                // Advancing at least one character keeps the loop finite when nothing fits; an
                // empty file still yields one blank page.
                pos += Math.Max(1, fitted);
            } while (pos < text.Length);
        }
        var set = new PageSet
        {
            SizeIn = i => new SizeF(size.Width / 100f, size.Height / 100f),
            Draw = (g, i, dest, dpi) =>
            {
                // The transform maps the layout box onto whatever rectangle DrawPage chose, and is
                // restored so the next page starts untransformed.
                var state = g.Save();
                g.TranslateTransform(dest.X, dest.Y);
                g.ScaleTransform(dest.Width / size.Width, dest.Height / size.Height);
                g.DrawString(pages[i], font, Brushes.Black, box, fmt);
                g.Restore(state);
            }
        };
        var seq = PrintPlan.PageSequence(pages.Count, range, job.PageIndexes, eff);
        PrintSheets(set, seq, eff, copies, path);
        printed = seq.Count(p => p >= 0);
        return pages.Count;
    }

    // UTF-8（含 BOM）优先，不是合法 UTF-8 就按 GB18030 读
    private static string ReadText(string path)
    {
        byte[] bytes = File.ReadAllBytes(path);
        // The strict decoder throws on invalid bytes instead of substituting, which is what sends
        // the file to the fallback; a leading BOM survives GetString and is trimmed.
        try { return new UTF8Encoding(false, true).GetString(bytes).TrimStart('\uFEFF'); }
        catch (DecoderFallbackException) { }
        // GB18030 is a code-page encoding that .NET only provides once this provider is
        // registered.
        Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
        return Encoding.GetEncoding("GB18030").GetString(bytes);
    }

    /// <summary>按生效参数建 PrintDocument：打印机、份数、纸张、纸盒、双面、色彩；打印到文件的打印机输出到 PrintoutDirectory。</summary>
    private PrintDocument NewDocument(PrintOptions eff, int copies, string sourcePath)
    {
        var doc = new PrintDocument { DocumentName = Path.GetFileName(sourcePath) };
        // 不弹「正在打印」窗
        doc.PrintController = new StandardPrintController();
        var ps = doc.PrinterSettings;
        if (!string.IsNullOrWhiteSpace(_printer)) ps.PrinterName = _printer;
        // An unknown printer name leaves the settings invalid; the document is disposed before the
        // failure is thrown.
        if (!ps.IsValid)
        {
            doc.Dispose();
            throw new PrintFailure("找不到打印机：" + _printer);
        }
        // Copies is a short, so the count is clamped to 1..32767.
        ps.Copies = (short)Math.Clamp(copies, 1, short.MaxValue);
        ps.Collate = true;
        // Booklets and short-edge requests map to Horizontal, Simplex stays one-sided, and every
        // other mode gets Vertical; printers without duplex keep their own setting.
        if (ps.CanDuplex)
            ps.Duplex = eff.Booklet || eff.Duplex == DuplexMode.ShortEdge ? Duplex.Horizontal
                : eff.Duplex == DuplexMode.Simplex ? Duplex.Simplex : Duplex.Vertical;
        var page = doc.DefaultPageSettings;
        // Zero margins leave placement to DrawSide, which works from the paper edge and hard
        // margins itself.
        page.Margins = new Margins(0, 0, 0, 0);
        page.Color = eff.Color == ColorMode.Color && ps.SupportsColor;
        // Paper is matched by kind first (never for Custom), then by display name ignoring case.
        var paper = ps.PaperSizes.Cast<PaperSize>().FirstOrDefault(p => eff.Paper != PaperKind.Custom && p.Kind == eff.Paper)
                    ?? ps.PaperSizes.Cast<PaperSize>().FirstOrDefault(p => !string.IsNullOrEmpty(eff.PaperDisplayName)
                        && string.Equals(p.PaperName, eff.PaperDisplayName, StringComparison.OrdinalIgnoreCase));
        if (paper != null) page.PaperSize = paper;
        else _log("打印机没有纸张「" + (eff.PaperDisplayName ?? eff.Paper.ToString()) + "」，用打印机默认纸张");
        if (!string.IsNullOrEmpty(eff.PaperSourceName))
        {
            var source = ps.PaperSources.Cast<PaperSource>().FirstOrDefault(s => s.SourceName == eff.PaperSourceName);
            if (source != null) page.PaperSource = source;
            else _log("打印机没有纸盒「" + eff.PaperSourceName + "」，改用自动选择");
        }
        // Only printers whose name contains PDF or XPS are redirected; e.g. report.docx becomes
        // report.pdf in that folder, or report.xps for an XPS printer.
        if (!string.IsNullOrEmpty(eff.PrintoutDirectory) && IsFilePrinter(ps.PrinterName))
        {
            Directory.CreateDirectory(eff.PrintoutDirectory);
            ps.PrintToFile = true;
            ps.PrintFileName = Path.Combine(eff.PrintoutDirectory, Path.GetFileNameWithoutExtension(sourcePath)
                + (ps.PrinterName.IndexOf("XPS", StringComparison.OrdinalIgnoreCase) >= 0 ? ".xps" : ".pdf"));
        }
        return doc;
    }

    // 打印到文件的虚拟打印机（Microsoft Print to PDF、XPS Document Writer 等）
    private static bool IsFilePrinter(string printer) =>
        printer != null && (printer.IndexOf("PDF", StringComparison.OrdinalIgnoreCase) >= 0
                            || printer.IndexOf("XPS", StringComparison.OrdinalIgnoreCase) >= 0);
}
