/*
 * Maps file extensions to document kinds and builds the default job for a file; the same table
 * decides both whether a file is accepted and which printing path it later takes.
 */
namespace BatchPrintCN.Core;

using System.IO;

/// <summary>按扩展名认文件种类；只收「添加文件」对话框列出的格式。</summary>
public static class FileClassifier
{
    /// <summary>
    /// Lookups ignore case, so REPORT.PDF counts as PDF; a path with no extension gives an empty
    /// key and is rejected.
    /// </summary>
    private static readonly Dictionary<string, DocKind> Kinds = new(StringComparer.OrdinalIgnoreCase)
    {
        [".pdf"] = DocKind.Pdf,
        [".doc"] = DocKind.Word, [".docx"] = DocKind.Word, [".odt"] = DocKind.Word, [".rtf"] = DocKind.Word,
        [".xls"] = DocKind.Excel, [".xlsx"] = DocKind.Excel, [".ods"] = DocKind.Excel, [".csv"] = DocKind.Excel,
        [".ppt"] = DocKind.PowerPoint, [".pptx"] = DocKind.PowerPoint, [".odp"] = DocKind.PowerPoint,
        [".txt"] = DocKind.Text,
        [".png"] = DocKind.Image, [".jpg"] = DocKind.Image, [".jpeg"] = DocKind.Image, [".bmp"] = DocKind.Image,
        [".tif"] = DocKind.Image, [".tiff"] = DocKind.Image, [".gif"] = DocKind.Image, [".webp"] = DocKind.Image,
        [".emf"] = DocKind.Image, [".wmf"] = DocKind.Image,
    };

    public static bool IsSupported(string path) => Kinds.ContainsKey(Path.GetExtension(path));

    /// <summary>支持的文件 → 一份 1 份、全部页的任务；其余返回 null。</summary>
    public static PrintJob CreateJob(string path)
    {
        if (!IsSupported(path)) return null;
        // Only the path, the kind and a single copy are set.
        return new PrintJob { FilePath = path, Kind = Kinds[Path.GetExtension(path)], Copies = 1 };
    }
}
