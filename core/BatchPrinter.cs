/*
 * Runs a batch one file at a time. Each job's options are resolved against the batch defaults and
 * the file is dispatched by kind; Office documents are first converted to a temporary PDF and then
 * printed like any PDF. Every outcome becomes a PrintRecord, and failures are caught per file so
 * the batch continues. Progress, log lines and the done count leave through callbacks, and
 * cancellation is read before each file, so a file already started always finishes.
 */
namespace BatchPrintCN.Core;

using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;

/// <summary>
/// 批量打印引擎：逐个作业解析参数、Office 先转 PDF、PDF 用 pdfium 渲染后经 System.Drawing.Printing 出纸，
/// 图片与文本直接打印。在界面的 STA 后台线程上跑，进度、日志、完成数都走回调。
/// </summary>
public sealed partial class BatchPrinter
{
    /// <summary>
    /// Null or blank means the system default printer, since NewDocument only sets a name when one
    /// is given.
    /// </summary>
    private readonly string _printer;
    private readonly PrintOptions _options;
    private readonly Action<string> _log;
    private readonly Action<int> _filesDone;
    /// <summary>
    /// Called with the file path; a null answer abandons that file.
    /// </summary>
    private readonly Func<string, string> _askPassword;
    /// <summary>
    /// volatile because the UI thread writes it while the run loop reads it on the worker thread.
    /// </summary>
    private volatile bool _cancel;

    public BatchPrinter(string printer, PrintOptions options, Action<string> log, Action<int> filesDone, Func<string, string> askPassword)
    {
        _printer = printer;
        _options = options;
        _log = log;
        _filesDone = filesDone;
        _askPassword = askPassword;
    }

    /// <summary>Office 转换引擎设置："minipdf" / "com" / "auto"。</summary>
    public string ConverterEngine { get; set; } = "auto";

    public Action<PrintProgress> Progress { get; set; }

    /// <summary>界面线程置位；每个文件开打前检查。</summary>
    public bool CancelRequested
    {
        get => _cancel;
        set => _cancel = value;
    }

    public PrintRunResult Run(List<PrintJob> jobs)
    {
        var records = new List<PrintRecord>();
        var remaining = new List<PrintJob>();
        int ok = 0, fail = 0;
        for (int i = 0; i < jobs.Count; i++)
        {
            if (CancelRequested)
            {
                // Unstarted jobs go back untouched in Remaining and get no record.
                remaining.AddRange(jobs.Skip(i));
                break;
            }
            var rec = PrintOne(jobs[i]);
            records.Add(rec);
            if (rec.Success) ok++; else fail++;
            // Reports the running count of finished files, successes and failures together.
            _filesDone?.Invoke(ok + fail);
        }
        return new PrintRunResult { Ok = ok, Fail = fail, Remaining = remaining, Records = records };
    }

    /// <summary>打印失败的原因（进度行与日志里给用户看的话）。</summary>
    private sealed class PrintFailure : Exception
    {
        public PrintFailure(string reason) : base(reason) { }
    }

    private PrintRecord PrintOne(PrintJob job)
    {
        string path = job.FilePath;
        string name = Path.GetFileName(path);
        // The override may replace any batch option, the copies and the range; copies never drop
        // below 1.
        var eff = EffectiveOptions.Resolve(_options, job.Override);
        int copies = Math.Max(1, EffectiveOptions.Copies(job.Override, job.Copies));
        string range = EffectiveOptions.RangeText(job.Override, job.RangeText);
        var rec = new PrintRecord
        {
            Name = name,
            Ext = Path.GetExtension(path).ToLowerInvariant(),
            Printer = _printer,
            Copies = copies,
            SourceFolder = Path.GetDirectoryName(path),
        };
        Report(PrintStage.Processing, name, 0, null);
        // The log marks custom parameters only when the override actually sets something.
        bool custom = job.Override != null && job.Override.HasAny;
        _log("正在打印：" + name + "（" + (custom ? "自定义参数：" : "") + eff.Summary() + "）");
        int total = 0;
        try
        {
            if (!File.Exists(path)) throw new PrintFailure("文件不存在");
            // Anything that is not PDF, image or text is handled as an Office document.
            switch (job.Kind)
            {
                case DocKind.Pdf:
                    using (var pdf = OpenPdf(path, out string password))
                    {
                        // The scan reuses the password OpenPdf accepted.
                        var scan = Diagnose(job, path, path, password);
                        _log(JobLog.LayoutProbe(name, scan));
                        LogWarnings(job, name, scan);
                        total = PrintPdf(job, pdf, path, eff, copies, range, out int printed);
                        rec.Pages = printed;
                    }
                    break;
                case DocKind.Image:
                    using (var img = Image.FromFile(path))
                    {
                        // total is the frame count, so a multi-page TIFF prints like a multi-page
                        // document.
                        total = FrameCount(img);
                        var seq = PrintPlan.PageSequence(total, range, job.PageIndexes, eff);
                        PrintSheets(ImagePages(img), seq, eff, copies, path);
                        rec.Pages = seq.Count(p => p >= 0);
                    }
                    break;
                case DocKind.Text:
                    total = PrintText(job, path, eff, copies, range, out int printedText);
                    rec.Pages = printedText;
                    break;
                default:
                    rec.Engine = EngineText(path);
                    total = PrintOffice(job, path, name, eff, copies, range, rec.Engine, out int printedOffice);
                    rec.Pages = printedOffice;
                    break;
            }
            // Reached only when printing returned without throwing.
            rec.Success = true;
        }
        catch (Exception ex)
        {
            // 打印机、文件与 pdfium 的异常都落到这一行失败，批次照常往下走
            string reason = ex.Message;
            _log("失败：" + name + " → " + reason);
            Report(PrintStage.Failed, name, 0, reason);
        }
        // Stamps the end of the attempt, whether it succeeded or not.
        rec.Time = DateTime.Now;
        _log(JobLog.Summary(name, KindText(job.Kind), rec.Engine ?? "-", rec.Pages, eff, copies, _printer,
            rec.Success ? "成功" : "失败"));
        // Completed carries the document's total pages, not the number printed; failures were
        // already reported in the catch.
        if (rec.Success) Report(PrintStage.Completed, name, total, null);
        return rec;
    }

    private void Report(PrintStage stage, string name, int pages, string reason) =>
        Progress?.Invoke(new PrintProgress { Stage = stage, FileName = name, Pages = pages, Reason = reason });

    /// <summary>按计划页序出纸。返回文档总页数，printed 为打出的页数。</summary>
    private int PrintPdf(PrintJob job, PdfiumFile pdf, string sourcePath, PrintOptions eff, int copies, string range, out int printed)
    {
        var seq = PrintPlan.PageSequence(pdf.PageCount, range, job.PageIndexes, eff);
        PrintSheets(PdfPages(pdf), seq, eff, copies, sourcePath);
        // Only non-negative slots count as printed, while the return is the whole document's page
        // count.
        printed = seq.Count(p => p >= 0);
        return pdf.PageCount;
    }

    private PdfiumFile OpenPdf(string path, out string password)
    {
        password = null;
        // Loops until the file opens: each PdfPasswordException asks again, so a wrong password
        // just prompts once more; a null answer, or no prompt callback, ends the job.
        while (true)
        {
            try
            {
                return PdfiumFile.Open(path, password);
            }
            catch (PdfPasswordException ex)
            {
                _log(ex.Message + "：" + Path.GetFileName(path));
                password = _askPassword?.Invoke(path);
                if (password == null) throw new PrintFailure("PDF 需要密码，已取消输入");
            }
        }
    }

    /// <summary>Office：经转换子进程转成 PDF，体检后按 PDF 打印；转出的 PDF 按设置保留或删掉。</summary>
    private int PrintOffice(PrintJob job, string path, string name, PrintOptions eff, int copies, string range, string engineText, out int printed)
    {
        string tmpDir = Path.Combine(AppPaths.TmpDir, "convert");
        Directory.CreateDirectory(tmpDir);
        // A GUID name keeps each conversion's output from overwriting another's.
        string pdf = Path.Combine(tmpDir, Guid.NewGuid().ToString("N") + ".pdf");
        try
        {
            var watch = Stopwatch.StartNew();
            // A null result from Convert is the failure signal, with the reason in error.
            if (OfficeConverter.Convert(path, ConverterEngine, pdf, out string error) == null)
                throw new PrintFailure("转换失败：" + error);
            var scan = Diagnose(job, path, pdf);
            _log(JobLog.ConversionDone(name, engineText, watch.Elapsed.TotalSeconds, scan));
            LogWarnings(job, name, scan);
            // The kept copy is named after the source and overwrites an earlier file of the same
            // name.
            if (eff.KeepConvertedPdf && !string.IsNullOrEmpty(eff.ConvertOutputDirectory))
            {
                Directory.CreateDirectory(eff.ConvertOutputDirectory);
                File.Copy(pdf, Path.Combine(eff.ConvertOutputDirectory, Path.GetFileNameWithoutExtension(path) + ".pdf"), true);
            }
            using var doc = PdfiumFile.Open(pdf);
            // The original path is passed on so the print job and any print-to-file output carry
            // the source's name, not the temporary one.
            return PrintPdf(job, doc, path, eff, copies, range, out printed);
        }
        finally
        {
            // The temporary PDF is deleted even after a failure; a delete error is swallowed so it
            // can't replace the real outcome.
            try { File.Delete(pdf); } catch { }
        }
    }

    /// <summary>版面体检：PDF 扫越界，Word 另探源文件版面；结果记到 job.Diag。</summary>
    private OverflowScan Diagnose(PrintJob job, string source, string pdf, string password = null)
    {
        var scan = PageOverflowScanner.Scan(pdf, password);
        // Diag is replaced on every print, so it reflects the latest attempt.
        job.Diag = new PrintDiagnostics
        {
            Overflow = scan,
            Pages = scan.PageCount,
            SourceLayout = job.Kind == DocKind.Word ? SourceLayoutProbe.Probe(source, job.Kind) : null,
        };
        return scan;
    }

    private void LogWarnings(PrintJob job, string name, OverflowScan scan)
    {
        // Order in the log: scan-failure note, per-page overflow warnings, then the Word
        // source-layout warning.
        if (!scan.Scanned) _log(JobLog.ScanFailedNote(name, scan));
        foreach (var page in scan.Pages) _log(JobLog.OverflowWarning(page));
        var layout = job.Diag?.SourceLayout;
        if (layout != null && layout.Found) _log(JobLog.SourceLayoutWarning(layout));
    }

    private string EngineText(string path) =>
        OfficeComPrinter.ResolveEngine(ConverterEngine, path) + (ConverterEngine == "auto" ? "(自动)" : "");

    private static string KindText(DocKind kind) => kind switch
    {
        DocKind.Pdf => "PDF",
        DocKind.Image => "图片",
        DocKind.Text => "文本",
        _ => kind.ToString(),
    };

    // ---------- 页码范围（自检用） ----------

    /// <summary>页码范围 → 0 基页号（落在 1..total 之外的静默丢掉）。</summary>
    public static int[] ParseRange(string text, int total) =>
        RangeVerdict.ParsePages(text).Where(p => p <= total).Select(p => p - 1).ToArray();

    /// <summary>范围里写到的 1 基页码（不看总页数，最多 RangeVerdict.MaxPages 个）。</summary>
    public static List<int> ParsedPages(string text) => RangeVerdict.ParsePages(text);

    /// <summary>范围里用了全角数字或全角短横线。</summary>
    public static bool UsesFullWidthInput(string text) => RangeVerdict.UsesFullWidth(text);
}
