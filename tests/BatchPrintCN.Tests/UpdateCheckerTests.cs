/*
 * Checks UpdateChecker against manifests built as strings, with the network call replaced through
 * the static FetchOverride delegate. The tests cover which manifest entry counts as a usable
 * update, which download URLs are allowed, the fallback from the primary manifest address to the
 * backup one, how failures are classified, and how unreadable bodies are treated. The last test
 * drives AutoUpdate with a fake clock to show the start-up check runs at most once per 24 hours,
 * even when it fails. Dispose clears the override after every test so no fake fetch leaks out.
 */
namespace BatchPrintCN.Tests;

// UpdateChecker.FetchOverride is static, and the check at start stamps SettingsService.
[Collection("Settings")]
public class UpdateCheckerTests : IDisposable
{
    /// <summary>
    /// Every newer-or-not decision below is made against version 1.2.1.0.
    /// </summary>
    private static readonly Version Current = new Version(1, 2, 1, 0);

    public void Dispose() => UpdateChecker.FetchOverride = null;

    /// <summary>
    /// Lets a test set and move the time that AutoUpdate reads.
    /// </summary>
    private sealed class FixedClock : IClock { public DateTime UtcNow { get; set; } }

    private static string Manifest(params string[] entries) => "{\"versions\":[" + string.Join(",", entries) + "]}";

    /// <summary>
    /// Every entry shares fixed date and notes. Only version, url and active vary between cases.
    /// </summary>
    private static string Entry(string version, string url, bool active = true) =>
        "{\"version\":\"" + version + "\",\"date\":\"2026-09-26\",\"url\":\"" + url + "\",\"notes\":\"n\",\"active\":" + (active ? "true" : "false") + "}";

    [Fact]
    public void NewestUsable_takes_the_highest_active_newer_entry_with_an_allowed_url()
    {
        string json = Manifest(
            Entry("1.3.0.0", "https://gitee.com/x/a.zip"),
            Entry("9.0.0.0", "https://gitee.com/x/inactive.zip", active: false),
            Entry("8.0.0.0", "https://evil.example/b.zip"),
            Entry("", "https://gitee.com/x/empty.zip"),
            Entry("1.5.0", "https://dl.update-site.example/c.zip"),
            Entry("1.2.1.0", "https://gitee.com/x/same.zip"),
            "42");

        // Seven items and six objects: Parse keeps inactive and disallowed entries, and the
        // filtering happens only in NewestUsable.
        Assert.Equal(6, UpdateChecker.Parse(json).Count);      // the non-object item is skipped
        Assert.Equal("1.5.0", UpdateChecker.NewestUsable(json, Current).Version);
        // No entry is above 2.0, so the result is null.
        Assert.Null(UpdateChecker.NewestUsable(json, new Version(2, 0)));
        Assert.Empty(UpdateChecker.Parse("not json"));
        // Unreadable or null input gives an empty list, not null.
        Assert.Empty(UpdateChecker.Parse(null));
    }

    [Fact]
    public void Preview_versions_count_only_on_the_preview_channel()
    {
        string json = Manifest(Entry("1.3.0-preview.1", "https://gitee.com/x/p.zip"));

        Assert.Null(UpdateChecker.NewestUsable(json, Current, false));
        Assert.Equal("1.3.0-preview.1", UpdateChecker.NewestUsable(json, Current, true).Version);
        // The preview suffix is ignored for ordering, so 1.3.0-preview.1 is not newer than 1.3.0.
        Assert.Null(UpdateChecker.NewestUsable(json, new Version(1, 3, 0), true));   // a preview equals its release
    }

    /// <summary>
    /// A subdomain of an allowed host passes over plain http too. A host that only ends in the same
    /// letters fails, and file or relative URLs fail.
    /// </summary>
    [Theory]
    [InlineData("http://dl.gitee.com/x.zip", true)]
    [InlineData("https://update-site.example/dl/x.exe", true)]
    [InlineData("https://xgitee.com/x.zip", false)]
    [InlineData("file:///C:/x.exe", false)]
    [InlineData("/dl/x.zip", false)]
    public void Download_urls_must_be_http_on_an_allowed_host(string url, bool allowed)
        => Assert.Equal(allowed, UpdateChecker.IsAllowedUrl(url));

    [Fact]
    public async Task CheckAsync_tries_the_backup_address_and_classifies_failures()
    {
        var asked = new List<string>();
        // The first call throws and the second succeeds, and asked records each address in order.
        UpdateChecker.FetchOverride = u =>
        {
            asked.Add(u);
            if (asked.Count == 1) throw new HttpRequestException("no such host");
            return Task.FromResult(Manifest(Entry("2.0.0.0", "https://gitee.com/x/a.zip")));
        };
        var found = await UpdateChecker.CheckAsync(Current);
        Assert.Equal(UpdateChecker.Outcome.Found, found.Outcome);
        Assert.Equal("2.0.0.0", found.Latest.Version);
        // Equality with the whole candidate list shows the backup was tried after the failure and
        // the loop stopped at the first success.
        Assert.Equal(UpdateChecker.ManifestCandidateUrls(), asked);
        Assert.StartsWith(UpdateChecker.ApiBase + "/updates/manifest", asked[0]);   // primary host first

        // A synchronous TaskCanceledException counts as Timeout. A faulted task with
        // HttpRequestException counts as Network and keeps its message in Error.
        UpdateChecker.FetchOverride = _ => throw new TaskCanceledException("timeout");
        var timeout = await UpdateChecker.CheckAsync(Current);
        Assert.Equal((UpdateChecker.Outcome.Failed, UpdateChecker.FailKind.Timeout), (timeout.Outcome, timeout.Fail));

        UpdateChecker.FetchOverride = _ => Task.FromException<string>(new HttpRequestException("500"));
        var network = await UpdateChecker.CheckAsync(Current);
        Assert.Equal((UpdateChecker.Outcome.Failed, UpdateChecker.FailKind.Network), (network.Outcome, network.Fail));
        Assert.Equal("500", network.Error);
    }

    /// <summary>
    /// HTML, an object without "versions", and a "versions" that is not an array are all flagged as
    /// unrecognized, with the body kept in Error. An empty array is a normal up-to-date result.
    /// </summary>
    [Theory]
    [InlineData("<html>502 Bad Gateway</html>", true)]
    [InlineData("{\"items\":[]}", true)]
    [InlineData("{\"versions\":{}}", true)]
    [InlineData("{\"versions\":[]}", false)]
    public async Task An_unreadable_manifest_is_up_to_date_but_marked(string body, bool unrecognized)
    {
        UpdateChecker.FetchOverride = _ => Task.FromResult(body);

        var r = await UpdateChecker.CheckAsync(Current);

        Assert.Equal(UpdateChecker.Outcome.UpToDate, r.Outcome);
        Assert.Equal(unrecognized, r.Unrecognized);
        Assert.Equal(unrecognized ? body : null, r.Error);
    }

    [Fact]
    public async Task The_check_at_start_runs_once_a_day_and_a_failed_check_still_counts()
    {
        var clock = new FixedClock { UtcNow = new DateTime(2030, 1, 2, 8, 0, 0, DateTimeKind.Utc) };
        int fetched = 0;
        // Every fetch fails, and the counter shows whether a run reached the network at all.
        UpdateChecker.FetchOverride = _ => { fetched++; throw new HttpRequestException("offline"); };
        AutoUpdate.Clock = clock;
        try
        {
            SettingsService.SetAutoCheckUpdate(true);
            // True means a check ran.
            Assert.True(await AutoUpdate.RunOnceAsync(Current));
            Assert.Equal(clock.UtcNow, SettingsService.LastAutoCheckUtc);   // stamped before the network, kept on failure
            int afterFirst = fetched;

            // 23 hours after the stamp is under a day, so the run is skipped without fetching. One
            // more hour makes 24, and the next run fetches again.
            clock.UtcNow = clock.UtcNow.AddHours(23);
            Assert.False(await AutoUpdate.RunOnceAsync(Current));
            Assert.Equal(afterFirst, fetched);
            clock.UtcNow = clock.UtcNow.AddHours(1);
            Assert.True(await AutoUpdate.RunOnceAsync(Current));
            Assert.True(fetched > afterFirst);
        }
        finally { AutoUpdate.Clock = new SystemClock(); }
    }
}
