using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text.Json;
using System.Windows;
using System.Windows.Media;

namespace BatchPrintCN
{
    /// <summary>
    /// 配色主题：8 套内置 + 程序目录 themes\ 下的 .bptheme 用户主题。
    /// 一套主题 = 12 枚颜色令牌（#RRGGBB）+ 深/浅基座；Apply 换基座字典并把令牌写进应用画刷。
    /// .bptheme = zip，内含 theme.json：{"format":"bptheme/…","name":…,"mode":"light|dark","tokens":{…}}。
    /// </summary>
    public static class ThemeService
    {
        public sealed class ThemeDef
        {
            public string Name;
            public bool IsDark;
            /// <summary>令牌名 → #RRGGBB，恰好 TokenKeys 那 12 枚。</summary>
            public Dictionary<string, string> Tokens;
        }

        public enum ApplyResult { Ok, Failed }

        /// <summary>主题数据只认这 12 枚颜色令牌，其余键一律丢弃。</summary>
        public static readonly IReadOnlyList<string> TokenKeys = new[]
        {
            "bg.window", "bg.card", "bg.hover", "bg.selected",
            "text.primary", "text.secondary", "border",
            "accent", "accent.text",
            "status.ok", "status.warn", "status.fail",
        };

        /// <summary>令牌 → 应用里的画刷键（主题字典 Themes/*.xaml 里的同名键被覆盖；窗口/卡片底色也压过 WPF-UI 的同名键）。</summary>
        private static readonly Dictionary<string, string[]> BrushKeys = new Dictionary<string, string[]>
        {
            ["bg.window"] = new[] { "WindowBgBrush", "ApplicationBackgroundBrush" },
            ["bg.card"] = new[] { "CardBgBrush", "CardBackgroundFillColorDefaultBrush" },
            ["bg.hover"] = new[] { "GridRowHoverBrush" },
            ["bg.selected"] = new[] { "GridRowSelectedBrush" },
            ["text.primary"] = new[] { "TextPrimaryBrush" },
            ["text.secondary"] = new[] { "TextSecondaryBrush" },
            ["border"] = new[] { "BorderBrush" },
            ["accent"] = new[] { "AccentBrush", "BtnAccentTextBrush" },
            ["accent.text"] = new[] { "BtnSolidTextBrush" },
            ["status.ok"] = new[] { "StatusOkTextBrush" },
            ["status.warn"] = new[] { "StatusWarnTextBrush" },
            ["status.fail"] = new[] { "StatusFailTextBrush" },
        };

        /// <summary>内置主题，顺序即设置页色卡顺序；[0] 浅色、[1] 深色 与 Themes/*.xaml 同色，也是用户主题缺键时的回退底。</summary>
        public static readonly IReadOnlyList<ThemeDef> Builtin = new[]
        {
            Def("浅色", false, "#FFFFFF", "#FFFFFF", "#F5F7FA", "#ECF5FF", "#201F1E", "#606266", "#DCDFE6", "#409EFF", "#201F1E", "#1E7B34", "#8A5300", "#C62828"),
            Def("深色", true, "#1F1F1F", "#2B2B2B", "#2F3033", "#1F3A57", "#F3F3F3", "#B0B3B8", "#4C4D4F", "#409EFF", "#FFFFFF", "#7EE08A", "#FFC857", "#FF8A80"),
            Def("海盐蓝", false, "#F2F7FB", "#FFFFFF", "#E6F0F8", "#D2E4F3", "#17324D", "#5A7188", "#D3E0EC", "#1F6FB2", "#FFFFFF", "#1E8E3E", "#B26A00", "#C62828"),
            Def("森绿", false, "#F3F7F2", "#FFFFFF", "#E7F0E4", "#D3E6CD", "#1E2B1F", "#5F6F5F", "#D5E1D2", "#2E7D32", "#FFFFFF", "#2E7D32", "#A66300", "#C62828"),
            Def("暖沙", false, "#FAF6EF", "#FFFDF9", "#F3EBDD", "#EADBC2", "#3B2F22", "#7A6A58", "#E6DAC6", "#B7702B", "#FFFFFF", "#3C8D40", "#A65F00", "#C0392B"),
            Def("紫夜", true, "#1C1828", "#262136", "#2F2942", "#3D3260", "#ECE8F7", "#A9A1C2", "#3A3350", "#9B7BEA", "#FFFFFF", "#6CCB8A", "#F0B457", "#F07A7A"),
            Def("樱粉", false, "#FCF5F7", "#FFFFFF", "#F8E8EE", "#F2D3DF", "#3A2530", "#7E6470", "#EED9E1", "#D8577F", "#FFFFFF", "#2E8B57", "#B0680A", "#C8313E"),
            Def("高对比黑", true, "#000000", "#0A0A0A", "#1A1A1A", "#003A70", "#FFFFFF", "#E0E0E0", "#FFFFFF", "#FFD400", "#000000", "#3DFF7A", "#FFB000", "#FF5C5C"),
        };

        private static ThemeDef Def(string name, bool dark, params string[] values)
        {
            var tokens = new Dictionary<string, string>();
            for (int i = 0; i < TokenKeys.Count; i++) tokens[TokenKeys[i]] = values[i];
            return new ThemeDef { Name = name, IsDark = dark, Tokens = tokens };
        }

        private static readonly List<ThemeDef> _user = new List<ThemeDef>();

        /// <summary>
        /// 解析口径：true = 令牌值不是颜色时整包拒收；false = 该令牌回退到基座默认值。
        /// 缺键在两种口径下都回退。
        /// </summary>
        public static bool LastParseStrict;

        /// <summary>最近一次 Apply 成功的主题（启动前为 null）。</summary>
        public static ThemeDef Current { get; private set; }

        public static ThemeDef DefaultTheme => Builtin[0];

        /// <summary>用户主题目录：程序目录下的 themes\。</summary>
        private static string UserThemeDir => Path.Combine(AppPaths.Root, "themes");

        /// <summary>内置在前，用户主题在后。</summary>
        public static IEnumerable<ThemeDef> All() => Builtin.Concat(_user);

        /// <summary>按名找主题（首尾空白不计）；找不到 null。</summary>
        public static ThemeDef Find(string name)
        {
            if (string.IsNullOrWhiteSpace(name)) return null;
            string n = name.Trim();
            return All().FirstOrDefault(t => t.Name == n);
        }

        /// <summary>重扫用户主题目录：坏包与同名（内置优先）跳过并记日志。</summary>
        public static void ScanUserThemes()
        {
            _user.Clear();
            try
            {
                if (!Directory.Exists(UserThemeDir)) return;
                foreach (string f in Directory.GetFiles(UserThemeDir, "*.bptheme").OrderBy(f => f, StringComparer.OrdinalIgnoreCase))
                {
                    var t = ParseBpTheme(File.ReadAllBytes(f));
                    if (t == null) { FileLogger.Write("主题：跳过无法识别的主题包 " + f); continue; }
                    if (Find(t.Name) != null) { FileLogger.Write("主题：跳过重名主题 " + t.Name + "（" + f + "）"); continue; }
                    _user.Add(t);
                }
            }
            catch (Exception ex) { FileLogger.Write("主题：扫描用户主题失败：" + ex.Message); }
        }

        /// <summary>
        /// 解析一个 .bptheme 包；不是 zip、没有 theme.json、format 不是 bptheme/…、没有名字时返回 null。
        /// 缺的令牌取同深浅内置基座（浅色/深色）的值。
        /// </summary>
        public static ThemeDef ParseBpTheme(byte[] package)
        {
            try
            {
                string json;
                using (var zip = new ZipArchive(new MemoryStream(package), ZipArchiveMode.Read))
                {
                    var entry = zip.GetEntry("theme.json");
                    if (entry == null) return null;
                    using (var r = new StreamReader(entry.Open())) json = r.ReadToEnd();
                }
                using (var doc = JsonDocument.Parse(json))
                {
                    var root = doc.RootElement;
                    if (!(Text(root, "format") ?? "").StartsWith("bptheme/", StringComparison.Ordinal)) return null;
                    string name = (Text(root, "name") ?? "").Trim();
                    if (name.Length == 0) return null;
                    bool dark = string.Equals(Text(root, "mode"), "dark", StringComparison.OrdinalIgnoreCase);
                    var baseTokens = Builtin[dark ? 1 : 0].Tokens;
                    var tokens = new Dictionary<string, string>();
                    root.TryGetProperty("tokens", out JsonElement given);
                    foreach (string key in TokenKeys)
                    {
                        string v = null;
                        if (given.ValueKind == JsonValueKind.Object && given.TryGetProperty(key, out JsonElement e))
                        {
                            v = NormalizeHex(e.ValueKind == JsonValueKind.String ? e.GetString() : null);
                            if (v == null && LastParseStrict) return null;
                        }
                        tokens[key] = v ?? baseTokens[key];
                    }
                    return new ThemeDef { Name = name, IsDark = dark, Tokens = tokens };
                }
            }
            // Not a zip (InvalidDataException) or not JSON (JsonException).
            catch (Exception) { return null; }
        }

        private static string Text(JsonElement o, string name)
            => o.TryGetProperty(name, out JsonElement v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;

        /// <summary>"#rrggbb" / "rrggbb"（首尾空白不计）→ "#RRGGBB"；其它写法 null。</summary>
        public static string NormalizeHex(string value)
        {
            if (value == null) return null;
            string s = value.Trim();
            if (s.StartsWith("#", StringComparison.Ordinal)) s = s.Substring(1);
            if (s.Length != 6 || !s.All(Uri.IsHexDigit)) return null;
            return "#" + s.ToUpperInvariant();
        }

        /// <summary>颜色文字 → Color；认不出 null。</summary>
        public static Color? ToColor(string value)
        {
            string hex = NormalizeHex(value);
            if (hex == null) return null;
            return Color.FromRgb(Convert.ToByte(hex.Substring(1, 2), 16),
                Convert.ToByte(hex.Substring(3, 2), 16), Convert.ToByte(hex.Substring(5, 2), 16));
        }

        public static ApplyResult Apply(string name) => Apply(Find(name));

        /// <summary>
        /// 换上主题：按 IsDark 经 App.ApplyTheme 换浅/深基座字典与 WPF-UI 明暗，令牌覆盖进这本新字典。
        /// 成功后 Current = theme。
        /// </summary>
        public static ApplyResult Apply(ThemeDef theme)
        {
            var app = Application.Current;
            try
            {
                // 令牌随这本基座字典一起在下次换基座时卸下。
                App.ApplyTheme(theme.IsDark ? AppTheme.Dark : AppTheme.Light);
                string file = theme.IsDark ? "DarkTheme.xaml" : "LightTheme.xaml";
                var dict = app.Resources.MergedDictionaries.First(d =>
                    d.Source != null && d.Source.OriginalString.EndsWith(file, StringComparison.OrdinalIgnoreCase));
                foreach (var kv in BrushKeys)
                {
                    var c = ToColor(theme.Tokens.TryGetValue(kv.Key, out string v) ? v : null);
                    if (c == null) continue;
                    var brush = new SolidColorBrush(c.Value);
                    brush.Freeze();
                    foreach (string key in kv.Value) dict[key] = brush;
                }

                Current = theme;
                return ApplyResult.Ok;
            }
            catch (Exception ex)
            {
                FileLogger.Write("主题：应用 " + theme.Name + " 失败：" + ex.Message);
                return ApplyResult.Failed;
            }
        }
    }
}
