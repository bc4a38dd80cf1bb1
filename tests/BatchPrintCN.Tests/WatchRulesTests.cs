/*
 * Tests the watch-folder rules: folder validation, file-type matching, time windows, the check for
 * whether a file has finished being written, template overrides, and moving printed files into the
 * done folder. The last test covers saving and reloading rules. Each test builds its folders under
 * one temp root made per instance and deleted in Dispose. The static import lets WatchRules
 * members be called without a prefix.
 */
using static BatchPrintCN.WatchRules;

namespace BatchPrintCN.Tests;

public class WatchRulesTests : IDisposable
{
    private readonly string _root = Directory.CreateTempSubdirectory("watch-").FullName;

    public void Dispose() => Directory.Delete(_root, true);

    /// <summary>
    /// A fresh GUID-named folder per call, so cases within one test never share a path.
    /// </summary>
    private string NewDir() => Directory.CreateDirectory(Path.Combine(_root, Guid.NewGuid().ToString("N"))).FullName;

    [Fact]
    public void CheckFolder_reports_each_problem()
    {
        var parent = NewDir();
        var child = Directory.CreateDirectory(Path.Combine(parent, "in")).FullName;
        var sibling = NewDir();
        var others = new List<WatchRule> { new() { Id = "r1", Folder = parent } };

        // Each call shows one problem: a blank path, a 241-character path, a missing folder, the
        // program root itself, and a folder inside another rule's folder.
        Assert.Equal(FolderProblem.Empty, CheckFolder("  ", others, "x"));
        Assert.Equal(FolderProblem.TooLong, CheckFolder(new string('a', 241), others, "x"));
        Assert.Equal(FolderProblem.Missing, CheckFolder(Path.Combine(sibling, "gone"), others, "x"));
        Assert.Equal(FolderProblem.InsideSelf, CheckFolder(AppPaths.Root, others, "x"));
        Assert.Equal(FolderProblem.Nested, CheckFolder(child, others, "x"));
        // A trailing slash still names the same folder as rule r1, which counts as Nested because
        // the rule id differs.
        Assert.Equal(FolderProblem.Nested, CheckFolder(parent + "/", others, "x"));
        // Passing r1's own id excludes that rule from the overlap check.
        Assert.Equal(FolderProblem.None, CheckFolder(parent, others, "r1"));   // editing the rule itself is no overlap
        Assert.Equal(FolderProblem.None, CheckFolder(sibling, others, "x"));
    }

    /// <summary>
    /// Types compare case-insensitively, and entries may be written as "*.pdf" or ".PDF" separated
    /// by ";". An empty list accepts any supported file, and a zip is refused even when listed or
    /// matched by "*".
    /// </summary>
    [Theory]
    [InlineData("a.PDF", "pdf", true)]
    [InlineData("a.docx", "*.pdf; .PDF", false)]
    [InlineData("a.docx", "", true)]
    [InlineData("a.zip", "*", false)]
    [InlineData("a.zip", "zip", false)]
    public void MatchesType_needs_the_rule_type_and_a_supported_file(string file, string types, bool want)
        => Assert.Equal(want, MatchesType(file, types));

    /// <summary>
    /// The end time is exclusive (18:00 is outside), a start later than the end wraps past
    /// midnight, and equal times cover the whole day. A start that fails to parse, like "8", lets
    /// the file through.
    /// </summary>
    [Theory]
    [InlineData("08:00", "18:00", 17, 59, true)]
    [InlineData("08:00", "18:00", 18, 0, false)]
    [InlineData("22:00", "06:00", 23, 30, true)]
    [InlineData("22:00", "06:00", 6, 0, false)]
    [InlineData("09:00", "09:00", 3, 0, true)]
    [InlineData("8", "18:00", 3, 0, true)]
    public void InWindow_handles_overnight_and_bad_times(string start, string end, int h, int m, bool want)
        => Assert.Equal(want, InWindow(new DateTime(2026, 1, 1, h, m, 0), false, start, end));

    /// <summary>
    /// Ready needs an unchanged size, a quiet time of at least QuietMilliseconds (800 passes, 500
    /// does not), and a file that could be opened.
    /// </summary>
    [Theory]
    [InlineData(10, 10, 800, true, true)]
    [InlineData(10, 12, 800, true, false)]
    [InlineData(10, 10, 500, true, false)]
    [InlineData(10, 10, 800, false, false)]
    public void VerdictReady_waits_for_stable_quiet_unlocked_files(long prev, long now, double ms, bool open, bool want)
        => Assert.Equal(want, VerdictReady(prev, now, ms, QuietMilliseconds, open));

    [Fact]
    public void Template_as_override_resolves_to_the_template()
    {
        var tpl = new PrintOptions
        {
            Duplex = DuplexMode.ShortEdge, Color = ColorMode.Mono, Orientation = OrientationMode.Landscape,
            Paper = System.Drawing.Printing.PaperKind.A3, PaperDisplayName = "", Scale = ScaleMode.Shrink,
            PagesPerSheet = 2, PageParity = PageParityMode.Even, PaperSourceName = "纸盒 1",
        };
        // The base options ask for a booklet, but the resolved summary lists exactly the
        // template's settings.
        var o = EffectiveOptions.Resolve(new PrintOptions { Booklet = true }, TemplateToOverride(tpl));
        Assert.Equal("双面-短边 / 横版 / 黑白 / A3 / 缩小适配 / 每张 2 版 / 仅偶数页 / 纸盒 纸盒 1", o.Summary());
        Assert.Null(TemplateToOverride(null));
    }

    [Fact]
    public void Printed_file_moves_into_the_done_folder_without_overwriting()
    {
        var dir = NewDir();
        // A rule with default settings for the new folder.
        var rule = WatchRule.New(dir);
        var done = Path.Combine(dir, DoneFolderName);
        File.WriteAllText(Path.Combine(dir, "a.pdf"), "first");
        Assert.Equal(Path.Combine(done, "a.pdf"), WatchEngine.MoveToForTest(rule, Path.Combine(dir, "a.pdf")));

        File.WriteAllText(Path.Combine(dir, "a.pdf"), "second");
        // A name clash in the done folder gives "a (2).pdf" instead of replacing the first file,
        // and the source file is moved, not copied.
        Assert.Equal(Path.Combine(done, "a (2).pdf"), WatchEngine.MoveToForTest(rule, Path.Combine(dir, "a.pdf")));
        Assert.Equal(("first", "second"), (File.ReadAllText(Path.Combine(done, "a.pdf")), File.ReadAllText(Path.Combine(done, "a (2).pdf"))));
        Assert.False(File.Exists(Path.Combine(dir, "a.pdf")));
    }

    [Fact]
    public void WatchRuleStore_round_trips_and_survives_a_broken_file()
    {
        var path = Path.Combine(NewDir(), "watch-rules.json");
        var old = WatchRuleStore.PathOverride;
        // PathOverride sends the store to a temp file, and the old value is restored in finally.
        WatchRuleStore.PathOverride = () => path;
        try
        {
            Assert.Empty(WatchRuleStore.Load());
            var a = WatchRule.New("/in/a");
            a.Types = "pdf"; a.AllDay = false; a.StartTime = "22:00"; a.EndTime = "06:00"; a.MoveAfterPrint = true;
            // A rule whose folder is only spaces does not come back from Load.
            var blank = WatchRule.New(" ");
            Assert.True(WatchRuleStore.Save(new List<WatchRule> { a, blank }));
            Assert.True(WatchRuleStore.Save(new List<WatchRule> { a, blank }));   // the second save replaces the file
            var back = Assert.Single(WatchRuleStore.Load());
            Assert.Equal((a.Id, "/in/a", "pdf", false, "22:00", "06:00", true, true),
                (back.Id, back.Folder, back.Types, back.AllDay, back.StartTime, back.EndTime, back.MoveAfterPrint, back.Enabled));

            // A broken file makes Load return an empty list and copies the bad content to path +
            // ".bak".
            File.WriteAllText(path, "{ not json");
            Assert.Empty(WatchRuleStore.Load());
            Assert.Equal("{ not json", File.ReadAllText(path + ".bak"));
        }
        finally { WatchRuleStore.PathOverride = old; }
    }
}
