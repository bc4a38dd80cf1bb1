using System.IO;

namespace BatchPrintCN.Tests;

public class FeedbackSiteTests
{
    [Fact]
    public void UrlIsTheSiteFeedbackPageWithSourceAndVersion()
    {
        Assert.Equal(AboutLinks.SiteBase + "/feedback.html", FeedbackSite.UrlBase);
        Assert.Equal(FeedbackSite.UrlBase + "?from=app&v=" + Uri.EscapeDataString(AppVersion.Full), FeedbackSite.Url());
    }

    [Fact]
    public void OpenAttachesTheUploadedLogKeyOrFallsBackToThePlainUrl()
    {
        string dir = Path.Combine(Path.GetTempPath(), "pp-fb-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        File.WriteAllText(Path.Combine(dir, "app.log"), "line");
        string opened = null;
        FeedbackSite.OpenOverride = u => { opened = u; return true; };
        LogPackager.DirectoryOverride = () => dir;
        try
        {
            LogPackager.UploadOverride = z => "k/1 2.zip";
            var sent = FeedbackSite.Open(true);
            Assert.True(sent.AutoLogAttempted && sent.BrowserLaunched);
            Assert.Equal("k/1 2.zip", sent.LogPackageKey);
            Assert.Equal(FeedbackSite.Url() + "&logpkg=" + Uri.EscapeDataString("k/1 2.zip"), sent.Url);
            Assert.Equal(sent.Url, opened);

            LogPackager.UploadOverride = z => throw new IOException("HTTP 503");
            var failed = FeedbackSite.Open(true);
            Assert.Null(failed.LogPackageKey);
            Assert.Equal("HTTP 503", failed.UploadError);
            Assert.Equal(FeedbackSite.Url(), failed.Url);
            Assert.True(failed.BrowserLaunched);
            // Copying the log folder is the fallback: it either worked or says why not.
            Assert.True(failed.LogPathCopied || failed.Error != null);

            var plain = FeedbackSite.Open(false);
            Assert.False(plain.AutoLogAttempted);
            Assert.Null(plain.UploadError);
            Assert.Equal(FeedbackSite.Url(), plain.Url);
        }
        finally
        {
            FeedbackSite.OpenOverride = null;
            LogPackager.DirectoryOverride = null;
            LogPackager.UploadOverride = null;
            Directory.Delete(dir, true);
        }
    }

    [Fact]
    public void EmptyLogFolderIsReportedWithoutUploading()
    {
        string dir = Path.Combine(Path.GetTempPath(), "pp-fb-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        bool uploaded = false;
        FeedbackSite.OpenOverride = u => false;
        LogPackager.DirectoryOverride = () => dir;
        LogPackager.UploadOverride = z => { uploaded = true; return "k"; };
        try
        {
            var j = FeedbackSite.Open(true);
            Assert.False(uploaded);
            Assert.False(j.BrowserLaunched);
            Assert.False(string.IsNullOrEmpty(j.UploadError));
        }
        finally
        {
            FeedbackSite.OpenOverride = null;
            LogPackager.DirectoryOverride = null;
            LogPackager.UploadOverride = null;
            Directory.Delete(dir, true);
        }
    }
}
