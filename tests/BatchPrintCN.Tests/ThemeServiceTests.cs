/*
 * Builds .bptheme packages in memory, each a zip archive holding theme.json, and checks how
 * ThemeService reads them. The tests cover colour normalisation, filling missing tokens from the
 * built-in base for the package's mode, rejecting malformed packages, strict handling of bad
 * colours, and finding a user theme after a simulated restart. The class sits in the "Settings"
 * collection so it never runs in parallel with other tests that touch the static theme list or the
 * saved theme name.
 */
using System.IO;
using System.IO.Compression;
using System.Text;

namespace BatchPrintCN.Tests;

[Collection("Settings")]   // the user theme scan and the saved theme name are static
public class ThemeServiceTests
{
    private static byte[] Zip(string themeJson)
    {
        using var ms = new MemoryStream();
        // leaveOpen is true so the stream can still be read after the archive is disposed. The
        // archive must be disposed before ToArray, because disposing writes the zip directory.
        using (var za = new ZipArchive(ms, ZipArchiveMode.Create, true))
        {
            // A null argument yields a valid zip with no theme.json entry.
            if (themeJson != null)
            {
                using var w = new StreamWriter(za.CreateEntry("theme.json").Open());
                w.Write(themeJson);
            }
        }
        return ms.ToArray();
    }

    /// <summary>
    /// Builds the manifest by concatenation with defaults for format and name, so each test
    /// overrides only the field it checks.
    /// </summary>
    private static string Theme(string mode, string tokens, string format = "bptheme/0.1", string name = "测试")
        => "{\"format\":\"" + format + "\",\"name\":\"" + name + "\",\"author\":\"t\",\"version\":\"1.0\",\"mode\":\"" + mode + "\",\"tokens\":{" + tokens + "}}";

    [Fact]
    public void Packages_normalise_colours_and_fill_missing_tokens_from_their_own_base()
    {
        // The dark package has lowercase hex, which comes back uppercase. Its "script" key is not
        // a known token and must be dropped.
        var t = ThemeService.ParseBpTheme(Zip(Theme("dark", "\"bg.window\":\"#101010\",\"accent\":\"#ff8800\",\"script\":\"#000000\"")));
        var light = ThemeService.ParseBpTheme(Zip(Theme("light", "\"accent\":\"#123456\"")));

        Assert.Equal(("测试", true, "#FF8800", "#101010"), (t.Name, t.IsDark, t.Tokens["accent"], t.Tokens["bg.window"]));
        // Missing keys come from the base of the package's mode; unknown keys are dropped.
        Assert.Equal(ThemeService.Find("深色").Tokens["text.primary"], t.Tokens["text.primary"]);
        // The token set equals TokenKeys exactly: nothing is missing and nothing extra survives.
        Assert.Equal(ThemeService.TokenKeys.OrderBy(k => k), t.Tokens.Keys.OrderBy(k => k));
        Assert.Equal((false, "#123456"), (light.IsDark, light.Tokens["accent"]));
        // A light package takes its gaps from Builtin[0], the light base.
        Assert.Equal(ThemeService.Builtin[0].Tokens["bg.window"], light.Tokens["bg.window"]);
    }

    /// <summary>
    /// Cases in order: bytes that are not a zip, a zip without theme.json, broken JSON, a wrong
    /// format tag, and a name that is only spaces.
    /// </summary>
    public static TheoryData<byte[]> Malformed => new()
    {
        Encoding.UTF8.GetBytes("这不是 zip"),
        Zip(null),
        Zip("{ not json"),
        Zip(Theme("light", "", format: "other/1.0")),
        Zip(Theme("light", "", name: "  ")),
    };

    [Theory, MemberData(nameof(Malformed))]
    public void Malformed_packages_are_rejected(byte[] package)
        => Assert.Null(ThemeService.ParseBpTheme(package));

    [Fact]
    public void A_bad_colour_is_rejected_only_in_strict_mode()
    {
        var pkg = Zip(Theme("light", "\"accent\":\"red\""));
        try
        {
            // LastParseStrict is static, and the finally block resets it so other tests see the
            // default false.
            ThemeService.LastParseStrict = true;
            Assert.Null(ThemeService.ParseBpTheme(pkg));
            ThemeService.LastParseStrict = false;
            // In non-strict mode the bad colour is replaced by the base token instead of rejecting
            // the whole package.
            Assert.Equal(ThemeService.Builtin[0].Tokens["accent"], ThemeService.ParseBpTheme(pkg).Tokens["accent"]);
        }
        finally { ThemeService.LastParseStrict = false; }
    }

    [Theory]
    [InlineData(" 1f6fb2 ", "#1F6FB2")]
    [InlineData("#fff", null)]
    [InlineData(null, null)]
    public void NormalizeHex_takes_six_hex_digits_only(string input, string expected)
        => Assert.Equal(expected, ThemeService.NormalizeHex(input));

    [Theory]
    [InlineData(AppTheme.Light, "浅色")]
    [InlineData(AppTheme.Dark, "深色")]
    public void Settings_fallback_names_are_builtin_themes(AppTheme mode, string name)
        => Assert.Equal(name, ThemeService.Find(SettingsService.ResolveThemeName(null, mode)).Name);

    [Fact]
    public void A_user_theme_picked_on_the_settings_page_is_found_at_the_next_start_past_bad_and_duplicate_packages()
    {
        // The themes folder sits under the temp program root set up for the assembly.
        string dir = Directory.CreateDirectory(Path.Combine(AppPaths.Root, "themes")).FullName;
        try
        {
            File.WriteAllBytes(Path.Combine(dir, "a.bptheme"), Zip(Theme("dark", "\"accent\":\"#ff8800\"", name: "我的主题")));
            // b.bptheme reuses a built-in's name and must be ignored, and c.bptheme is not a zip.
            // That leaves Builtin plus one user theme, which the count check confirms.
            File.WriteAllBytes(Path.Combine(dir, "b.bptheme"), Zip(Theme("dark", "", name: "浅色")));
            File.WriteAllBytes(Path.Combine(dir, "c.bptheme"), Encoding.UTF8.GetBytes("坏包"));
            ThemeService.ScanUserThemes();
            // After the scan, the only user theme comes last in All().
            SettingsService.SetThemeName(ThemeService.All().Last().Name);   // the theme card's click

            // As App.OnStartup does it: load, scan, and the saved name wins over the light/dark mode.
            SettingsService.Load();
            // Load rereads settings before the rescan, so the saved theme name must have been
            // persisted, not just held in memory.
            ThemeService.ScanUserThemes();
            var t = ThemeService.Find(SettingsService.ResolveThemeName(SettingsService.ThemeName, SettingsService.Theme));
            Assert.Equal(("我的主题", true, "#FF8800"), (t.Name, t.IsDark, t.Tokens["accent"]));
            Assert.Same(ThemeService.Builtin[0], ThemeService.Find("浅色"));
            Assert.Equal(ThemeService.Builtin.Count + 1, ThemeService.All().Count());
        }
        finally
        {
            // Cleanup rescans the now-empty folder and clears the saved name, so later tests start
            // with built-ins only.
            Directory.Delete(dir, true);
            ThemeService.ScanUserThemes();
            SettingsService.SetThemeName(null);
        }
    }
}
