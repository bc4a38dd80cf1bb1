/*
 * Runs BatchPrinter against a printer name that does not exist, so every job fails, and checks
 * what a run reports: progress stages in job order, done counts, password prompts, log lines and
 * records. EncryptedPdf builds a one-page password-protected PDF through PdfiumFileTests.WritePdf.
 * The password callback takes its answers from a queue, so each prompt gets the next one. Each
 * test owns a temporary folder that Dispose deletes.
 */
namespace BatchPrintCN.Tests;

public class BatchPrinterTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("printer-").FullName;

    public void Dispose() => Directory.Delete(_dir, true);

    // One blank A4 page, user password "secret".
    private string EncryptedPdf(string name)
    {
        string path = Path.Combine(_dir, name);
        PdfiumFileTests.WritePdf(path, new[] { (595.0, 842.0, "") }, userPassword: "secret");
        return path;
    }

    [Fact]
    public void Run_fails_a_missing_file_and_a_cancelled_password_and_reports_them_in_order()
    {
        string missing = Path.Combine(_dir, "gone.pdf");
        string locked = EncryptedPdf("locked.pdf");
        var jobs = new List<PrintJob>
        {
            new PrintJob { FilePath = missing, Kind = DocKind.Pdf, Copies = 2,
                           Override = new PerFileOverride { Paper = System.Drawing.Printing.PaperKind.Letter, PaperDisplayName = "Letter" } },
            new PrintJob { FilePath = locked, Kind = DocKind.Pdf, Copies = 1 },
        };
        var progress = new List<PrintProgress>();
        var done = new List<int>();
        var asked = new List<string>();
        // The first prompt gets a wrong password and the second gets null, the cancel. A third
        // prompt would make Dequeue throw on the empty queue.
        var answers = new Queue<string>(new[] { "wrong", null });
        var log = new List<string>();
        var global = new PrintOptions();
        // Arguments in order: printer name, global options, log sink, the callback that gets the
        // finished count, and the password callback that gets the file path.
        var printer = new BatchPrinter("No Such Printer", global, log.Add, done.Add,
            file => { asked.Add(file); return answers.Dequeue(); })
        { Progress = progress.Add };

        var result = printer.Run(jobs);

        Assert.Equal((0, 2), (result.Ok, result.Fail));
        Assert.Empty(result.Remaining);
        // Failures count as finished: 1 after the missing file, 2 after the locked one.
        Assert.Equal(new[] { 1, 2 }, done);
        Assert.Equal(new[] { locked, locked }, asked);   // a wrong password is asked again, a cancel stops
        // Each job reports Processing and then Failed, so two jobs give four entries, in job
        // order.
        Assert.Equal(new[] { "gone.pdf", "gone.pdf", "locked.pdf", "locked.pdf" }, progress.Select(p => p.FileName));
        Assert.Equal(new[] { PrintStage.Processing, PrintStage.Failed, PrintStage.Processing, PrintStage.Failed },
            progress.Select(p => p.Stage));
        Assert.All(progress.Where(p => p.Stage == PrintStage.Failed), p => Assert.False(string.IsNullOrEmpty(p.Reason)));
        var recs = result.Records.ToList();
        Assert.Equal(new[] { "gone.pdf", "locked.pdf" }, recs.Select(r => r.Name));
        Assert.All(recs, r => Assert.False(r.Success));
        // The per-file log line shows the effective options (marked custom); the global ones stay unchanged.
        var starts = log.Where(l => l.StartsWith("正在打印")).ToList();
        Assert.True(starts[0].Contains("自定义参数") && starts[0].Contains("Letter") && !starts[1].Contains("自定义参数"), starts[0]);
        // The Letter override applies only to its job; the shared PrintOptions keeps A4, the value
        // a new PrintOptions holds.
        Assert.Equal(System.Drawing.Printing.PaperKind.A4, global.Paper);
        // The first record keeps the job's extension, printer name, copy count (2 from the job)
        // and the folder the file came from.
        Assert.Equal((".pdf", "No Such Printer", 2, _dir), (recs[0].Ext, recs[0].Printer, recs[0].Copies, recs[0].SourceFolder));
    }

    [Fact]
    public void Run_with_cancel_already_requested_leaves_every_job_remaining()
    {
        var jobs = new List<PrintJob> { new PrintJob { FilePath = Path.Combine(_dir, "a.pdf"), Kind = DocKind.Pdf, Copies = 1 } };
        var progress = new List<PrintProgress>();
        // CancelRequested is set before Run, so no job starts and the null done and password
        // callbacks are never needed.
        var printer = new BatchPrinter("p", new PrintOptions(), _ => { }, null, null) { Progress = progress.Add, CancelRequested = true };

        var result = printer.Run(jobs);

        Assert.Equal(jobs, result.Remaining);
        Assert.Empty(result.Records);
        Assert.Empty(progress);
    }

    [Fact]
    public void Run_opens_a_locked_pdf_with_the_answered_password_and_scans_its_layout_with_it()
    {
        var job = new PrintJob { FilePath = EncryptedPdf("locked.pdf"), Kind = DocKind.Pdf, Copies = 1 };
        int asked = 0;
        // The callback always gives the right password and counts its calls, so asked == 1 shows
        // the password is asked once and not again for the layout scan.
        var printer = new BatchPrinter("No Such Printer", new PrintOptions(), _ => { }, null, _ => { asked++; return "secret"; });

        printer.Run(new List<PrintJob> { job });   // no printer here: printing fails, after the layout scan

        Assert.Equal(1, asked);
        // Error is passed as the assertion message, so a failed scan shows its reason.
        Assert.True(job.Diag.Overflow.Scanned, job.Diag.Overflow.Error);
        Assert.Equal(1, job.Diag.Pages);
    }
}
