/*
 * Runs WPF self-checks. Each probe collects failure labels in its own list and appends readable
 * trace lines to a shared StringBuilder. The template probe saves seven sample templates and
 * confirms each reads back. It checks by reflection that the template-gate members are gone, then
 * applies five templates through the real combo box and deletes its samples afterwards. The
 * history probe swaps the config file to inspect the limit drop-down and legacy values. The
 * license probe checks which files ship next to the binary. The geometry probe lays out the
 * settings page and compares a button's box with its row, card and sibling text, using
 * BoxInAncestor and NearestAncestorOfType.
 */
using System.IO;
using System.Reflection;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;

namespace BatchPrintCN;

/// <summary>
/// WPF 界面自检（分部）：模板数量、历史显示下拉、许可文件随包与设置页按钮几何。
/// </summary>
public static partial class WpfTests {
    /// <summary>
    /// Loads the dictionary from a relative URI and counts keys that start with the prefix,
    /// compared ordinally. Any failure returns -1, so a dictionary that cannot load is told apart
    /// from one with zero matching keys.
    /// </summary>
    private static int CountKeysWithPrefix(string dict, string prefix) {
        try {
            var d = new ResourceDictionary { Source = new Uri(dict, UriKind.Relative) };
            return d.Keys.Cast<object>().Select(k => k.ToString()).Count(k => k.StartsWith(prefix, StringComparison.Ordinal));
        } catch { return -1; }
    }

    /// <summary>模板数量不限——第 6、7 枚照常存进库；主界面照常枚举并套用已有模板。</summary>
    private static List<string> ProbeUnlimitedTemplates(StringBuilder sb) {
        var fails = new List<string>();
        // Records every name as soon as it is saved, so the finally block can delete the samples
        // even when an exception stops the probe partway.
        var added = new List<string>();
        try {
            for (int i = 1; i <= 5; i++) {
                var name = "V47限5模板" + i;
                SqliteStore.SaveTemplate(name, new PrintOptions { Duplex = DuplexMode.ShortEdge });
                added.Add(name);
            }
            var names = SqliteStore.LoadTemplates().Select(t => t.Name).ToList();
            sb.AppendLine("— 已有模板数：" + names.Count + "（73 号令起数量不限）");
            // Counts every template in the store, including the user's own, so this holds whenever
            // the five sample saves succeed.
            Check(fails, "V4.7-2 前提改判：真库里已灌到 5 个以上模板（原断言钉的是「上限 5」，本令取消上限）", names.Count >= 5);
            var secondSaved = true;
            // Each extra template is looked up right after its own save; one missing read-back
            // turns secondSaved false for good.
            foreach (var extra in new[] { 6, 7 }) {
                var name = "V47限5模板" + extra;
                SqliteStore.SaveTemplate(name, new PrintOptions { Duplex = DuplexMode.LongEdge });
                added.Add(name);
                if (!SqliteStore.LoadTemplates().Any(x => x.Name == name)) {
                    secondSaved = false;
                }
            }
            // 兜底：CanSaveTemplate / FreeMaxTemplates 已彻底删除——反射守护不回退。
            var plsType = typeof(PrintSettingsPanel);
            // Only static members are searched, so both lookups return null only when no static
            // field or method with these names exists.
            var gateGone = plsType.GetField("FreeMaxTemplates", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static) == null
                && plsType.GetMethod("CanSaveTemplate", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static) == null;
            sb.AppendLine("— 判定：第 6、7 枚照样入库=" + secondSaved + "；闸成员已不存在=" + gateGone);
            Check(fails, "73 号 改判：模板数量不限——第 6、7 枚照常存进库并读得回", secondSaved);
            Check(fails, "73 号 守护：PrintSettingsPanel 里 FreeMaxTemplates 与 CanSaveTemplate 已彻底删除", gateGone);
            // 拦的是「新增」不是「套用」：既有 5 个模板在主界面下拉里照常选中且套用成功。
            var panel = new PrintSettingsPanel(new PrintOptions(), "Microsoft Print to PDF");
            // If the combo box is not found, the loop never runs, applied stays 0 and the check
            // below fails.
            var tplBox = panel.FindName("TemplateBox") as ComboBox;
            var applied = 0;
            for (int i = 0; i < 5 && tplBox is not null; i++) {
                // IndexOf compares the box items with the template name, so this finds a match
                // only when the items are the name strings themselves.
                var idx = tplBox.Items.IndexOf(added[i]);
                if (idx >= 0) {
                    tplBox.SelectedIndex = idx;
                    // Read right after setting SelectedIndex, so the selection handler must apply
                    // the template synchronously for this to count.
                    if (panel.AppliedTemplateForTest == added[i]) {
                        applied++;
                    }
                }
            }
            sb.AppendLine("— 套用：5 个既有模板走真实下拉选中，成功套用 " + applied + "/5（拦的是新增，不是套用）");
            Check(fails, "V4.7-2 已有 5 个模板照常套用（applied=" + applied + "/5）", applied == 5);
        } catch (Exception ex) {
            fails.Add("V4.7-2 探针异常 " + ex.Message);
            sb.AppendLine(ex.ToString());
        } finally {
            foreach (var n in added) {
                // Each delete has its own catch, so one failed delete does not stop the rest from
                // being removed.
                try { SqliteStore.DeleteTemplate(n); } catch { /* 自检模板清理不影响断言结果 */ }
            }
        }
        // Counted after cleanup and matched by prefix, so samples left over from any earlier run
        // also make this check fail.
        var leftover = SqliteStore.LoadTemplates().Count(t => t.Name.StartsWith("V47限5模板", StringComparison.Ordinal));
        sb.AppendLine("— 清理：样例模板已删净，剩余 V47 前缀模板 " + leftover + " 个");
        Check(fails, "V4.7-2 自检不污染用户模板库（样例模板清零）", leftover == 0);
        return fails;
    }

    /// <summary>历史下拉五项含「无限制」，老设置读回 Unlimited 仍生效且不封顶。</summary>
    private static List<string> ProbeHistoryLimitOptions(StringBuilder sb) {
        var fails = new List<string>();
        // The current config is kept here and written back by RestoreCfg once the legacy-value
        // step is done.
        var saved = SnapshotCfg();
        WriteCfg("{\"Theme\":\"light\"}"); // 未解锁
        var page = new HistoryPage();
        // Measure, arrange and a pump to Loaded let the page's load logic fill LimitBox before its
        // items are read.
        page.Measure(new Size(1400, 620));
        page.Arrange(new Rect(0, 0, 1400, 620));
        page.UpdateLayout();
        PumpToLoaded();
        var box = page.FindName("LimitBox") as ComboBox;
        var items = box is null
            ? new List<string>()
            : box.Items.Cast<object>().Select(o => o as string).ToList();
        var unlimitedLabel = Res("s.HistoryLimitUnlimited");
        var zhUnlimited = CountKeysWithPrefix("Localization/zh-CN.xaml", "s.HistoryLimitUnlimited");
        var enUnlimited = CountKeysWithPrefix("Localization/en-US.xaml", "s.HistoryLimitUnlimited");
        sb.AppendLine("— ① 历史显示下拉（中文界面）：" + string.Join(" / ", items) + "；资源键 zh=" + zhUnlimited + " en=" + enUnlimited + " 运行时解析=\"" + unlimitedLabel + "\"");
        // Requires exactly five entries, with the 200-row label first and the unlimited label
        // last.
        Check(fails, "73 号 改判·下拉五项＝200 条/100 条/最近十天/不显示/无限制（V4.7-3「四项且无无限制」与 V1.0.0「未解锁四项」两条口径一并取消，条目不删、就地写明改判理由）", items.Count == 5 && items[0] == Res("s.HistoryLimit200") && items[4] == unlimitedLabel);
        // 资源键「无限制」中英两份字典都在、运行时能解析到一串非空字符。
        Check(fails, "V1.0.0 改判保留：「无限制」资源键在位（中英字典各 1 枚、运行时解析非空）", zhUnlimited == 1 && enUnlimited == 1 && !string.IsNullOrEmpty(unlimitedLabel));
        // Guards against a missing box and against SelectedIndex -1 before indexing items.
        sb.AppendLine("— ② 默认选中：" + (box is null ? "(无下拉)" : box.SelectedIndex < 0 ? "(未选)" : items[box.SelectedIndex]) + "；SettingsService.HistoryLimit=" + SettingsService.HistoryLimit + "；枚举成员=" + string.Join(",", Enum.GetNames(typeof(HistoryLimit))));
        // Enum value 0 is taken as the default 200-row tier, and the name list must still contain
        // Unlimited.
        Check(fails, "默认档仍是 200（下拉选中第 0 项，档位枚举含 Unlimited）", box is not null && box.SelectedIndex == 0 && (int)SettingsService.HistoryLimit == 0 && Enum.GetNames(typeof(HistoryLimit)).Contains("Unlimited"));
        // 老设置文件写了 "Unlimited" → 读回 Unlimited；查库无上限。
        WriteCfg("{\"Theme\":\"light\",\"HistoryLimit\":\"unlimited\"}");
        // LimitRows returning 0 is what the check treats as no row cap.
        var rows = HistoryPage.LimitRows(SettingsService.HistoryLimit);
        sb.AppendLine("— ③ 老配置 HistoryLimit=unlimited 读回=" + SettingsService.HistoryLimit + " → 生效查库上限=" + rows);
        Check(fails, "73 号 改判：老设置 unlimited 读回 Unlimited 且不再有封顶（原「未解锁仍封顶 200」那半句随闸删除；读回 " + SettingsService.HistoryLimit + "，上限 " + rows + "）", SettingsService.HistoryLimit == HistoryLimit.Unlimited && rows == 0);
        RestoreCfg(saved);
        return fails;
    }

    /// <summary>合规：GPLv3 许可全文与 NOTICE 随包、旧 PolyForm 文本不再随包、程序集描述口径。</summary>
    private static List<string> ProbeLicenseAndNotice(StringBuilder sb) {
        var fails = new List<string>();
        // The base directory is tried first, then the licenses subfolder;
        // FirstOrDefault(File.Exists) keeps the first path that exists.
        var licPath = new[] {
            Path.Combine(AppContext.BaseDirectory, "LICENSE"),
            Path.Combine(AppContext.BaseDirectory, "licenses", "LICENSE"),
        }.FirstOrDefault(File.Exists);
        var hasFile = licPath is not null;
        var firstLine = "";
        // firstLine stays empty for an empty file or a read error, which fails the heading check.
        try { if (hasFile) { firstLine = string.Join(" ", File.ReadLines(licPath!).Take(1)); } } catch { /* 探针异常计 false */ }
        var licLen = hasFile ? new FileInfo(licPath!).Length : -1L;
        sb.AppendLine("— 许可证随包：LICENSE（GNU GPLv3）=" + (hasFile ? "在位 " + firstLine + "（" + licLen + " 字节）" : "缺失！"));
        // The 30,000-byte floor tells the full license text apart from a short summary.
        Check(fails, "73 号 合规：GPLv3 许可全文随包（首行=" + firstLine + "，" + licLen + " 字节 ≥ 30000 即全文而非摘要）", hasFile && firstLine.Contains("GNU GENERAL PUBLIC LICENSE") && licLen >= 30_000);
        // The old text must be absent from both candidate locations.
        Check(fails, "73 号 合规：旧的 PolyForm 许可文本不再随包（V4.7 那条「PolyForm 随包」断言就地改判为此句）", !File.Exists(Path.Combine(AppContext.BaseDirectory, "LICENSE-PolyForm.md")) && !File.Exists(Path.Combine(AppContext.BaseDirectory, "licenses", "LICENSE-PolyForm.md")));
        var notice = "";
        try {
            var noticePath = new[] {
                Path.Combine(AppContext.BaseDirectory, "NOTICE"),
                Path.Combine(AppContext.BaseDirectory, "licenses", "NOTICE"),
            }.FirstOrDefault(File.Exists);
            if (noticePath is not null) {
                notice = File.ReadAllText(noticePath);
            }
        } catch { /* 读不到按内容缺失计 */ }
        // Any one of the component names is enough to count as a third-party notice.
        var noticeThirdParty = notice.Contains("pdfium") || notice.Contains("WPF-UI") || notice.Contains("pdfium.dll");
        var noticeCopyright = notice.Contains("Copyright (C) 2026 PrintPile");
        sb.AppendLine("— NOTICE：长度=" + notice.Length + " 字符；含第三方组件声明=" + noticeThirdParty + "；含本产品 GPL 版权声明=" + noticeCopyright);
        Check(fails, "V4.7 合规：NOTICE 保留第三方组件声明（pdfium / WPF-UI / Microsoft.Data.Sqlite 族）", noticeThirdParty);
        Check(fails, "73 号 新增：NOTICE 内写有本产品的 GPLv3 版权声明「Copyright (C) 2026 PrintPile」（LICENSE 保持 gnu.org 原文逐字不动，声明随包落在 NOTICE）", noticeCopyright);
        var assemblyDesc = typeof(WpfTests).Assembly
            .GetCustomAttributes(typeof(AssemblyDescriptionAttribute), false)
            .Cast<AssemblyDescriptionAttribute>()
            .FirstOrDefault();
        // A missing AssemblyDescriptionAttribute gives a placeholder without the required phrase,
        // so the check fails.
        var descText = assemblyDesc?.Description ?? "(无)";
        sb.AppendLine("— csproj Description：" + descText);
        Check(fails, "V4.7 合规：程序集描述口径（含「本机打印，不上传」）", descText.Contains("不上传"));
        return fails;
    }

    /// <summary>求元素在指定祖先坐标系里的 [x0,y0,x1,y1]。</summary>
    private static double[] BoxInAncestor(FrameworkElement e, FrameworkElement root) {
        // Maps the element's origin into root coordinates and adds its actual size. For example, a
        // button at x=900 with width 120 gives x0=900 and x1=1020. TransformToAncestor throws if
        // root is not an ancestor.
        var p = e.TransformToAncestor(root).Transform(new Point(0, 0));
        return [p.X, p.Y, p.X + e.ActualWidth, p.Y + e.ActualHeight];
    }

    /// <summary>向上找最近的指定类型祖先（含自身）。</summary>
    private static FrameworkElement? NearestAncestorOfType(DependencyObject? d, Type t) {
        // Starts at d itself and walks visual parents; the result is null when no match exists or
        // the match is not a FrameworkElement.
        while (d is not null && !t.IsInstanceOfType(d)) {
            d = VisualTreeHelper.GetParent(d);
        }
        return d as FrameworkElement;
    }

    /// <summary>打开「设置」页，量按钮与所在行容器、卡片右缘及同行文字的几何关系，写进自检记录。</summary>
    private static List<string> ProbeSettingsButtonGeometry(StringBuilder sb) {
        var fails = new List<string>();
        var panel = new MainWindow();
        panel.ShowPanelForTest("settings");
        panel.UpdateLayoutForTest(1120, 700);
        // Takes the first SettingsPage under the window content; without one nothing can be
        // measured, so the probe returns early.
        var sp = FindByType(panel.Content as FrameworkElement, typeof(SettingsPage)).Cast<SettingsPage>().FirstOrDefault();
        if (sp is null) {
            fails.Add("V4.7 修整1 取不到设置页");
            return fails;
        }
        // 展开所有 CardExpander，让折叠内容参与布局后再量。
        foreach (var exp in FindByType(sp, typeof(Wpf.Ui.Controls.CardExpander)).Cast<Wpf.Ui.Controls.CardExpander>()) exp.IsExpanded = true;
        // Expanded content only takes part after another layout pass; ForceExpanderContentVisible needs one
        // more before measuring.
        panel.UpdateLayoutForTest(1120, 700);
        ForceExpanderContentVisible(sp);
        panel.UpdateLayoutForTest(1120, 700);
        PumpToLoaded();
        sp.UpdateLayout();
        // 按钮右缘应贴所在行容器右缘、距卡片右缘不超过内边距、且不压同行文字。
        foreach (var probe in new[] { "BtnOpenPrinterProps" }) {
            var btn = sp.FindName(probe) as Button;
            if (btn is null) {
                sb.AppendLine("— 行 " + probe + "：未找到（失败）");
                fails.Add("V4.7 修整1 按钮 " + probe + " 未找到");
                continue;
            }
            // The row is the button's direct visual parent; when it is null, rr falls back to the
            // button's own box, so the row difference is 0.
            var rowHost = VisualTreeHelper.GetParent(btn) as FrameworkElement;
            // The inner call returns the button itself, since a Button is a FrameworkElement. The
            // search then looks for a CardControl and falls back to a CardExpander.
            var card = NearestAncestorOfType(NearestAncestorOfType(btn, typeof(FrameworkElement)), typeof(Wpf.Ui.Controls.CardControl))
                ?? NearestAncestorOfType(btn, typeof(Wpf.Ui.Controls.CardExpander));
            var bb = BoxInAncestor(btn, sp);
            var rr = rowHost is null ? bb : BoxInAncestor(rowHost, sp);
            // With no card, cc stays all zeros, but the card check below fails through its null
            // test anyway.
            var cc = card is null ? new double[4] : BoxInAncestor(card, sp);
            var items = rowHost is null
                ? new List<TextBlock>()
                : FindByType(rowHost, typeof(TextBlock)).Cast<TextBlock>()
                    .Where(t => t.ActualWidth > 0 && NearestAncestorOfType(t, typeof(Button)) != btn)
                    .ToList();
            // With no sibling text, itW is 0 and the overlap check passes.
            double itW = items.Count == 0 ? 0 : items.Max(t => BoxInAncestor(t, sp)[2]);
            sb.AppendLine("— 行 " + probe + "：按钮 [" + bb[0].ToString("0.#") + " → " + bb[2].ToString("0.#") + "] 行容器右缘 " + rr[2].ToString("0.#") + " 卡片右缘 " + cc[2].ToString("0.#") + "（按钮距卡片右 " + (cc[2] - bb[2]).ToString("0.#") + "）；同行 " + items.Count + " 段文字，最右到 " + itW.ToString("0.#"));
            // Example: row right edge 1000 and button right edge 1000.8 give -0.8, which passes;
            // 1001.6 gives -1.6, which fails.
            Check(fails, "V4.7 修整1 " + probe + " 贴住所在行右缘（差 " + (rr[2] - bb[2]).ToString("0.#") + "，容许 [-1.5, 1] = 120 DPI 取整）", rr[2] - bb[2] >= -1.5 && rr[2] - bb[2] <= 1);
            // The button may sit at most 40 units inside the card's right edge and at most 0.5
            // past it.
            Check(fails, "V4.7 修整1 " + probe + " 随行铺到卡片右侧（距卡片右缘 " + (cc[2] - bb[2]).ToString("0.#") + " ≤ 40 = 卡片/内容内边距）", card is not null && cc[2] - bb[2] >= -0.5 && cc[2] - bb[2] <= 40);
            Check(fails, "V4.7 修整1 " + probe + " 与同行文字不重叠（文字最右 " + itW.ToString("0.#") + " ≤ 按钮左缘 " + bb[0].ToString("0.#") + "）", itW <= bb[0] + 0.5);
        }
        return fails;
    }
}
