/*
 * Describes the global print settings and their enum values. PrintOptions holds the template-saved
 * fields plus per-run directories that are excluded from JSON. It derives the effective scale
 * mode, renders a one-line Chinese summary and clones itself for per-row overrides. Several enum
 * members are aliases with the same numeric value, so different names read back as one option.
 */
namespace BatchPrintCN.Core;

using System.Drawing.Printing;
using System.Text.Json.Serialization;

/// <summary>单双面。别名与原值同值（设置面板只认 Simplex / LongEdge / ShortEdge 三项）。</summary>
public enum DuplexMode
{
    Simplex,
    LongEdge,
    ShortEdge,
    /// <summary>内置模板的「双面」= 长边翻页。</summary>
    Duplex = LongEdge,
    DuplexLongEdge = LongEdge,
    TumbleLongEdge = LongEdge,
}

/// <summary>色彩。黑白的各种叫法同值。</summary>
public enum ColorMode
{
    Color,
    Mono,
    BlackWhite = Mono,
    BlackAndWhite = Mono,
    Grayscale = Mono,
}

/// <summary>方向。</summary>
public enum OrientationMode
{
    Auto,
    Portrait,
    Landscape,
    LandscapeAuto = Landscape,
}

/// <summary>缩放方式；顺序即设置面板下拉项顺序（面板按 int 强转）。</summary>
public enum ScaleMode
{
    /// <summary>
    /// Inserting or reordering members shifts which option the panel's int cast selects.
    /// </summary>
    Fit,
    None,
    Shrink,
    Stretch,
    Custom,
    /// <summary>
    /// ShrinkToFit is an alias of Fit, not of Shrink.
    /// </summary>
    ShrinkToFit = Fit,
    CustomPercent = Custom,
}

/// <summary>奇偶页；顺序即设置面板下拉项顺序（面板按 int 强转）。</summary>
public enum PageParityMode
{
    All,
    Odd,
    Even,
    AllPages = All,
    OddPages = Odd,
    OddOnly = Odd,
    EvenOnly = Even,
}

/// <summary>
/// 一次打印的全局参数（模板即存这一份的 JSON）。缺省：A4 / 单面 / 彩色 / 纵向 / 缩放到合适页面 / 每张 1 版。
/// </summary>
public class PrintOptions
{
    public DuplexMode Duplex { get; set; } = DuplexMode.Simplex;
    public ColorMode Color { get; set; } = ColorMode.Color;
    public OrientationMode Orientation { get; set; } = OrientationMode.Portrait;
    public PaperKind Paper { get; set; } = PaperKind.A4;
    public string PaperDisplayName { get; set; } = "A4";
    public ScaleMode Scale { get; set; } = ScaleMode.Fit;
    /// <summary>与 Scale 同步：仅 Fit 时为 true。</summary>
    public bool FitToPage { get; set; } = true;
    /// <summary>自定义缩放百分比（Scale = Custom 时生效）。</summary>
    public int ScalePercent { get; set; } = 100;
    /// <summary>每张纸的版数：1/2/4/6/9/16。</summary>
    public int PagesPerSheet { get; set; } = 1;
    public PageParityMode PageParity { get; set; } = PageParityMode.All;
    /// <summary>纸盒名；null = 自动。</summary>
    public string PaperSourceName { get; set; }
    /// <summary>小册子（2 版骑马钉页序）；开启时奇偶页与每张版数不生效。</summary>
    public bool Booklet { get; set; }

    // 以下三项每次开打前从设置读入，不进模板。
    [JsonIgnore] public bool KeepConvertedPdf { get; set; }
    [JsonIgnore] public string ConvertOutputDirectory { get; set; }
    [JsonIgnore] public string PrintoutDirectory { get; set; }

    /// <summary>
    /// 实际缩放方式。旧模板只有 FitToPage：Scale 仍是缺省 Fit 而 FitToPage 为 false 时，按百分比缩放（Custom）。
    /// </summary>
    [JsonIgnore]
    public ScaleMode EffectiveScale => Scale == ScaleMode.Fit && !FitToPage ? ScaleMode.Custom : Scale;

    /// <summary>缩放方式的名称，与打印设置面板同一套。</summary>
    internal string ScaleText => EffectiveScale switch
    {
        ScaleMode.None => "不缩放",
        ScaleMode.Shrink => "缩小适配",
        ScaleMode.Stretch => "拉伸适配",
        ScaleMode.Custom => ScalePercent + "%",
        _ => "缩放到合适页面"
    };

    /// <summary>一行摘要：双面 / 方向 / 色彩 / 纸张 / 缩放，其后只列偏离缺省的项。</summary>
    public string Summary()
    {
        // With the defaults this gives 单面 / 竖版 / 彩色 / A4 / 缩放到合适页面; a template with Scale Fit,
        // FitToPage false and ScalePercent 90 shows 90% as the last fixed item.
        var parts = new List<string>
        {
            Duplex == DuplexMode.LongEdge ? "双面-长边" : Duplex == DuplexMode.ShortEdge ? "双面-短边" : "单面",
            Orientation == OrientationMode.Portrait ? "竖版" : Orientation == OrientationMode.Landscape ? "横版" : "自动",
            Color == ColorMode.Mono ? "黑白" : "彩色",
            string.IsNullOrWhiteSpace(PaperDisplayName) ? Paper.ToString() : PaperDisplayName,
            ScaleText
        };
        // Booklet hides the pages-per-sheet and parity items, following the rule that booklet mode
        // ignores them.
        if (Booklet) parts.Add("小册子");
        else
        {
            if (PagesPerSheet > 1) parts.Add("每张 " + PagesPerSheet + " 版");
            if (PageParity == PageParityMode.Odd) parts.Add("仅奇数页");
            else if (PageParity == PageParityMode.Even) parts.Add("仅偶数页");
        }
        if (!string.IsNullOrWhiteSpace(PaperSourceName)) parts.Add("纸盒 " + PaperSourceName);
        return string.Join(" / ", parts);
    }

    /// <summary>
    /// A shallow copy, which is enough here because every member is a value type or a string.
    /// </summary>
    internal PrintOptions Clone() => (PrintOptions)MemberwiseClone();
}
