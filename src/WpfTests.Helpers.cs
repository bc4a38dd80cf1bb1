/*
 * Shared helpers for the WPF self-checks, and the entry points that run each group of checks. The
 * tree walkers find rows, cells, buttons and column-header thumbs inside a MainWindow. The pixel
 * helpers render elements to BGRA buffers to count lines, compare header renders or save PNGs.
 * RunProbes wraps each group of probes: it pins the shutdown mode, theme and language, collects
 * failure texts, writes a UTF-8 log beside the executable and builds a one-line verdict. The
 * render entry points build a window for each theme in a temporary directory and return a nonzero
 * flag when any render fails.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using BatchPrintCN.Core;

namespace BatchPrintCN;

/// <summary>自检公共件：可视树查找、取色、截图计数，以及各批自检的总入口。</summary>
public static partial class WpfTests
{
    // =====================================================================
    // 可视树查找
    // =====================================================================

    /// <summary>root 及其子孙（可视树；未呈现处走逻辑树），深度优先，每个元素只出一次。</summary>
    private static IEnumerable<DependencyObject> TreeWalk(DependencyObject root)
    {
        // Each node yields at most once, even when the visual and logical trees reach it along two
        // paths.
        if (root == null) yield break;
        var seen = new HashSet<DependencyObject>();
        var stack = new Stack<DependencyObject>();
        stack.Push(root);
        while (stack.Count > 0)
        {
            var d = stack.Pop();
            if (!seen.Add(d)) continue;
            yield return d;
            // Visual children are used when there are any; otherwise the logical children are
            // used, which reaches content in elements that have not yet built their template.
            int n = d is Visual || d is System.Windows.Media.Media3D.Visual3D ? VisualTreeHelper.GetChildrenCount(d) : 0;
            if (n > 0)
            {
                // Children are pushed in reverse, so the first child is popped and yielded first
                // and the order stays depth-first, left to right.
                for (int i = n - 1; i >= 0; i--) stack.Push(VisualTreeHelper.GetChild(d, i));
            }
            else
            {
                foreach (var c in LogicalTreeHelper.GetChildren(d).OfType<DependencyObject>().Reverse()) stack.Push(c);
            }
        }
    }

    /// <summary>类型恰为 t 的元素（不含子类）。</summary>
    private static IEnumerable<DependencyObject> FindByType(DependencyObject root, Type t)
        => TreeWalk(root).Where(d => d.GetType() == t);

    /// <summary>t 或其子类的元素。</summary>
    private static IEnumerable<DependencyObject> FindDerived(DependencyObject root, Type t)
        => TreeWalk(root).Where(t.IsInstanceOfType);

    /// <summary>数据项为 row 的那一行表格行；未呈现时 null。</summary>
    private static DataGridRow? RowContainer(DependencyObject root, RowVm row)
        => FindDerived(root, typeof(DataGridRow)).Cast<DataGridRow>().FirstOrDefault(r => ReferenceEquals(r.Item, row));

    /// <summary>该行「份数」单元格里的输入框（绑定 Copies 的 TextBox）。</summary>
    private static TextBox? FindTextBoxInCell(DependencyObject root, RowVm row, DataGrid grid)
    {
        // Only realized rows have a container, so a row scrolled out of a virtualizing grid
        // returns null here.
        var rc = RowContainer(root, row);
        if (rc == null) return null;
        // A TextBox is found by what its Text is bound to rather than by its position in the cell
        // template.
        return FindDerived(rc, typeof(TextBox)).Cast<TextBox>().FirstOrDefault(t =>
            t.GetBindingExpression(TextBox.TextProperty)?.ParentBinding.Path?.Path == nameof(RowVm.Copies));
    }

    /// <summary>该行页码范围输入框旁、不挡点击的灰字水印；没有时 null。</summary>
    private static TextBlock? FindWatermark(DependencyObject root, RowVm row, DataGrid grid)
    {
        var rc = RowContainer(root, row);
        // The watermark is looked for among the siblings of RangeBox under its visual parent, not
        // inside the row as a whole.
        var box = rc == null ? null : FindDerived(rc, typeof(TextBox)).Cast<TextBox>().FirstOrDefault(t => t.Name == "RangeBox");
        var host = box == null ? null : VisualTreeHelper.GetParent(box);
        return host == null ? null : FindDerived(host, typeof(TextBlock)).Cast<TextBlock>()
            .FirstOrDefault(t => !t.IsHitTestVisible && !IsInside(t, box));
    }

    private static bool IsInside(DependencyObject d, DependencyObject ancestor)
    {
        // The walk starts at d itself, so an element counts as inside itself.
        for (var p = d; p != null; p = VisualTreeHelper.GetParent(p)) if (ReferenceEquals(p, ancestor)) return true;
        return false;
    }

    /// <summary>该行的「修改参数」按钮（Tag 为本行，文案为 s.EditParams）。</summary>
    private static Button? FindEditButton(DependencyObject root, RowVm row)
    {
        var rc = RowContainer(root, row);
        return rc == null ? null : FindDerived(rc, typeof(Button)).Cast<Button>()
            .FirstOrDefault(b => ReferenceEquals(b.Tag, row) && Equals(b.Content, Res("s.EditParams")));
    }

    /// <summary>按钮里既有图标（SymbolIcon / Path / Image）又有非空文字。</summary>
    private static bool HasIconAndText(Button b)
    {
        var all = TreeWalk(b).ToList();
        // Path covers vector glyphs drawn as shapes.
        bool icon = all.Any(d => d is Wpf.Ui.Controls.SymbolIcon || d is System.Windows.Shapes.Path || d is Image);
        // A SymbolIcon only counts as an icon, so the glyph of an icon-only button is not taken
        // for its text.
        bool text = all.OfType<TextBlock>().Any(t => !string.IsNullOrWhiteSpace(t.Text) && !(t is Wpf.Ui.Controls.SymbolIcon))
                    || b.Content is string s && s.Length > 0;
        return icon && text;
    }

    /// <summary>下拉框第 i 项的显示文字。</summary>
    private static string ItemText(ComboBox box, int i)
    {
        if (box == null || i < 0 || i >= box.Items.Count) return null;
        var item = box.Items[i];
        // ComboBoxItem and similar containers give their Content; plain items are turned into text
        // directly, and null gives null.
        return item is ContentControl cc ? Convert.ToString(cc.Content) : Convert.ToString(item);
    }

    private static int CountNumberBox(DependencyObject root) => FindDerived(root, typeof(Wpf.Ui.Controls.NumberBox)).Count();

    /// <summary>列头里可见、可拖的列宽把手个数。</summary>
    private static int VisibleGripperCount(DependencyObject root)
        => FindDerived(root, typeof(DataGridColumnHeader)).SelectMany(h => FindDerived(h, typeof(Thumb)))
            .Cast<Thumb>().Distinct().Count(t => t.Visibility == Visibility.Visible && t.IsHitTestVisible && t.ActualWidth > 0);

    // =====================================================================
    // 取色与截图
    // =====================================================================

    private static Color ThemeBrushColor(string themeUri, string key)
    {
        // The theme file is loaded into a new dictionary, so the color comes from the file as
        // written and not from the theme currently applied.
        var dict = new ResourceDictionary { Source = new Uri(themeUri, UriKind.Relative) };
        // A missing key or a brush other than SolidColorBrush gives Transparent, which then
        // matches no pixels.
        return dict[key] is SolidColorBrush b ? b.Color : Colors.Transparent;
    }

    /// <summary>浅色主题的表格线色（GridLineBrush）。</summary>
    private static Color GridLineBrushColor() => ThemeBrushColor("Themes/LightTheme.xaml", "GridLineBrush");

    /// <summary>深色主题的表格线色（GridLineBrush）。</summary>
    private static Color DarkGridLineBrushColor() => ThemeBrushColor("Themes/DarkTheme.xaml", "GridLineBrush");

    /// <summary>元素按 96 dpi 出 PNG；失败时返回固定串「(截图失败)」。</summary>
    private static string Snap(FrameworkElement el, string pngName)
    {
        string r = SnapFlat(el, pngName, 96);
        // SnapFlat's result is treated as an error when it starts with "(", and that case is
        // reported as one fixed text.
        return r.StartsWith("(") ? "(截图失败)" : r;
    }

    /// <summary>整幅渲染里，一行像素中九成以上贴近 color 的横线条数。</summary>
    private static int CountHorizontalDarkLines(DataGrid grid, Color color)
    {
        if (grid == null || grid.ActualWidth < 4 || grid.ActualHeight < 4) return 0;
        var px = RenderPixelsAt(grid, 96, out int pw, out int ph);
        int lines = 0;
        for (int y = 0; y < ph; y++)
        {
            int near = 0;
            for (int x = 0; x < pw; x++)
            {
                // Four bytes per pixel in B, G, R, A order, which is why index 0 is compared with
                // color.B.
                int i = (y * pw + x) * 4;
                // A pixel counts when it is more than half opaque and each channel is within 47 of
                // the target.
                if (px[i + 3] > 128 && Math.Abs(px[i] - color.B) < 48 && Math.Abs(px[i + 1] - color.G) < 48 && Math.Abs(px[i + 2] - color.R) < 48) near++;
            }
            // Example: at 500 pixels wide a row needs at least 450 matching pixels to count as a
            // line.
            if (near >= pw * 0.9) lines++;
        }
        return lines;
    }

    /// <summary>打印开始前后列头区域像素差异个数（0 表示一致）。</summary>
    private static int HeaderDiffBeforeAfter(MainWindow win, DataGrid grid, FrameworkElement root)
    {
        var header = FindDerived(grid, typeof(DataGridColumnHeadersPresenter)).Cast<FrameworkElement>().FirstOrDefault();
        // -1 means the header was not found or not laid out, which a caller can tell apart from a
        // pixel count.
        if (header == null || header.ActualWidth < 1 || header.ActualHeight < 1) return -1;
        var before = RenderPixelsAt(header, 96, out int w0, out int h0);
        // The busy state is set and the layout updated before the second render, so the comparison
        // shows whether the header looks different while printing.
        win.SetControlsBusyForTest(true);
        try
        {
            win.UpdateLayoutForTest();
            var after = RenderPixelsAt(header, 96, out int w1, out int h1);
            // A change in size counts every pixel of the larger render as different.
            if (w0 != w1 || h0 != h1) return Math.Max(before.Length, after.Length) / 4;
            int diff = 0;
            for (int i = 0; i < before.Length; i += 4)
                if (before[i] != after[i] || before[i + 1] != after[i + 1] || before[i + 2] != after[i + 2] || before[i + 3] != after[i + 3]) diff++;
            return diff;
        }
        finally { win.SetControlsBusyForTest(false); win.UpdateLayoutForTest(); }
    }

    /// <summary>列头诊断：合并字典、列头样式与线色键的解析结果。</summary>
    private static string HeaderResourceDiagLog()
    {
        var sb = new StringBuilder();
        try
        {
            foreach (var md in Application.Current.Resources.MergedDictionaries)
                sb.AppendLine("合并字典：" + (md.Source != null ? md.Source.OriginalString : "(内联)"));
            // Looking up the type as a key shows whether an implicit column-header style reaches
            // the application.
            sb.AppendLine("DataGridColumnHeader 样式：" + (Application.Current.TryFindResource(typeof(DataGridColumnHeader)) != null));
            sb.AppendLine("GridLineBrush：" + Application.Current.TryFindResource("GridLineBrush"));
        }
        catch (Exception ex) { sb.AppendLine("诊断异常：" + ex.Message); }
        return sb.ToString();
    }

    /// <summary>已呈现行的行高一览。</summary>
    private static string RowHeightsNote(DataGrid grid)
    {
        if (grid == null) return "行高：(无表格)";
        var hs = FindDerived(grid, typeof(DataGridRow)).Cast<DataGridRow>().Where(r => r.ActualHeight > 0)
            .Select(r => r.ActualHeight.ToString("0.#")).ToList();
        // Zero or one rendered rows also count as equal height.
        return "行高（" + hs.Count + " 行）=" + string.Join("/", hs) + (hs.Distinct().Count() <= 1 ? " 等高" : " 不等高");
    }

    /// <summary>造六种范围格况的主窗口：有效 / 部分超出 / 零有效 / 未填 / 全角 / Office 未转换。</summary>
    private static MainWindow SeedRangeRows(string dir, out RowVm rOk, out RowVm rPart, out RowVm rBad,
                                            out RowVm rNone, out RowVm rWide, out RowVm rOffice)
    {
        var w = new MainWindow();
        rOk = NewRangeRow(w, dir, "甲-有效.pdf"); rOk.RangeText = "1";
        rPart = NewRangeRow(w, dir, "乙-部分超出.pdf"); rPart.RangeText = "1-8,13";
        rBad = NewRangeRow(w, dir, "丙-无效.pdf"); rBad.RangeText = "99";
        rNone = NewRangeRow(w, dir, "丁-未填.pdf");
        rWide = NewRangeRow(w, dir, "戊-全角.pdf"); rWide.RangeText = "３－５";
        rOffice = NewOfficeRow(w, dir, "己-待转换.docx"); rOffice.RangeText = "3";
        // The layout runs both before and after PumpToLoaded, so rows created before the window
        // loads are measured again once their templates exist.
        w.UpdateLayoutForTest(DesignW, 820); PumpToLoaded(); w.UpdateLayoutForTest(DesignW, 820);
        return w;
    }

    // =====================================================================
    // 批次总入口
    // =====================================================================

    /// <summary>跑一组探针，写定位文件，全过返回「通过（summary）」，否则「失败：…」。</summary>
    private static string RunProbes(string file, string summary, Func<StringBuilder, List<string>> body)
    {
        var sb = new StringBuilder();
        var fails = new List<string>();
        var keepMode = Application.Current.ShutdownMode;
        try
        {
            // The shutdown mode is changed so that opening and closing probe windows cannot end
            // the application while probes run; the saved mode is put back in finally.
            Application.Current.ShutdownMode = ShutdownMode.OnExplicitShutdown;
            App.ApplyTheme(AppTheme.Light);
            App.ApplyLanguage(AppLanguage.ZhCN);
            // An exception in body discards any failures it had already found, and only the
            // exception is recorded.
            fails.AddRange(body(sb));
        }
        catch (Exception ex) { fails.Add("探针异常 " + ex.Message); sb.AppendLine(ex.ToString()); }
        finally
        {
            // Light theme and Chinese are restored whatever the probes switched to, so the next
            // group starts in the same state.
            App.ApplyTheme(AppTheme.Light);
            App.ApplyLanguage(AppLanguage.ZhCN);
            Application.Current.ShutdownMode = keepMode;
        }
        // The log is written with a BOM next to the executable; a write failure is ignored and
        // does not change the verdict.
        try { File.WriteAllText(Path.Combine(AppContext.BaseDirectory, file), sb.ToString(), new UTF8Encoding(true)); } catch { }
        return fails.Count == 0 ? "通过（" + summary + "；逐条见 " + file + "）" : "失败：" + string.Join("；", fails);
    }

    internal static string TemplatesHistoryLicenseUi() => RunProbes("V47拆分定位.txt", "模板限 5、历史限 200、许可声明随包、设置页按钮、检查更新、监视入口已移除", sb =>
    {
        var f = new List<string>();
        sb.AppendLine("======== V4.7 模板 ========"); f.AddRange(ProbeUnlimitedTemplates(sb));
        sb.AppendLine("======== V4.7 历史 ========"); f.AddRange(ProbeHistoryLimitOptions(sb));
        sb.AppendLine("======== V4.7 许可 ========"); f.AddRange(ProbeLicenseAndNotice(sb));
        sb.AppendLine("======== V4.7 设置页按钮 ========"); f.AddRange(ProbeSettingsButtonGeometry(sb));
        sb.AppendLine("======== V4.8 检查更新 ========"); f.AddRange(ProbeUpdateCheckFlow(sb));
        sb.AppendLine("======== V4.7 监视入口 ========"); f.AddRange(ProbeMonitorRemoval(sb));
        return f;
    });

    internal static string PageRangeFeedbackUi() => RunProbes("V49范围反馈定位.txt", "范围记法归一化、页码清单、打印计划、页数列与状态列深浅中英四遍", sb =>
    {
        var f = new List<string>();
        sb.AppendLine("======== 修1 范围解析 ========"); f.AddRange(ProbeRangeParse(sb));
        sb.AppendLine("======== 打印计划 ========"); f.AddRange(ProbeRangePrintPlan(sb));
        // Every pairing of theme and language is probed, which makes four passes over the range
        // rows.
        foreach (var th in new[] { AppTheme.Light, AppTheme.Dark })
            foreach (var lang in new[] { AppLanguage.ZhCN, AppLanguage.EnUS })
                f.AddRange(ProbeRangeRows(th, lang, sb));
        return f;
    });

    internal static string PreviewInteractionUi()
    {
        // A GUID-named directory keeps runs apart; the finally block removes it after RunProbes
        // has returned.
        string dir = Path.Combine(Path.GetTempPath(), "BatchPrintCNV492c-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        try
        {
            return RunProbes("V492c预览交互定位.txt", "预览翻页、缩放、滚轮与重渲染", sb =>
            {
                sb.AppendLine("======== 46/47 号 预览交互 ========");
                return ProbePreviewPaging(sb, dir);
            });
        }
        finally { try { Directory.Delete(dir, true); } catch { } }
    }

    /// <summary>关闭按钮三选：ask（选最小化并记住）/ minimize / exit。</summary>
    private static List<string> ProbeCloseBehavior(StringBuilder sb)
    {
        var fails = new List<string>();
        var keep = SettingsService.CloseBehavior;
        var keepOverride = ClosePromptWindow.Override;
        try
        {
            int asked = 0;
            // Every prompt is answered with Minimize and remember, and counted, so no real dialog
            // appears.
            ClosePromptWindow.Override = busy => { asked++; return new ClosePromptResult { Choice = CloseBehavior.Minimize, Remember = true }; };

            SettingsService.SetCloseBehavior(CloseBehavior.Ask);
            var w1 = new MainWindow(); w1.Show(); w1.Close();
            sb.AppendLine("— ask：弹窗次数=" + asked + " 窗口可见=" + w1.IsVisible + " 托盘=" + TrayIcon.IsVisible + " 记住=" + SettingsService.CloseBehavior);
            Check(fails, "ask 选最小化：弹窗一次、窗口隐藏、托盘在场、选择被记住",
                asked == 1 && !w1.IsVisible && TrayIcon.IsVisible && SettingsService.CloseBehavior == CloseBehavior.Minimize);
            // The window is hidden and the tray icon disposed, so the next case starts with no
            // tray icon.
            TrayIcon.Restore(); w1.Hide(); TrayIcon.Dispose();

            asked = 0;
            // No setting is made here: this case depends on the first case having stored Minimize
            // through the remember choice.
            var w2 = new MainWindow(); w2.Show(); w2.Close();
            sb.AppendLine("— minimize：弹窗次数=" + asked + " 窗口可见=" + w2.IsVisible + " 托盘=" + TrayIcon.IsVisible);
            Check(fails, "minimize 不弹窗直接进托盘", asked == 0 && !w2.IsVisible && TrayIcon.IsVisible);
            TrayIcon.Restore(); w2.Hide(); TrayIcon.Dispose();

            SettingsService.SetCloseBehavior(CloseBehavior.Exit);
            var w3 = new MainWindow(); w3.Show(); w3.Close();
            // Loaded is used to tell a real close from a hide.
            sb.AppendLine("— exit：弹窗次数=" + asked + " 窗口已关=" + !w3.IsLoaded + " 托盘残留=" + TrayIcon.IsCreated);
            Check(fails, "exit 直接退出且不留托盘图标", asked == 0 && !w3.IsLoaded && !TrayIcon.IsCreated);
        }
        catch (Exception ex) { fails.Add("V4.9-1 异常 " + ex.Message); sb.AppendLine(ex.ToString()); }
        finally
        {
            ClosePromptWindow.Override = keepOverride;
            // The user's close setting and the prompt override are put back even when a check
            // throws.
            SettingsService.SetCloseBehavior(keep);
            TrayIcon.Dispose();
        }
        return fails;
    }

    // =====================================================================
    // 渲染批次总入口
    // =====================================================================

    /// <summary>按 make 造好的主窗口（参数为临时目录），深/浅各出一张，各写一份报告。</summary>
    private static int RenderMainRows(string log, string pngPrefix, Func<string, MainWindow> make, double height = DesignH)
    {
        int fail = 0;
        string dir = Path.Combine(Path.GetTempPath(), "BatchPrintCNRender-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        try
        {
            foreach (var th in new[] { AppTheme.Light, AppTheme.Dark })
            {
                App.ApplyTheme(th);
                var w = make(dir);
                w.UpdateLayoutForTest(DesignW, height);
                string tag = th == AppTheme.Dark ? "-深色" : "-浅色";
                // Each theme writes its own report and PNG with a theme suffix; OR-ing keeps a
                // nonzero result once any render fails.
                fail |= RenderWindow(Path.GetFileNameWithoutExtension(log) + tag + ".txt", pngPrefix + tag + ".png", w, DesignW, height);
            }
        }
        catch (Exception ex)
        {
            // A thrown render is appended to the base log name and counted as a failure, and the
            // themes not yet rendered are skipped.
            try { File.AppendAllText(Path.Combine(AppContext.BaseDirectory, log), "渲染异常：" + ex + Environment.NewLine); } catch { }
            fail |= 1;
        }
        finally
        {
            // Light theme is put back even after a failure, and the temp files of every sample row
            // are removed with their directory.
            App.ApplyTheme(AppTheme.Light);
            try { Directory.Delete(dir, true); } catch { }
        }
        return fail;
    }

    /// <summary>主窗口加上 names 各一行样张。</summary>
    private static MainWindow MainWithRows(string dir, params string[] names)
    {
        var w = new MainWindow();
        // Each name becomes a row whose file is created under dir, so the directory must exist
        // before this is called.
        foreach (var n in names) NewRow(w, dir, n);
        return w;
    }

    internal static int RenderMainListPreview(string png, string log, AppLanguage lang)
    {
        // The language is applied before any window is built, so both theme renders use it;
        // Chinese is restored afterwards.
        App.ApplyLanguage(lang);
        try
        {
            return RenderMainRows(log, Path.GetFileNameWithoutExtension(png),
                dir => MainWithRows(dir, "甲-合同.pdf", "乙-报价单.pdf", "丙-附件.pdf"));
        }
        finally { App.ApplyLanguage(AppLanguage.ZhCN); }
    }

    internal static int RenderMainPageSampleRows(string log) => RenderMainRows(log, "V44修整主页", dir => MainWithRows(dir, "甲.pdf", "乙.pdf", "丙.pdf"));

    internal static int RenderFullPageRegression(string log) => RenderMainRows(log, "V47全页回归", dir => MainWithRows(dir, "甲.pdf"));

    internal static int RenderPageRangeFeedback(string log) => RenderMainRows(log, "V49范围反馈",
        dir => SeedRangeRows(dir, out _, out _, out _, out _, out _, out _), 820);
}
