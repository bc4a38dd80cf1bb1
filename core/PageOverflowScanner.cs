/*
 * Checks a PDF page by page for ink close to the paper edge. Scan opens the file through
 * PdfiumFile, converts each page size to millimetres and renders the page to BGRA at 96 dpi. It
 * keeps a report only for pages whose ink enters the 5 mm band. Any exception, including a
 * password error, becomes a failed OverflowScan instead of propagating.
 */
namespace BatchPrintCN.Core;

using System;

/// <summary>
/// PDF 墨迹体检：逐页渲染，量墨迹到四条页边的留白，进入页边 5mm 不可打印带的页记为贴边。
/// 只读：不改、不存原文件。pdfium 渲染时把内容裁在页面框内，所以画到框外的内容也只能报贴边。
/// </summary>
public static class PageOverflowScanner
{
    /// <summary>页边不可打印带宽度（mm）。</summary>
    internal const double BandMm = 5.0;

    private const float Dpi = 96f;
    private const byte InkLevel = 245;   // 任一通道低于此值算墨迹（浅灰抗锯齿也算）

    public static OverflowScan Scan(string pdfPath, string password = null)
    {
        try
        {
            using var doc = PdfiumFile.Open(pdfPath, password);
            var scan = new OverflowScan { Scanned = true, PageCount = doc.PageCount };
            for (int i = 0; i < doc.PageCount; i++)
            {
                var size = doc.GetPageSizePt(i);
                double wMm = OverflowScan.PtToMm(size.Width), hMm = OverflowScan.PtToMm(size.Height);
                if (i == 0) scan.PaperText = OverflowScan.DescribePaper(wMm, hMm);
                var page = ScanPage(doc, i, wMm, hMm);
                if (page != null && page.Kind != PageOverflowKind.None) scan.Pages.Add(page);
            }
            return scan;
        }
        catch (Exception ex)
        {
            return OverflowScan.Fail(ex.Message);
        }
    }

    // 空白页返回 null
    private static PageBoundsReport ScanPage(PdfiumFile doc, int index, double wMm, double hMm)
    {
        byte[] px = doc.RenderBgra(index, Dpi, out int w, out int h);
        int minX = int.MaxValue, minY = int.MaxValue, maxX = -1, maxY = -1;
        for (int y = 0; y < h; y++)
        {
            int row = y * w * 4;
            for (int x = 0; x < w; x++)
            {
                int p = row + x * 4;
                // Bytes 0..2 are blue, green and red. A pixel is skipped only if all three are at
                // or above InkLevel, so one darker channel is enough to mark ink; alpha is not
                // examined.
                if (px[p] >= InkLevel && px[p + 1] >= InkLevel && px[p + 2] >= InkLevel) continue;
                if (x < minX) minX = x;
                if (x > maxX) maxX = x;
                if (y < minY) minY = y;
                if (y > maxY) maxY = y;
            }
        }
        // maxX stays -1 only when no pixel was ink.
        if (maxX < 0) return null;
        // Millimetres per pixel: an A4 page at 96 dpi renders 794 px wide, so 210/794 ≈ 0.26 mm
        // per pixel.
        double mmX = wMm / w, mmY = hMm / h;
        var r = new PageBoundsReport
        {
            Page = index + 1, WidthMm = wMm, HeightMm = hMm,
            GapLeftMm = minX * mmX,
            GapTopMm = minY * mmY,
            GapRightMm = Math.Max(0, wMm - (maxX + 1) * mmX),
            GapBottomMm = Math.Max(0, hMm - (maxY + 1) * mmY),
        };
        r.IntoLeftMm = Into(r.GapLeftMm);
        r.IntoTopMm = Into(r.GapTopMm);
        r.IntoRightMm = Into(r.GapRightMm);
        r.IntoBottomMm = Into(r.GapBottomMm);
        return r;
    }

    /// <summary>
    /// Depth into the band: a 2.6 mm gap gives 2.4 mm, and any gap of 5 mm or more gives 0.
    /// </summary>
    private static double Into(double gapMm) => gapMm < BandMm ? BandMm - gapMm : 0;
}
