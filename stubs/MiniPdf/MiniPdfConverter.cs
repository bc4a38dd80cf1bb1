// Stand-in: an Office-free converter that writes a document's text into a simple PDF. Layout,
// pictures and fonts of the source are not kept; only characters of the Latin-1 range can show.
namespace MiniPdf;

using System;
using System.IO;

public static class MiniPdfConverter
{
    /// <summary>Writes the text of sourcePath (.docx/.xlsx/.pptx/.txt) into pdfPath. Any other format throws NotSupportedException.</summary>
    public static void Convert(string sourcePath, string pdfPath)
    {
        var lines = TextExtractor.Extract(sourcePath);
        TextPdfWriter.Write(pdfPath, lines);
    }
}
