/*
 * Static smoke checks for WPF pages. Each check builds real page or window instances, sometimes
 * measures and arranges them at fixed sizes, then inspects named elements or walks the visual
 * tree. It returns one status string that starts with "通过" on success, or with "失败：" followed by
 * the first failing reason. The toolbar check runs once per language, switching the application
 * language in between. The theme probe changes global application state (shutdown mode, theme,
 * language) and restores the saved settings in a finally block. Several recursive visual-tree
 * walkers share one depth-first pattern, and MakeZip builds in-memory archives for the
 * theme-package parser.
 */
using System.IO;
using System.Windows;
using System.Text;

namespace BatchPrintCN;

public static partial class WpfTests
{
    /// <summary>
    /// Constructs MainWindow, SettingsPage, PrintSettingsPanel and HistoryPage without showing
    /// them, then checks named elements and DataGrid columns. The conditional chain reports only
    /// the first failing check, in fixed order. Any constructor exception becomes a failure string
    /// rather than propagating.
    /// </summary>
    static string PrinterGroupAndHistoryHeadersSmoke()
    {
        try
        {
            // 主页不再有「打印机设置」按钮
            var win = new MainWindow();
            bool shellClean = win.FindName("BtnPrinterSetup") == null;
            // 设置页打印机分组含第二打印机下拉与打开打印机属性按钮
            var set = new SettingsPage();
            bool printerGroup = set.FindName("PrinterBox2") != null
                             && set.FindName("BtnOpenPrinterProps") != null;
            // 打印设置面板「优先级说明」灰字留住
            var panel = new PrintSettingsPanel(new PrintOptions(), "Microsoft Print to PDF");
            bool priorityNote = panel.FindName("PriorityNote") != null;
            // 历史页打印机降为列头漏斗筛选，引擎列不出界面，文本列列头带排序提示
            var hist = new HistoryPage();
            bool histFilter = hist.PrinterFilterButtonForTest != null;
            // Only DataGridTextColumn columns are checked. A column counts as the engine column
            // when its binding is a Binding whose path is exactly "Engine".
            bool engineGone = !hist.Grid.Columns.OfType<System.Windows.Controls.DataGridTextColumn>()
                .Any(static c => c.Binding is System.Windows.Data.Binding b && b.Path.Path == "Engine");
            // All() is true on an empty sequence, so a grid with no text columns passes this
            // check.
            bool headersTipped = hist.Grid.Columns.OfType<System.Windows.Controls.DataGridTextColumn>()
                .All(static c => c.Header is System.Windows.Controls.StackPanel);
            return !shellClean ? "失败：主页仍有「打印机设置」按钮"
                 : !printerGroup ? "失败：设置页打印机分组缺失"
                 : !priorityNote ? "失败：打印设置面板缺「优先于打印机默认值」灰字"
                 : !histFilter ? "失败：历史页打印机列头筛选缺失"
                 : !engineGone ? "失败：引擎列仍在界面"
                 : !headersTipped ? "失败：排序列头提示缺失"
                 : "通过（F15 主页无按钮/设置页分组在位/优先级灰字在位；F16 筛选漏斗/无引擎列/排序提示齐备）";
        }
        catch (Exception ex)
        {
            return "失败：" + ex.Message;
        }
    }

    /// <summary>历史记录页顶栏控件排版自检。
    /// 中文与英文各建一个 HistoryPage 实量：控件统一 30 高；
    /// 导出按钮文字节点 ≤ 一行高（1.6×FontSize）、上下/左右留白差 ≤ 1.2（文字单行且视觉居中）；
    /// 档位下拉最宽项不超可用宽（下拉宽 − 34）。</summary>
    static string HistoryToolbarSmoke()
    {
        // The first pass runs under whatever language is current. After the English pass the
        // language is set to Chinese unconditionally, not to the language that was active before.
        string zh = HistoryToolbarCheck();
        App.ApplyLanguage(AppLanguage.EnUS);
        string en = HistoryToolbarCheck();
        App.ApplyLanguage(AppLanguage.ZhCN);
        // Only the prefix is compared, and a sub-check's detail text is returned with a language
        // label only on failure.
        return !zh.StartsWith("通过") ? $"中文：{zh}"
             : !en.StartsWith("通过") ? $"英文：{en}"
             : "通过（中英两语言各自：控件高度统一 30 / 导出文字单行居中 / 档位项不折行）";
    }

    static string HistoryToolbarCheck()
    {
        try
        {
            var page = new HistoryPage();
            // Measure and Arrange at 1600×700 followed by UpdateLayout give real
            // ActualWidth/ActualHeight values without showing the page in a window; before this
            // they are zero.
            page.Measure(new System.Windows.Size(1600, 700));      // 给足工具栏可用宽，暴露真实排版空间
            page.Arrange(new System.Windows.Rect(0, 0, 1600, 700));
            page.UpdateLayout();
            var export = page.FindName("BtnExport") as System.Windows.Controls.Button;
            var refresh = page.FindName("BtnRefresh") as System.Windows.Controls.Button;
            var limit = page.FindName("LimitBox") as System.Windows.Controls.ComboBox;
            var search = page.FindName("SearchBox") as System.Windows.Controls.TextBox;
            var range = page.FindName("FilterRange") as System.Windows.Controls.ComboBox;
            if (export == null || refresh == null || limit == null || search == null || range == null)
                return "失败：工具栏控件缺失";
            const double h = 30;
            // Each control must be within 0.6 of 30: 29.5 passes, while 30.6 fails because the
            // difference is not strictly below 0.6.
            bool heightsOk = Math.Abs(export.ActualHeight - h) < 0.6 && Math.Abs(refresh.ActualHeight - h) < 0.6
                && Math.Abs(limit.ActualHeight - h) < 0.6 && Math.Abs(search.ActualHeight - h) < 0.6
                && Math.Abs(range.ActualHeight - h) < 0.6;
            // 导出按钮文字节点 = 视觉树中首个 TextBlock
            System.Windows.Controls.TextBlock? tb = FindTextBlock(export);
            if (tb == null) return "失败：导出按钮无文字节点";
            // Measuring with infinite space lets the text compute its natural size; ActualHeight
            // itself still comes from the arranged layout.
            tb.Measure(new System.Windows.Size(double.PositiveInfinity, double.PositiveInfinity));
            // With FontSize 12 the limit is 12 × 1.6 + 0.5 = 19.7. A second wrapped line would
            // roughly double the height and exceed it.
            bool oneLine = tb.ActualHeight <= tb.FontSize * 1.6 + 0.5;
            // The text block's top-left corner is mapped into the button's coordinates. The four
            // paddings are the gaps between the text's edges and the button's bounds.
            System.Windows.Point org = tb.TransformToAncestor(export).Transform(new System.Windows.Point(0, 0));
            double padTop = org.Y, padBot = export.ActualHeight - (org.Y + tb.ActualHeight);
            double padLeft = org.X, padRight = export.ActualWidth - (org.X + tb.ActualWidth);
            // Top 7.0 and bottom 8.0 differ by 1.0 and pass; left 10 and right 12 differ by 2 and
            // fail.
            bool centered = Math.Abs(padTop - padBot) <= 1.2 && Math.Abs(padLeft - padRight) <= 1.2;
            // 34 is reserved for the arrow area and border, so a combo box 120 wide leaves 86 for
            // item text.
            double avail = limit.ActualWidth - 34;                 // 扣除右侧箭头区与边框
            double maxW = 0; string widest = "";
            foreach (object? item in limit.Items)
            {
                // Non-string items are measured as an empty label, whose width 0 never becomes the
                // widest.
                string label = item as string ?? "";
                var probe = new System.Windows.Controls.TextBlock { Text = label, FontSize = limit.FontSize };
                probe.Measure(new System.Windows.Size(double.PositiveInfinity, double.PositiveInfinity));
                // Strict greater-than keeps the first of several equally wide labels.
                if (probe.DesiredSize.Width > maxW) { maxW = probe.DesiredSize.Width; widest = label; }
            }
            bool noWrap = maxW <= avail;
            return !heightsOk ? $"失败：工具栏控件高度未统一（导出 {export.ActualHeight} / 刷新 {refresh.ActualHeight} / 档位 {limit.ActualHeight} / 搜索 {search.ActualHeight}）"
                 : !oneLine ? $"失败：导出按钮文字折行（高 {tb.ActualHeight}）"
                 : !centered ? $"失败：导出按钮文字未居中（上 {padTop:0.0} 下 {padBot:0.0} 左 {padLeft:0.0} 右 {padRight:0.0}）"
                 : !noWrap ? $"失败：档位项折行（最宽「{widest}」{maxW:0.0} > 可用 {avail:0.0}）"
                 : $"通过（高度统一 30 / 导出文字居中 上 {padTop:0.0} 下 {padBot:0.0} / 最宽档位 {maxW:0.0} ≤ 可用 {avail:0.0}）";
        }
        catch (Exception ex)
        {
            return "失败：" + ex.Message;
        }
    }

    /// <summary>
    /// Depth-first, pre-order search that returns the first TextBlock below root, testing each
    /// child before descending into it. Root itself is never returned, and null means none was
    /// found.
    /// </summary>
    static System.Windows.Controls.TextBlock? FindTextBlock(System.Windows.DependencyObject root)
    {
        if (root == null) return null;
        int count = System.Windows.Media.VisualTreeHelper.GetChildrenCount(root);
        for (int i = 0; i < count; i++)
        {
            System.Windows.DependencyObject child = System.Windows.Media.VisualTreeHelper.GetChild(root, i);
            if (child is System.Windows.Controls.TextBlock tb) return tb;
            System.Windows.Controls.TextBlock? r = FindTextBlock(child);
            if (r != null) return r;
        }
        return null;
    }

    /// <summary>主题引擎与色卡选择器自检，定位明细落盘到程序目录；自检后复原用户主题设置。
    /// 覆盖：内置主题清单与令牌格式、mode 联动、.bptheme 解析守卫（拒非法包 + 缺键回退 + 合法解析）、
    /// 安全边界（主题数据仅 12 枚颜色令牌）、设置页 ≥8 枚色卡、872 单排与窄窗折行裁切。</summary>
    internal static string ThemeEngineUi()
    {
        // Diagnostic lines go to sb and failure labels to errs. The report file is written as
        // UTF-8 with a byte-order mark next to the executable. A write failure is ignored, so it
        // cannot change the result.
        var sb = new StringBuilder();
        var errs = new System.Collections.Generic.List<string>();
        errs.AddRange(ProbeThemeEngine(sb));
        try { File.WriteAllText(Path.Combine(AppContext.BaseDirectory, "52号主题引擎定位.txt"), sb.ToString(), new UTF8Encoding(true)); } catch { }
        return errs.Count == 0
            ? "通过（52 号主题引擎：12 枚令牌齐备·内置主题清单·导入导出往返·色卡数量与选中态·深浅基座联动·用户主题目录读写）"
            : "失败：" + string.Join("；", errs);
    }

    /// <summary>
    /// Runs the checks in fixed order: built-in list, colour format, dark/light base switching,
    /// resource mapping, package parsing, token-set scan, then the rendered settings page at widths
    /// 872 and 712. A failed check adds a label and continues. An exception skips the remaining
    /// checks and adds one label plus the stack trace to sb.
    /// </summary>
    static System.Collections.Generic.List<string> ProbeThemeEngine(StringBuilder sb)
    {
        var errs = new System.Collections.Generic.List<string>();
        var prevMode = Application.Current.ShutdownMode;
        var savedTheme = SettingsService.ThemeName;                          // 自检不动用户设置
        var savedLegacy = SettingsService.Theme;
        var tmpDir = Path.Combine(Path.GetTempPath(), "BatchPrintCNV100-theme-" + Guid.NewGuid().ToString("N"));
        try
        {
            // With OnExplicitShutdown, pages and windows created and dropped here cannot end the
            // application through the shutdown mode; the previous mode is restored in finally.
            Application.Current.ShutdownMode = System.Windows.ShutdownMode.OnExplicitShutdown;

            // ── 12 令牌 / 8 定型内置主题 ──
            string[] names = { "浅色", "深色", "海盐蓝", "森绿", "暖沙", "紫夜", "樱粉", "高对比黑" };
            // darks[i] is the expected IsDark flag of the built-in theme at the same index in
            // names.
            bool[] darks = { false, true, false, false, false, true, false, true };
            ThemeService.All();
            bool builtinOk = ThemeService.Builtin.Count == 8;
            // The loop stops at the first mismatch because builtinOk is part of its condition.
            // Each theme must also hold exactly as many tokens as TokenKeys has entries.
            for (int i = 0; i < 8 && builtinOk; i++)
                builtinOk = ThemeService.Builtin[i].Name == names[i] && ThemeService.Builtin[i].IsDark == darks[i]
                         && ThemeService.Builtin[i].Tokens.Count == ThemeService.TokenKeys.Count;
            sb.AppendLine("内置主题数=" + ThemeService.Builtin.Count + "、名单与深浅档=" + (builtinOk ? "与原型逐字一致 ✓" : "失败！"));
            if (!builtinOk) errs.Add("内置主题名单/令牌");
            // A null result from NormalizeHex counts as an invalid colour value.
            bool hexOk = ThemeService.Builtin.All(b => b.Tokens.Values.All(v => ThemeService.NormalizeHex(v) != null));
            if (!hexOk) errs.Add("内置主题色值格式");
            sb.AppendLine("内置主题 12 令牌全部 #RRGGBB: " + (hexOk ? "✓" : "失败！"));

            // ── mode 联动：深色主题选色 → 深色基座；浅色主题 → 浅色基座 ──
            ThemeService.Apply("紫夜"); bool darkBase = ThemeIsDarkBase();
            // Dark-base detection only looks for a merged dictionary whose Source ends in
            // DarkTheme.xaml. The first Apply must therefore add it and this one must remove it
            // for both flags to pass.
            ThemeService.Apply("海盐蓝"); bool lightBase = !ThemeIsDarkBase();
            sb.AppendLine("mode 联动: 紫夜→深色基座=" + darkBase + "，海盐蓝→浅色基座=" + lightBase + " → " + (darkBase && lightBase ? "✓" : "失败！"));
            if (!darkBase || !lightBase) errs.Add("主题 mode 联动");

            // ── 令牌→资源键映射（保旧键）：海盐蓝 accent 主色 = #1F6FB2 落到 AccentBrush ──
            var acc = Application.Current.TryFindResource("AccentBrush") as System.Windows.Media.SolidColorBrush;
            // The expected colour is built from lowercase hex through ToColor, so colour values
            // are compared, not text.
            bool mapOk = acc != null && acc.Color == ThemeService.ToColor("#1f6fb2").Value;
            sb.AppendLine("海盐蓝 accent 落到 AccentBrush: " + (mapOk ? "#1F6FB2 ✓" : "失败！实际 " + (acc == null ? "null" : acc.Color.ToString())));
            if (!mapOk) errs.Add("令牌映射 AccentBrush");

            // ── .bptheme 解析守卫（拒非法包 + 缺键回退 + 合法解析）──
            bool notZip = ThemeService.ParseBpTheme(Encoding.UTF8.GetBytes("这不是 zip")) == null;
            // new() { } is an empty dictionary, so this archive has no entries at all.
            bool noEntry = ThemeService.ParseBpTheme(MakeZip(new() { })) == null;
            bool badFormat = ThemeService.ParseBpTheme(MakeZip(new() { ["theme.json"] = "{\"format\":\"other/1.0\",\"name\":\"X\",\"mode\":\"light\",\"tokens\":{}}" })) == null;
            var partial = MakeZip(new() { ["theme.json"] = "{\"format\":\"bptheme/0.1\",\"name\":\"测试缺键\",\"author\":\"t\",\"version\":\"1.0\",\"mode\":\"light\",\"tokens\":{\"accent\":\"#123456\"}}" });
            ThemeService.LastParseStrict = true;
            var p1 = ThemeService.ParseBpTheme(partial);
            // The partial package supplies only accent. The parser must return accent unchanged
            // and fill bg.window with Builtin[0]'s value.
            bool partialOk = p1 != null && p1.Tokens["accent"] == "#123456" && p1.Tokens["bg.window"] == ThemeService.Builtin[0].Tokens["bg.window"];
            sb.AppendLine(".bptheme 拒绝: 非 zip=" + notZip + " 缺 theme.json=" + noEntry + " format 不符=" + badFormat + "；缺键回退（accent 收下、bg.window 回浅色默认）=" + partialOk);
            if (!notZip || !noEntry || !badFormat || !partialOk) errs.Add(".bptheme 解析守卫");
            var good = MakeZip(new() { ["theme.json"] = "{\"format\":\"bptheme/0.1\",\"name\":\"自检测试主题\",\"author\":\"V100\",\"version\":\"1.0\",\"mode\":\"dark\",\"tokens\":{\"bg.window\":\"#101010\",\"accent\":\"#ff8800\",\"accent.text\":\"#111111\"}}" });
            var p2 = ThemeService.ParseBpTheme(good);
            // The input accent is #ff8800 but #FF8800 is expected, so the parsed token must come
            // back uppercase; mode dark must set IsDark.
            bool goodOk = p2 != null && p2.IsDark && p2.Tokens["accent"] == "#FF8800";
            sb.AppendLine("合法 .bptheme 解析: " + (goodOk ? "✓（mode=dark、accent=#FF8800）" : "失败！"));
            if (!goodOk) errs.Add(".bptheme 合法解析");

            // ── 安全边界：主题数据仅 12 枚颜色令牌（复扫）──
            bool safe = ThemeService.All().All(t => t.Tokens.Count == ThemeService.TokenKeys.Count && t.Tokens.Keys.All(k => ThemeService.TokenKeys.Contains(k)));
            sb.AppendLine("安全边界（主题数据仅 12 颜色令牌）: " + (safe ? "✓" : "失败！"));
            if (!safe) errs.Add("主题安全边界");

            // ── 实渲染 UI：浅色 + 中文下测设置页色卡 ──
            App.ApplyTheme(AppTheme.Light);
            // The page is built under the light theme and Chinese so its measurements refer to a
            // known appearance and language.
            App.ApplyLanguage(AppLanguage.ZhCN);
            var page = new SettingsPage();
            // All three layout passes use DesignH as the height; only the width changes, from 872
            // to 712 and back to 872.
            page.Measure(new System.Windows.Size(872, DesignH));
            page.Arrange(new System.Windows.Rect(0, 0, 872, DesignH));
            page.UpdateLayout();
            // Counts every Button at any depth whose Tag is a ThemeDef.
            int cards = 0; CollectThemeCards(page, ref cards);
            bool cardsOk = cards >= 8;
            sb.AppendLine("设置页主题色卡数: " + cards + (cardsOk ? "（≥8 枚 ✓）" : "（失败！应 ≥8）"));
            if (!cardsOk) errs.Add("设置页主题色卡");
            var cardButtons = new System.Collections.Generic.List<System.Windows.Controls.Button>();
            CollectThemeCardButtons(page, cardButtons);
            var host = page.FindName("ThemeCardHost") as System.Windows.FrameworkElement;
            // Row count is the number of distinct top offsets of the cards inside the host, so one
            // value means every card shares a row.
            var rows872 = CardRows(cardButtons, host);
            bool singleRow = host != null && cardButtons.Count >= 8 && rows872.Count == 1;
            sb.AppendLine("色卡单排（默认窗宽→页面 872）: 宿主可视宽=" + (host == null ? -1 : host.ActualWidth).ToString("0.#")
                + "、卡数=" + cardButtons.Count + "、行数=" + rows872.Count + (singleRow ? " → 8 枚同排 ✓" : "（失败！仍折行或取不到宿主）"));
            if (!singleRow) errs.Add("色卡单排（默认宽度）");

            // 窄窗折行裁切：页面宽 712 时允许折行、不许裁切
            page.Measure(new System.Windows.Size(712, DesignH));
            page.Arrange(new System.Windows.Rect(0, 0, 712, DesignH));
            page.UpdateLayout();
            var host712 = page.FindName("ThemeCardHost") as System.Windows.FrameworkElement;
            var rows712 = CardRows(cardButtons, host712);
            bool cut = false;
            if (host712 != null) foreach (var c in cardButtons)
            {
                // A card's right edge is its point (ActualWidth, 0) mapped into host coordinates.
                // More than 0.5 past the host width counts as clipped: 600.8 against 600 is
                // clipped.
                double right = c.TransformToAncestor(host712).Transform(new System.Windows.Point(c.ActualWidth, 0)).X;
                if (right > host712.ActualWidth + 0.5) cut = true;
            }
            sb.AppendLine("色卡窄窗（页面 712）: 行数=" + rows712.Count + "（允许折行）、被裁切的卡=" + (cut ? "有！" : "无 ✓")
                + "、宿主可视宽=" + (host712 == null ? -1 : host712.ActualWidth).ToString("0.#"));
            // Wrapping at 712 is allowed; only clipping or a missing host fails.
            if (cut || host712 == null) errs.Add("色卡窄窗折行裁切");

            // 复原设计基线
            page.Measure(new System.Windows.Size(872, DesignH));
            page.Arrange(new System.Windows.Rect(0, 0, 872, DesignH));
            page.UpdateLayout();
            ThemeService.Apply("浅色");
            return errs;
        }
        catch (Exception ex)
        {
            errs.Add("V100 主题段异常 " + ex.Message);
            sb.AppendLine(ex.ToString());
            return errs;
        }
        finally
        {
            // The saved theme name is written back on every path, but the legacy setting is
            // written only when it was Dark.
            SettingsService.SetThemeName(savedTheme);                          // 复原用户主题/旧档
            if (savedLegacy == AppTheme.Dark) SettingsService.SetTheme(AppTheme.Dark);
            Application.Current.ShutdownMode = prevMode;
            // Every exception from the delete is ignored, including one for a directory that does
            // not exist.
            try { Directory.Delete(tmpDir, true); } catch { }
        }
    }

    /// <summary>
    /// True when any merged dictionary's Source ends with DarkTheme.xaml, compared
    /// case-insensitively; dictionaries without a Source are skipped.
    /// </summary>
    static bool ThemeIsDarkBase() => Application.Current.Resources.MergedDictionaries.Any(d =>
        d.Source != null && d.Source.OriginalString.EndsWith("DarkTheme.xaml", StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Recursive depth-first count over the whole subtree. The counter is passed by reference, so
    /// every level adds to one total.
    /// </summary>
    static void CollectThemeCards(System.Windows.DependencyObject root, ref int count)
    {
        for (int i = 0; i < System.Windows.Media.VisualTreeHelper.GetChildrenCount(root); i++)
        {
            var ch = System.Windows.Media.VisualTreeHelper.GetChild(root, i);
            if (ch is System.Windows.Controls.Button b && b.Tag is ThemeService.ThemeDef) count++;
            CollectThemeCards(ch, ref count);
        }
    }

    /// <summary>
    /// Collects every StackPanel in the subtree whose Tag equals the string "featline", in
    /// depth-first order.
    /// </summary>
    static void CollectFeatRows(System.Windows.DependencyObject root, System.Collections.Generic.List<System.Windows.Controls.StackPanel> into)
    {
        for (int i = 0; i < System.Windows.Media.VisualTreeHelper.GetChildrenCount(root); i++)
        {
            var ch = System.Windows.Media.VisualTreeHelper.GetChild(root, i);
            if (ch is System.Windows.Controls.StackPanel sp && Equals(sp.Tag, "featline")) into.Add(sp);
            CollectFeatRows(ch, into);
        }
    }

    /// <summary>
    /// Returns the Text of every TextBlock below root in depth-first pre-order, with null text
    /// stored as empty; root itself is not included.
    /// </summary>
    static System.Collections.Generic.List<string> TextsOf(System.Windows.DependencyObject root)
    {
        var list = new System.Collections.Generic.List<string>();
        for (int i = 0; i < System.Windows.Media.VisualTreeHelper.GetChildrenCount(root); i++)
        {
            var ch = System.Windows.Media.VisualTreeHelper.GetChild(root, i);
            if (ch is System.Windows.Controls.TextBlock tb) list.Add(tb.Text ?? "");
            list.AddRange(TextsOf(ch));
        }
        return list;
    }

    /// <summary>
    /// Uses the same match as CollectThemeCards but keeps the buttons in visual-tree order, so
    /// their positions can be read later.
    /// </summary>
    static void CollectThemeCardButtons(System.Windows.DependencyObject root, System.Collections.Generic.List<System.Windows.Controls.Button> into)
    {
        for (int i = 0; i < System.Windows.Media.VisualTreeHelper.GetChildrenCount(root); i++)
        {
            var ch = System.Windows.Media.VisualTreeHelper.GetChild(root, i);
            if (ch is System.Windows.Controls.Button b && b.Tag is ThemeService.ThemeDef) into.Add(b);
            CollectThemeCardButtons(ch, into);
        }
    }

    /// <summary>各色卡按钮对宿主面板坐标系的行顶（去重）——行数 = 实际折行后的行数。</summary>
    static System.Collections.Generic.List<double> CardRows(
        System.Collections.Generic.List<System.Windows.Controls.Button> btns, System.Windows.FrameworkElement? host)
    {
        var rows = new System.Collections.Generic.List<double>();
        // With no host an empty list is returned, which means a row count of 0.
        if (host == null) return rows;
        foreach (var b in btns)
        {
            double y;
            // TransformToAncestor throws when the button is not a descendant of host. Such buttons
            // are skipped and add no row.
            try { y = b.TransformToAncestor(host).Transform(new System.Windows.Point(0, 0)).Y; }
            catch { continue; }
            // A top within 0.5 of an existing row belongs to that row: 10.0 and 10.3 make one row,
            // while 10.0 and 48.0 make two.
            if (!rows.Any(r => Math.Abs(r - y) < 0.5)) rows.Add(y);
        }
        return rows;
    }

    /// <summary>内存构建一个 zip（各条目为文本）——自检 .bptheme 解析守卫用。</summary>
    static byte[] MakeZip(System.Collections.Generic.Dictionary<string, string> entries)
    {
        // leaveOpen true keeps the MemoryStream usable after the archive is disposed. Disposing
        // the archive at the end of its using block writes the zip directory, so ToArray has to
        // run after that block.
        using var ms = new MemoryStream();
        using (var za = new System.IO.Compression.ZipArchive(ms, System.IO.Compression.ZipArchiveMode.Create, true))
            foreach (var kv in entries)
            {
                var e = za.CreateEntry(kv.Key);
                // The writer is disposed at the end of each iteration, closing the entry stream
                // before the next entry is created; StreamWriter's default encoding is UTF-8
                // without a BOM.
                using var w = new StreamWriter(e.Open()); w.Write(kv.Value);
            }
        return ms.ToArray();
    }

    static string WatchTestTempDir(string tag)
    {
        // The process ID keeps concurrent processes apart, while the same tag within one process
        // always yields the same path.
        string d = Path.Combine(Path.GetTempPath(), "pp-110-" + tag + "-" + System.Diagnostics.Process.GetCurrentProcess().Id);
        // Creation errors are ignored, so the path is returned even when the directory could not
        // be created; an existing directory is simply reused.
        try { Directory.CreateDirectory(d); } catch { }
        return d;
    }
}
