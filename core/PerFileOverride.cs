/*
 * Lets one list row override parts of the global print options. PerFileOverride holds nullable
 * values, where null (or an empty string for the text fields) means follow the global setting.
 * EffectiveOptions.Resolve copies the global PrintOptions and applies the print-setting overrides.
 * Copies and page range are resolved separately, by Copies and RangeText, against the row's own
 * values.
 */
namespace BatchPrintCN.Core;

using System.Drawing.Printing;

/// <summary>某一行自己的打印参数；null（字符串为空）= 跟随全局。</summary>
public class PerFileOverride
{
    public DuplexMode? Duplex { get; set; }
    public ColorMode? Color { get; set; }
    public PaperKind? Paper { get; set; }
    /// <summary>随 Paper 一起生效的显示名。</summary>
    public string PaperDisplayName { get; set; }
    public OrientationMode? Orientation { get; set; }
    public ScaleMode? Scale { get; set; }
    public int? ScalePercent { get; set; }
    public int? PagesPerSheet { get; set; }
    public bool? Booklet { get; set; }
    public PageParityMode? PageParity { get; set; }
    /// <summary>纸盒名；空串与 null 都不算覆盖。</summary>
    public string PaperSourceOverride { get; set; }
    public int? Copies { get; set; }
    /// <summary>页码范围；空串与 null 都不算覆盖。</summary>
    public string PageRange { get; set; }

    /// <summary>
    /// Builds the key list with an identity mapper, so any override field, including Copies and
    /// PageRange, makes this true.
    /// </summary>
    public bool HasAny => CustomFields(k => k).Count > 0;

    /// <summary>被覆盖的字段名（字典键经 L 取文），按固定顺序。</summary>
    public List<string> CustomFields(Func<string, string> L)
    {
        var keys = new List<string>();
        if (Duplex.HasValue) keys.Add("s.PsDuplex");
        if (Color.HasValue) keys.Add("s.PsColor");
        if (Paper.HasValue) keys.Add("s.PsPaper");
        if (Orientation.HasValue) keys.Add("s.PsOrientation");
        // Scale and ScalePercent report under one key, so a row that overrides both still lists
        // scaling once.
        if (Scale.HasValue || ScalePercent.HasValue) keys.Add("s.PsScale");
        if (PagesPerSheet.HasValue) keys.Add("s.PsPagesPerSheet");
        if (Booklet.HasValue) keys.Add("s.PsBooklet");
        if (PageParity.HasValue) keys.Add("s.PsParity");
        if (!string.IsNullOrEmpty(PaperSourceOverride)) keys.Add("s.PsPaperSource");
        if (Copies.HasValue) keys.Add("s.ColCopies");
        if (!string.IsNullOrEmpty(PageRange)) keys.Add("s.ColRange");
        return keys.Select(L).ToList();
    }
}

/// <summary>全局参数 + 行覆盖 → 这一行实际用的参数。</summary>
public static class EffectiveOptions
{
    /// <summary>无覆盖时原样返回全局实例；有覆盖时返回改过的副本，全局实例不动。</summary>
    public static PrintOptions Resolve(PrintOptions global, PerFileOverride ov)
    {
        // With no override, the caller gets the global instance itself, so changing the result
        // would change the global options.
        if (ov == null || !ov.HasAny) return global;
        // MemberwiseClone makes a shallow copy; every PrintOptions member is a value type or a
        // string, so assigning on o leaves global unchanged.
        var o = global.Clone();
        if (ov.Duplex.HasValue) o.Duplex = ov.Duplex.Value;
        if (ov.Color.HasValue) o.Color = ov.Color.Value;
        if (ov.Paper.HasValue)
        {
            o.Paper = ov.Paper.Value;
            // A paper override without a display name falls back to the enum name, e.g.
            // PaperKind.A3 → "A3".
            o.PaperDisplayName = string.IsNullOrWhiteSpace(ov.PaperDisplayName) ? ov.Paper.Value.ToString() : ov.PaperDisplayName;
        }
        if (ov.Orientation.HasValue) o.Orientation = ov.Orientation.Value;
        if (ov.Scale.HasValue)
        {
            o.Scale = ov.Scale.Value;
            // FitToPage is kept in step with Scale so that EffectiveScale does not turn an
            // overridden Fit back into Custom when the global FitToPage is false.
            o.FitToPage = ov.Scale.Value == ScaleMode.Fit;
        }
        if (ov.ScalePercent.HasValue) o.ScalePercent = ov.ScalePercent.Value;
        if (ov.PagesPerSheet.HasValue) o.PagesPerSheet = ov.PagesPerSheet.Value;
        if (ov.Booklet.HasValue) o.Booklet = ov.Booklet.Value;
        if (ov.PageParity.HasValue) o.PageParity = ov.PageParity.Value;
        if (!string.IsNullOrEmpty(ov.PaperSourceOverride)) o.PaperSourceName = ov.PaperSourceOverride;
        return o;
    }

    /// <summary>
    /// The row override wins over the row's own copies: override 3 and row 1 give 3.
    /// </summary>
    public static int Copies(PerFileOverride ov, int rowCopies) => ov?.Copies ?? rowCopies;

    public static string RangeText(PerFileOverride ov, string rowRange) =>
        string.IsNullOrEmpty(ov?.PageRange) ? rowRange : ov.PageRange;
}
