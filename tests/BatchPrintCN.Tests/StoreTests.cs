/*
 * Exercises SqliteStore against a real database under a throwaway program root. A module
 * initializer points AppPaths.Root at a temp folder before any test runs, and each StoreTests
 * instance calls EnsureDb so the tables exist first. Every test adds a random suffix to its names,
 * so tests that share the one database never collide, and each deletes the rows it made. The cases
 * cover template round trips and overwrites, built-in template protection, loading of rows written
 * by hand, and history filters and limits.
 */
using System.Drawing.Printing;
using System.Reflection;

namespace BatchPrintCN.Tests;

/// <summary>
/// The program root (data / logs / tmp / themes) is pointed at a temp folder once, before any test, kept for the
/// whole run and deleted at exit: database, logs and settings never land in the build folder, and the root never changes midway.
/// </summary>
internal static class TempRoot
{
    /// <summary>
    /// A module initializer runs when the test assembly loads, before xUnit builds any test class,
    /// so the first use of AppPaths already sees the temp root.
    /// </summary>
    [System.Runtime.CompilerServices.ModuleInitializer]
    internal static void Init()
    {
        var dir = Directory.CreateTempSubdirectory("BatchPrintCN-tests-").FullName;
        // The Root setter is reached through reflection. If the property is renamed or loses its
        // public static setter, the null-forgiving lookup throws here and every test fails at
        // load.
        typeof(AppPaths).GetProperty(nameof(AppPaths.Root), BindingFlags.Public | BindingFlags.Static)!.SetValue(null, dir);
        // Errors are swallowed, so a delete that fails at process exit is ignored rather than
        // thrown.
        AppDomain.CurrentDomain.ProcessExit += (_, _) => { try { Directory.Delete(dir, true); } catch { } };
    }
}

public class StoreTests
{
    /// <summary>
    /// xUnit creates a new instance for every test, so EnsureDb runs before each one and is called
    /// many times on the same database.
    /// </summary>
    public StoreTests() => SqliteStore.EnsureDb();

    /// <summary>
    /// Keeps the first eight hex digits of a GUID, so Unique("tpl-") gives something like
    /// "tpl-3f2a9c1b".
    /// </summary>
    private static string Unique(string prefix) => prefix + Guid.NewGuid().ToString("N")[..8];

    [Fact]
    public void Template_save_load_overwrite_delete()
    {
        var name = Unique("tpl-");
        var tpl = new PrintOptions
        {
            Duplex = DuplexMode.TumbleLongEdge, Color = ColorMode.BlackAndWhite, Orientation = OrientationMode.Auto,
            Paper = PaperKind.Legal, PaperDisplayName = "Legal", Scale = ScaleMode.Custom, FitToPage = false, ScalePercent = 150,
            PagesPerSheet = 9, PageParity = PageParityMode.OddOnly, PaperSourceName = "手动送纸", Booklet = true,
            PrintoutDirectory = "/tmp/out",
        };
        // The name is padded with spaces. The later lookup by the bare name only succeeds if
        // SaveTemplate trims it.
        SqliteStore.SaveTemplate(" " + name + " ", tpl);
        var got = SqliteStore.LoadTemplates().Single(t => t.Name == name).Opt;
        Assert.Equal(tpl.Summary(), got.Summary());
        // These fields are compared directly because the summary string may not show all of them.
        Assert.Equal((tpl.Duplex, tpl.Paper, tpl.EffectiveScale, tpl.FitToPage, tpl.PageParity, tpl.Booklet),
            (got.Duplex, got.Paper, got.EffectiveScale, got.FitToPage, got.PageParity, got.Booklet));
        Assert.Null(got.PrintoutDirectory);   // the run-time folder stays out of templates

        // Saving again under the same name must replace the row. Single would throw if a second
        // row had been added.
        SqliteStore.SaveTemplate(name, new PrintOptions { Duplex = DuplexMode.ShortEdge });
        Assert.Equal(DuplexMode.ShortEdge, SqliteStore.LoadTemplates().Single(t => t.Name == name).Opt.Duplex);

        SqliteStore.DeleteTemplate(name);
        Assert.DoesNotContain(SqliteStore.LoadTemplates(), t => t.Name == name);
    }

    [Fact]
    public void Builtin_templates_never_overwrite_and_stay_out_of_user_names()
    {
        var builtin = Unique("builtin-");
        var user = Unique("user-");
        var mono = new PrintOptions { Color = ColorMode.Mono, Duplex = DuplexMode.Duplex };
        SqliteStore.SaveTemplate(user, new PrintOptions());

        // The first save of a new built-in name returns true. Saving the same name again returns
        // false and leaves the stored options alone, and so does saving a built-in over an
        // existing user name.
        Assert.True(SqliteStore.SaveBuiltinTemplate(builtin, mono));
        Assert.False(SqliteStore.SaveBuiltinTemplate(builtin, new PrintOptions()));
        Assert.False(SqliteStore.SaveBuiltinTemplate(user, mono));

        Assert.True(SqliteStore.IsBuiltinTemplate(builtin));
        Assert.False(SqliteStore.IsBuiltinTemplate(user));
        var names = SqliteStore.UserTemplateNames();
        Assert.Contains(user, names);
        Assert.DoesNotContain(builtin, names);
        var all = SqliteStore.LoadTemplates();
        // The built-in keeps mono's options: Duplex reads back as LongEdge. The user template
        // still has the default Color, which shows the refused built-in save did not overwrite it.
        Assert.Equal(DuplexMode.LongEdge, all.Single(t => t.Name == builtin).Opt.Duplex);
        Assert.Equal(ColorMode.Color, all.Single(t => t.Name == user).Opt.Color);
        SqliteStore.DeleteTemplate(builtin);
        SqliteStore.DeleteTemplate(user);
    }

    [Fact]
    public void LoadTemplates_returns_empty_shells_as_null_drops_broken_json_and_reads_legacy_scale()
    {
        string shell = Unique("shell-"), broken = Unique("broken-"), legacy = Unique("legacy-");
        // Rows go straight into history.db through raw SQL, so LoadTemplates meets content that
        // SaveTemplate would never write.
        using (var c = new Microsoft.Data.Sqlite.SqliteConnection("Data Source=" + Path.Combine(AppPaths.DataDir, "history.db")))
        {
            c.Open();
            // Three rows: a JSON object with only whitespace inside, text that is not JSON, and an
            // old-style object that has FitToPage and ScalePercent but no Scale field.
            foreach (var (n, j) in new[] { (shell, " { } "), (broken, "{not json"), (legacy, "{\"FitToPage\":false,\"ScalePercent\":80}") })
            {
                using var cmd = c.CreateCommand();
                cmd.CommandText = "INSERT INTO print_templates(name, options_json, created_at) VALUES($n,$j,$t)";
                cmd.Parameters.AddWithValue("$n", n);
                cmd.Parameters.AddWithValue("$j", j);
                cmd.Parameters.AddWithValue("$t", "2000-01-01 00:00:00");
                cmd.ExecuteNonQuery();
            }
        }
        var all = SqliteStore.LoadTemplates();
        // An empty shell → Opt null (the settings dialog then says the template is empty); broken JSON is left out; only an old template with FitToPage=false scales by percent
        Assert.Null(all.Single(t => t.Name == shell).Opt);
        // The check is >= because other shells may already sit in the shared database.
        Assert.True(SqliteStore.EmptyTemplateCount >= 1);
        Assert.DoesNotContain(all, t => t.Name == broken);
        var old = all.Single(t => t.Name == legacy).Opt;
        // The summary is split on " / ", and index 4 is the scale part. In "双面-短边 / 横版 / 黑白 / A3 /
        // 缩小适配" that part is "缩小适配"; here it must be "80%".
        Assert.Equal((ScaleMode.Custom, "80%"), (old.EffectiveScale, old.Summary().Split(" / ")[4]));
        foreach (var n in new[] { shell, broken, legacy }) SqliteStore.DeleteTemplate(n);
    }

    [Fact]
    public void History_insert_query_filters_and_limit()
    {
        var printer = Unique("printer-");
        // One captured time keeps the three records exactly 1 minute and 20 days apart.
        var now = DateTime.Now;
        PrintRecord Rec(string name, DateTime t, bool ok) => new()
        {
            Name = name, Ext = ".pdf", Printer = printer, Copies = 2, Pages = 3, Success = ok, Time = t, SourceFolder = "/in",
        };
        SqliteStore.InsertHistory(Rec("old.pdf", now.AddDays(-20), true));
        SqliteStore.InsertHistory(Rec("a.pdf", now.AddMinutes(-1), false));
        SqliteStore.InsertHistory(Rec("b.pdf", now, true));

        // A limit of 0 returns every row. The unique printer name limits results to this test's
        // rows, and they come back newest first.
        var all = SqliteStore.QueryHistory(printer, "all", 0);
        Assert.Equal(new[] { "b.pdf", "a.pdf", "old.pdf" }, all.Select(r => r.Name));
        var a = all[1];
        // Engine reads "-" because the record never set one, and Folder comes from SourceFolder.
        Assert.Equal((".pdf", 2, 3, false, "-", "/in"), (a.Ext, a.Copies, a.Pages, a.Success, a.Engine, a.Folder));
        // Times are compared to the whole second only.
        Assert.Equal(now.AddMinutes(-1).ToString("yyyy-MM-dd HH:mm:ss"), a.Time.ToString("yyyy-MM-dd HH:mm:ss"));

        Assert.Equal(new[] { "b.pdf", "a.pdf" }, SqliteStore.QueryHistory(printer, "all", 2).Select(r => r.Name));
        // "tendays" leaves out the record from 20 days ago.
        Assert.Equal(2, SqliteStore.QueryHistory(printer, "tendays", 0).Count);
        Assert.Contains(printer, SqliteStore.QueryPrinters());
        // An unknown printer gives an empty list, not null.
        Assert.Empty(SqliteStore.QueryHistory(Unique("none-"), "all", 0));
    }
}
