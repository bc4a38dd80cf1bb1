/*
 * Parses page-range text into sorted, distinct 1-based page numbers and judges it against a
 * document's page count. Build classifies the range as blank, fully inside, partly outside, wholly
 * outside or of unknown total, and keeps the pages that will print. PageList turns such a list
 * back into compact text, and UsesFullWidth detects full-width input.
 */
namespace BatchPrintCN.Core;

using System.Text;

/// <summary>页码范围对照文档总页数的结论。</summary>
public enum RangeMark
{
    /// <summary>全部页码都在文档内。</summary>
    Ok,
    /// <summary>未填范围（打印全部）。</summary>
    None,
    /// <summary>一页也不在文档内：没有可打的页（引擎回退打印全部）。</summary>
    Invalid,
    /// <summary>部分页码超出，超出的忽略。</summary>
    Partial,
    /// <summary>总页数未知（Office 文件转换之前）。</summary>
    OfficeUnknown,
    /// <summary>
    /// Alias with the same value as Invalid.
    /// </summary>
    NothingToPrint = Invalid,
}

/// <summary>
/// 页码范围解析与判定。记法：逗号（全/半角）、顿号、分号、空白分段，「a-b」为区间（a&gt;b 时照样取 b..a），
/// 全角数字与全角短横线等同半角；非数字段、0 页忽略。
/// </summary>
public sealed class RangeVerdict
{
    /// <summary>解析出的页码个数上限（防「1-999999999」这类输入）。</summary>
    private const int MaxPages = 100000;

    public RangeMark Mark { get; private set; }
    /// <summary>超出总页数而忽略的页数（总页数未知时为 0）。</summary>
    public int Ignored { get; private set; }
    public bool TotalKnown { get; private set; }
    public int Total { get; private set; }
    /// <summary>将打印的页码（1 基，升序）：未填 = 全部页；总页数未知 = 解析出的全部页码。</summary>
    public List<int> Pages { get; private set; }

    /// <summary>pageTotal ≤ 0 表示总页数未知。</summary>
    public static RangeVerdict Build(string rangeText, int pageTotal)
    {
        var v = new RangeVerdict { TotalKnown = pageTotal > 0, Total = Math.Max(0, pageTotal) };
        if (string.IsNullOrWhiteSpace(rangeText))
        {
            v.Mark = v.TotalKnown ? RangeMark.None : RangeMark.OfficeUnknown;
            // Blank text means every page; when the total is unknown this list is empty because
            // Total is 0.
            v.Pages = Enumerable.Range(1, v.Total).ToList();
            return v;
        }
        var parsed = ParsePages(rangeText);
        if (!v.TotalKnown)
        {
            v.Mark = RangeMark.OfficeUnknown;
            // Without a total nothing can be judged out of range, so every parsed page is kept and
            // Ignored stays 0.
            v.Pages = parsed;
            return v;
        }
        v.Pages = parsed.Where(p => p <= pageTotal).ToList();
        v.Ignored = parsed.Count - v.Pages.Count;
        // Example: "1,3-5,9" against 6 pages keeps 1, 3, 4 and 5, ignores 1 page and gives
        // Partial.
        v.Mark = v.Pages.Count == 0 ? RangeMark.Invalid : v.Ignored > 0 ? RangeMark.Partial : RangeMark.Ok;
        return v;
    }

    /// <summary>解析范围文本 → 1 基页码（升序、去重，最多 MaxPages 个），不看总页数。</summary>
    internal static List<int> ParsePages(string rangeText)
    {
        var set = new SortedSet<int>();
        if (string.IsNullOrWhiteSpace(rangeText)) return set.ToList();
        var parts = Normalize(rangeText).Split(new[] { ',', '、', ';', ' ', '\t', '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
        foreach (var part in parts)
        {
            // Only the first dash splits; "-3" or "2-" leave an empty side that fails to parse, so
            // the segment is skipped.
            int dash = part.IndexOf('-');
            int a, b;
            if (dash < 0)
            {
                if (!int.TryParse(part, out a)) continue;
                b = a;
            }
            else if (!int.TryParse(part[..dash], out a) || !int.TryParse(part[(dash + 1)..], out b)) continue;
            if (a > b) (a, b) = (b, a);
            // Pages start at 1, so "0-3" yields 1..3; the cap stops "1-999999999" after 100000
            // pages, and the outer loop then stops too.
            for (int p = Math.Max(1, a); p <= b && set.Count < MaxPages; p++) set.Add(p);
            if (set.Count >= MaxPages) break;
        }
        return set.ToList();
    }

    /// <summary>是否用了全角记法（全角数字或全角短横线）；全角逗号等分隔符不算。</summary>
    public static bool UsesFullWidth(string rangeText) =>
        !string.IsNullOrEmpty(rangeText) && rangeText.Any(c => (c >= '０' && c <= '９') || c == '－');

    /// <summary>页码清单：连续段压成「a-b」，用 sep 连接；超过 maxSegments 段时以「…」收尾。</summary>
    public static string PageList(List<int> pages, string sep, int maxSegments)
    {
        var segs = new List<string>();
        if (pages.Count == 0) return "";
        int start = pages[0], prev = pages[0];
        // The loop runs one past the end so the last segment is flushed. The input is expected in
        // ascending order: with sep "," the list [1,2,3,5,7,8] gives "1-3,5,7-8", or "1-3,5,…"
        // when maxSegments is 2.
        for (int i = 1; i <= pages.Count; i++)
        {
            if (i < pages.Count && pages[i] == prev + 1) { prev = pages[i]; continue; }
            segs.Add(start == prev ? start.ToString() : start + "-" + prev);
            if (i < pages.Count) start = prev = pages[i];
        }
        if (segs.Count > maxSegments)
            return string.Join(sep, segs.Take(maxSegments)) + sep + "…";
        return string.Join(sep, segs);
    }

    /// <summary>全角数字、全角逗号/分号/短横线转半角。</summary>
    private static string Normalize(string s)
    {
        var sb = new StringBuilder(s.Length);
        // Trim also removes leading and trailing full-width spaces, since they count as
        // whitespace; inner ones become ordinary spaces and act as separators.
        foreach (char c in s.Trim())
        {
            // Full-width digits are contiguous, so the offset from ０ maps ５ to 5.
            if (c >= '０' && c <= '９') sb.Append((char)('0' + (c - '０')));
            else if (c == '－') sb.Append('-');
            else if (c == '，') sb.Append(',');
            else if (c == '；') sb.Append(';');
            else if (c == '　') sb.Append(' ');
            else sb.Append(c);
        }
        return sb.ToString();
    }
}
