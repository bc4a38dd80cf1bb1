/*
 * Chooses between Office/WPS automation and the MiniPdf converter, and performs the automation
 * export itself. ResolveEngine and ConvertToPdf share one candidate table keyed by the kind
 * FileClassifier assigns, and both ask EngineDetector what is installed. The export opens the file
 * read-only in the first available application, writes the PDF, closes without saving and quits
 * only when that application has nothing else open.
 */
namespace BatchPrintCN.Core;

using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;

/// <summary>
/// Office / WPS 文档经 COM（后期绑定）导出 PDF。只在 Windows 上、在转换子进程 PrintPileWorker 里调用。
/// </summary>
public static class OfficeComPrinter
{
    /// <summary>
    /// 设置（"auto" / "com" / "minipdf"）换成本次实际用的引擎："com" 或 "minipdf"。
    /// auto：本机装了能打开该文件的 Office/WPS 就走 com，否则走 MiniPdf 替身。
    /// </summary>
    public static string ResolveEngine(string setting, string file)
    {
        // Explicit settings pass through unchecked; any other string is treated as auto, and an
        // unsupported file (null kind) has no candidates and resolves to minipdf.
        if (setting == "com" || setting == "minipdf") return setting;
        return CandidatesFor(FileClassifier.CreateJob(file)?.Kind).Any(EngineDetector.Has) ? "com" : "minipdf";
    }

    /// <summary>能打开该种文件（FileClassifier 所认）的 ProgID，按尝试顺序：先 Microsoft，后 WPS。</summary>
    private static string[] CandidatesFor(DocKind? kind) => kind switch
    {
        DocKind.Word => new[] { "Word.Application", "KWPS.Application" },
        DocKind.Excel => new[] { "Excel.Application", "KET.Application" },
        DocKind.PowerPoint => new[] { "PowerPoint.Application", "KWPP.Application" },
        _ => Array.Empty<string>()
    };

    /// <summary>用本机装了的第一个合适引擎把 source 导出为 pdf；失败抛异常。</summary>
    public static void ConvertToPdf(string source, string pdf)
    {
        string ext = Path.GetExtension(source).ToLowerInvariant();
        var kind = FileClassifier.CreateJob(source)?.Kind;
        // Microsoft entries come first in each list, so they win when both suites are installed.
        string progId = CandidatesFor(kind).FirstOrDefault(EngineDetector.Has)
            ?? throw new InvalidOperationException("本机没有能打开 " + ext + " 的 Office/WPS 引擎");
        // Absolute paths are handed over so the result doesn't depend on the automation server's
        // own current folder.
        source = Path.GetFullPath(source);
        pdf = Path.GetFullPath(pdf);
        // Late binding through dynamic needs no compile-time Office interop reference.
        dynamic app = Activator.CreateInstance(Type.GetTypeFromProgID(progId));
        try
        {
            if (kind == DocKind.Word)
            {
                app.Visible = false;
                app.DisplayAlerts = 0;                                   // wdAlertsNone
                dynamic doc = app.Documents.Open(source, false, true, false); // ConfirmConversions, ReadOnly, AddToRecentFiles
                try { doc.ExportAsFixedFormat(pdf, 17); }               // wdExportFormatPDF
                finally { doc.Close(0); }                                // wdDoNotSaveChanges
            }
            else if (kind == DocKind.Excel)
            {
                app.Visible = false;
                app.DisplayAlerts = false;
                dynamic book = app.Workbooks.Open(source, 0, true);      // UpdateLinks, ReadOnly
                try { book.ExportAsFixedFormat(0, pdf); }                // xlTypePDF
                finally { book.Close(false); }
            }
            else
            {
                // Only PowerPoint reaches this branch, since other kinds have no candidates and
                // already threw above.
                dynamic pres = app.Presentations.Open(source, -1, 0, 0); // ReadOnly, Untitled=否, WithWindow=否
                try { pres.SaveAs(pdf, 32); }                            // ppSaveAsPDF
                finally { pres.Close(); }
            }
        }
        finally
        {
            // PowerPoint 是单实例，WPS/Word 也可能接到用户开着的程序：还有别的文档开着就不退出
            try { if ((kind == DocKind.Word ? app.Documents : kind == DocKind.Excel ? app.Workbooks : app.Presentations).Count == 0) app.Quit(); } catch { }
            // Releases the wrapper even when Quit was skipped or failed, so this process keeps no
            // reference to the application.
            Marshal.FinalReleaseComObject((object)app);
        }
        // A missing output file after an export that raised nothing is still treated as failure.
        if (!File.Exists(pdf)) throw new IOException(progId + " 未生成 PDF：" + pdf);
    }
}
