/*
 * Checks the two resource dictionaries under src/Localization against each other and against every
 * key the program uses. RepoRoot finds the repository root from this source file's compile-time
 * path, so the tests read the working tree rather than the build output. Load turns a XAML
 * dictionary into key-to-text pairs, and both tests build on it.
 */
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using System.Xml.Linq;

namespace BatchPrintCN.Tests;

public class LocalizationTests
{
    static readonly XNamespace X = "http://schemas.microsoft.com/winfx/2006/xaml";

    /// <summary>
    /// CallerFilePath supplies this file's path at compile time. Two levels up from
    /// tests/BatchPrintCN.Tests is the root.
    /// </summary>
    static string RepoRoot([CallerFilePath] string here = "") =>
        Path.GetFullPath(Path.Combine(Path.GetDirectoryName(here)!, "..", ".."));

    // ToDictionary also fails on a key written twice.
    static Dictionary<string, string> Load(string lang) =>
        XDocument.Load(Path.Combine(RepoRoot(), "src", "Localization", lang + ".xaml"))
            .Root!.Elements().ToDictionary(e => (string)e.Attribute(X + "Key")!, e => e.Value);

    /// <summary>
    /// Reduces a text to its distinct single-digit placeholders in sorted order; e.g. '{1} of {0}
    /// ({0})' gives '{0},{1}', so neither order nor repeats matter.
    /// </summary>
    static string Placeholders(string text) =>
        string.Join(",", Regex.Matches(text, @"\{\d\}").Select(m => m.Value).Distinct().OrderBy(p => p));

    [Fact]
    public void Both_languages_hold_the_same_keys_with_the_same_placeholders()
    {
        var zh = Load("zh-CN");
        var en = Load("en-US");

        Assert.Equal(zh.Keys.OrderBy(k => k), en.Keys.OrderBy(k => k));
        Assert.All(zh.Keys, k =>
        {
            Assert.False(string.IsNullOrWhiteSpace(zh[k]) || string.IsNullOrWhiteSpace(en[k]), k);
            Assert.True(Placeholders(zh[k]) == Placeholders(en[k]), k + ": " + zh[k] + " | " + en[k]);
        });
    }

    [Fact]
    public void Every_key_the_program_looks_up_is_defined()
    {
        // "s.X" literals in the program and the engine (not the self-test harness), and
        // {DynamicResource s.X} in XAML. Comment lines and a StartsWith("s.…") prefix test are no keys.
        var literal = new Regex(@"(?<!StartsWith\()""(s\.[A-Z]\w*)""");
        var dynamic = new Regex(@"DynamicResource (s\.[A-Z]\w*)");
        var root = RepoRoot();
        var sources = Directory.GetFiles(Path.Combine(root, "src"), "*.cs")
            .Where(f => !Path.GetFileName(f).StartsWith("WpfTests", StringComparison.Ordinal))
            .Concat(Directory.GetFiles(Path.Combine(root, "core"), "*.cs"))
            .Concat(Directory.GetFiles(Path.Combine(root, "src"), "*.xaml"));
        var used = sources
            .SelectMany(File.ReadLines)
            .Where(line => !line.TrimStart().StartsWith("//", StringComparison.Ordinal))
            .SelectMany(line => literal.Matches(line).Concat(dynamic.Matches(line)).Select(m => m.Groups[1].Value))
            .ToHashSet();

        // A floor on the count catches regexes that silently match nothing, which would let the
        // emptiness check below pass.
        Assert.True(used.Count > 200);
        var zh = Load("zh-CN");
        // Only zh-CN is checked here, since the first test already holds en-US to the same keys.
        // Missing keys are listed sorted, so one failure shows all of them.
        Assert.Empty(used.Where(k => !zh.ContainsKey(k)).OrderBy(k => k));
    }
}
