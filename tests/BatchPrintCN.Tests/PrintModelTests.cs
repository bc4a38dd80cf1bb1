/*
 * Tests the print model: per-file overrides resolved onto the global options, option summaries,
 * page-range parsing, page order for parity and booklets, sheet counts, and file classification.
 * EffectiveOptions.Resolve returns the global object itself when an override sets nothing, and a
 * changed copy otherwise. PrintPlan.PageSequence combines range, parity and booklet rules into
 * 0-based page indexes.
 */
using System.Drawing.Printing;

namespace BatchPrintCN.Tests;

public class PrintModelTests
{
    /// <summary>
    /// Every field is set explicitly, so each override in the tests visibly differs from the global
    /// options.
    /// </summary>
    private static PrintOptions Global() => new()
    {
        Duplex = DuplexMode.LongEdge, Color = ColorMode.Color, Orientation = OrientationMode.Portrait,
        Paper = PaperKind.A4, PaperDisplayName = "A4", Scale = ScaleMode.Fit, FitToPage = true, ScalePercent = 100,
    };

    [Fact]
    public void Resolve_without_override_returns_the_global_instance()
    {
        var g = Global();
        Assert.Same(g, EffectiveOptions.Resolve(g, null));
        // Empty strings count as unset, so an override holding only them still returns the same
        // instance.
        Assert.Same(g, EffectiveOptions.Resolve(g, new PerFileOverride { PaperSourceOverride = "", PageRange = "" }));
        Assert.False(new PerFileOverride { PaperSourceOverride = "" }.HasAny);
    }

    [Fact]
    public void Resolve_applies_every_override_to_a_copy()
    {
        var g = Global();
        var ov = new PerFileOverride
        {
            Duplex = DuplexMode.ShortEdge, Color = ColorMode.Mono, Paper = PaperKind.A5, PaperDisplayName = "A5",
            Orientation = OrientationMode.Landscape, Scale = ScaleMode.None, ScalePercent = 80, PagesPerSheet = 4,
            Booklet = true, PageParity = PageParityMode.Even, PaperSourceOverride = "纸盒 2",
        };
        var o = EffectiveOptions.Resolve(g, ov);
        Assert.NotSame(g, o);
        Assert.Equal((DuplexMode.ShortEdge, ColorMode.Mono, PaperKind.A5, "A5", OrientationMode.Landscape),
            (o.Duplex, o.Color, o.Paper, o.PaperDisplayName, o.Orientation));
        // Scale None also turns FitToPage off on the copy, and the paper source override arrives
        // as PaperSourceName.
        Assert.Equal((ScaleMode.None, false, 80, 4, true, PageParityMode.Even, "纸盒 2"),
            (o.EffectiveScale, o.FitToPage, o.ScalePercent, o.PagesPerSheet, o.Booklet, o.PageParity, o.PaperSourceName));
        // The global object must be left unchanged by Resolve.
        Assert.Equal((DuplexMode.LongEdge, PaperKind.A4, true, null), (g.Duplex, g.Paper, g.FitToPage, g.PaperSourceName));
        // A paper without a display name: the name follows the paper, not the global "A4"
        Assert.Equal("Letter", EffectiveOptions.Resolve(g, new PerFileOverride { Paper = PaperKind.Letter }).PaperDisplayName);
    }

    [Fact]
    public void CustomFields_lists_overridden_fields_in_order_through_the_dictionary()
    {
        var ov = new PerFileOverride { PagesPerSheet = 2, Duplex = DuplexMode.Simplex, Copies = 2 };
        // Names come back in a fixed order (duplex, pages per sheet, copies), whatever order they
        // were set in, each passed to the lookup as an s.* key.
        Assert.Equal(new[] { "[s.PsDuplex]", "[s.PsPagesPerSheet]", "[s.ColCopies]" }, ov.CustomFields(k => "[" + k + "]"));
        Assert.True(ov.HasAny);
    }

    [Fact]
    public void Every_row_setting_that_prints_differently_gives_its_own_plan_summary()
    {
        // The task plan groups rows by Resolve(global, override).Summary(): rows that print differently must not share a group
        var g = new PrintOptions();
        var overrides = new[]
        {
            new PerFileOverride { Duplex = DuplexMode.ShortEdge }, new PerFileOverride { Color = ColorMode.Mono },
            new PerFileOverride { Paper = PaperKind.A3 }, new PerFileOverride { Orientation = OrientationMode.Auto },
            new PerFileOverride { Scale = ScaleMode.Stretch }, new PerFileOverride { Scale = ScaleMode.Custom, ScalePercent = 80 },
            new PerFileOverride { PagesPerSheet = 4 }, new PerFileOverride { Booklet = true },
            new PerFileOverride { PageParity = PageParityMode.Even }, new PerFileOverride { PaperSourceOverride = "Tray 2" },
        };
        var keys = overrides.Select(ov => EffectiveOptions.Resolve(g, ov).Summary()).Append(g.Summary()).ToList();
        // Equal counts mean each override, and the global with none, yields a summary of its own.
        Assert.Equal(keys.Count, keys.Distinct().Count());
    }

    [Fact]
    public void Summary_and_effective_scale()
    {
        // The defaults read as simplex, portrait, colour, A4 and fit to page.
        Assert.Equal("单面 / 竖版 / 彩色 / A4 / 缩放到合适页面", new PrintOptions().Summary());
        var o = new PrintOptions
        {
            Duplex = DuplexMode.ShortEdge, Orientation = OrientationMode.Landscape, Color = ColorMode.Mono,
            Scale = ScaleMode.Custom, FitToPage = false, ScalePercent = 80, PagesPerSheet = 2, PageParity = PageParityMode.Odd,
            PaperSourceName = "纸盒 2",
        };
        // Custom scale shows as its percent. Pages per sheet, parity and paper source appear only
        // when they are set.
        Assert.Equal("双面-短边 / 横版 / 黑白 / A4 / 80% / 每张 2 版 / 仅奇数页 / 纸盒 纸盒 2", o.Summary());
        o.Booklet = true;
        // With Booklet on, the booklet label replaces both the pages-per-sheet and the parity
        // parts.
        Assert.Equal("双面-短边 / 横版 / 黑白 / A4 / 80% / 小册子 / 纸盒 纸盒 2", o.Summary());
    }

    [Theory]
    [InlineData("1-8,13", 12, RangeMark.Partial, "1-8", 1)]
    [InlineData("99", 12, RangeMark.Invalid, "", 1)]
    [InlineData("abc", 12, RangeMark.Invalid, "", 0)]
    [InlineData("", 12, RangeMark.None, "1-12", 0)]
    [InlineData("1，３-５；7、5-4", 12, RangeMark.Ok, "1,3-5,7", 0)]
    [InlineData("3", 0, RangeMark.OfficeUnknown, "3", 0)]
    public void RangeVerdict_judges_text_against_page_total(string text, int total, RangeMark mark, string pages, int ignored)
    {
        // '1-8,13' of 12 keeps 1-8 and ignores one page. '99' alone is invalid with one ignored.
        // Text without numbers is invalid with none ignored. Empty text means all pages.
        // Full-width digits and other separators are accepted, and overlaps merge. A total of 0
        // leaves the total unknown while the text is still parsed.
        var v = RangeVerdict.Build(text, total);
        // PageList joins runs with ',' and shows at most 8 entries.
        Assert.Equal((mark, pages, ignored, total > 0), (v.Mark, RangeVerdict.PageList(v.Pages, ",", 8), v.Ignored, v.TotalKnown));
    }

    [Fact]
    public void Range_parsing_caps_huge_ranges_and_spots_full_width_input()
    {
        // One huge range is capped at 100000 pages, and Build then cuts it down to the page total.
        Assert.Equal(100000, RangeVerdict.ParsePages("1-999999999").Count);
        Assert.Equal(12, RangeVerdict.Build("1-999999999", 12).Pages.Count);
        // Full-width digits or a full-width dash count as full-width input. A full-width comma
        // alone does not.
        Assert.True(RangeVerdict.UsesFullWidth("３－５"));
        Assert.False(RangeVerdict.UsesFullWidth("1，3-5"));
        Assert.False(RangeVerdict.UsesFullWidth(null));
    }

    [Fact]
    public void PageList_compresses_runs_and_ends_with_ellipsis_past_the_cap()
    {
        Assert.Equal("1-3、5", RangeVerdict.PageList(new List<int> { 1, 2, 3, 5 }, "、", 8));
        // Odd pages 1 to 39 are 20 numbers with no runs. Only 8 are shown, then an ellipsis.
        var cap = RangeVerdict.PageList(Enumerable.Range(1, 40).Where(i => i % 2 == 1).ToList(), "、", 8);
        Assert.Equal("1、3、5、7、9、11、13、15、…", cap);
    }

    [Theory]
    [InlineData(5, null, PageParityMode.All, false, "0,1,2,3,4")]
    [InlineData(5, null, PageParityMode.Even, false, "1,3")]
    [InlineData(12, "99", PageParityMode.All, false, "0,1,2,3,4,5,6,7,8,9,10,11")]
    [InlineData(12, "2-5", PageParityMode.Odd, false, "2,4")]
    [InlineData(8, null, PageParityMode.Odd, true, "7,0,1,6,3,4,5,2")]
    [InlineData(5, null, PageParityMode.All, true, "-1,0,1,-1,3,4,-1,2")]
    [InlineData(12, null, PageParityMode.All, true, "11,0,1,10,3,8,9,2,7,4,5,6")]
    public void PageSequence_orders_pages_by_range_parity_and_booklet(int total, string range, PageParityMode parity, bool booklet, string want)
    {
        var opt = new PrintOptions { PageParity = parity, Booklet = booklet };
        // Indexes are 0-based: Even parity of 5 pages keeps indexes 1 and 3, and range 2-5 with
        // Odd parity keeps pages 3 and 5. The invalid range '99' falls back to all pages. In a
        // booklet, -1 marks a blank slot when 5 pages are padded to 8. Odd parity with a booklet
        // still yields all eight indexes.
        Assert.Equal(want, string.Join(",", PrintPlan.PageSequence(total, range, null, opt)));
    }

    [Fact]
    public void PageSequence_prefers_given_indexes_and_OutputPageCount_counts_sheets()
    {
        // Given indexes win over the range text '1', and index 9, past the 5 pages, is dropped.
        Assert.Equal(new[] { 4, 1 }, PrintPlan.PageSequence(5, "1", new[] { 4, 1, 9 }, new PrintOptions()));
        // 9 pages at 16 per sheet need 1 sheet. 8 booklet pages give 4 whatever the per-sheet
        // setting. 5 pages with Odd parity keep 3, which need 2 sheets at 2 per sheet.
        Assert.Equal(1, PrintPlan.OutputPageCount(9, new PrintOptions { PagesPerSheet = 16 }));
        Assert.Equal(4, PrintPlan.OutputPageCount(8, new PrintOptions { Booklet = true, PagesPerSheet = 4 }));
        Assert.Equal(2, PrintPlan.OutputPageCount(5, new PrintOptions { PagesPerSheet = 2, PageParity = PageParityMode.Odd }));
    }

    [Theory]
    [InlineData("b.DOCX", DocKind.Word)]
    [InlineData("x.zip", null)]
    public void FileClassifier_makes_a_job_only_for_a_supported_file(string name, DocKind? kind)
    {
        // Extension matching ignores case ('.DOCX'). An unsupported file gives a null job, and a
        // new job starts at 1 copy.
        var job = FileClassifier.CreateJob(name);
        Assert.Equal((kind, kind != null), (job?.Kind, FileClassifier.IsSupported(name)));
        if (job != null) Assert.Equal((name, 1), (job.FilePath, job.Copies));
    }
}
