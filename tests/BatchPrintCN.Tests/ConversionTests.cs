/*
 * Covers the conversion path. The worker's Program.Main turns a .docx into a PDF that PdfiumFile
 * opens, and its exit codes are checked. OfficeComPrinter.ResolveEngine picks an engine, and
 * PreviewCache reuses a converted PDF keyed on the source file. Docx writes a minimal package
 * holding only word/document.xml, one paragraph per string.
 */
namespace BatchPrintCN.Tests;

using System.IO.Compression;
using BatchPrintCN.Worker;

public class ConversionTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("convert-").FullName;

    public void Dispose() => Directory.Delete(_dir, true);

    private string Docx(string name, IEnumerable<string> paragraphs)
    {
        string path = Path.Combine(_dir, name);
        // Strings go into the XML as they are, so text holding < or & would make the part invalid.
        string body = string.Concat(paragraphs.Select(p => "<w:p><w:r><w:t>" + p + "</w:t></w:r></w:p>"));
        using var zip = ZipFile.Open(path, ZipArchiveMode.Create);
        using (var w = new StreamWriter(zip.CreateEntry("word/document.xml").Open()))
            w.Write("<w:document xmlns:w=\"http://schemas.openxmlformats.org/wordprocessingml/2006/main\"><w:body>"
                    + body + "</w:body></w:document>");
        return path;
    }

    [Fact]
    public void Worker_converts_a_docx_into_a_pdf_the_renderer_opens()
    {
        string pdf = Path.Combine(_dir, "report.pdf");

        // Arguments are engine, source and target; exit code 0 is expected once the PDF is
        // written.
        Assert.Equal(0, Program.Main(new[] { "minipdf", Docx("report.docx", new[] { "Hello" }), pdf }));

        using var doc = PdfiumFile.Open(pdf);
        Assert.Equal(1, doc.PageCount);
    }

    [Theory]
    [InlineData(2, "minipdf", "a.docx")]
    [InlineData(1, "minipdf", "missing.docx", "out.pdf")]
    public void Worker_exit_codes_follow_the_argument_rules(int expected, params string[] args)
    {
        // Only the first argument, the engine name, stays as given; the others become paths inside
        // the temporary folder.
        args = args.Select((a, i) => i == 0 ? a : Path.Combine(_dir, a)).ToArray();

        Assert.Equal(expected, Program.Main(args));
        // Neither case leaves out.pdf behind; the first never even names it.
        Assert.False(File.Exists(Path.Combine(_dir, "out.pdf")));
    }

    [Fact]
    public void ResolveEngine_follows_the_setting_and_the_engines_found()
    {
        Assert.Equal("com", OfficeComPrinter.ResolveEngine("com", "a.xlsx"));          // a set engine is used as set
        Assert.Equal("minipdf", OfficeComPrinter.ResolveEngine("auto", "notes.txt"));  // no Office engine opens .txt
        if (!OperatingSystem.IsWindows())   // no COM engine off Windows: auto falls back to the stand-in
            Assert.Equal("minipdf", OfficeComPrinter.ResolveEngine("auto", "a.docx"));
    }

    [Fact]
    public void PreviewCache_reuses_the_converted_pdf_until_the_source_changes()
    {
        var job = new PrintJob { FilePath = Docx("cached.docx", new[] { "x" }) };
        string key1 = PreviewCache.KeyOf(job);
        string cached = Path.Combine(PreviewCache.CacheDirectory, key1 + ".pdf");
        Directory.CreateDirectory(PreviewCache.CacheDirectory);
        // A file holding only a PDF header is placed under the current key. EnsurePdf returning
        // that path with fromCache set shows it was reused, not converted again.
        File.WriteAllText(cached, "%PDF-1.4");
        try
        {
            Assert.Equal(cached, PreviewCache.EnsurePdf(job, null, out bool fromCache, out string error));
            Assert.True(fromCache);
            Assert.Null(error);

            // Moving the source's write time three seconds ahead changes the key, so an edited
            // source no longer finds the old cached PDF.
            File.SetLastWriteTimeUtc(job.FilePath, DateTime.UtcNow.AddSeconds(3));
            Assert.NotEqual(key1, PreviewCache.KeyOf(job));
        }
        finally { File.Delete(cached); }
    }
}
