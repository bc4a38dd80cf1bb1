/*
 * Tests LogPackager.Build, which zips the .log and .txt files of a folder, and its small JSON
 * string reader. Write backdates each file's last-write time by a given number of minutes. That
 * time sets the newest-first order and decides which file is dropped when the zip is too big.
 */
namespace BatchPrintCN.Tests;

using System.IO.Compression;

public class LogPackagerTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("logpack-").FullName;

    public void Dispose() => Directory.Delete(_dir, true);

    private string Write(string name, byte[] bytes, int minutesAgo)
    {
        string path = Path.Combine(_dir, name);
        File.WriteAllBytes(path, bytes);
        File.SetLastWriteTimeUtc(path, DateTime.UtcNow.AddMinutes(-minutesAgo));
        return path;
    }

    [Fact]
    public void Packs_non_empty_log_and_txt_files_newest_first()
    {
        Write("old.log", "old"u8.ToArray(), 10);
        Write("new.txt", "new"u8.ToArray(), 1);
        Write("report.csv", "a,b"u8.ToArray(), 0);
        Write("empty.log", Array.Empty<byte>(), 0);

        var pkg = LogPackager.Build(_dir);

        // The csv file and the empty log are left out, so two files count. Size equals the length
        // of the zip bytes.
        Assert.Equal((true, 2, (long)pkg.Zip.Length), (pkg.Ok, pkg.FileCount, pkg.Size));
        using var zip = new ZipArchive(new MemoryStream(pkg.Zip));
        Assert.Equal(new[] { "new.txt", "old.log" }, zip.Entries.Select(e => e.Name));
    }

    [Fact]
    public void Drops_the_oldest_file_until_the_zip_fits_10MB()
    {
        // The old file alone is 512 KiB over MaxBytes, and random data stays that large inside the
        // zip.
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
        // Once the newest file alone cannot fit, Build gives up with a reason instead of dropping
        // it.
        Assert.False(alone.Ok);
        Assert.Equal("最新单个日志就超过 10MB 上限", alone.Reason);
    }

    [Theory]
    [InlineData("missing")]
    [InlineData("only-csv")]
    public void Refuses_a_missing_folder_or_one_without_logs(string which)
    {
        string dir = Path.Combine(_dir, which);
        if (which == "only-csv")
        {
            Directory.CreateDirectory(dir);
            File.WriteAllText(Path.Combine(dir, "a.csv"), "x");
        }

        var pkg = LogPackager.Build(dir);

        Assert.False(pkg.Ok);
        Assert.Equal(which == "only-csv" ? "日志目录没有可打包的日志文件" : "日志目录不存在", pkg.Reason);
    }

    /// <summary>
    /// Only a string field at the top level is read. A field that is absent, or an empty text,
    /// gives null instead of an error.
    /// </summary>
    [Theory]
    [InlineData("{\"ok\":true,\"key\":\"abc\"}", "key", "abc")]
    [InlineData("{\"ok\":true}", "key", null)]
    [InlineData("", "key", null)]
    public void ExtractString_reads_a_top_level_string_field(string json, string field, string expected)
        => Assert.Equal(expected, LogPackager.ExtractString(json, field));
}
