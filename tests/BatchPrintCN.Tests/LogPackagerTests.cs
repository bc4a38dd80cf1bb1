namespace BatchPrintCN.Tests;

using System.IO.Compression;

public class LogPackagerTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("logpack-").FullName;

    public void Dispose()
    {
        LogPackager.DirectoryOverride = null;
        LogPackager.UploadOverride = null;
        Directory.Delete(_dir, true);
    }

    private string Write(string name, byte[] bytes, int minutesAgo)
    {
        string path = Path.Combine(_dir, name);
        File.WriteAllBytes(path, bytes);
        File.SetLastWriteTimeUtc(path, DateTime.UtcNow.AddMinutes(-minutesAgo));
        return path;
    }

    [Fact]
    public async Task Packs_non_empty_log_and_txt_files_newest_first_and_uploads_through_the_hook()
    {
        Write("old.log", "old"u8.ToArray(), 10);
        Write("new.txt", "new"u8.ToArray(), 1);
        Write("report.csv", "a,b"u8.ToArray(), 0);
        Write("empty.log", Array.Empty<byte>(), 0);
        LogPackager.DirectoryOverride = () => _dir;

        var pkg = LogPackager.Build(LogPackager.ResolveDirectory());

        Assert.True(pkg.Ok);
        Assert.Equal(2, pkg.FileCount);
        Assert.Equal(pkg.Zip.Length, pkg.Size);
        using (var zip = new ZipArchive(new MemoryStream(pkg.Zip)))
            Assert.Equal(new[] { "new.txt", "old.log" }, zip.Entries.Select(e => e.Name));

        byte[] sent = null;
        LogPackager.UploadOverride = z => { sent = z; return "key-1"; };
        Assert.Equal("key-1", await LogPackager.UploadAsync(pkg.Zip, "1.2.1.0"));
        Assert.Same(pkg.Zip, sent);
    }

    [Fact]
    public void Drops_the_oldest_file_until_the_zip_fits_10MB()
    {
        var noise = new byte[LogPackager.MaxBytes + 512 * 1024];
        new Random(7).NextBytes(noise);                       // random bytes don't compress
        Write("huge-old.log", noise, 10);
        Write("today.log", "today"u8.ToArray(), 1);

        var pkg = LogPackager.Build(_dir);

        Assert.True(pkg.Ok);
        Assert.Equal(1, pkg.FileCount);
        using var zip = new ZipArchive(new MemoryStream(pkg.Zip));
        Assert.Equal("today.log", Assert.Single(zip.Entries).Name);

        File.Delete(Path.Combine(_dir, "today.log"));          // now the newest file alone is too big
        var alone = LogPackager.Build(_dir);
        Assert.False(alone.Ok);
        Assert.Equal("最新单个日志就超过 10MB 上限", alone.Reason);
    }

    [Theory]
    [InlineData(null)]
    [InlineData("missing")]
    [InlineData("only-csv")]
    public void Refuses_a_missing_folder_or_one_without_logs(string which)
    {
        string dir = which == null ? "" : Path.Combine(_dir, which);
        if (which == "only-csv")
        {
            Directory.CreateDirectory(dir);
            File.WriteAllText(Path.Combine(dir, "a.csv"), "x");
        }

        var pkg = LogPackager.Build(dir);

        Assert.False(pkg.Ok);
        Assert.Equal(which == "only-csv" ? "日志目录没有可打包的日志文件" : "日志目录不存在", pkg.Reason);
    }

    [Theory]
    [InlineData("{\"ok\":true,\"key\":\"abc\"}", "key", "abc")]
    [InlineData("{\"ok\":true, \"key\" : \"a b\"}", "key", "a b")]
    [InlineData("{\"ok\":true}", "key", null)]
    [InlineData("", "key", null)]
    public void ExtractString_reads_a_top_level_string_field(string json, string field, string expected)
        => Assert.Equal(expected, LogPackager.ExtractString(json, field));
}
