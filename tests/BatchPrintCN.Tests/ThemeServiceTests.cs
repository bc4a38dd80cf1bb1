using System.IO;
using System.IO.Compression;
using System.Text;

namespace BatchPrintCN.Tests;

public class ThemeServiceTests
{
    private static byte[] Zip(string themeJson)
    {
        using var ms = new MemoryStream();
        using (var za = new ZipArchive(ms, ZipArchiveMode.Create, true))
        {
            if (themeJson != null)
            {
                using var w = new StreamWriter(za.CreateEntry("theme.json").Open());
                w.Write(themeJson);
            }
        }
        return ms.ToArray();
    }

    private static string Theme(string mode, string tokens, string format = "bptheme/0.1", string name = "测试")
        => "{\"format\":\"" + format + "\",\"name\":\"" + name + "\",\"author\":\"t\",\"version\":\"1.0\",\"mode\":\"" + mode + "\",\"tokens\":{" + tokens + "}}";

    [Fact]
    public void GoodPackageNormalisesColoursAndFillsMissingTokensFromItsBase()
    {
        var t = ThemeService.ParseBpTheme(Zip(Theme("dark", "\"bg.window\":\"#101010\",\"accent\":\"#ff8800\",\"script\":\"#000000\"")));

        Assert.NotNull(t);
        Assert.Equal("测试", t.Name);
        Assert.True(t.IsDark);
        Assert.Equal("#FF8800", t.Tokens["accent"]);
        Assert.Equal("#101010", t.Tokens["bg.window"]);
        // Missing keys come from the dark base; unknown keys are dropped.
        Assert.Equal(ThemeService.Find("深色").Tokens["text.primary"], t.Tokens["text.primary"]);
        Assert.Equal(ThemeService.TokenKeys.OrderBy(k => k), t.Tokens.Keys.OrderBy(k => k));
    }

    [Fact]
    public void PartialLightPackageFallsBackToTheLightBase()
    {
        var t = ThemeService.ParseBpTheme(Zip(Theme("light", "\"accent\":\"#123456\"")));

        Assert.False(t.IsDark);
        Assert.Equal("#123456", t.Tokens["accent"]);
        Assert.Equal(ThemeService.Builtin[0].Tokens["bg.window"], t.Tokens["bg.window"]);
    }

    public static TheoryData<byte[]> Malformed => new()
    {
        Encoding.UTF8.GetBytes("这不是 zip"),
        Zip(null),
        Zip("{ not json"),
        Zip(Theme("light", "", format: "other/1.0")),
        Zip(Theme("light", "", name: "  ")),
    };

    [Theory, MemberData(nameof(Malformed))]
    public void MalformedPackagesAreRejected(byte[] package)
        => Assert.Null(ThemeService.ParseBpTheme(package));

    [Fact]
    public void BadColourRejectsOnlyInStrictMode()
    {
        var pkg = Zip(Theme("light", "\"accent\":\"red\""));
        try
        {
            ThemeService.LastParseStrict = true;
            Assert.Null(ThemeService.ParseBpTheme(pkg));
            ThemeService.LastParseStrict = false;
            Assert.Equal(ThemeService.Builtin[0].Tokens["accent"], ThemeService.ParseBpTheme(pkg).Tokens["accent"]);
        }
        finally { ThemeService.LastParseStrict = false; }
    }

    [Theory]
    [InlineData("#ff8800", "#FF8800")]
    [InlineData(" 1f6fb2 ", "#1F6FB2")]
    [InlineData("#fff", null)]
    [InlineData("#GG0000", null)]
    [InlineData("#12345678", null)]
    [InlineData(null, null)]
    public void NormalizeHex(string input, string expected)
        => Assert.Equal(expected, ThemeService.NormalizeHex(input));

    [Theory]
    [InlineData(AppTheme.Light, "浅色")]
    [InlineData(AppTheme.Dark, "深色")]
    public void SettingsFallbackNamesAreBuiltinThemes(AppTheme mode, string name)
    {
        var t = ThemeService.Find(SettingsService.ResolveThemeName(null, mode));
        Assert.Equal(name, t.Name);
        Assert.Equal(mode == AppTheme.Dark, t.IsDark);
        Assert.All(t.Tokens.Values, v => Assert.NotNull(ThemeService.NormalizeHex(v)));
    }

    [Fact]
    public void StartFindsTheSavedUserThemeAfterTheScanSkippingBadAndDuplicatePackages()
    {
        string dir = Path.Combine(TempRoot.Ensure(), "themes");
        Directory.CreateDirectory(dir);
        try
        {
            File.WriteAllBytes(Path.Combine(dir, "a.bptheme"), Zip(Theme("dark", "\"accent\":\"#ff8800\"", name: "我的主题")));
            File.WriteAllBytes(Path.Combine(dir, "b.bptheme"), Zip(Theme("dark", "", name: "浅色")));
            File.WriteAllBytes(Path.Combine(dir, "c.bptheme"), Encoding.UTF8.GetBytes("坏包"));
            ThemeService.ScanUserThemes();

            // As App.OnStartup resolves it: the saved name wins over the light/dark mode.
            var t = ThemeService.Find(SettingsService.ResolveThemeName(" 我的主题 ", AppTheme.Light));
            Assert.Equal("#FF8800", t.Tokens["accent"]);
            Assert.True(t.IsDark);
            Assert.Same(ThemeService.Builtin[0], ThemeService.Find("浅色"));
            Assert.Equal(ThemeService.Builtin.Count + 1, ThemeService.All().Count());
            Assert.Null(ThemeService.Find("不存在"));
        }
        finally
        {
            Directory.Delete(dir, true);
            ThemeService.ScanUserThemes();
        }
    }
}
