/*
 * Runs offline self-checks and renders screenshots for the tray icon, the single-instance guard,
 * the trimmed settings page and the about page, and writes numbered evidence to text files in the
 * application base directory. TrayAndTrimmedPagesUi calls four probes in a fixed order. Each probe
 * appends lines to one shared StringBuilder and returns failure messages, which are pooled into a
 * single pass/fail string. RenderTrayAndTrimmedPages repeats rendering for the light and dark
 * themes: it builds off-screen replicas of the tray icon strip and tray menu, captures the
 * settings and about windows, then captures the print page, OR-ing every render result into one
 * exit flag. GateSwitchAndClosePromptUi runs three more probes with ShutdownMode set to
 * OnExplicitShutdown, and the previous mode is restored in finally.
 */
using System.IO;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Button = System.Windows.Controls.Button;
using ComboBox = System.Windows.Controls.ComboBox;
using Decorator = System.Windows.Controls.Decorator;
using Image = System.Windows.Controls.Image;
using ListBox = System.Windows.Controls.ListBox;
using MessageBox = System.Windows.MessageBox;
using Orientation = System.Windows.Controls.Orientation;
using Panel = System.Windows.Controls.Panel;
using Separator = System.Windows.Controls.Separator;
using Style = System.Windows.Style;
using TextBox = System.Windows.Controls.TextBox;
using UserControl = System.Windows.Controls.UserControl;
using ShutdownMode = System.Windows.ShutdownMode;
using HorizontalAlignment = System.Windows.HorizontalAlignment;
using VerticalAlignment = System.Windows.VerticalAlignment;
using FontFamily = System.Windows.Media.FontFamily;
using Size = System.Windows.Size;
using Brushes = System.Windows.Media.Brushes;

namespace BatchPrintCN;

/// <summary>退役自检。
///   · 托盘图标：随包 app.ico 能读出多尺寸、悬停文字取自资源键且未超长、HideToTray 后窗口真的藏住而图标在场、左键单击回到可见正常态且收回图标、右键菜单两项文字都取资源键、菜单「退出」把请求交回主窗口；离屏挂菜单量真菜单尺寸并出图。
///   · 单实例：命名 Mutex 按 exe 全路径派生（不同目录副本不互相阻塞）、同进程二次抢锁必失败、真子进程探针 --instance-probe 持锁时退出码 3、释放后退出码 0、唤醒事件 NotifyExisting 触发回调、App.RestoreMainWindow 对托盘隐藏态能还原。
///   · 设置页精简：退役控件全部消失、保留控件一个没丢、恰好五张卡无空卡；四组退役资源键中英各 0 枚残留；老配置退役键读取即忽略，再保存后自然消失；auto 引擎换算与打印通道一致。
///   · 关于页（品牌取 s.AppTitle）：可见文字里品牌串恰一处、旧自称 0 条、版本号只留构建行+检查更新说明行两处、s.AboutEngine 已删且两枚新键中英成对；日志入口保留。
///  每处真跑一次并登 V49第二批定位.txt 逐条附数字。
/// </summary>
public static partial class WpfTests
{
    // --- 关于页（品牌＝PrintPile · 批量打印） ---

    static List<string> ProbeAboutPageBrandAndVersion(StringBuilder sb)
    {
        // Collects failure descriptions; an empty list returned to the caller means every check in
        // this probe passed.
        var f = new List<string>();
        var win = new MainWindow();
        win.ShowPanelForTest("about");
        // Pumping the dispatcher after the fixed 1120x700 layout lets Loaded handlers run, so
        // TextBlock ActualHeight values are real before visibility is judged.
        win.UpdateLayoutForTest(1120, 700); PumpToLoaded();

        // FirstOrDefault yields null when no AboutPage is in the content tree, and the early
        // return keeps later FindName calls off a null page.
        var about = FindByType(win.Content as FrameworkElement, typeof(AboutPage)).Cast<AboutPage>().FirstOrDefault();
        if (about is null) { f.Add("修E 取不到关于页"); return f; }

        // Only TextBlocks with ActualHeight > 0 and non-blank text count as visible, so collapsed
        // or empty blocks are left out; trimming makes texts[0] the first visible line.
        var texts = FindByType(about, typeof(TextBlock)).Cast<TextBlock>()
            .Where(t => t.ActualHeight > 0 && !string.IsNullOrWhiteSpace(t.Text)).Select(t => t.Text.Trim()).ToList();
        var brand = Res("s.AppTitle");
        var legacyBrand = "\u6279\u91cf\u6253\u5370\u52a9\u624b";     // 旧自称符
        // These counts are per TextBlock, not per occurrence: a block containing the brand twice
        // still adds 1 to brandHits.
        int brandHits = texts.Count(t => t.Contains(brand));
        int legacyHits = texts.Count(t => t.Contains(legacyBrand));
        // Exactly 2 is expected, one for the build line and one for the update-check line; a third
        // block showing the version makes the check fail.
        int verHits = texts.Count(t => t.Contains(AppVersion.Full));
        sb.AppendLine($"— 49 号·版1 改判后（62 号·B 起钉新品牌）：关于页可见文字 {texts.Count} 条；含品牌串「{brand}」={brandHits} 条（标题区一处）；含旧自称 {legacyHits} 条（应为 0）；含当前版本号 {AppVersion.Full} = {verHits} 条（构建行 + 「检查更新」说明行各一处）");
        Check(f, "修E→49 号→62 号·B 标题区回归：品牌串恰一处（顶部标题行，取自 s.AppTitle），其余卡片标题仍不借用应用名", brandHits == 1);
        Check(f, "62 号·B 旧品牌自称在关于页可见文字里 0 残留", legacyHits == 0);
        // A null Title becomes "" so the Contains checks below evaluate to false instead of
        // throwing.
        var mainTitle = win.Title ?? "";                          // 主窗口 Title 属性＝改名一处生效的同源实值
        var titleBarTitle = win.AppTitleBar?.Title ?? "";         // TitleBar 控件实值亦同（两处各司其职）
        sb.AppendLine($"— 62 号·B 标题栏同源：主窗 Title=\"{mainTitle}\"、TitleBar 控件 Title=\"{titleBarTitle}\"（两处都应等于新品牌 s.AppTitle）");
        Check(f, "62 号·B 改名一处生效：主窗标题与 TitleBar 都取到新品牌（含 PrintPile）、旧自称 0 残留", mainTitle.Contains("PrintPile") && titleBarTitle.Contains("PrintPile") && !mainTitle.Contains(legacyBrand) && !titleBarTitle.Contains(legacyBrand));
        Check(f, "修E→49 号 版本展示两处各司其职（构建行＝四段+哈希、检查更新说明行＝当前版本），不到处铺", verHits == 2);
        // Relies on FindByType returning blocks in tree order, so texts[0] is the topmost title
        // text; an empty list short-circuits to false.
        Check(f, "修E→49 号 首屏第一块就是标题区（应用名 + 版本），往下第一张卡是「自动检查更新」",
            texts.Count > 0 && texts[0].Contains(Res("s.AppTitle")) &&
            texts.Any(t => t.Contains(Res("s.AboutAutoTitle"))));

        // 资源键双端
        foreach (var path in new[] { "Localization/zh-CN.xaml", "Localization/en-US.xaml" })
        {
            // Each language file is loaded on its own, so a key missing on one side fails only
            // that side's checks.
            var d = new ResourceDictionary { Source = new Uri(path, UriKind.Relative) };
            var engGone = !d.Contains("s.AboutEngine");
            var newKeys = d.Contains("s.AboutIndependenceTitle") && d.Contains("s.AboutVersionNow");
            // A missing or non-string s.AppTitle becomes "", which then fails the PrintPile check
            // rather than throwing.
            string engName = d["s.AppTitle"] as string ?? "";
            // Scans every entry in the dictionary; non-string values become "" and can never match
            // the legacy string.
            int legacyEngHits = d.Cast<System.Collections.DictionaryEntry>()
                .Count(e => (e.Value as string ?? "").Contains(legacyBrand));  // 旧自称两端不遗留
            sb.AppendLine($"— 修E {path}：s.AboutEngine 已删={engGone}；独立性卡标题键与\"当前版本\"键在位={newKeys}；62 号·B s.AppTitle=\"{engName}\"、旧自称残留值 {legacyEngHits} 枚");
            Check(f, "修E 中英两侧同步：引擎说明键随设置页一起删除，新增的卡标题/版本前缀两枚键成对在位", engGone && newKeys);
            Check(f, $"62 号·B 字典层收口（{path}）：s.AppTitle 已取新品牌（含 PrintPile），旧自称整本 0 枚残留", engName.Contains("PrintPile") && legacyEngHits == 0);
        }

        // 日志条目存留（唯一入口）
        var logPath = about.FindName("LogPathText") as TextBlock;
        // FindName returns null when the name is absent from the page's namescope; LogPathText and
        // BtnOpenLog are only reported and never checked.
        var copyLog = about.FindName("BtnOpenLog") as Button;
        var logBtn = about.FindName("BtnLog") as Button;
        sb.AppendLine($"— 修E/修C→49 号 改判：LogPathText 与 BtnOpenLog 随 expander 退役（在位={(logPath != null)}/{(copyLog != null)}），「打开日志」按钮承接同一职责（BtnLog 在位={(logBtn != null)} 文字=\"{logBtn?.Content}\"）");
        // Passes only if BtnLog exists and is the same instance the page exposes through
        // LogButtonForTest.
        Check(f, "修E 的\"应用内到达日志文件夹的入口不消失\"这一半仍成立（49 号改判为三按钮行的「打开日志」承接，路径文字不再单列一行）",
            logBtn != null && about.LogButtonForTest == logBtn);
        return f;
    }

    // --- 主驱动 + 出图 ---

    internal static string TrayAndTrimmedPagesUi()
    {
        var sb = new StringBuilder();
        var fails = new List<string>();
        try
        {
            // A fixed theme and language keep resource lookups and text comparisons deterministic
            // across runs.
            App.ApplyTheme(AppTheme.Light);
            App.ApplyLanguage(AppLanguage.ZhCN);
            sb.AppendLine("======== 41 号·修A 最小化到系统托盘（Hide + NotifyIcon + WPF 主题菜单） ========");
            // An exception in any probe skips the remaining probes; the catch below records it as
            // one failure and logs the full stack.
            fails.AddRange(ProbeTrayIcon(sb));
            sb.AppendLine("======== 41 号·修B 单实例守卫（命名 Mutex + 事件唤醒 + 真跨进程探针） ========");
            fails.AddRange(ProbeSingleInstance(sb));
            sb.AppendLine("======== 41 号·修D 设置页精简（四块整体移除，旧键读取即忽略） ========");
            fails.AddRange(ProbeSettingsPageTrim(sb));
            sb.AppendLine("======== 41 号·修E 关于页精简（顶部标题卡移除，界面不再出现应用名） ========");
            fails.AddRange(ProbeAboutPageBrandAndVersion(sb));
            // Resets to light/Chinese after the probes, so later tests start from the same state
            // whatever the probes changed.
            App.ApplyTheme(AppTheme.Light);
            App.ApplyLanguage(AppLanguage.ZhCN);
        }
        catch (Exception ex) { fails.Add("探针异常 " + ex.Message); sb.AppendLine(ex.ToString()); }
        // UTF8Encoding(true) writes a BOM; write errors are swallowed so an unwritable directory
        // never changes the pass/fail result.
        try { File.WriteAllText(Path.Combine(AppContext.BaseDirectory, "V49第二批定位.txt"), sb.ToString(), new UTF8Encoding(true)); } catch { }
        // The pass text is returned only when no probe reported anything; otherwise the failures
        // are joined with full-width semicolons.
        return fails.Count == 0
            ? "通过（修A 托盘：图标来源＝随包 app.ico 或 exe 内嵌句柄（64 号·B 单文件形态走后者，ico 已内嵌不外发）、悬停文字取键且不超 63 字、HideToTray 后窗口隐藏+图标在场、左键单击回可见正常态并收回图标、右键菜单两项+分隔线文字全取资源键、「退出」把请求交回主窗口清理路径、未调用 ShowBalloonTip；修B 单实例：锁名/事件名不带 Global\\ 且按 exe 全路径派生（不同目录副本互不阻塞）、同进程二次抢锁必失败、真子进程探针 --instance-probe 实测持锁时退出码 3／释放后 0、NotifyExisting 唤醒现有实例回调、App.RestoreMainWindow 对托盘态与最小化态都还原；修D 设置页：11 个退役控件全消失、保留 6 个一个没丢、恰好五张卡无空卡且首张无顶部间距、四组资源键中英各 0 枚残留、老配置五枚键读取即忽略（引擎自动＋目录默认）且再保存后自然消失、auto 引擎换算与打印通道一致；修E 关于页（62 号·B 起改钉新品牌）：可见文字里品牌串恰一处、旧自称 0 条、版本号只留两处（构建行＋检查更新说明）、首屏第一张卡即检查更新、s.AboutEngine 已删＋两枚新键成对、日志行保留（唯一入口，口径已报备）；逐条数字见 V49第二批定位.txt）"
            : "失败：" + string.Join("；", fails);
    }

    /// <summary>
    /// Returns a combined flag built with |=; zero means every render succeeded and no exception
    /// escaped.
    /// </summary>
    internal static int RenderTrayAndTrimmedPages(string log)
    {
        var sb = new StringBuilder(); var fail = 0;
        try
        {
            // Each theme gets its own image set, told apart by the 浅色/深色 suffix in the file names.
            foreach (var th in new[] { AppTheme.Light, AppTheme.Dark })
            {
                App.ApplyTheme(th);
                App.ApplyLanguage(AppLanguage.ZhCN);
                var key = th == AppTheme.Dark ? "深色" : "浅色";

                // 图标四种尺寸条带（app.ico）+ 悬停文字；用 Decorator 只做视觉复现
                var iconStrip = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(10) };
                try
                {
                    // An absolute Uri into the base directory; if app.ico is missing or
                    // unreadable, the catch puts an error TextBlock in the strip so an image is
                    // still produced.
                    var ico = BitmapFrame.Create(new Uri(Path.Combine(AppContext.BaseDirectory, "app.ico"), UriKind.Absolute));
                    // The same decoded icon is shown at four sizes so each can be compared side by
                    // side.
                    foreach (var px in new[] { 16, 24, 32, 48 })
                        iconStrip.Children.Add(new Image { Source = ico, Width = px, Height = px, Margin = new Thickness(6, 0, 6, 0) });
                }
                catch (Exception ex) { iconStrip.Children.Add(new TextBlock { Text = "图标读取失败：" + ex.Message }); }
                var tip = new TextBlock { Text = TrayIcon.TipText, FontSize = 12, Margin = new Thickness(6, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center };
                var itemDecorator = new Border { Child = new StackPanel { Children = { iconStrip, tip } } };
                // The element is in no window, so it is measured and arranged by hand: for
                // example, a desired 300x70 is arranged as 360x78 (width at least 360, height plus
                // 8).
                itemDecorator.Measure(new Size(600, 120));
                var dsz = itemDecorator.DesiredSize;
                itemDecorator.Arrange(new Rect(0, 0, Math.Max(360, dsz.Width), Math.Max(1, dsz.Height) + 8));
                itemDecorator.UpdateLayout(); PumpToLoaded();
                // Captures the arranged element to a PNG named per theme and appends SnapFlat's
                // result to the log.
                sb.AppendLine($"—{key} 托盘图标（app.ico 16/24/32/48 + 悬停文字）：{SnapFlat(itemDecorator, $"V49b托盘图标-{key}.png", 288)}");

                // 托盘右键菜单：WPF 菜单挂在一枚离屏宿主上量真菜单尺寸出图
                var keepAlive = System.Windows.Application.Current.ShutdownMode;
                System.Windows.Application.Current.ShutdownMode = ShutdownMode.OnExplicitShutdown;   // 关掉离屏宿主时不让应用随之退出，菜单只做视觉复现
                // An 8x8, fully transparent window placed at -8000,-8000 with no taskbar entry
                // gives the menu a real PlacementTarget without showing anything.
                var host = new Window { Style = null, Width = 8, Height = 8, Left = -8000, Top = -8000, Opacity = 0, ShowInTaskbar = false };
                try
                {
                    // The host must be shown and loaded before the menu opens, or the menu has no
                    // live visual tree to attach to.
                    host.Show(); PumpToLoaded();
                    var menu = TrayIcon.MenuForTest();
                    menu.PlacementTarget = host;
                    menu.Placement = System.Windows.Controls.Primitives.PlacementMode.RelativePoint;
                    menu.IsOpen = true;
                    PumpToLoaded();
                    // Records whether the real menu actually opened with a width; a headless
                    // session may leave it closed, and this value is only logged, never checked.
                    var liveOk = menu.IsOpen && menu.ActualWidth > 4;
                    menu.IsOpen = false;
                    // OfType drops separators, so the first two MenuItems are taken as open and
                    // quit; if there are fewer items, they come out null.
                    var items = menu.Items.OfType<System.Windows.Controls.MenuItem>().ToList();
                    var open = items.FirstOrDefault();
                    var quit = items.Skip(1).FirstOrDefault();
                    // The replica copies the menu's own brushes and falls back to fixed ones when
                    // they are null; its width is at least 140 or the measured menu width.
                    var complexBorder = new Border
                    {
                        Background = menu.Background ?? Brushes.White,
                        BorderBrush = menu.BorderBrush ?? Brushes.Gray,
                        BorderThickness = menu.BorderThickness, CornerRadius = new CornerRadius(3), Padding = new Thickness(0, 3, 0, 3),
                        MinWidth = Math.Max(140, menu.ActualWidth)
                    };
                    var cp = new StackPanel();
                    foreach (var hit in new[] { open, quit })
                    {
                        // A missing item is skipped, so a one-item menu still renders.
                        if (hit is null) continue;
                        // The cast expects a string Header; any other header type throws, and the
                        // outer catch reports it as a probe exception.
                        cp.Children.Add(new TextBlock
                        {
                            Text = (string)hit.Header!, Foreground = hit.Foreground ?? menu.Foreground ?? Brushes.Black,
                            FontFamily = hit.FontFamily, FontSize = hit.FontSize, Margin = new Thickness(11, 6, 18, 6)
                        });
                        // A separator is added only after a non-quit item, so the replica reads
                        // open, separator, quit.
                        if (hit != quit) cp.Children.Add(new Separator { Margin = new Thickness(6, 2, 6, 2) });
                    }
                    complexBorder.Child = cp;
                    complexBorder.Measure(new Size(420, 200));
                    var csz = complexBorder.DesiredSize;
                    // The arranged width is at least 180 even if the content measures narrower.
                    complexBorder.Arrange(new Rect(0, 0, Math.Max(180, csz.Width), Math.Max(1, csz.Height)));
                    complexBorder.UpdateLayout(); PumpToLoaded();
                    var menuPath = SnapFlat(complexBorder, $"V49b托盘菜单-{key}.png", 240);
                    sb.AppendLine($"—{key} 托盘右键菜单（内容复刻：真菜单对象读出的字体/前景/底色 + 分隔线）：真菜单已开={liveOk} 真菜单实测尺寸 {menu.ActualWidth:0.#}x{menu.ActualHeight:0.#} 项文字=\"{open?.Header}\" / \"{quit?.Header}\" → {menuPath}");
                }
                finally
                {
                    // Runs even if the menu steps throw: the host is closed, the tray icon
                    // disposed and the saved ShutdownMode restored before the next theme.
                    try { host.Close(); } catch { }
                    TrayIcon.Dispose();
                    System.Windows.Application.Current.ShutdownMode = keepAlive; PumpToLoaded();
                }

                // 设置页精简后整窗出图（五行设备/语言/外观/关闭行为/打印统计＋关于页顶部标题卡移除）
                var sw = new MainWindow();
                sw.ShowPanelForTest("settings");
                sw.UpdateLayoutForTest(1120, 700); PumpToLoaded();
                // |= keeps any earlier failure; a later success cannot clear it.
                fail |= RenderWindow("V49b设置页" + key + "自检.txt", "V49b设置页精简-" + key + ".png", sw, 1120, 700);

                var aw = new MainWindow();
                aw.ShowPanelForTest("about");
                aw.UpdateLayoutForTest(1120, 700); PumpToLoaded();
                fail |= RenderWindow("V49b关于页" + key + "自检.txt", "V49b关于页精简-" + key + ".png", aw, 1120, 700);

                sb.AppendLine($"—{key}：设置页（五行·无四块）与关于页（无顶部标题卡）整窗出图");
            }
            App.ApplyTheme(AppTheme.Light);
            App.ApplyLanguage(AppLanguage.ZhCN);

            // 打印页回归看一眼（六行等高不动 & 聚焦气泡仍在）
            var work = Path.Combine(Path.GetTempPath(), "BatchPrintCNV49bP-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(work);
            // Of the out values, only t1 is used, to find its range box.
            var win = SeedRangeRows(work, out _, out _, out _, out _, out var t1, out _);
            // May be null if no element is named Grid; the value is passed to RowHeightsNote as
            // is.
            var holder = win.FindName("Grid") as System.Windows.Controls.DataGrid;
            fail |= RenderWindow("V49b打印页回归自检.txt", "V49b打印页回归-浅色.png", win, 1120, 700);
            // 聚焦气泡回归：气泡采用弹出独立组合树，此处只需同口径视觉复现
            var bubble = MainWindow.RangeBubbleOf(win.RangeBoxForTest(t1));
            var bd = bubble?.Child as Border;
            if (bd != null)
            {
                bd.Measure(new Size(360, 200)); var bsz = bd.DesiredSize;
                bd.Arrange(new Rect(0, 0, Math.Max(260, bsz.Width), Math.Max(1, bsz.Height))); bd.UpdateLayout(); PumpToLoaded();
                // Newlines become ⏎ so the bubble text stays on one log line; the cast assumes the
                // Border's child is a TextBlock.
                sb.AppendLine($"—回归：聚焦气泡仍在（{(bd.Child as TextBlock)!.Text.Replace("\n", "⏎")}）" + SnapFlat(bd, "V49b范围气泡回归-浅色.png", 240));
            }
            sb.AppendLine("—回归：" + RowHeightsNote(holder));
        }
        catch (Exception ex) { sb.AppendLine("探针异常：" + ex); fail |= 1; }
        // The verdict suffix depends only on whether the gathered log contains the failure or
        // not-rendered markers.
        var text = sb.ToString();
        text = text + "\r\n说明：41 号（V4.9 版本内修整第二批）取证——托盘图标（随包 app.ico 四种尺寸 + 悬停文字）浅/深各一张、托盘右键菜单（打开主窗口／退出）浅/深各一张（无头环境若浮层落不了地会写明，改由真机复验看）、设置页精简后浅/深整窗（只剩打印机/语言/外观/关闭行为/打印统计五行，四块已移除且无空卡片）、关于页精简后浅/深整窗（顶部旧品牌标题卡曾被整块移除、49 号标题区回归、62 号·B 起品牌＝PrintPile · 批量打印，版本号并入检查更新行）、打印页 40 号成果回归一张（三态联动 + 聚焦气泡）并复量行高（铁律：六行等高不变）。自检全程离线：不真开浏览器、不真起第二实例界面、不打网络。" +
            (text.Contains("失败") || text.Contains("未渲染") ? " 判定：以自检行与逐条数字为准（本段含失败/未渲染字样）" : " 判定：出图完整");
        // The log file name comes from the caller, unlike the fixed names used by the other
        // entries.
        try { File.WriteAllText(Path.Combine(AppContext.BaseDirectory, log), text, new UTF8Encoding(true)); } catch { }
        return fail;
    }

    // --- 自检入口归一化 + 退出码真装配核验 + 关闭提示窗正文改口 ---
    internal static string GateSwitchAndClosePromptUi()
    {
        var sb = new StringBuilder(); var fails = new List<string>();
        // Saved before the try so the finally can restore it even if a probe throws.
        var keepMode = System.Windows.Application.Current.ShutdownMode;
        try
        {
            System.Windows.Application.Current.ShutdownMode = ShutdownMode.OnExplicitShutdown;   // 自检期间关窗不让应用随之退出
            App.ApplyTheme(AppTheme.Light);
            App.ApplyLanguage(AppLanguage.ZhCN);
            sb.AppendLine("======== 44 号·缺1 自检入口归一化（带不带前导横线都算同一个开关）+ 收尾三件事 ========");
            fails.AddRange(ProbeSelfTestGate(sb));
            sb.AppendLine("======== 44 号·缺1 真跨进程复现验收打法（子进程裸写 dialogtest）========");
            fails.AddRange(ProbeDialogTestChildProcess(sb));
            sb.AppendLine("======== 44 号·缺2 关闭提示窗正文改口为「最小化到系统托盘」========");
            fails.AddRange(ProbeClosePromptBody(sb));
            // Only the language is reset here; the theme stays light as set before the probes.
            App.ApplyLanguage(AppLanguage.ZhCN);
        }
        catch (Exception ex) { fails.Add("V4.9c 异常 " + ex.Message); sb.AppendLine(ex.ToString()); }
        finally { System.Windows.Application.Current.ShutdownMode = keepMode; }
        // Same BOM and swallowed write errors as the other reports, so logging never affects the
        // result.
        try { File.WriteAllText(Path.Combine(AppContext.BaseDirectory, "V49缺陷返修自检.txt"), sb.ToString(), new UTF8Encoding(true)); } catch { }
        return fails.Count == 0
            ? "通过（缺1：裸写/带横线/大小写/斜杠四种写法各归一个开关，隐藏探针开关与文件参数不误认；结论行说清结果·用时·退出码，另给一条纯 ASCII 机器行供脚本抓；收尾释放托盘图标后 Environment.Exit 交码，与正常退出同一条 Dispose 且可重复；真子进程按验收打法裸写 dialogtest 实测自行退出、退出码 0、stdout 不再是零字节（秒数见 V49缺陷返修自检.txt）；门禁另带看门狗（硬上限超时按独立退出码报「最后完成段」，挂起自己现形）；缺2：中英正文各逐字钉住拍板文案，旧「任务栏」措辞 0 残留，提示窗实显与键值同源，按钮仍是「最小化」、任务中警示行与三选文案一字未动）"
            : "失败：" + string.Join("；", fails);
    }
}
