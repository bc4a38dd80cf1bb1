// Stand-in: plain-text extraction from .docx, .xlsx, .pptx and .txt for the MiniPdf converter.
namespace MiniPdf;

using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Xml.Linq;

internal static class TextExtractor
{
    /// <summary>A line holding only this character starts a new page.</summary>
    internal const string PageBreak = "\f";

    private static readonly XNamespace W = "http://schemas.openxmlformats.org/wordprocessingml/2006/main";
    private static readonly XNamespace S = "http://schemas.openxmlformats.org/spreadsheetml/2006/main";
    private static readonly XNamespace A = "http://schemas.openxmlformats.org/drawingml/2006/main";
    private static readonly XNamespace R = "http://schemas.openxmlformats.org/officeDocument/2006/relationships";
    private static readonly XNamespace Rel = "http://schemas.openxmlformats.org/package/2006/relationships";

    public static List<string> Extract(string path)
    {
        if (!File.Exists(path)) throw new FileNotFoundException("源文件不存在：" + path, path);
        switch (Path.GetExtension(path).ToLowerInvariant())
        {
            case ".docx": return Docx(path);
            case ".xlsx": return Xlsx(path);
            case ".pptx": return Pptx(path);
            case ".txt": return File.ReadAllLines(path).ToList();
            default:
                throw new NotSupportedException("MiniPdf 只能转换 .docx/.xlsx/.pptx/.txt，不支持 " + Path.GetExtension(path));
        }
    }

    private static XDocument Part(ZipArchive zip, string name)
    {
        var e = zip.GetEntry(name);
        if (e == null) return null;
        using var s = e.Open();
        return XDocument.Load(s);
    }

    private static List<string> Docx(string path)
    {
        using var zip = ZipFile.OpenRead(path);
        var doc = Part(zip, "word/document.xml") ?? throw new InvalidDataException("缺少 word/document.xml");
        var lines = new List<string>();
        foreach (var p in doc.Descendants(W + "p"))
            lines.Add(ParagraphText(p));
        return lines;
    }

    private static string ParagraphText(XElement p)
    {
        var sb = new StringBuilder();
        foreach (var e in p.Descendants())
        {
            if (e.Name == W + "t") sb.Append(e.Value);
            else if (e.Name == W + "tab") sb.Append('\t');
            else if (e.Name == W + "br" || e.Name == W + "cr") sb.Append('\n');
        }
        return sb.ToString();
    }

    private static List<string> Xlsx(string path)
    {
        using var zip = ZipFile.OpenRead(path);
        var shared = Part(zip, "xl/sharedStrings.xml")?.Root.Elements(S + "si")
            .Select(si => string.Concat(si.Descendants(S + "t").Select(t => t.Value))).ToList() ?? new List<string>();
        var book = Part(zip, "xl/workbook.xml") ?? throw new InvalidDataException("缺少 xl/workbook.xml");
        var rels = Part(zip, "xl/_rels/workbook.xml.rels")?.Root.Elements(Rel + "Relationship")
            .ToDictionary(r => (string)r.Attribute("Id"), r => (string)r.Attribute("Target")) ?? new Dictionary<string, string>();
        var lines = new List<string>();
        foreach (var sheet in book.Descendants(S + "sheet"))
        {
            if (!rels.TryGetValue((string)sheet.Attribute(R + "id") ?? "", out var target)) continue;
            string name = target.StartsWith("/") ? target.TrimStart('/') : "xl/" + target;
            var xml = Part(zip, name);
            if (xml == null) continue;
            if (lines.Count > 0) lines.Add(PageBreak);
            lines.Add("[" + (string)sheet.Attribute("name") + "]");
            foreach (var row in xml.Descendants(S + "row"))
            {
                var cells = row.Elements(S + "c").Select(c =>
                {
                    string t = (string)c.Attribute("t");
                    if (t == "inlineStr") return string.Concat(c.Descendants(S + "t").Select(x => x.Value));
                    string v = (string)c.Element(S + "v") ?? "";
                    return t == "s" && int.TryParse(v, out int i) && i < shared.Count ? shared[i] : v;
                });
                lines.Add(string.Join("\t", cells));
            }
        }
        return lines;
    }

    private static List<string> Pptx(string path)
    {
        using var zip = ZipFile.OpenRead(path);
        var slides = zip.Entries
            .Where(e => e.FullName.StartsWith("ppt/slides/slide") && e.FullName.EndsWith(".xml"))
            .Select(e => e.FullName)
            .OrderBy(n => int.TryParse(n.Substring(16, n.Length - 20), out int k) ? k : int.MaxValue);
        var lines = new List<string>();
        foreach (var name in slides)
        {
            if (lines.Count > 0) lines.Add(PageBreak);
            foreach (var p in Part(zip, name).Descendants(A + "p"))
                lines.Add(string.Concat(p.Descendants().Select(e => e.Name == A + "t" ? e.Value : e.Name == A + "br" ? "\n" : "")));
        }
        return lines;
    }
}
