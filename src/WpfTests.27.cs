/*
 * Runs UI probes for the update flow and the built-in print templates, and writes PNG captures or
 * pass/fail text. During each probe, shared static state is changed in try and put back in
 * finally: the download and exit hooks on the update classes, UpdateState, the app theme and
 * language, and the SQLite template store. RenderUpdateButtonAndDialog drives the update dialog
 * through its phases with a stubbed download. BuiltinTemplatesAndUpdateCardUi checks that seeding
 * is idempotent, that restore refills the four templates, and that the about-page update card lays
 * out correctly at several widths and in both languages. The render helpers take the content out
 * of its window or parent panel and wrap it in a themed Border before handing it to RenderControl.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing.Printing;
using System.IO;
using System.Linq;
using System.Printing;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;

namespace BatchPrintCN
{
    public static partial class WpfTests
    {
        private static readonly Stopwatch _gateWatch = new Stopwatch();
        private static readonly List<string> _phaseMs = new List<string>();
        private static string _gateMode = "gate";
        private static readonly DateTime WatchWindowBaseTime = new DateTime(2026, 10, 13, 9, 0, 0, DateTimeKind.Local);
        private static readonly string[] BannedWords = new[] { "商业", "授权", "激活", "试用", "购买", "付费" };
        private static string _headerDiag = "";
        private static readonly string[] PrintLockControlNames = new[] { "BtnAddFiles", "BtnAddFolder", "BtnRemove", "BtnClear", "PrinterBox", "BtnPrintSetup", "BtnRefresh", "BtnStart", "BtnStop" };
        /// <summary>
        /// Resource keys whose localized text serves as the built-in template names, so stored
        /// names change with the language the seeding ran under.
        /// </summary>
        private static readonly string[] BuiltinTemplateNameKeys = new[] { "s.TplBuiltinA4MonoSimplex", "s.TplBuiltinA4MonoDuplex", "s.TplBuiltinA4ColorSimplex", "s.TplBuiltinA4ColorDuplex" };
        /// <summary>
        /// The seven keys checked at the end of the template probe; the first four repeat the
        /// built-in name keys, and the last three cover the restore button, the restore note and
        /// the hint.
        /// </summary>
        private static readonly string[] TemplateTextKeys = new[] { "s.TplBuiltinA4MonoSimplex", "s.TplBuiltinA4MonoDuplex", "s.TplBuiltinA4ColorSimplex", "s.TplBuiltinA4ColorDuplex", "s.TplRestoreBuiltin", "s.TplRestoredFmt", "s.TplBuiltinHint" };

        /// <summary>
        /// IClock that returns whatever Moment holds, so a test can pin the time by assigning
        /// Moment instead of reading the system clock.
        /// </summary>
        private sealed class FixedClock : IClock
        {
            public DateTime Moment;
            public DateTime UtcNow { get { return Moment; } }
        }

        /// <summary>
        /// 体验优化探针：出两组图——① 左下角橙色按钮紧贴版本字样（报更新态下的主窗）；
        /// ② v1.0.1 更新弹窗三态（确认 / 安装版安装态 / 便携版安装态），文案含版本与改动要点。
        /// 下载本体用替身（UpdateDownloader.FetchOverride，不碰网络），退出回调改存根；结束后一并复原。
        /// </summary>
        internal static int RenderUpdateButtonAndDialog(string log)
        {
            // Each render result is bit-ORed into this value, so one failed capture or the
            // exception path leaves it non-zero even if later captures succeed.
            int globalRc = 0;
            StringBuilder sbErr = new StringBuilder();
            // The current hooks are saved before being replaced, so the finally block can restore
            // them even when a render throws part way through.
            var fetchBackup = UpdateDownloader.FetchOverride;
            Action exitBackup = UpdateDialog.ExitOverride;
            try
            {
                // 退出回调只能是存根，否则安装态会真的退出程序。
                UpdateDialog.ExitOverride = () => { };
                // 下载替身：假装下载走通，不碰网络。
                UpdateDownloader.FetchOverride = (u, p, c) => Task.FromResult(UpdateDownloader.Outcome.Success(Path.Combine(Path.GetTempPath(), "PrintPile-update-1.0.1.0.exe")));

                var entry = UpdEntry("1.0.1.0", "https://updates.example/PrintPile-Setup-v1.0.1.0.exe",
                    "1) 修复批量打印后托盘图标残留\n2) 历史记录支持按打印机筛选\n3) 新增橙色更新提示");

                // The light theme is forced so both captures pick up the same brushes whatever
                // theme was active before.
                App.ApplyTheme(AppTheme.Light);

                // ——① 左下角橙色按钮紧贴版本字样（报更新态）——
                UpdateState.ResetForTest();
                // The update is reported after a reset and before MainWindow is constructed, so
                // the window is created with the found state already in place.
                UpdateState.ReportFound(entry);
                var mwin = new MainWindow();
                // The main window is captured at 1120×700, with the version label and update
                // button named as the elements of interest.
                globalRc |= RenderWindow("66号主窗更新按钮自检.txt", "66号主窗-左下角更新按钮.png", mwin, 1120, 700,
                    new[] { "VersionLabel", "BtnUpdate" }, 150);
                sbErr.AppendLine("主窗左下角（报更新态）＝66号主窗-左下角更新按钮.png");

                // ——② v1.0.1 更新弹窗三态（确认 / 安装版安装态 / 便携版安装态）——
                var dlgConf = new UpdateDialog(entry, new Version(1, 0, 0, 0), true);
                globalRc |= RenderDialog(dlgConf, "66号更新弹窗确认态.txt", "66号更新弹窗-确认.png");

                var dlgInst = new UpdateDialog(entry, new Version(1, 0, 0, 0), true);
                // Pressing the primary button starts the fake download; the wait exits when the
                // phase leaves Downloading or after 8000 ms, and the capture then shows whatever
                // phase was reached.
                dlgInst.PressPrimaryForTest();
                PumpUntil(() => dlgInst.CurrentPhaseForTest != UpdateDialog.Phase.Downloading, 8000);
                globalRc |= RenderDialog(dlgInst, "66号更新弹窗安装态.txt", "66号更新弹窗-安装确认.png");

                // Differs from the first entry only in its download URL, which points at an
                // archive, so the dialog takes the portable path.
                var entryPortable = UpdEntry("1.0.1.0", "https://updates.example/PrintPile-v1.0.1.0-portable.zip",
                    "1) 修复批量打印后托盘图标残留\n2) 历史记录支持按打印机筛选\n3) 新增橙色更新提示");
                var dlgPort = new UpdateDialog(entryPortable, new Version(1, 0, 0, 0), false);
                dlgPort.PressPrimaryForTest();
                PumpUntil(() => dlgPort.CurrentPhaseForTest != UpdateDialog.Phase.Downloading, 8000);
                globalRc |= RenderDialog(dlgPort, "66号更新弹窗便携态.txt", "66号更新弹窗-便携版.png");
                sbErr.AppendLine("弹窗三态＝确认 / 安装版「即将关闭并打开安装向导」/ 便携版「解压覆盖到当前目录」；下载中态由断言逐数核对（百分比与「已下载／总大小」文本）。");
            }
            catch (Exception ex)
            {
                // The exception text goes into the log and bit 1 is set, so the caller sees
                // failure even if some captures were already written.
                sbErr.AppendLine("渲染异常：" + ex);
                globalRc |= 1;
            }
            finally
            {
                // Restoring the hooks, clearing the update state and resetting the theme here
                // stops later probes from inheriting the stubs or a found state.
                UpdateDownloader.FetchOverride = fetchBackup;
                UpdateDialog.ExitOverride = exitBackup;
                UpdateState.ResetForTest();
                App.ApplyTheme(AppTheme.Light);
            }

            string txt = sbErr.ToString();
            txt += "\r\n说明：66 号令更新体验出图——左下角橙色按钮紧贴版本字样（样式走主题 BtnWarning，深浅主题各自取橙）；"
                 + "更新弹窗三段同窗（确认→下载→安装），便携版只给「打开所在文件夹」＋解压覆盖提示，v1 不自动覆盖。\r\n";
            // The log is written as UTF-8 with a BOM next to the executable; a failed write is
            // swallowed and does not change the return code.
            try { File.WriteAllText(Path.Combine(AppContext.BaseDirectory, log), txt, new UTF8Encoding(true)); } catch { }
            return globalRc;
        }

        // 弹窗自身是顶层窗口：渲染前把内容摘出来，装进跟随主题的底色板再取证。
        private static int RenderDialog(Window dlg, string logName, string pngName)
        {
            // The content is detached before reuse: a WPF element has only one logical parent, so
            // putting it into the Border while it is still the window's content would throw.
            FrameworkElement inner = dlg.Content as FrameworkElement;
            dlg.Content = null;
            // Uses the theme's WindowBgBrush when the application and the resource exist, and
            // white otherwise, so transparent areas do not render as empty.
            var host = new Border { Background = (Application.Current != null ? Application.Current.TryFindResource("WindowBgBrush") as Brush : null) ?? Brushes.White, Child = inner };
            return RenderControl(logName, pngName, host, 460, 260);
        }

        /// <summary>
        /// Lays an element out at a fixed width with a height limit of 1400, then arranges it at
        /// its desired height; for example, a desired height of 0 is arranged at 1 so the rectangle
        /// is never empty.
        /// </summary>
        private static void LayoutAtWidth(FrameworkElement el, double width)
        {
            el.Measure(new Size(width, 1400));
            el.Arrange(new Rect(0, 0, width, Math.Max(1, el.DesiredSize.Height)));
            el.UpdateLayout();
        }

        /// <summary>
        /// 模板探针之一：内置预置——模板库为空时一键生成四枚「开箱即用」的
        /// A4 打印模板（黑白/彩色 × 单面/双面-长边，其余走默认值）；库结构带 print_templates.builtin 字段 + app_meta；
        /// 空库预置、幂等（重复点击跳过已有同名）、内置模板不占自建名额；另测检查更新 found 态在三档窗宽×中英双语下的布局。
        /// </summary>
        internal static string BuiltinTemplatesAndUpdateCardUi()
        {
            var sb = new StringBuilder();
            var fail = new List<string>();
            // The current language is saved so the finally block can put it back after the probe
            // switches between Chinese and English.
            var savedLang = SettingsService.Language;
            var probeTplsClean = new List<string>();
            try
            {
                App.ApplyTheme(AppTheme.Light);
                App.ApplyLanguage(AppLanguage.ZhCN);

                // ——② 库结构：builtin 列与 app_meta 在位，内置标记写得进去。
                string schemaCheck = SqliteStore.BuiltinSchemaCheck();
                sb.AppendLine("— 68 号 库结构与标记落库：" + schemaCheck);
                Check(fail, "68 号 库迁移在位：print_templates.builtin 列存在、app_meta 可写读（内置标记与限时体验标记都不占设置键账）",
                    schemaCheck.StartsWith("通过", StringComparison.Ordinal));

                // ——① 内置预置：空库预置出四枚「A4 单面黑白 / A4 单面彩色 / A4 双面（长边）黑白 / A4 双面彩色」，其余走默认值；再点一次不多插不覆盖；
                // 内置模板带 builtin 标记且不占自建名额（UserTemplateNames 只列 builtin=0 那几枚）。
                SqliteStore.EnsureDb();
                // Every built-in name is deleted first, so Seed runs against a store without them
                // and should report exactly four inserts; delete errors for missing rows are
                // ignored.
                foreach (string n in BuiltinTemplates.Names())
                {
                    try { SqliteStore.DeleteTemplate(n); } catch { }
                }
                int seeded = BuiltinTemplates.Seed();
                var alltpl = SqliteStore.LoadTemplates();                 // 只看四枚，顺序不核
                var names = alltpl.Select(t => t.Item1).ToList();
                var expect = BuiltinTemplates.Names();
                // Passes only when Seed reports four, the name list has four entries, and each
                // name appears among the loaded templates; order is not checked.
                bool present4 = seeded == 4 && expect.Count == 4 && expect.All(n => names.Contains(n));
                bool allMarked = expect.All(n => SqliteStore.IsBuiltinTemplate(n));
                var mine0 = SqliteStore.UserTemplateNames();
                // Built-in templates must not appear in the user-template list, otherwise they
                // would count against the user's own templates.
                bool mineUnchanged = !expect.Any(n => mine0.Contains(n));  // 四枚内置都不该混进「自建」那页
                // Maps template name to its options; duplicate names would make ToDictionary
                // throw, which the catch turns into a failure.
                var optMap = alltpl.ToDictionary(t => t.Item1, t => t.Item2);
                bool monoSimp = Opt(optMap, "s.TplBuiltinA4MonoSimplex", DuplexMode.Simplex, ColorMode.Mono);
                bool monoDup = Opt(optMap, "s.TplBuiltinA4MonoDuplex", DuplexMode.Duplex, ColorMode.Mono);
                bool colorSimp = Opt(optMap, "s.TplBuiltinA4ColorSimplex", DuplexMode.Simplex, ColorMode.Color);
                bool colorDup = Opt(optMap, "s.TplBuiltinA4ColorDuplex", DuplexMode.Duplex, ColorMode.Color);
                // Every built-in template must keep the remaining defaults: A4, portrait, one page
                // per sheet, no booklet, all pages, no paper source and fit scaling. A missing
                // template fails the whole check.
                bool defaults = expect.All(n =>
                {
                    var o = optMap.ContainsKey(n) ? optMap[n] : null;
                    return o != null
                        && o.Paper == PaperKind.A4 && o.Orientation == OrientationMode.Portrait && o.PagesPerSheet == 1
                        && o.Booklet == false && o.PageParity == PageParityMode.All
                        && string.IsNullOrEmpty(o.PaperSourceName) && o.Scale == ScaleMode.Fit;
                });
                sb.AppendLine("— 68 号 首启预置：本次新增 " + seeded + " 枚；库里共 " + alltpl.Count + " 枚、其中自建 " + mine0.Count
                    + " 枚；双面长边=" + monoDup + " 彩色双面=" + colorDup + "；其余项走默认=" + defaults);
                Check(fail, "68 号 模板库为空时预置四枚默认模板（黑白/彩色 × 单面/双面-长边，纸型 A4，其余默认），并带 builtin 标记",
                    present4 && allMarked && monoSimp && monoDup && colorSimp && colorDup && defaults);
                Check(fail, "68 号 内置模板不吃自建名额：UserTemplateNames 只列 builtin=0 那几枚（四枚内置都不在其中）", mineUnchanged);
                // A second Seed with all four present must insert nothing and leave the template
                // count unchanged.
                int seeded2 = BuiltinTemplates.Seed();
                Check(fail, "68 号 预置幂等：再点一次「恢复默认模板」不多插、不覆盖（库里名字与条数都不变）",
                    seeded2 == 0 && SqliteStore.LoadTemplates().Count == alltpl.Count);
                // 冷启动只做一次（EnsureSeeded + app_meta 一次性标记）：第二次直接拿 0。
                string seededAt = SqliteStore.GetMeta("builtin_tpl_seeded_v1");
                int seededAgain = BuiltinTemplates.EnsureSeeded();
                Check(fail, "68 号 EnsureSeeded 只做一次（app_meta 记着预置时刻：" + (string.IsNullOrEmpty(seededAt) ? "本段先补的" : "已有")
                    + "），第二次直接返回 0", seededAgain == 0);
                // The built-ins are deleted again so the restore section below starts from a store
                // that has none of them.
                foreach (string n in expect) { try { SqliteStore.DeleteTemplate(n); } catch { } }

                // ——③ 恢复入口：默认模板可删、删光后「恢复默认模板」一次补齐四枚且用户自建零变化；提示补回枚数，以文字留在区内（不弹模态）。
                int mine = SqliteStore.UserTemplateNames().Count;
                var panel3 = new PrintSettingsPanel(new PrintOptions(), "");
                // FindName searches the panel's name scope; the check passes only when the named
                // element exists and is a Button.
                bool restoreBtn = ((FrameworkElement)panel3).FindName("BtnRestoreTemplates") is Button;
                int restored = panel3.PressRestoreTemplates();
                string note = panel3.ShowRestoreNote(restored);
                var namesAfter = SqliteStore.LoadTemplates().Select(t => t.Item1).ToList();
                int mineAfter = SqliteStore.UserTemplateNames().Count;
                bool noteShown = panel3.RestoreNoteShownForTest;
                sb.AppendLine("— 68 号 恢复入口：按钮在位=" + restoreBtn + " 补回数=" + restored + " 提示=\"" + note
                    + "\" 可见=" + noteShown + "；回填后四枚都在=" + expect.All(n => namesAfter.Contains(n))
                    + " 自建数 " + mine + "→" + mineAfter);
                Check(fail, "68 号 默认模板可删、删光后「恢复默认模板」一次补齐四枚，且用户自建模板一个没动（数与名都不变）",
                    restoreBtn && restored == 4 && expect.All(n => namesAfter.Contains(n)) && mineAfter == mine && noteShown);
                // The note must equal the localized format with "{0}" replaced literally by the
                // count; with 4 restored, "{0}" becomes "4". It is a plain replace, not
                // string.Format.
                Check(fail, "68 号 恢复提示文案取资源键 s.TplRestoredFmt（把补齐枚数写进句子里，不弹模态）",
                    !string.IsNullOrEmpty(note) && note == K("s.TplRestoredFmt").Replace("{0}", restored.ToString()));

                // ——⑤ 关于页更新卡在三档窗宽×中英双语下各测：标题「检查更新」不被挤成竖排（高度不超单行、实得宽 ≥ 单行宽），
                // 标题列实得宽够用，说明块在卡片内换行且不越过卡片右缘。
                App.ApplyTheme(AppTheme.Light);
                var about68 = UpdateChecker.Result.Found(new UpdateChecker.Entry {
                    Version = "1.0.1.0", Url = UpdateChecker.ApiBase + "/dl/PrintPile-Setup-v1.0.1.0.exe",
                    Active = true, Date = "2026-10-11", Notes = "1) 修复批量打印后托盘图标偶发残留的问题；2) 历史记录支持按打印机名筛选与导出；"
                        + "3) 新增左下角橙色更新提示与弹窗内直接下载；4) 转换引擎在部分 WPS 版本下不再重复弹窗；5) 预览窗口翻页更跟手" });
                var about68Ver = typeof(AboutPage).Assembly.GetName().Version;
                // Two languages times three widths give six layouts; each one gets a fresh
                // MainWindow so no earlier layout carries over.
                foreach (var lang68 in new[] {
                        Tuple.Create("中文", AppLanguage.ZhCN, new[] { 960, 1120, 1400 }),
                        Tuple.Create("英文", AppLanguage.EnUS, new[] { 960, 1120, 1400 }) })
                {
                    App.ApplyLanguage(lang68.Item2);
                    foreach (var w68 in lang68.Item3)
                    {
                        var host68 = new MainWindow();
                        host68.ShowPanelForTest("about");
                        // The layout is run and the dispatcher pumped before and after ShowInline,
                        // so the Actual sizes read below reflect the found-state content.
                        host68.UpdateLayoutForTest(w68, 700);
                        PumpToLoaded();
                        // If no AboutPage is found in the window's tree, an unattached page is
                        // used instead; its sizes stay zero, so the checks below fail.
                        var about = FindByType(host68.Content as FrameworkElement, typeof(AboutPage)).Cast<AboutPage>().FirstOrDefault() ?? new AboutPage();
                        about.ShowInline(about68, about68Ver, "");     // found 态落内联说明
                        host68.UpdateLayoutForTest(w68, 700);
                        PumpToLoaded();
                        var hdr = about.UpdateHeaderPanelForTest;
                        var title = about.UpdateTitleBlockForTest;
                        var result = about.UpdateResultBlockForTest;
                        var card = about.UpdateCardForTest;
                        // Measuring with infinite space gives the width the title needs on one
                        // line, which is then compared with the width it actually got.
                        if (title != null) title.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
                        double fullTitleW = title == null ? 0 : title.DesiredSize.Width;      // 标题块「单行宽」
                        double hdrW = hdr == null ? 0 : hdr.ActualWidth;                      // 标题列实得
                        double titleW = title == null ? 0 : title.ActualWidth, titleH = title == null ? 0 : title.ActualHeight;
                        double resW = result == null ? 0 : result.ActualWidth, resH = result == null ? 0 : result.ActualHeight;
                        double cardW = card == null ? 0 : card.ActualWidth;
                        // Element 2 of the box measured relative to the card is taken as the
                        // result block's right edge and compared with the card's width.
                        double resRight = result == null ? 0 : BoxInAncestor(result, card)[2];
                        double cardRight = card == null ? 0 : card.ActualWidth;
                        // A height of 26 or less is treated as one text line: a title 20 high
                        // passes, one 40 high (wrapped) fails, and 0 (no title) fails.
                        bool notTall = titleH > 0 && titleH <= 26;                            // 不再「一字一行」竖排
                        // 229.5 rather than 230 allows for half-pixel rounding in the measured
                        // column width.
                        bool titleWide = hdrW >= 229.5;
                        // 标题块实得宽不得小于其单行宽（被挤压即回归）
                        bool titleFits = titleW + 0.5 >= fullTitleW;
                        // Wrapping is inferred when the notes block is at least 60 wide and taller
                        // than one 26-pixel line.
                        bool inRight = resW >= 60 && resH > 26;                               // 换行的直接证据
                        // The notes block's right edge may exceed the card's width by at most 0.5,
                        // and the block may be no wider than 300.5.
                        bool col = resRight <= cardRight + 0.5 && resW <= 300.5;              // 说明块不越过卡片右缘
                        sb.AppendLine("— 68 号 布局 " + lang68.Item1 + " 窗宽 " + w68 + "："
                            + "标题列实得=" + hdrW.ToString("0.#") + " 标题单行宽/实得=" + fullTitleW.ToString("0.#") + "/" + titleW.ToString("0.#")
                            + " 标题高=" + titleH.ToString("0.#") + " 说明块宽/高=" + resW.ToString("0.#") + "/" + resH.ToString("0.#")
                            + " 卡片宽=" + cardW.ToString("0.#") + " 说明右缘−卡片右缘=" + (cardRight - resRight).ToString("0.#")
                            + " → 不竖排=" + (notTall && titleFits) + " 换行不越界=" + (inRight && col));
                        Check(fail, "68 号 T3 布局 " + lang68.Item1 + " 窗宽 " + w68 + "：标题「检查更新」保持单行不竖排（高 " + titleH.ToString("0.#")
                            + "）、标题列不被挤（" + hdrW.ToString("0.#") + "≥230）、说明在卡片内换行（宽 " + resW.ToString("0.#") + "）",
                            notTall && titleWide && titleFits && inRight && col);
                    }
                }
                // Switched back to Chinese so the key check below runs against the Chinese
                // resources.
                App.ApplyLanguage(AppLanguage.ZhCN);

                // ——④/⑥ 文案键：清单里的每一键在当前语言都取到值。
                var missKeys = new List<string>();
                foreach (var k in TemplateTextKeys)
                {
                    string v = K(k);
                    // A lookup that returns empty text or the key itself counts as missing.
                    if (string.IsNullOrEmpty(v) || v == k) missKeys.Add(k);
                }
                sb.AppendLine("— 68 号 在位文案键：" + TemplateTextKeys.Length + " 枚，取不到值的=" + missKeys.Count
                    + (missKeys.Count == 0 ? "" : "：" + string.Join(",", missKeys)));
                Check(fail, "68 号 剩余 7 枚模板文案键在当前语言全部取到值（中英成对由资源键守护那条核统一管）", missKeys.Count == 0);
            }
            catch (Exception ex)
            {
                sb.AppendLine("探针异常：" + ex);
                fail.Add("异常 " + ex.Message);
            }
            finally
            {
                // Deletes any probe templates that were recorded; errors are ignored so cleanup
                // continues.
                foreach (string n in probeTplsClean) { try { SqliteStore.DeleteTemplate(n); } catch { } }
                try
                {
                    // 复原：四枚默认模板写回库里，不留缺默认模板的状态。
                    foreach (var nm in BuiltinTemplates.Names()) SqliteStore.SaveBuiltinTemplate(nm, BuiltinTemplates.OptionsFor(nm));
                }
                catch { }
                App.ApplyLanguage(savedLang);
                SqliteStore.SetMeta("builtin_tpl_seeded_v1", "");
            }
            // The diagnostic file is written whether the checks passed or failed, so the measured
            // numbers are kept either way.
            WriteDiag("68号四项改进定位.txt", sb.ToString());
            if (fail.Count > 0) return "失败：" + string.Join("；", fail);
            return "通过（68 号剩余两组：T1 库迁移在位（builtin 列＋app_meta）、空库预置四枚默认模板且参数逐项核对、删光后「恢复默认模板」一次补齐四枚且自建零变化、提示文案取键；"
                 + "T3 检查更新 found 态三档窗宽×中英双语各测：标题单行不竖排、标题列≥230、说明在卡片内换行不越界；7 枚在位文案键全取到值；全程离线不碰真剪贴板与真浏览器。"
                 + "73 号令退场项不再断言：限时体验判定与叠加层真值表、开始限时体验广播、机器码只读可选中、许可区三档态与弹窗通路（判据已随功能不存在）；逐条数字见 68号四项改进定位.txt）";
        }
        /// <summary>
        /// Looks up a built-in template by the localized text of its key, because that text is the
        /// stored name, then compares only duplex and color.
        /// </summary>
        private static bool Opt(Dictionary<string, PrintOptions> map, string key, DuplexMode duplex, ColorMode color)
        {
            string nm = K(key);
            PrintOptions o;
            // A missing entry or a null options object counts as a mismatch.
            if (!map.TryGetValue(nm, out o) || o == null) return false;
            return o.Duplex == duplex && o.Color == color;
        }

        /// <summary>
        /// 模板探针之二：出图二张——① 检查更新 found 态窄窗（标题单行不竖排、
        /// 内联更新说明在卡片内换行）；② 打印设置模板行（四枚默认模板 + 五枚临时自建同列 + 恢复默认模板入口；模板数量不限）。
        /// 临时自建的五枚模板渲染后删掉。
        /// </summary>
        internal static int RenderUpdateCardAndTemplateRow(string log)
        {
            int globalRc = 0;
            StringBuilder sbErr = new StringBuilder();
            var savedLang = SettingsService.Language;
            try
            {
                App.ApplyTheme(AppTheme.Light);
                App.ApplyLanguage(AppLanguage.ZhCN);
                var about68Ver = typeof(AboutPage).Assembly.GetName().Version;
                var about68 = UpdateChecker.Result.Found(new UpdateChecker.Entry {
                    Version = "1.0.1.0", Url = UpdateChecker.ApiBase + "/dl/PrintPile-Setup-v1.0.1.0.exe",
                    Active = true, Date = "2026-10-11", Notes = "1) 修复批量打印后托盘图标偶发残留的问题；2) 历史记录支持按打印机名筛选与导出；"
                        + "3) 新增左下角橙色更新提示与弹窗内直接下载" });

                // ——① 检查更新 found 态窄窗：标题不竖排，内联的更新说明在卡片内换行。
                var about68out = AboutPage.InlineFor(about68, about68Ver);
                var about68Out2 = new AboutPage();
                about68Out2.ShowInlineForTest(about68out, true);
                globalRc |= RenderControl("68号更新卡found态.txt", "68号检查更新-found态.png", about68Out2, 700, 560);
                sbErr.AppendLine("① 检查更新 found 态（窄窗 700 出图：标题「检查更新」单行不竖排、内联说明在卡片内换行）");

                // ——② 打印设置模板行：四枚默认模板 + 五枚临时自建 + 恢复默认模板入口；渲染后删掉临时自建模板。
                var p68 = new PrintSettingsPanel(new PrintOptions(), "");
                SqliteStore.EnsureDb();
                var probeTplsClean = new List<string>();
                // Five sample names are kept in one list so the same list drives both the saves
                // and the deletes that follow.
                for (int i = 1; i <= 5; i++) probeTplsClean.Add("V68模板样本" + i);
                // Recorded before the samples are saved, so the log can compare the user-template
                // count before and after cleanup.
                int mineBefore = SqliteStore.UserTemplateNames().Count;
                // The samples differ from the defaults only in duplex, so they appear in the row
                // as ordinary user templates.
                foreach (string n in probeTplsClean) SqliteStore.SaveTemplate(n, new PrintOptions { Duplex = DuplexMode.Duplex });
                // Restore makes sure all four built-ins are present, so the row shows the
                // built-ins and the five samples together.
                p68.PressRestoreTemplates();
                // An explicit layout at 860 sets the panel's size before it is moved into the
                // padded host.
                LayoutAtWidth(p68, 860);
                globalRc |= RenderPadded(p68, "68号模板行态.txt", "68号打印设置-模板行.png", 860, 620);
                sbErr.AppendLine("② 打印设置模板行：四枚默认模板在位＋五枚自建、「恢复默认模板」入口在位（73 号令起模板数量不限）");

                foreach (string n in probeTplsClean) { try { SqliteStore.DeleteTemplate(n); } catch { } }
                sbErr.AppendLine("\u3000\u3000（渲染期临时补的 5 枚自建模板已删干净：删前自建 " + mineBefore + " 枚，删后 " + SqliteStore.UserTemplateNames().Count + " 枚）");
                App.ApplyLanguage(savedLang);
            }
            catch (Exception ex) { sbErr.AppendLine("渲染异常：" + ex); globalRc |= 1; }
            finally
            {
                App.ApplyTheme(AppTheme.Light);
                App.ApplyLanguage(AppLanguage.ZhCN);
            }
            string txt = sbErr.ToString();
            txt += "\r\n说明：68 号令两张取证（73 号令删掉限时体验弹窗两张与关于页许可区那张）——检查更新 found 态窄窗不竖排、打印设置模板行（内置四枚＋自建五枚同列）。\r\n";
            try { File.WriteAllText(Path.Combine(AppContext.BaseDirectory, log), txt, new UTF8Encoding(true)); } catch { }
            return globalRc;
        }

        // 从原父面板摘下，包一层底色板（跟随当前主题 WindowBgBrush，取不到则用白色）后取证。
        private static int RenderPadded(FrameworkElement content, string logName, string pngName, double width, double height)
        {
            // An element can have only one parent, so it is taken out of its panel before becoming
            // the Border's child.
            if (content.Parent is Panel pp) pp.Children.Remove(content);
            var host = new Border { Background = (Application.Current != null ? Application.Current.TryFindResource("WindowBgBrush") as Brush : null) ?? Brushes.White, Child = content };
            return RenderControl(logName, pngName, host, width, height);
        }
    }
}
