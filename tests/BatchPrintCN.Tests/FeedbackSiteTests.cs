/*
 * Exercises FeedbackSite.Open with the browser launch, log folder and upload replaced by static
 * overrides. The constructor points the log folder at a temporary folder holding one log file and
 * makes every upload return a fixed key and count itself. Dispose clears the overrides. The tests
 * check that an uploaded key is URL-encoded onto the feedback URL. A failed upload, a request
 * without logs, or an empty log folder leaves the plain URL.
 */
namespace BatchPrintCN.Tests;

public class FeedbackSiteTests : IDisposable
{
    /// <summary>
    /// Expected URL when no log key is attached; its from and v values are fixed here, so they must
    /// match the query FeedbackSite builds.
    /// </summary>
    private const string PlainUrl = AboutLinks.SiteBase + "/feedback.html?from=app&v=1.2.1.0";
    private readonly string _dir = Directory.CreateTempSubdirectory("feedback-").FullName;
    private string _opened;
    private int _uploads;

    public FeedbackSiteTests()
    {
        File.WriteAllText(Path.Combine(_dir, "app.log"), "line");
        FeedbackSite.OpenOverride = u => { _opened = u; return true; };
        LogPackager.DirectoryOverride = () => _dir;
        // The key holds a slash and a space so the URL test can check escaping: "k/1 2.zip"
        // becomes k%2F1%202.zip.
        LogPackager.UploadOverride = z => { _uploads++; return "k/1 2.zip"; };
    }

    public void Dispose()
    {
        FeedbackSite.OpenOverride = null;
        LogPackager.DirectoryOverride = null;
        LogPackager.UploadOverride = null;
        Directory.Delete(_dir, true);
    }

    [Fact]
    public void Open_attaches_the_uploaded_log_key_to_the_url()
    {
        var sent = FeedbackSite.Open(true);

        Assert.True(sent.AutoLogAttempted && sent.BrowserLaunched);
        Assert.Equal("k/1 2.zip", sent.LogPackageKey);
        Assert.Equal(PlainUrl + "&logpkg=k%2F1%202.zip", sent.Url);
        Assert.Equal(sent.Url, _opened);
    }

    [Fact]
    public void A_failed_upload_falls_back_to_the_plain_url()
    {
        // Replaces the constructor's upload for this test only; the thrown message is what
        // UploadError must carry.
        LogPackager.UploadOverride = z => throw new IOException("HTTP 503");

        var failed = FeedbackSite.Open(true);

        // The browser still opens, on the plain URL, and no key is reported.
        Assert.Equal((null, "HTTP 503", PlainUrl, true), (failed.LogPackageKey, failed.UploadError, failed.Url, failed.BrowserLaunched));
        // Copying the log folder is the fallback: it either worked or says why not.
        Assert.True(failed.LogPathCopied || failed.Error != null);
    }

    [Fact]
    public void Without_logs_the_plain_url_opens_and_nothing_is_uploaded()
    {
        var plain = FeedbackSite.Open(false);

        Assert.Equal((false, null, PlainUrl, 0), (plain.AutoLogAttempted, plain.UploadError, plain.Url, _uploads));
    }

    [Fact]
    public void An_empty_log_folder_is_reported_without_uploading()
    {
        // With app.log gone the folder is empty, so Open must report an error without calling the
        // upload override.
        File.Delete(Path.Combine(_dir, "app.log"));

        var empty = FeedbackSite.Open(true);

        Assert.Equal(0, _uploads);
        Assert.False(string.IsNullOrEmpty(empty.UploadError));
    }
}
