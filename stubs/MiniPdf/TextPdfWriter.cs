// Stand-in: writes lines of text onto A4 pages of a PDF in the standard Courier font
// (WinAnsi encoding; characters outside Latin-1 are written as '?').
namespace MiniPdf;

using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

internal static class TextPdfWriter
{
    private const double PageW = 595.28, PageH = 841.89, Margin = 56.7, FontSize = 10, Leading = 13;
    // Courier glyphs are 0.6 em wide, so a line holds a fixed number of characters.
    private static readonly int Columns = (int)((PageW - 2 * Margin) / (FontSize * 0.6));
    private static readonly int RowsPerPage = (int)((PageH - 2 * Margin) / Leading);

    public static void Write(string pdfPath, IEnumerable<string> lines)
    {
        var pages = Paginate(lines);
        var objects = new List<string>
        {
            "<< /Type /Catalog /Pages 2 0 R >>",
            null, // the page tree, filled once the page numbers are known
            "<< /Type /Font /Subtype /Type1 /BaseFont /Courier /Encoding /WinAnsiEncoding >>",
        };
        var kids = new List<string>();
        foreach (var page in pages)
        {
            var content = new StringBuilder("BT\n/F1 " + Num(FontSize) + " Tf\n" + Num(Leading) + " TL\n"
                + Num(Margin) + " " + Num(PageH - Margin - FontSize) + " Td\n");
            foreach (var row in page) content.Append('(').Append(Escape(row)).Append(") Tj T*\n");
            content.Append("ET");
            objects.Add("<< /Length " + content.Length + " >>\nstream\n" + content + "\nendstream");
            objects.Add("<< /Type /Page /Parent 2 0 R /MediaBox [0 0 " + Num(PageW) + " " + Num(PageH)
                + "] /Resources << /Font << /F1 3 0 R >> >> /Contents " + objects.Count + " 0 R >>");
            kids.Add(objects.Count + " 0 R");
        }
        objects[1] = "<< /Type /Pages /Kids [" + string.Join(" ", kids) + "] /Count " + kids.Count + " >>";

        // Every character written is below 0x80 (Escape turns the rest into octal), so string
        // lengths are byte offsets.
        var pdf = new StringBuilder("%PDF-1.4\n");
        var offsets = new List<int>();
        for (int i = 0; i < objects.Count; i++)
        {
            offsets.Add(pdf.Length);
            pdf.Append(i + 1).Append(" 0 obj\n").Append(objects[i]).Append("\nendobj\n");
        }
        int xref = pdf.Length;
        pdf.Append("xref\n0 ").Append(objects.Count + 1).Append("\n0000000000 65535 f \n");
        foreach (int off in offsets) pdf.Append(off.ToString("D10")).Append(" 00000 n \n");
        pdf.Append("trailer\n<< /Size ").Append(objects.Count + 1).Append(" /Root 1 0 R >>\nstartxref\n")
           .Append(xref).Append("\n%%EOF\n");
        File.WriteAllText(pdfPath, pdf.ToString(), Encoding.ASCII);
    }

    /// <summary>Splits the text into pages of wrapped rows; a page-break line starts a new page.</summary>
    private static List<List<string>> Paginate(IEnumerable<string> lines)
    {
        var pages = new List<List<string>> { new List<string>() };
        foreach (var line in lines)
        {
            if (line == TextExtractor.PageBreak)
            {
                pages.Add(new List<string>());
                continue;
            }
            foreach (var part in line.Replace("\r", "").Split('\n'))
            {
                string text = part.Replace("\t", "    ");
                do
                {
                    if (pages[^1].Count == RowsPerPage) pages.Add(new List<string>());
                    int n = Math.Min(Columns, text.Length);
                    pages[^1].Add(text.Substring(0, n));
                    text = text.Substring(n);
                } while (text.Length > 0);
            }
        }
        return pages;
    }

    private static string Escape(string s)
    {
        var sb = new StringBuilder();
        foreach (char c in s)
        {
            if (c == '(' || c == ')' || c == '\\') sb.Append('\\').Append(c);
            else if (c >= 0x20 && c < 0x7F) sb.Append(c);
            else if (c >= 0xA0 && c <= 0xFF) sb.Append('\\').Append(Convert.ToString(c, 8));
            else sb.Append('?');
        }
        return sb.ToString();
    }

    private static string Num(double v) => v.ToString("0.##", CultureInfo.InvariantCulture);
}
