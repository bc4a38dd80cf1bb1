/*
 * Tests SettingsService loading, saving and change-only writes against the real settings file
 * path. The field initializer captures the file's text before any test body runs. Dispose writes
 * it back, reloads, and deletes the file if there was none, so the next test sees the earlier
 * state. LoadFrom writes JSON and calls Load, which fills the static properties that the tests
 * then read.
 */
namespace BatchPrintCN.Tests;

// SettingsService (with ThemeService's user themes and the update check's stamp) is static and
// writes AppPaths.SettingsPath under the run's temp root: tests touching it share this collection.
[Collection("Settings")]
public class SettingsServiceTests : IDisposable
{
    private static string SettingsFile => AppPaths.SettingsPath;
    /// <summary>
    /// Null means no settings file existed when this test started.
    /// </summary>
    private readonly string _saved = File.Exists(AppPaths.SettingsPath) ? File.ReadAllText(AppPaths.SettingsPath) : null;

    public void Dispose()
    {
        SettingsService.SetTheme(AppTheme.Light);    // Load never turns Dark back to Light
        // When there was no file, an empty object is written, so Load resets to the defaults
        // before the file is removed.
        File.WriteAllText(SettingsFile, _saved ?? "{}");
        SettingsService.Load();
        if (_saved == null) File.Delete(SettingsFile);
    }

    private static void LoadFrom(string json)
    {
        // The folder may not exist yet under the temp root.
        Directory.CreateDirectory(Path.GetDirectoryName(SettingsFile)!);
        File.WriteAllText(SettingsFile, json);
        SettingsService.Load();
    }

    [Fact]
    public void Load_reads_the_saved_values_and_Save_writes_them_back_the_same_way()
    {
        // Values arrive in odd case and padded with spaces. Load trims them, matches enums
        // regardless of case, and reads an all-blank ThemeName as null.
        LoadFrom("{\"Theme\":\"DARK\",\"Language\":\"en-US\",\"PrintReport\":true,\"HistoryLimit\":\"TenDays\","
                 + "\"LastPrinter\":\"  P1 \",\"CloseBehavior\":\" Minimize \",\"UpdateChannel\":\"PREVIEW\","
                 + "\"LastAutoCheckUtc\":\"2026-03-01T08:00:00.0000000Z\",\"ThemeName\":\"  \",\"AutoStart\":true}");

        // Runs twice, after the first load and after a Save and Load round trip, so the saved form
        // must load back to the same values.
        void AssertLoaded()
        {
            Assert.Equal(AppTheme.Dark, SettingsService.Theme);
            Assert.Equal(AppLanguage.EnUS, SettingsService.Language);
            Assert.True(SettingsService.PrintReport);
            Assert.Equal(HistoryLimit.TenDays, SettingsService.HistoryLimit);
            Assert.Equal("P1", SettingsService.LastPrinter);
            Assert.Equal(CloseBehavior.Minimize, SettingsService.CloseBehavior);
            Assert.Equal(UpdateChannel.Preview, SettingsService.UpdateChannel);
            Assert.Equal(new DateTime(2026, 3, 1, 8, 0, 0, DateTimeKind.Utc), SettingsService.LastAutoCheckUtc);
            Assert.Null(SettingsService.ThemeName);
            Assert.True(SettingsService.AutoStart);
            Assert.True(SettingsService.AutoCheckUpdate);      // missing in the file: on
            Assert.True(SettingsService.FeedbackAutoLogs);     // missing in the file: on
        }
        AssertLoaded();

        SettingsService.Save();
        string json = File.ReadAllText(SettingsFile);
        // Save writes enum values in lower case and the language as 'en'.
        foreach (var pair in new[] { "\"Theme\":\"dark\"", "\"Language\":\"en\"", "\"HistoryLimit\":\"tendays\"",
                                     "\"CloseBehavior\":\"minimize\"", "\"UpdateChannel\":\"preview\"", "\"LastPrinter\":\"P1\"" })
            Assert.Contains(pair, json);
        SettingsService.Load();
        AssertLoaded();
    }

    [Fact]
    public void Setters_write_only_real_changes()
    {
        LoadFrom("{}");
        int changed = 0;
        Action count = () => changed++;
        SettingsService.LastPrinterChanged += count;
        try
        {
            // The first set writes the file and raises the event. The file is then deleted, so the
            // next call shows whether it writes.
            SettingsService.SetLastPrinter(" P2 ");
            File.Delete(SettingsFile);
            SettingsService.SetLastPrinter("P2");              // same after trimming: no write, no event
            Assert.False(File.Exists(SettingsFile));
            Assert.Equal(1, changed);

            // A local time goes in and reads back as the same instant in UTC. This setter writes
            // the file again, and that file still holds the earlier printer.
            SettingsService.SetLastAutoCheckUtc(new DateTime(2026, 3, 1, 16, 0, 0, DateTimeKind.Utc).ToLocalTime());
            Assert.Equal(new DateTime(2026, 3, 1, 16, 0, 0, DateTimeKind.Utc), SettingsService.LastAutoCheckUtc);
            Assert.Contains("\"LastPrinter\":\"P2\"", File.ReadAllText(SettingsFile));
        }
        finally { SettingsService.LastPrinterChanged -= count; }
    }

    [Fact]
    public void An_old_file_with_retired_keys_loads_and_the_next_save_drops_them()
    {
        // Keys that are no longer used are mixed in with live ones; "100" maps to R100.
        LoadFrom("{\"Theme\":\"light\",\"Engine\":\"com\",\"ReportDirectory\":\"D:\\\\old-report\",\"KeepConvertedPdf\":true,"
                 + "\"ConvertOutputDirectory\":\"D:\\\\old-convert\",\"PrintoutDirectory\":\"D:\\\\old-out\",\"HistoryLimit\":\"100\"}");

        Assert.Equal(HistoryLimit.R100, SettingsService.HistoryLimit);   // the rest of the file still loaded
        // Retired keys are ignored: these properties keep fixed values (Auto engine, log folder,
        // printout folder, off) whatever the file says.
        Assert.Equal(ConverterEngine.Auto, SettingsService.ConverterEngine);
        Assert.Equal(FileLogger.LogDirectory, SettingsService.ReportDirectory);
        Assert.False(SettingsService.KeepConvertedPdf);
        Assert.Equal(AppPaths.PrintoutDir, SettingsService.PrintoutDirectory);
        Assert.Equal(AppPaths.PrintoutDir, SettingsService.ConvertOutputDirectory);

        SettingsService.Save();
        string json = File.ReadAllText(SettingsFile);
        Assert.Contains("\"Theme\":\"light\"", json);
        foreach (var retired in new[] { "Engine", "ReportDirectory", "KeepConvertedPdf", "ConvertOutputDirectory", "PrintoutDirectory" })
            Assert.DoesNotContain("\"" + retired + "\"", json);
    }

    [Fact]
    public void A_broken_file_is_ignored()
    {
        LoadFrom("{\"HistoryLimit\":\"hidden\"}");

        // The earlier good load set Hidden. A file that fails to parse leaves the loaded values in
        // place instead of resetting them.
        LoadFrom("{ not json");

        Assert.Equal(HistoryLimit.Hidden, SettingsService.HistoryLimit);
    }
}
