/*
 * Tests the PDF page-overflow scan, the Word source-layout probe, and the JobLog lines built from
 * their results. Two helpers build the inputs in a per-test temp folder. InkPdf draws one grey
 * rectangle per A4 page through PdfiumFileTests.WritePdf. Docx zips a bare word/document.xml with
 * one section per tuple. Dispose deletes the folder recursively, so files from one test never
 * reach another.
 */
using System.Globalization;
using System.IO.Compression;

namespace BatchPrintCN.Tests;

public class LayoutDiagnosticsTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("layout-").FullName;

    public void Dispose() => Directory.Delete(_dir, true);

    // A grey rectangle on A4 pages, left..right mm across, bottom..bottom+40 mm up (PDF y runs upwards).
    private string InkPdf(string name, int pages, double leftMm, double rightMm, double bottomMm = 100)
    {
        // Converts millimetres to PDF points at 72 per inch and 25.4 mm per inch, written with an
        // invariant dot decimal so a comma-decimal culture cannot break the content stream; e.g.
        // 20 mm gives 56.69.
        string Pt(double mm) => (mm * 72 / 25.4).ToString("0.##", CultureInfo.InvariantCulture);
        // The content stream sets a fill grey, draws a 're' rectangle (x, y, width, height) and
        // fills it with 'f'. The height is fixed at 40 mm, so left 20 and right 80 give a width of
        // 60 mm, which is 170.08 pt.
        string content = "0.2 g " + Pt(leftMm) + " " + Pt(bottomMm) + " " + Pt(rightMm - leftMm) + " " + Pt(40) + " re f";
        string path = Path.Combine(_dir, name);
        // Every page gets the same 595.3×841.9 pt size and the same rectangle, so the scan results
        // should repeat page after page.
        PdfiumFileTests.WritePdf(path, Enumerable.Repeat((595.3, 841.9, content), pages).ToArray());
        return path;
    }

    [Fact]
    public void Scan_of_a_clean_page_reports_nothing_and_names_the_paper()
    {
        // A rectangle from 20 to 80 mm sits far from every edge, so nothing is flagged. The paper
        // text is taken from the page size, here A4 portrait.
        var scan = PageOverflowScanner.Scan(InkPdf("ok.pdf", 1, 20, 80));

        Assert.True(scan.Scanned);
        Assert.False(scan.HasOverflow);
        Assert.Equal(1, scan.PageCount);
        Assert.Equal("A4 竖版（210.0×297.0mm）", scan.PaperText);
    }

    [Theory]
    [InlineData(10, 209.5, 100, OverflowEdge.Right)]   // 0.5 mm from the right edge
    [InlineData(30, 150, 1, OverflowEdge.Bottom)]      // 1 mm from the bottom edge
    public void Scan_finds_ink_inside_the_band_near_the_edge_on_every_page(double left, double right, double bottom, OverflowEdge edge)
    {
        // In the first case the right side ends at 209.5 mm on a 210 mm page, leaving a 0.5 mm
        // gap. In the second the bottom is at 1 mm. Both stay inside the page, so the kind is
        // NearEdge and no page counts as beyond.
        var scan = PageOverflowScanner.Scan(InkPdf("near.pdf", 2, left, right, bottom));

        Assert.True(scan.Scanned);
        Assert.Equal(2, scan.OverflowPageCount);
        Assert.Equal(0, scan.BeyondPageCount);
        // The report numbers pages from 1, unlike the 0-based indexes that PdfiumFile takes.
        Assert.Equal(new[] { 1, 2 }, scan.Pages.Select(p => p.Page));
        var page = scan.Pages[0];
        Assert.Equal(PageOverflowKind.NearEdge, page.Kind);
        Assert.Equal(edge, page.WorstEdge);
        // MaxMm must lie between 3.8 and 5 mm for both a 0.5 mm and a 1 mm gap, so it does not
        // follow the gap. WorstGapMm does follow it, with room for the rounding of points.
        Assert.InRange(page.MaxMm, 3.8, 5.0);
        Assert.InRange(page.WorstGapMm, 0, 1.2);
    }

    [Fact]
    public void Scan_of_a_missing_file_fails_with_a_reason()
    {
        // The name does not exist in the fresh folder. Scan must return a result with Scanned
        // false and an error text rather than throw.
        var scan = PageOverflowScanner.Scan(Path.Combine(_dir, "没有.pdf"));

        Assert.False(scan.Scanned);
        Assert.False(scan.HasOverflow);
        Assert.False(string.IsNullOrEmpty(scan.Error));
    }

    [Fact]
    public void OverflowWarning_reads_differently_near_the_edge_and_beyond()
    {
        // A real near-edge page from a scan is set beside a hand-built report whose right gap is
        // negative. The warning words that report as content 18.0 mm past the right edge that will
        // be cut off in printing.
        var near = PageOverflowScanner.Scan(InkPdf("near.pdf", 1, 10, 209.5)).Pages[0];

        string nearLine = JobLog.OverflowWarning(near);
        string beyondLine = JobLog.OverflowWarning(new PageBoundsReport { Page = 3, OverRightMm = 18, GapRightMm = -18 });

        Assert.Contains("第 1 页内容已进入右缘", nearLine);
        Assert.Contains("墨迹距页边", nearLine);
        // The near-edge line must not use the past-the-edge wording, so the two cases read
        // differently.
        Assert.DoesNotContain("超出", nearLine);
        Assert.Contains("第 3 页内容超出右缘约 18.0mm，打印将被裁切", beyondLine);
    }

    [Fact]
    public void Summary_fills_every_field_and_names_the_defaults()
    {
        var opts = new PrintOptions { Color = ColorMode.Mono, Orientation = OrientationMode.Landscape, Scale = ScaleMode.Custom, ScalePercent = 85 };

        // Summary joins the fields with full-width bars in this order: file, kind, conversion ('-'
        // reads as no conversion), pages, paper with orientation, scale, colour, copies, then the
        // printer and the outcome. An empty printer name reads as the system default printer.
        Assert.Equal("完成：件.pdf｜PDF｜不涉及转换｜4 页｜A4 横版｜缩放 85%｜黑白｜2 份 → 系统默认打印机：失败",
            JobLog.Summary("件.pdf", "PDF", "-", 4, opts, 2, "", "失败"));
    }

    [Fact]
    public void Probe_measures_a_wide_table_against_its_own_section()
    {
        // A4 is 11906 wide, margins 720/720 → text width 10466; a table grid of 10750 is 284 DXA ≈ 5.0 mm wider
        string wide = Docx("wide.docx", (new[] { 3000, 3000, 2375, 2375 }, 720), (null, 1800));
        // This grid sums to 10466, exactly the text width, so the table fits.
        string fits = Docx("fits.docx", (new[] { 2600, 2600, 2633, 2633 }, 720));

        var found = SourceLayoutProbe.Probe(wide, DocKind.Word);
        var clean = SourceLayoutProbe.Probe(fits, DocKind.Word);

        Assert.True(found.Checked && found.Found && found.MultipleSections);
        Assert.Equal(1, found.TableCount);
        Assert.Equal(1, found.OffendingTable);
        // 284 DXA at 1440 per inch is 5.0 mm.
        Assert.Equal(5.0, found.OverMm, 1);
        Assert.Equal(184.6, found.TextWidthMm, 1);
        Assert.Equal("A4 竖版（210.0×297.0mm）", found.PageText);
        // 10466 DXA is 184.6 mm of text width. The warning quotes that figure and the table width,
        // 10750 DXA, which is 189.6 mm.
        string warn = JobLog.SourceLayoutWarning(found);
        Assert.Contains("189.6mm", warn);
        Assert.Contains("184.6mm", warn);
        Assert.True(clean.Checked);
        Assert.False(clean.Found);
    }

    [Theory]
    [InlineData("a.doc", DocKind.Word, "暂不体检")]
    [InlineData("broken.docx", DocKind.Word, "读不了")]
    public void Probe_leaves_other_files_unchecked(string name, DocKind kind, string reason)
    {
        string path = Path.Combine(_dir, name);
        File.WriteAllText(path, "x");

        // Both files hold the single character 'x'. The .doc is declined by its format and the
        // .docx cannot be read as a zip. Each stays unchecked, with a reason containing the
        // expected words.
        var probe = SourceLayoutProbe.Probe(path, kind);

        Assert.False(probe.Checked);
        Assert.False(probe.Found);
        Assert.Contains(reason, probe.Error);
    }

    // Per section: (its table grid, null for no table; left/right margin in DXA), A4 portrait.
    private string Docx(string name, params (int[] Grid, int Margin)[] sections)
    {
        const string ns = "http://schemas.openxmlformats.org/wordprocessingml/2006/main";
        var body = new System.Text.StringBuilder();
        for (int i = 0; i < sections.Length; i++)
        {
            // A section with a grid gets a one-cell table whose tblGrid columns carry the widths
            // in DXA.
            if (sections[i].Grid != null)
                body.Append("<w:tbl><w:tblGrid>" + string.Concat(sections[i].Grid.Select(c => "<w:gridCol w:w=\"" + c + "\"/>"))
                            + "</w:tblGrid><w:tr><w:tc><w:p/></w:tc></w:tr></w:tbl>");
            // Every section uses the A4 portrait size of 11906×16838 DXA with 1440 top and bottom
            // margins. Only the left and right margins vary.
            string sect = "<w:sectPr><w:pgSz w:w=\"11906\" w:h=\"16838\"/><w:pgMar w:left=\"" + sections[i].Margin
                          + "\" w:right=\"" + sections[i].Margin + "\" w:top=\"1440\" w:bottom=\"1440\"/></w:sectPr>";
            // In WordprocessingML every section but the last ends with a sectPr inside a
            // paragraph's pPr, and the last sectPr sits directly in the body. This layout is what
            // separates the sections.
            body.Append(i < sections.Length - 1 ? "<w:p><w:pPr>" + sect + "</w:pPr></w:p>" : sect);
        }
        string path = Path.Combine(_dir, name);
        // The archive holds only word/document.xml, with no content types or relationships, and
        // the probe still works from that part alone.
        using var zip = ZipFile.Open(path, ZipArchiveMode.Create);
        // The writer is disposed before the zip, so the entry is flushed before the archive
        // closes.
        using (var w = new StreamWriter(zip.CreateEntry("word/document.xml").Open()))
            w.Write("<w:document xmlns:w=\"" + ns + "\"><w:body>" + body + "</w:body></w:document>");
        return path;
    }
}
