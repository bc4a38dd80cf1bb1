using System.IO;

namespace BatchPrintCN.Tests;

public class FeedbackSiteTests
{
    [Fact]
    public void OpenAttachesTheUploadedLogKeyOrFallsBackToThePlainUrl()
    {
        string dir = Path.Combine(Path.GetTempPath(), "pp-fb-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        File.WriteAllText(Path.Combine(dir, "app.log"), "line");
        string opened = null;
        int uploads = 0;
        FeedbackSite.OpenOverride = u => { opened = u; return true; };
        LogPackager.DirectoryOverride = () => dir;
        try
        {
            const string plainUrl = AboutLinks.SiteBase + "/feedback.html?from=app&v=1.2.1.0";
            LogPackager.UploadOverride = z => { uploads++; return "k/1 2.zip"; };
            var sent = FeedbackSite.Open(true);
            Assert.True(sent.AutoLogAttempted && sent.BrowserLaunched);
            Assert.Equal("k/1 2.zip", sent.LogPackageKey);
            Assert.Equal(plainUrl + "&logpkg=k%2F1%202.zip", sent.Url);
            Assert.Equal(sent.Url, opened);

            LogPackager.UploadOverride = z => throw new IOException("HTTP 503");
            var failed = FeedbackSite.Open(true);
            Assert.Equal((null, "HTTP 503", plainUrl, true), (failed.LogPackageKey, failed.UploadError, failed.Url, failed.BrowserLaunched));
            // Copying the log folder is the fallback: it either worked or says why not.
            Assert.True(failed.LogPathCopied || failed.Error != null);

            var plain = FeedbackSite.Open(false);
            Assert.Equal((false, null, plainUrl), (plain.AutoLogAttempted, plain.UploadError, plain.Url));

            // An empty log folder is reported without uploading.
            File.Delete(Path.Combine(dir, "app.log"));
            LogPackager.UploadOverride = z => { uploads++; return "k"; };
            var empty = FeedbackSite.Open(true);
            Assert.Equal(1, uploads);
            Assert.False(string.IsNullOrEmpty(empty.UploadError));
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
