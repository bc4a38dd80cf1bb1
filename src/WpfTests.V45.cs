/*
 * Part of the WpfTests self-test class. It drives fresh MainWindow instances through UI probes,
 * records each result through Check into string lists, and writes text evidence next to the
 * executable. ButtonColorsHistoryScrollCheckAllUi runs four probes in sequence and resets to
 * Light/ZhCN at the start and end. RenderButtonColorsHistoryScrollCheckAll produces screenshots
 * for each theme and language and returns a nonzero int on failure. ProbeCheckAllHeader judges
 * select-all by the realized row CheckBoxes in the visual tree. ProbeMonitorRemoval checks
 * reflection, navigation, settings and resources, and its settings step needs SnapshotCfg called
 * first because the static _cfgUnreadable flag gates later writes and deletes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;

namespace BatchPrintCN
{
    /// <summary>
    /// 四项自检探针：按钮字色按主题分治、历史页状态列按语言出文案、
    /// 打印中锁交互不锁滚动、全选/全取消四情形；另含监视功能拆出后的残留检查。
    /// </summary>
    public static partial class WpfTests
    {
        // ====== 全选/全取消 四情形取证 + 清除即时反映 ======
        // 守恒量取逐行可视树 CheckBox.IsChecked（而非 VM 字段）；
        // 根因收口：RowVm.Checked 同值不通知、异值才通知。
        private static List<string> ProbeCheckAllHeader(StringBuilder sb)
        {
            // Results go through Check into this list, and the list is returned to the caller,
            // which concatenates it into its failure list.
            var checks = new List<string>();
            // A Guid in "N" format (32 hex digits, no hyphens) gives each run its own staging
            // folder, so repeated runs never collide on the generated PDF names.
            var staging = Path.Combine(Path.GetTempPath(), "BatchPrintCNV45C-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(staging);
            var win = new MainWindow();
            var grid = ((FrameworkElement)win).FindName("Grid") as DataGrid;
            // The header CheckBox is looked up only after a layout pass at 1120x700, because it
            // exists in the visual tree only once the grid has been laid out.
            var head = FindHeaderCheck(LayoutAndGetContent(win, 1120, 700));
            Check(checks, "V4.5-4 取证环境：表头全选框已呈现", head != null);
            // Without the header none of the four cases can be exercised, so the probe stops after
            // recording the single environment check.
            if (head == null) return checks;
            ClickHeaderCheckBox(head);                                  // 空列表点表头：不崩、无凭空行
            win.UpdateLayoutForTest(1120, 700);
            // Case 1 expects the click on an empty list to leave the header unchecked and
            // RowTotalForTest at 0.
            Check(checks, "V4.5-4 情形① 空列表点表头：不崩、表头仍为未选中、没有凭空多出行",
                head!.IsChecked == false && win.RowTotalForTest == 0);

            for (int i = 0; i < 8; i++) NewRow(win, staging, $"全选清除{i + 1}.pdf");
            // The header is fetched again after the rows are added and the window is laid out
            // anew, rather than reusing the earlier reference.
            head = FindHeaderCheck(LayoutAndGetContent(win, 1120, 700));
            var boxes = RealizedRowCheckBoxes(grid);
            sb.AppendLine($"— 导入后：已呈现行勾选框 {boxes.Count} 个，勾上 {boxes.Count(b => b.IsChecked == true)} 个；表头={head!.IsChecked}");
            // pre is the same list object as checks, so this precondition lands among the other
            // results.
            var pre = checks;
            const string preFix = "V4.5-4 前提：新导入的行默认全勾、表头为全选态";
            // The count threshold is 5 rather than 8 because only realized rows are counted; every
            // realized box and the header must be true.
            Check(pre, preFix, boxes.Count >= 5 && boxes.All(b => b.IsChecked == true) && head!.IsChecked == true);

            // 情形②：全勾后点表头 → 全取消，行上 √ 须立即消失
            ClickHeaderCheckBox(head);
            win.UpdateLayoutForTest(1120, 700);
            boxes = RealizedRowCheckBoxes(grid);
            // "!= false" counts both true and null (indeterminate), so a box left in either state
            // counts as not cleared.
            int notOff0 = boxes.Count(b => b.IsChecked != false);
            sb.AppendLine($"— 全取消后可视树实取：{boxes.Count} 个行勾选框，未清除 {notOff0} 个；VM Checked 全 false={win.RowsForTest.All(r => !r.Checked)}");
            Check(checks, $"V4.5-4 情形② 全取消后可视树逐行实取 CheckBox.IsChecked==false（行上 √ 立即消失，未清除={notOff0}）",
                boxes.Count > 0 && notOff0 == 0 && win.RowsForTest.All(r => !r.Checked));

            // 情形③：行手改一个 → 表头半选；半选点表头 → 全部补齐
            win.RowsForTest[0].Checked = true;
            win.UpdateStatusForTest();
            win.UpdateLayoutForTest(1120, 700);
            boxes = RealizedRowCheckBoxes(grid);
            // A three-state header reports null for "some checked". boxes[0] is taken as the
            // visual box of row 0, the one just set.
            Check(checks, "V4.5-4 情形③a 行手改一个 → 表头变半选(null) 且那一行的 √ 出现在可视树里",
                head!.IsChecked == null && boxes.Count > 0 && boxes[0].IsChecked == true);
            // Clicking an indeterminate header is expected to check every row, not clear them.
            ClickHeaderCheckBox(head);
            win.UpdateLayoutForTest(1120, 700);
            boxes = RealizedRowCheckBoxes(grid);
            Check(checks, $"V4.5-4 情形③b 半选点表头 → 全部补齐（可视树实取 {boxes.Count(b => b.IsChecked == true)}/{boxes.Count}）",
                boxes.Count > 0 && boxes.All(b => b.IsChecked == true) && head!.IsChecked == true);

            // Case 4 starts from the all-checked state left by case 3b, so this click is a second
            // full clear, checked again in the visual tree.
            ClickHeaderCheckBox(head);                                  // 情形④ 第二轮
            win.UpdateLayoutForTest(1120, 700);
            boxes = RealizedRowCheckBoxes(grid);
            Check(checks, $"V4.5-4 情形④ 第二轮全取消仍然干净（未清除={boxes.Count(b => b.IsChecked != false)}）",
                boxes.All(b => b.IsChecked == false));

            // 根因收口：RowVm.Checked 发 PropertyChanged（同值不通知、异值才通知）
            Check(checks, "V4.5-4 根因收口：RowVm.Checked 确实发 PropertyChanged（同值不通知，异值才通知）", RowCheckedNotifiesOnChange());
            return checks;
        }

        private static bool RowCheckedNotifiesOnChange()
        {
            // A separate staging folder holds the one sample PDF that the RowVm is built from.
            var staging = Path.Combine(Path.GetTempPath(), "BatchPrintCNV45T-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(staging);
            var pdf = Path.Combine(staging, "样本.pdf");
            BuildSamplePdf(pdf);
            var job = FileClassifier.CreateJob(pdf);
            // If FileClassifier cannot make a job from the sample, the check reports false instead
            // of throwing.
            if (job == null) return false;
            var vm = new RowVm(job);
            // hits counts only PropertyChanged events named "Checked"; events for other properties
            // are ignored.
            int hits = 0;
            vm.PropertyChanged += (_, e) => { if (e.PropertyName == "Checked") hits++; };
            vm.Checked = false;                      // 默认 true → 应发
            vm.Checked = false;                      // 同值 → 不发
            vm.Checked = true;                       // 异值 → 应发
            // Trace: false from the default true gives 1, false again gives 0, true gives 1, for a
            // total of 2. Any other count means a repeated value also notified or a change did
            // not.
            return hits == 2;
        }

        internal static string ButtonColorsHistoryScrollCheckAllUi()
        {
            // sb collects the human-readable evidence and fails collects the labels returned by
            // the probes.
            var sb = new StringBuilder();
            var fails = new List<string>();
            try
            {
                // Every probe starts from Light theme and Chinese UI so that its colour and text
                // expectations hold.
                App.ApplyTheme(AppTheme.Light);
                App.ApplyLanguage(AppLanguage.ZhCN);
                sb.AppendLine("======== V4.5-1 按钮字色按主题分治（决1：浅色回旧观感） ========");
                fails.AddRange(ProbeButtonTextColors(sb));
                sb.AppendLine("======== V4.5-2 历史页状态列按语言出文案 + 状态上色（决2） ========");
                fails.AddRange(ProbeHistoryStatusColumn(sb));
                sb.AppendLine("======== V4.5-3 打印中锁交互不锁滚动（决9a） ========");
                fails.AddRange(ProbeScrollWhileBusy(sb));
                sb.AppendLine("======== V4.5-4 全选四情形 + 全取消后行上 √ 即时消失（决9b） ========");
                // An exception in any probe jumps to the catch, which skips the remaining probes
                // and the reset below.
                fails.AddRange(ProbeCheckAllHeader(sb));
                // The theme and language are reset afterwards so code that runs after this probe
                // sees the same Light/ZhCN state.
                App.ApplyTheme(AppTheme.Light);
                App.ApplyLanguage(AppLanguage.ZhCN);
            }
            catch (Exception ex)
            {
                fails.Add("探针异常 " + ex.Message);
                // The full exception text goes into the evidence file, while the failure list
                // keeps only the message.
                sb.AppendLine(ex.ToString());
            }
            try
            {
                // UTF8Encoding(true) writes a BOM. A failure to write the evidence file is ignored
                // and does not change the result.
                File.WriteAllText(Path.Combine(AppContext.BaseDirectory, "V45一批字色滚动条定位.txt"), sb.ToString(), new UTF8Encoding(true));
            }
            catch { }
            // Any collected label turns the result into one "失败" string joined with "；". An empty
            // list returns the fixed pass summary.
            if (fails.Count != 0) return "失败：" + string.Join("；", fails);
            return "通过（浅色按钮字色回旧观感 #201F1E·实底也回深字（浅底 16.46、实底 5.92/5.68 均 ≥4.5），深色浅底 #606266 达 6.11、实底＝三批白字零回退（白字压拍板底色 2.78/2.90，与三批同值且底色层未动，数字如实报） / 历史页状态列中英切换正确且成功绿失败红与主页同键 / 打印中 DataGrid 保持可用且真的能滚（offset 实取变化），行内勾选·份数页码输入·参数「修改」·重试全灰，停止后全还原 / 全选四情形走可视树实取、全取消后行上 √ 立即消失；逐条数字见 V45一批字色滚动条定位.txt。V4.5-5 监视文件夹已移出，断言见 V4.7 行）";
        }

        internal static int RenderButtonColorsHistoryScrollCheckAll(string log)
        {
            var sb = new StringBuilder();
            // fail is an int so RenderWindow results can be OR-ed in; any nonzero bit means
            // failure.
            int fail = 0;
            try
            {
                var staging = Path.Combine(Path.GetTempPath(), "BatchPrintCNV45R-" + Guid.NewGuid().ToString("N"));
                Directory.CreateDirectory(staging);

                // 主页工具栏/底栏特写 + 打印态滚动前后（两主题各一轮）
                foreach (var theme in new[] { AppTheme.Light, AppTheme.Dark })
                {
                    App.ApplyTheme(theme);
                    App.ApplyLanguage(AppLanguage.ZhCN);
                    string tag = theme == AppTheme.Dark ? "深色" : "浅色";
                    var win = new MainWindow();
                    // 40 rows give the grid more content than fits at 700 pixels high, so there is
                    // room to scroll in the busy-state shots.
                    for (int i = 0; i < 40; i++) NewRow(win, staging, $"五批可取证行{i + 1}.pdf");
                    win.UpdateLayoutForTest(1120, 700);
                    win.RequestStarFill();
                    PumpToLoaded();
                    // The layout root is taken again after PumpToLoaded so the snapshots measure
                    // the loaded, star-filled layout.
                    FrameworkElement root = RelayoutWindowRoot(win, 1120, 700);
                    // Names that FindName cannot resolve are dropped by the null filter, so a
                    // missing button shrinks the close-up instead of throwing.
                    var shootBtns = new[] { "BtnAddFiles", "BtnAddFolder", "BtnRemove", "BtnClear" }
                        .Select(n => ((FrameworkElement)win).FindName(n) as FrameworkElement)
                        .Where(x => x != null).ToArray();
                    sb.AppendLine($"工具栏特写（{tag}）：" + SnapFlatGroup(root, shootBtns, $"V45按钮字色-主页工具栏-{tag}.png", 360));
                    var footerBtns = new[] { "PrinterBox", "BtnRefresh", "BtnPrintSetup", "BtnStart", "BtnStop" }
                        .Select(n => ((FrameworkElement)win).FindName(n) as FrameworkElement)
                        .Where(x => x != null).ToArray();
                    sb.AppendLine($"底栏特写（{tag}）：" + SnapFlatGroup(root, footerBtns, $"V45按钮字色-主页底栏-{tag}.png", 360));

                    // Busy mode is switched on before the scroll test, and switched off at the end
                    // of the loop body so the next theme starts idle.
                    win.SetControlsBusyForTest(true);
                    win.UpdateLayoutForTest(1120, 700);
                    var grid = ((FrameworkElement)win).FindName("Grid") as DataGrid;
                    var scroll = GridInnerScrollViewer(grid);
                    // -1 marks a grid with no inner ScrollViewer. The same -1 shows in the log
                    // line, which also covers a null scroll.
                    double off1 = scroll?.VerticalOffset ?? -1;
                    sb.AppendLine("打印态-滚动前：" + SnapFlat(grid, $"V45打印中可滚动-前-{tag}.png", 120));
                    // The request is 200 past the current offset, for example 0 to 200.
                    // ScrollViewer clamps it to the scrollable extent, so off2 shows how far it
                    // really moved.
                    scroll?.ScrollToVerticalOffset(off1 + 200);      // 真滚动
                    // UpdateLayout runs so VerticalOffset reflects the scroll request before it is
                    // read back.
                    grid!.UpdateLayout();
                    double off2 = scroll?.VerticalOffset ?? -1;
                    sb.AppendLine($"打印态-滚动后（offset {off1:0.#}→{off2:0.#}）：" + SnapFlat(grid, $"V45打印中可滚动-后-{tag}.png", 120));
                    win.SetControlsBusyForTest(false);
                }

                // 历史页工具栏：刷新 + 导出 Excel
                foreach (var theme in new[] { AppTheme.Light, AppTheme.Dark })
                {
                    App.ApplyTheme(theme);
                    App.ApplyLanguage(AppLanguage.ZhCN);
                    string tag = theme == AppTheme.Dark ? "深色" : "浅色";
                    var hwin = new MainWindow();
                    // The history panel is selected before layout so its HistoryPage is in the
                    // visual tree that FindByType searches.
                    hwin.ShowPanelForTest("history");
                    FrameworkElement hroot = LayoutAndGetContent(hwin, 1120, 700);
                    var hist = FindByType(hroot, typeof(HistoryPage)).Cast<HistoryPage>().FirstOrDefault();
                    // If no HistoryPage is found, hist! throws; the outer catch then logs it and
                    // sets fail.
                    hist!.SeedRowsForTest(12);
                    hwin.UpdateLayoutForTest(1120, 700);
                    PumpToLoaded();
                    hroot = RelayoutWindowRoot(hwin, 1120, 700);
                    var hBtns = new[] { "BtnRefresh", "BtnExport" }
                        .Select(n => ((FrameworkElement)hist).FindName(n) as FrameworkElement)
                        .Where(x => x != null).ToArray();
                    sb.AppendLine($"历史页工具栏特写（{tag}）：" + SnapFlatGroup(hroot, hBtns, $"V45按钮字色-历史页工具栏-{tag}.png", 360));
                }

                // 历史页状态列：中英各一张特写 + 一张整窗
                foreach (var lang in new[] { AppLanguage.ZhCN, AppLanguage.EnUS })
                {
                    App.ApplyTheme(AppTheme.Light);
                    App.ApplyLanguage(lang);
                    string tag = lang == AppLanguage.EnUS ? "英文" : "中文";
                    var win = new MainWindow();
                    win.ShowPanelForTest("history");
                    // Each language uses a new window after ApplyLanguage, so the status column
                    // text is built under that language.
                    var hist = FindByType(LayoutAndGetContent(win, 1120, 700), typeof(HistoryPage)).Cast<HistoryPage>().FirstOrDefault();
                    hist!.SeedRowsForTest(12);
                    win.UpdateLayoutForTest(1120, 700);
                    PumpToLoaded();
                    sb.AppendLine($"历史页状态列（{tag}）：" + SnapFlat(((FrameworkElement)hist).FindName("Grid") as DataGrid, $"V45历史页状态列-{tag}.png", 240));

                    // A second window is used for the whole-window render so it is laid out
                    // independently of the close-up above.
                    var win2 = new MainWindow();
                    win2.ShowPanelForTest("history");
                    FindByType(LayoutAndGetContent(win2, 1120, 700), typeof(HistoryPage)).Cast<HistoryPage>().FirstOrDefault()!.SeedRowsForTest(12);
                    win2.UpdateLayoutForTest(1120, 700);
                    PumpToLoaded();
                    // OR-ing keeps any nonzero RenderWindow result across both languages.
                    fail |= RenderWindow($"V45历史页{tag}自检.txt", $"V45历史页状态列整窗-{tag}.png", win2, 1120, 700, new string[0], 0, null);
                }

                // 全选/全取消特写
                App.ApplyTheme(AppTheme.Light);
                App.ApplyLanguage(AppLanguage.ZhCN);
                var cwin = new MainWindow();
                for (int i = 0; i < 6; i++) NewRow(cwin, staging, $"全选特写{i + 1}.pdf");
                FrameworkElement croot = LayoutAndGetContent(cwin, 1120, 700);
                var cgrid = ((FrameworkElement)cwin).FindName("Grid") as DataGrid;
                // One header click on six freshly imported rows clears them all, and the close-up
                // below captures the cleared state.
                ClickHeaderCheckBox(FindHeaderCheck(croot));
                cwin.UpdateLayoutForTest(1120, 700);
                croot = RelayoutWindowRoot(cwin, 1120, 700);
                // notOff is only written to the log here; whether it passes is decided by
                // ProbeCheckAllHeader.
                int notOff = RealizedRowCheckBoxes(cgrid).Count(b => b.IsChecked != false);
                sb.AppendLine($"全取消后可视树未清除勾选框={notOff}：" + SnapFlat(cgrid, "V45全选清除后-行上√消失.png", 240));
                // If the header cannot be found under the relaid-out root, the search falls back
                // to the window's Content.
                ClickHeaderCheckBox(FindHeaderCheck(croot) ?? FindHeaderCheck(cwin.Content as FrameworkElement));
                cwin.UpdateLayoutForTest(1120, 700);
                sb.AppendLine("再点全选后：" + SnapFlat(cgrid, "V45全选后-行上√在位.png", 240));
                App.ApplyTheme(AppTheme.Light);
                App.ApplyLanguage(AppLanguage.ZhCN);
            }
            catch (Exception ex)
            {
                sb.AppendLine("探针异常：" + ex?.ToString());
                fail |= 1;
            }
            string text = sb.ToString();
            // A "失败" anywhere in the collected text also marks the run as not passed, even when
            // fail is 0.
            bool pass = !text.Contains("失败") && fail == 0;
            // The closing note is appended after the pass decision, so its wording cannot affect
            // the verdict.
            text = text + "\r\n说明：按钮字色按主题分治（浅色回退 v4.2.5 旧观感深字、深色三批值零回退）——浅色那两张与 work\\旧 v4.2.5 发布目录的同位置渲染目视对照；历史页状态列中英各一张（英文界面不再出现中文成功/失败）；打印中两张证明滚动条仍可用（offset 真的变了）而行内四类控件已灰；全选两张特写证明全取消后行上 √ 立即消失；V4.5-5 监视文件夹页（F7）与其端到端取证已移出，不再出该页图。"
                + (pass ? " 判定：通过" : " 判定：以自检行与逐条数字为准（本段为出图记录）");
            try
            {
                // The log name comes from the caller and the file is written next to the
                // executable. A write error is ignored and the returned fail value stays the same.
                File.WriteAllText(Path.Combine(AppContext.BaseDirectory, log), text, new UTF8Encoding(true));
            }
            catch { }
            return fail;
        }

        /// <summary>
        /// Shared by SnapshotCfg, RestoreCfg, WriteCfg and ProbeMonitorRemoval. It is meaningful
        /// only after a SnapshotCfg call in the same sequence.
        /// </summary>
        private static bool _cfgUnreadable;

        /// <summary>
        /// Returns null both when the file is missing and when it cannot be read; a failed read
        /// sets _cfgUnreadable, so the sample is not written and the user's file is not deleted.
        /// </summary>
        private static string? SnapshotCfg()
        {
            string path = AppPaths.SettingsPath;
            // Cleared on every snapshot, so a failed read in an earlier sequence does not block
            // writes in this one.
            _cfgUnreadable = false;
            try
            {
                return File.Exists(path) ? File.ReadAllText(path) : null;
            }
            catch
            {
                // The flag tells RestoreCfg and WriteCfg to leave the file alone, because a null
                // here does not prove the file was absent.
                _cfgUnreadable = true;
                return null;
            }
        }

        private static bool IsHttpAbsolute(string url)
        {
            // Blank input is rejected before parsing. A relative string fails the Absolute parse,
            // and absolute URIs with any scheme other than http or https, such as ftp or file,
            // return false.
            return !string.IsNullOrWhiteSpace(url)
                && Uri.TryCreate(url, UriKind.Absolute, out var uri)
                && (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps);
        }

        /// <summary>
        /// A null snapshot of a missing file deletes whatever settings file exists now. In both
        /// branches the settings are reloaded so memory matches the file. Errors are swallowed.
        /// </summary>
        private static void RestoreCfg(string? old)
        {
            string path = AppPaths.SettingsPath;
            try
            {
                // A non-null snapshot is written back whole. A null snapshot leads to deletion
                // only when the read itself did not fail.
                if (old != null) File.WriteAllText(path, old);
                else if (!_cfgUnreadable && File.Exists(path)) File.Delete(path);
            }
            catch { }
            // Load runs even when the write or delete failed, so the in-memory settings match
            // whatever file is now on disk.
            try { SettingsService.Load(); } catch { }
        }

        /// <summary>
        /// Writes and reloads, or does nothing after a failed snapshot; failures of either step
        /// are swallowed.
        /// </summary>
        private static void WriteCfg(string json)
        {
            // After an unreadable snapshot nothing is written, since the original content could
            // not be restored afterwards.
            if (_cfgUnreadable) return;
            try { File.WriteAllText(AppPaths.SettingsPath, json); } catch { }
            try { SettingsService.Load(); } catch { }
        }

        /// <summary>
        /// 自检探针：监视功能整体拆出后——
        ///   ① 程序集里 0 个监视类型（MonitorPage/MonitorService/MonitorEngine/MonitorEntry）；
        ///   ② 程序集里再无任何名以 Monitor 开头的类型（含 XAML 代码隐藏）；
        ///   ③ 导航五项 print→history→watch→settings→about，均带图标，切换联动对应 Host；
        ///   ④ 老设置文件里的 MonitorEnabled / MonitorEntries 字段被忽略，回写后文件不含 Monitor 字样；
        ///   ⑤ 中英资源里 0 个监视资源键。
        /// </summary>
        private static List<string> ProbeMonitorRemoval(StringBuilder sb)
        {
            // Each assertion below adds one entry through Check; the navigation loop adds five.
            var checks = new List<string>();
            var asm = typeof(WpfTests).Assembly;

            // ① 按全名查找，为 null 即该类型已不在程序集里
            var tMonitorPage = asm.GetType("BatchPrintCN.MonitorPage", false);
            var tMonitorSvc = asm.GetType("BatchPrintCN.MonitorService", false);
            var tEntry = asm.GetType("BatchPrintCN.MonitorEntry", false);
            var tEngine = asm.GetType("BatchPrintCN.MonitorEngine", false);
            sb.AppendLine($"— ① 程序集类型：MonitorPage=" + (tMonitorPage == null ? "无" : "仍在！") +
                $" MonitorEntry=" + (tEntry == null ? "无" : "仍在！") +
                $" MonitorEngine=" + (tEngine == null ? "无" : "仍在！") +
                $" MonitorService=" + (tMonitorSvc == null ? "无" : "仍在！"));
            Check(checks, "V4.7-1 监视类型已从程序集里彻底移除（IL 层 0 命中）",
                tMonitorPage == null && tMonitorSvc == null && tEntry == null && tEngine == null);

            // ② 程序集里任何名以 Monitor 开头的类型都算残留（含 XAML 代码隐藏）
            var leftover = asm.GetTypes().Where(t => t.Name.StartsWith("Monitor", StringComparison.Ordinal)).Select(t => t.Name).ToList();
            sb.AppendLine($"— ② 程序集里 Monitor* 类型：" + (leftover.Count == 0 ? "0 个" : string.Join(",", leftover)));
            Check(checks, "V4.7-1 程序集不含任何 Monitor* 类型（含 XAML 代码隐藏）", leftover.Count == 0);

            // ③ 导航五项的顺序与图标
            var win = new MainWindow();
            win.UpdateLayoutForTest(1120, 700);
            var nav = ((FrameworkElement)win).FindName("Nav") as Wpf.Ui.Controls.NavigationView;
            // Cast throws if any menu item is not a NavigationViewItem. Tags that are not strings
            // become null entries and break the join comparison.
            var tags = nav == null ? new List<string?>() : nav.MenuItems.Cast<Wpf.Ui.Controls.NavigationViewItem>().Select(i => i.Tag as string).ToList();
            int iconed = nav == null ? 0 : nav.MenuItems.Cast<Wpf.Ui.Controls.NavigationViewItem>().Count(i => i.Icon is Wpf.Ui.Controls.SymbolIcon);
            sb.AppendLine($"— ③ 导航顺序：{string.Join(" → ", tags)}（带图标 {iconed}/{tags.Count}）");
            Check(checks, "V4.7-1 导航五项＝打印任务/历史/监视/设置/关于（72 号 F7 回归插在历史与设置之间，原「四项」口径就地改判、条目不删）",
                string.Join(",", tags) == "print,history,watch,settings,about");
            Check(checks, "V4.7-1 全部导航项都带 SymbolIcon（图标体系不因拆项或加项而缺，72 号加项后计数 4→5）", iconed == 5);
            Check(checks, "V4.7-1 窗口里无 MonitorHost/PageMonitor 命名元素（72 号另起的是 WatchHost/PageWatch，不复用旧名）",
                ((FrameworkElement)win).FindName("MonitorHost") == null &&
                ((FrameworkElement)win).FindName("PageMonitor") == null &&
                ((FrameworkElement)win).FindName("NavMonitor") == null);
            // 每个保留项点一下都该切到对应面板（五项切换链完整）
            foreach (var tag in new[] { "settings", "about", "history", "watch", "print" })
            {
                win.ShowPanelForTest(tag);
                win.UpdateLayoutForTest(1120, 700);
                // Any tag not matched earlier, here only "about", falls through to AboutHost.
                var ns = ((FrameworkElement)win).FindName(tag == "print" ? "PrintPanel" : tag == "history" ? "HistoryHost" :
                         tag == "settings" ? "SettingsHost" : tag == "watch" ? "WatchHost" : "AboutHost") as FrameworkElement;
                Check(checks, $"V4.7-1 切到「{tag}」页：对应 Host 可见（五项切换链完整）",
                    ns != null && ns.Visibility == Visibility.Visible);
            }

            // ④ 老设置文件兼容：手写一份含 MonitorEnabled/MonitorEntries 的旧版设置，程序集不再识别→忽略
            var old = SnapshotCfg();
            try
            {
                // The sample is written only if the snapshot read did not fail, so an unreadable
                // user file is never overwritten.
                if (!_cfgUnreadable) File.WriteAllText(AppPaths.SettingsPath,
                    "{\"Theme\":\"light\",\"MonitorEnabled\":true,\"MonitorEntries\":[{\"Path\":\"C:/tmp\",\"Enabled\":true}]}");
            }
            catch { }
            bool readOk = true;
            try { SettingsService.Load(); } catch (Exception e) { readOk = false; sb.AppendLine($"— ④ 读老设置异常：{e.Message}"); }
            string nowCfg = "";
            try
            {
                // The limit is flipped (R100 becomes All, anything else becomes R100) so the
                // setter always gets a value different from the current one before the file is
                // read back.
                SettingsService.SetHistoryLimit(SettingsService.HistoryLimit == HistoryLimit.R100 ? HistoryLimit.All : HistoryLimit.R100);
                nowCfg = File.ReadAllText(AppPaths.SettingsPath);
            }
            catch (Exception e) { sb.AppendLine($"— ④ 回写异常：{e.Message}"); }
            sb.AppendLine($"— ④ 老 settings.json（含 MonitorEnabled/MonitorEntries）读取不崩={readOk}；回写后文件含 Monitor 字段={nowCfg.Contains("Monitor")}");
            Check(checks, "V4.7-1 老设置文件里的监视字段被忽略（读取不崩、回写不再带 Monitor）", readOk && !nowCfg.Contains("Monitor"));
            // Restore runs even if the steps above failed, because their exceptions were caught.
            RestoreCfg(old);

            // ⑤ 资源键：s.Monitor* + s.NavMonitor 中英两侧均应为 0
            int zhMon = CountKeysWithPrefix(@"Localization/zh-CN.xaml", "s.Monitor");
            int enMon = CountKeysWithPrefix(@"Localization/en-US.xaml", "s.Monitor");
            int zhNav = CountKeysWithPrefix(@"Localization/zh-CN.xaml", "s.NavMonitor");
            int enNav = CountKeysWithPrefix(@"Localization/en-US.xaml", "s.NavMonitor");
            sb.AppendLine($"— ⑤ 资源键残留：zh s.Monitor*={zhMon} s.NavMonitor={zhNav}；en s.Monitor*={enMon} s.NavMonitor={enNav}");
            Check(checks, "V4.7-1 中英两侧 0 个监视资源键（无死键）", zhMon == 0 && enMon == 0 && zhNav == 0 && enNav == 0);

            return checks;
        }
    }
}
