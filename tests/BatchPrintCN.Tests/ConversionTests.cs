namespace BatchPrintCN.Tests;

using System.IO.Compression;
using System.Text;
using BatchPrintCN.Worker;

public class ConversionTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("convert-").FullName;

    public void Dispose() => Directory.Delete(_dir, true);

    private string Docx(string name, IEnumerable<string> paragraphs)
    {
        string path = Path.Combine(_dir, name);
        string body = string.Concat(paragraphs.Select(p => "<w:p><w:r><w:t>" + p + "</w:t></w:r></w:p>"));
        using var zip = ZipFile.Open(path, ZipArchiveMode.Create);
        using (var w = new StreamWriter(zip.CreateEntry("word/document.xml").Open()))
            w.Write("<w:document xmlns:w=\"http://schemas.openxmlformats.org/wordprocessingml/2006/main\"><w:body>"
                    + body + "</w:body></w:document>");
        return path;
    }

    [Fact]
    public void Worker_converts_docx_through_the_stand_in_onto_A4_pages()
    {
        string docx = Docx("report.docx", new[] { "Hello (MiniPdf)" }.Concat(Enumerable.Range(1, 60).Select(i => "line " + i)));
        string pdf = Path.Combine(_dir, "report.pdf");

        Assert.Equal(0, Program.Main(new[] { "minipdf", docx, pdf }));

        string text = Encoding.ASCII.GetString(File.ReadAllBytes(pdf));
        Assert.StartsWith("%PDF", text);
        Assert.Contains(@"(Hello \(MiniPdf\)) Tj", text);
        Assert.Contains("(line 60) Tj", text);
        Assert.Contains("/Count 2", text);   // 61 lines: more than one A4 page holds
    }

    [Theory]
    [InlineData(2)]
    [InlineData(2, "minipdf", "a.docx")]
    [InlineData(2, "pdf", "a.docx", "a.pdf")]
    [InlineData(1, "minipdf", "missing.docx", "out.pdf")]
    [InlineData(1, "minipdf", "scan.bin", "out.pdf")]
    public void Worker_exit_codes_follow_the_argument_rules(int expected, params string[] args)
    {
        File.WriteAllText(Path.Combine(_dir, "scan.bin"), "x");
        args = args.Select((a, i) => i == 0 ? a : Path.Combine(_dir, a)).ToArray();

        Assert.Equal(expected, Program.Main(args));
        Assert.False(File.Exists(Path.Combine(_dir, "out.pdf")));
    }

    [Theory]
    [InlineData("minipdf", "a.docx", "minipdf")]
    [InlineData("com", "a.xlsx", "com")]
    [InlineData("auto", "notes.txt", "minipdf")]
    public void ResolveEngine_follows_the_setting_and_the_engines_found(string setting, string file, string expected)
    {
        Assert.Equal(expected, OfficeComPrinter.ResolveEngine(setting, file));
        if (!OperatingSystem.IsWindows())   // no COM engine off Windows: auto falls back to the stand-in
            Assert.Equal("minipdf", OfficeComPrinter.ResolveEngine("auto", file));
    }

    [Fact]
    public void PreviewCache_reuses_the_converted_pdf_until_the_source_changes()
    {
        var job = new PrintJob { FilePath = Docx("cached.docx", new[] { "x" }) };
        string key1 = PreviewCache.KeyOf(job);
        string cached = Path.Combine(PreviewCache.Directory4Test, key1 + ".pdf");
        Directory.CreateDirectory(PreviewCache.Directory4Test);
        File.WriteAllText(cached, "%PDF-1.4");
        try
        {
            Assert.Equal(cached, PreviewCache.EnsurePdf(job, null, out bool fromCache, out string error));
            Assert.True(fromCache);
            Assert.Null(error);

            File.SetLastWriteTimeUtc(job.FilePath, DateTime.UtcNow.AddSeconds(3));
            Assert.NotEqual(key1, PreviewCache.KeyOf(job));
        }
        finally { File.Delete(cached); }
    }
}
