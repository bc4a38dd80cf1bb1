namespace BatchPrintCN.Core;

using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Xml.Linq;

/// <summary>
/// 源文档版面体检（只查 .docx）：表格栅格合计比它所在节的版心还宽时，转成 PDF 后右侧会被裁掉。
/// 只读 word/document.xml，不启动 Office。
/// </summary>
public sealed class SourceLayoutProbe
{
    /// <summary>体检做成了才为 true；否则 Error 说原因（不代表没有超宽）。</summary>
    public bool Checked { get; private set; }
    public string Error { get; private set; }
    /// <summary>有表格比所在节的版心宽（超出 1mm 以上）。</summary>
    public bool Found { get; private set; }
    public bool MultipleSections { get; private set; }
    /// <summary>超宽最多的那张表，从 1 起；没有超宽为 0。</summary>
    public int OffendingTable { get; private set; }
    public double OverMm { get; private set; }
    /// <summary>那张表所在节的页面，如「A4 竖版（210.0×297.0mm）」。</summary>
    public string PageText { get; private set; }
    public int TableCount { get; private set; }
    public double TextWidthMm { get; private set; }
    public double WidestTableMm { get; private set; }

    private const double ToleranceMm = 1.0;
    private static readonly XNamespace W = "http://schemas.openxmlformats.org/wordprocessingml/2006/main";

    public static SourceLayoutProbe Probe(string path, DocKind kind)
    {
        if (kind != DocKind.Word || Path.GetExtension(path).ToLowerInvariant() != ".docx")
            return new SourceLayoutProbe { Error = "暂不体检（只查 .docx 的表格宽度）" };
        try
        {
            XElement body;
            using (var zip = ZipFile.OpenRead(path))
            {
                var entry = zip.GetEntry("word/document.xml") ?? throw new InvalidDataException("缺少 word/document.xml");
                using var s = entry.Open();
                body = XDocument.Load(s).Root?.Element(W + "body") ?? throw new InvalidDataException("word/document.xml 没有正文");
            }

            // 按正文顺序走：表格属于它后面遇到的第一个分节（段落里的 sectPr 结束一节，正文末尾的 sectPr 是最后一节）
            var sections = new List<XElement>();
            var tables = new List<(double Twips, int Section)>();
            foreach (var el in body.Elements())
            {
                var found = el.Name == W + "tbl" ? new[] { el }
                    : el.Descendants(W + "tbl").Where(t => !t.Ancestors(W + "tbl").Any());
                foreach (var t in found) tables.Add((TableTwips(t), sections.Count));
                var sect = el.Name == W + "sectPr" ? el : el.Element(W + "pPr")?.Element(W + "sectPr");
                if (sect != null) sections.Add(sect);
            }
            if (sections.Count == 0) return new SourceLayoutProbe { Error = "文档没有页面设置（sectPr）" };

            var r = new SourceLayoutProbe { Checked = true, MultipleSections = sections.Count > 1, TableCount = tables.Count };
            int worst = -1;
            double worstOver = double.MinValue;
            for (int i = 0; i < tables.Count; i++)
            {
                double over = tables[i].Twips - TextTwips(sections[Math.Min(tables[i].Section, sections.Count - 1)]);
                if (over > worstOver) { worstOver = over; worst = i; }
            }
            var sec = sections[worst >= 0 ? Math.Min(tables[worst].Section, sections.Count - 1) : sections.Count - 1];
            var pgSz = sec.Element(W + "pgSz");
            r.PageText = OverflowScan.DescribePaper(Mm(Twips(pgSz, "w")), Mm(Twips(pgSz, "h")));
            r.TextWidthMm = Mm(TextTwips(sec));
            if (worst >= 0)
            {
                r.WidestTableMm = Mm(tables[worst].Twips);
                r.OverMm = Math.Max(0, Mm(worstOver));
                r.Found = r.OverMm > ToleranceMm;
                if (r.Found) r.OffendingTable = worst + 1;
            }
            return r;
        }
        catch (Exception ex)
        {
            return new SourceLayoutProbe { Error = "源文档读不了：" + ex.Message };
        }
    }

    // 表宽＝栅格列宽合计；没有栅格时取固定宽度（dxa）
    private static double TableTwips(XElement tbl)
    {
        var cols = tbl.Element(W + "tblGrid")?.Elements(W + "gridCol").Select(c => Twips(c, "w")).ToList();
        if (cols != null && cols.Count > 0) return cols.Sum();
        var tblW = tbl.Element(W + "tblPr")?.Element(W + "tblW");
        return (string)tblW?.Attribute(W + "type") == "dxa" ? Twips(tblW, "w") : 0;
    }

    // 版心宽＝页宽−左右页边距
    private static double TextTwips(XElement sect)
    {
        var mar = sect.Element(W + "pgMar");
        return Twips(sect.Element(W + "pgSz"), "w") - Twips(mar, "left") - Twips(mar, "right");
    }

    private static double Twips(XElement el, string attr)
        => double.TryParse((string)el?.Attribute(W + attr), System.Globalization.NumberStyles.Float,
            System.Globalization.CultureInfo.InvariantCulture, out double v) ? v : 0;

    private static double Mm(double twips) => twips * 25.4 / 1440.0;
}
