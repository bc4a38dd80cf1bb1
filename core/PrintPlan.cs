/*
 * Turns a page count, a range and the options into the zero-based print order, with -1 for booklet
 * padding, and counts the resulting output pages.
 */
namespace BatchPrintCN.Core;

/// <summary>
/// 打印计划：哪些页、按什么顺序送打（引擎与预览同用这一处）。
/// 页序为 0 基页索引；小册子补齐到 4 的倍数，补出的空白页为 -1。
/// </summary>
public static class PrintPlan
{
    /// <summary>
    /// pageIndexes 不为 null 时直接用它（0 基）；否则按 rangeText 取页，范围未填或一页都不在文档内时打印全部。
    /// 再按奇偶页筛选（页码的奇偶，非位置）；小册子时不筛奇偶，改排骑马钉页序。
    /// </summary>
    public static int[] PageSequence(int pageCount, string rangeText, int[] pageIndexes, PrintOptions opt)
    {
        List<int> pages;
        // Explicit indexes outside 0..pageCount-1 are dropped; an empty result stays empty here
        // and does not fall back to all pages.
        if (pageIndexes != null) pages = pageIndexes.Where(i => i >= 0 && i < pageCount).ToList();
        else
        {
            pages = RangeVerdict.ParsePages(rangeText).Where(p => p <= pageCount).Select(p => p - 1).ToList();
            if (pages.Count == 0) pages = Enumerable.Range(0, Math.Max(0, pageCount)).ToList();
        }
        if (opt.Booklet) return Booklet(pages);
        // Index 0 is page 1, so Odd keeps even indexes: pages 1-5 give 0, 2, 4.
        if (opt.PageParity == PageParityMode.Odd) pages = pages.Where(i => i % 2 == 0).ToList();
        else if (opt.PageParity == PageParityMode.Even) pages = pages.Where(i => i % 2 == 1).ToList();
        return pages.ToArray();
    }

    /// <summary>输出的排版页数：送打页数按每张版数（小册子为 2）向上取整。</summary>
    public static int OutputPageCount(int pageCount, PrintOptions opt)
    {
        int perSheet = opt.Booklet ? 2 : Math.Max(1, opt.PagesPerSheet);
        int n = PageSequence(pageCount, null, null, opt).Length;
        // Counts the whole document, not a row range: 10 pages at 4 per sheet give 3, and a
        // 10-page booklet pads to 12 and gives 6.
        return (n + perSheet - 1) / perSheet;
    }

    /// <summary>
    /// 骑马钉页序：补齐到 n（4 的倍数）后，第 s 张纸外侧为 (n-2s, 2s+1)、内侧为 (2s+2, n-2s-1)，
    /// 双数张先外侧、单数张先内侧；8 页即 (8,1)(2,7)(4,5)(6,3)。
    /// </summary>
    private static int[] Booklet(List<int> pages)
    {
        // Rounds up to a multiple of 4, and an empty list gives an empty sequence. For 6 pages, n
        // = 8 and positions 6 and 7 become -1: (-1,0)(1,-1)(3,4)(5,2).
        int n = (pages.Count + 3) / 4 * 4;
        var seq = new List<int>(n);
        for (int s = 0; s < n / 4; s++)
        {
            var outer = new[] { n - 2 * s - 1, 2 * s };
            var inner = new[] { 2 * s + 1, n - 2 * s - 2 };
            foreach (int i in s % 2 == 0 ? outer.Concat(inner) : inner.Concat(outer))
                seq.Add(i < pages.Count ? pages[i] : -1);
        }
        return seq.ToArray();
    }
}
