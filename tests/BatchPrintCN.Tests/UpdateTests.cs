/*
 * Covers downloading and installing updates. UpdateDownloader names its temp file and runs a
 * fetch, which the tests swap out through FetchOverride. UpdateState is the shared flag set whose
 * Changed event drives the update button. UpdateInstaller decides whether the app is installed.
 * Each instance gets its own temp folder, deleted in Dispose.
 */
namespace BatchPrintCN.Tests;

public class UpdateTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("update-").FullName;

    public void Dispose() => Directory.Delete(_dir, true);

    private static UpdateChecker.Entry Entry(string version, string url)
        => new UpdateChecker.Entry { Version = version, Url = url, Active = true };

    /// <summary>
    /// Cases: a "v" prefix and "-beta" suffix are stripped to 1.0.1.0. The extension comes from the
    /// URL path, not from the query, so "/a.exe?f=b.zip" gives .exe. A version holding path
    /// characters becomes "unknown".
    /// </summary>
    [Theory]
    [InlineData("1.0.1.0", "/dl/PrintPile-v1.0.1.0-portable.zip", "PrintPile-update-1.0.1.0.zip")]
    [InlineData("v1.0.1.0-beta", "/dl/PrintPile-Setup-v1.0.1.exe", "PrintPile-update-1.0.1.0.exe")]
    [InlineData("1.0", "/a.exe?f=b.zip", "PrintPile-update-1.0.exe")]
    [InlineData("..\\..\\x", "/a.zip", "PrintPile-update-unknown.zip")]
    public void TempPathFor_sits_in_temp_with_a_safe_version_and_the_extension_of_the_url_path(string version, string path, string file)
    {
        // Building the URL on ApiBase keeps the host allowed, so only the naming rules are tested.
        string p = UpdateDownloader.TempPathFor(Entry(version, UpdateChecker.ApiBase + path));
        Assert.Equal(Path.Combine(Path.GetTempPath(), file), p);
    }

    [Fact]
    public async Task RunAsync_refuses_foreign_urls_and_cleans_up_after_failure()
    {
        // The original fetch delegate is saved and restored in finally, since it is static.
        var saved = UpdateDownloader.FetchOverride;
        try
        {
            bool called = false;
            UpdateDownloader.FetchOverride = (u, p, c) => { called = true; return Task.FromResult(UpdateDownloader.Outcome.Success("x")); };
            // A foreign host is refused before any fetch, which the still-false called flag shows.
            var refused = await UpdateDownloader.RunAsync(Entry("9.9.9.1", "https://evil.example.com/a.zip"), null, CancellationToken.None);
            Assert.False(refused.Ok);
            Assert.Null(refused.Path);
            Assert.False(called);

            var entry = Entry("9.9.9.2", UpdateChecker.ApiBase + "/a.zip");
            var ok = await UpdateDownloader.RunAsync(entry, null, CancellationToken.None);
            Assert.True(called);
            Assert.True(ok.Ok);
            Assert.Equal(UpdateDownloader.TempPathFor(entry), ok.Path);

            // A half-written file from a cancelled fetch must not stay behind.
            UpdateDownloader.FetchOverride = (u, p, c) =>
            {
                File.WriteAllText(UpdateDownloader.TempPathFor(entry), "half");
                throw new OperationCanceledException();
            };
            var cancelled = await UpdateDownloader.RunAsync(entry, null, CancellationToken.None);
            Assert.False(cancelled.Ok);
            // Cancellation is reported as Timeout, and RunAsync deletes the partial file before
            // returning.
            Assert.Equal(UpdateChecker.FailKind.Timeout, cancelled.Fail);
            Assert.False(UpdateDownloader.TempExists(entry));
        }
        finally { UpdateDownloader.FetchOverride = saved; }
    }

    [Fact]
    public void State_shows_the_button_until_handed_to_the_installer()
    {
        int raised = 0;
        Action count = () => raised++;
        // Static state is reset before and after the test so earlier tests cannot affect the
        // count.
        UpdateState.ResetForTest();
        UpdateState.Changed += count;
        try
        {
            Assert.False(UpdateState.ButtonVisible);
            // ReportFound, SetDownloading and ClearForInstall each raise Changed once, for three
            // in all. The ReportFound after ClearForInstall is ignored and raises nothing.
            UpdateState.ReportFound(Entry("1.0.1.0", "u"));
            UpdateState.SetDownloading(true);
            Assert.True(UpdateState.ButtonVisible && UpdateState.Downloading);
            UpdateState.ClearForInstall();
            UpdateState.ReportFound(Entry("1.0.2.0", "u"));
            Assert.False(UpdateState.ButtonVisible);
            Assert.Null(UpdateState.Pending);
            Assert.True(UpdateState.Installing);
            Assert.Equal(3, raised);
        }
        finally
        {
            UpdateState.Changed -= count;
            UpdateState.ResetForTest();
        }
    }

    [Fact]
    public void Installed_when_an_uninstaller_sits_in_the_folder_or_its_parent()
    {
        string installed = Path.Combine(_dir, "installed"), portable = Path.Combine(_dir, "portable");
        Directory.CreateDirectory(Path.Combine(installed, "bin"));
        Directory.CreateDirectory(portable);
        // The uninstaller sits in the installed folder, and its bin child finds it one level up.
        File.WriteAllText(Path.Combine(installed, "unins000.exe"), "x");

        Assert.True(UpdateInstaller.HasUninstallerFile(installed));
        Assert.True(UpdateInstaller.HasUninstallerFile(Path.Combine(installed, "bin")));
        Assert.False(UpdateInstaller.HasUninstallerFile(portable));
    }
}
