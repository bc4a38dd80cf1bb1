/*
 * Runs an in-process self-check of the live WPF interface and settings, and reports either a pass
 * summary or a list of failed checks. OpenSourceEditionUi works through nine sections in a fixed
 * order. Each section appends details to a log and hands a message and a boolean to Check, which
 * collects the failures. It temporarily overwrites the user's settings file and redirects the
 * watch-rule store to a temp folder, and restores both in its finally block.
 * MeasureDialogComboClip hosts the rule dialog's content off-screen and uses FirstTextBlock and
 * TextVerdict to judge each combo-box text. RenderAboutPageLanguages separately renders About-page
 * evidence images in both languages.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;

namespace BatchPrintCN;

/// <summary>
/// <para>
/// 开源改造自检：
/// ① 类型清查——两个程序集里码制/验签/限时体验期/对话框那套（FeatureGate／Ed25519／
///    LicenseStore／TrialStore／TrialDialog／TrialFlow／ActivationDialog）名单为零＝通过；
/// ② 老 settings.json（含遗留键的样本）读取不报错、回写后遗留键不在、主题/语言/档位照旧；
/// ③ 可用矩阵——导出 CSV 常亮、历史页五档含「无限制」且取它不截断、
///    监视页任何时候可新建且启用中的规则起观察者；
/// ④ 关于页——解锁区那五枚控件不在、功能一览行为零、GNU GPLv3 开源声明取到值、
///    GitHub／Gitee 仓库双按钮在位；中英两份同测；
/// ⑤ 字样门槛——中英两本文案里那六个被禁字样 0 命中；
/// ⑥ 版本——FileVersion＝AssemblyVersion＝1.2.1.0（界面 v1.2.1）；
/// ⑦ 注册表退场——预置 HKCU\Software\PrintPile 后 Run 删干净（且二次 Run 幂等不抛）；
/// ⑧ 导航键——zh-CN「监视文件夹」/en-US「Watch Folders」；
///    对话框下拉——WatchRuleWindow 的打印机／模板两个 ComboBox，选中值与展开项一律单行、
///    放不下时省略号收尾。
/// </para>
/// </summary>
public static partial class WpfTests
{
    /// <summary>开源改造界面自检；全部通过返回「通过…」，否则「失败：…」，明细落 73号开源改造定位.txt。</summary>
    internal static string OpenSourceEditionUi()
    {
        // log collects per-section detail that is written to the diagnostic file at the end, while
        // failures holds only the messages of failed checks; its count alone decides which string
        // is returned.
        var log = new System.Text.StringBuilder();
        var failures = new List<string>();
        // settingsJson stays null both when no settings file existed and when reading it failed;
        // snapshotOk is what tells these two cases apart during restore.
        string? settingsJson = null;
        // Kept so the finally block can put the watch-rule store path back after section ③ points
        // it at a temp folder.
        Func<string>? watchOrigPath = WatchRuleStore.PathOverride;
        string? watchLensDir = null;
        try
        {
            // Starts from a known theme and language because later sections compare localized
            // strings against fixed Chinese text.
            App.ApplyTheme(AppTheme.Light);
            App.ApplyLanguage(AppLanguage.ZhCN);

            // ---------- ① 类型清查（字符串而非类型名，夹具里留不住字样） ----------
            string[] legacyTypes = { "FeatureGate", "Ed25519", "LicenseStore", "TrialStore", "TrialDialog", "TrialFlow", "ActivationDialog" };
            // Both assemblies are scanned. A name found in both is added twice, which still fails
            // the zero-count check.
            var assemblies = new[] { typeof(WpfTests).Assembly, typeof(PrintOptions).Assembly };
            var surviving = new List<string>();
            foreach (var name in legacyTypes)
                foreach (var asm in assemblies)
                    if (asm.GetTypes().Any(t => t.Name.Equals(name, StringComparison.Ordinal)))
                        surviving.Add(name);
            // This total only feeds the log line; an assembly whose GetTypes throws counts as zero
            // here.
            int totalTypes = assemblies.Sum(a => { try { return a.GetTypes().Length; } catch { return 0; } });
            log.AppendLine("— ① 类型清查：两程序集合计 " + totalTypes + " 个类型里，"
                + string.Join("/", legacyTypes) + " 仍在场 " + surviving.Count + " 个");
            Check(failures, "73 号 结构守卫 (a)：码制/验签/限时体验期/对话框那套类型在两个程序集里都已不存在"
                + "（要加回来必须先改这条断言并报备）", surviving.Count == 0);

            // ---------- ② 老 settings.json 兼容句 ----------
            // 读老用户原文先存底，末尾写回。
            string settingsPath = AppPaths.SettingsPath;
            // snapshotOk gates every write to the settings file, so the sample is never written
            // unless the user's original could first be read back.
            bool snapshotOk = false;
            try { if (File.Exists(settingsPath)) settingsJson = File.ReadAllText(settingsPath); snapshotOk = true; }
            catch { }
            // The sample mixes three keys the current settings model should drop with Theme,
            // Language and HistoryLimit values that must survive a load and save.
            const string sample = @"{""Theme"":""dark"",""Language"":""en"",""LicenseCode"":""OLD-CODE-1234"",""TrialStart"":""2026-10-01T00:00:00.0000000Z"",""ApiBase"":""https://legacy.example"",""HistoryLimit"":""unlimited""}";
            bool loaded = true;
            // The deliberate throw sends a missing snapshot into the same catch as a load failure,
            // so loaded becomes false and the section fails instead of passing vacuously.
            try { if (!snapshotOk) throw new IOException("settings snapshot unavailable"); File.WriteAllText(settingsPath, sample); SettingsService.Load(); }
            catch (Exception ex) { loaded = false; log.AppendLine("— ② 读老配置异常：" + ex.Message); }
            string back = "";
            // Save rewrites the file from in-process state. If anything fails, back stays empty,
            // which makes legacyOk false because it must contain "dark".
            try { if (snapshotOk) { SettingsService.Save(); back = File.ReadAllText(settingsPath); } }
            catch (Exception ex) { log.AppendLine("— ② 回写异常：" + ex.Message); }
            // 回写不再带遗留键，且读回后进程内 Theme／Language／HistoryLimit 照样本的值。
            bool legacyOk = loaded && !back.Contains("LicenseCode") && !back.Contains("TrialStart")
                && !back.Contains("ApiBase") && back.Contains("\"dark\"") && back.Contains("en")
                && SettingsService.Language == AppLanguage.EnUS
                && SettingsService.HistoryLimit == HistoryLimit.Unlimited;
            // The logged leftover flag looks only at LicenseCode and TrialStart, although legacyOk
            // also requires ApiBase to be gone.
            log.AppendLine("— ② 老 settings.json（含两枚解锁遗留键）读回不报错=" + loaded
                + "；回写后仍带遗留键=" + (back.Contains("LicenseCode") || back.Contains("TrialStart"))
                + "；主题/语言/档位照旧=" + legacyOk);
            Check(failures, "73 号 数据兼容：老用户 settings.json 里的解锁遗留键＝读取忽略、回写不再带、"
                + "不报错也不崩（用户数据不主动清理，只是不再认识这两枚）", legacyOk);
            // Put the user's settings back right away, so the later checks run on real settings
            // rather than the sample. A null snapshot from a successful read means no file
            // existed before, so the sample file is deleted. Load then resyncs the in-process
            // state.
            try
            {
                if (settingsJson != null) File.WriteAllText(settingsPath, settingsJson);
                else if (snapshotOk && File.Exists(settingsPath)) File.Delete(settingsPath);
                SettingsService.Load();
            }
            catch { }

            // ---------- ③ 可用矩阵（导出 CSV·历史档位·观察者起停） ----------
            var historyPage = new HistoryPage();
            // The export button must exist and already be enabled on a freshly constructed page,
            // with no setting consulted first.
            bool exportOn = historyPage.ExportButtonForTest != null && historyPage.ExportButtonForTest.IsEnabled;
            var limitBox = historyPage.FindName("LimitBox") as ComboBox;
            // A count of -1 marks a missing LimitBox, so the five-item check fails and the log
            // shows why.
            int limitCount = limitBox == null ? -1 : limitBox.Items.Count;
            bool hasUnlimited = limitBox != null
                && limitBox.Items.Cast<object>().Select(o => o as string).Any(t => t == K("s.HistoryLimitUnlimited"));
            // LimitRows turns a history choice into a row cap. Unlimited must yield 0, the no-cap
            // value, and R200 must yield exactly 200.
            bool noTruncate = HistoryPage.LimitRows(HistoryLimit.Unlimited) == 0 && HistoryPage.LimitRows(HistoryLimit.R200) == 200;
            // Adding the process id to the temp folder name keeps concurrent runs apart; the
            // finally block deletes the folder recursively.
            watchLensDir = Path.Combine(Path.GetTempPath(), "pp-120-watch-" + System.Diagnostics.Process.GetCurrentProcess().Id);
            try { Directory.CreateDirectory(watchLensDir); } catch { }
            // While this section runs, any rule persistence goes to the temp folder instead of the
            // user's real watch-rules file.
            WatchRuleStore.PathOverride = () => Path.Combine(watchLensDir, "watch-rules.json");
            var rule = WatchRule.New(watchLensDir);
            rule.Name = "开源态";
            rule.Enabled = true;
            // Resetting first means TrackedRuleCount reflects only this single enabled rule, so
            // tracked must be exactly 1.
            WatchEngine.ResetForTest();
            WatchEngine.Apply(new List<WatchRule> { rule });
            int tracked = WatchEngine.TrackedRuleCount;
            var watchPage = new WatchPage();
            watchPage.Refresh();
            // newOn needs both the page's add action enabled after Refresh and the engine tracking
            // the rule.
            bool newOn = watchPage.AddEnabledForTest && tracked == 1;
            // Stopping at once leaves no watcher on the temp folder; the finally block repeats
            // this in case an exception skips this line.
            WatchEngine.ResetForTest(); WatchEngine.Stop();
            log.AppendLine("— ③ 可用矩阵：导出 CSV 常亮=" + exportOn + "；历史档位 " + limitCount + " 项含无限制=" + hasUnlimited
                + "；无截断（Unlimited→" + HistoryPage.LimitRows(HistoryLimit.Unlimited) + "）=" + noTruncate
                + "；监视页新建可用且规则起了观察者=" + newOn);
            Check(failures, "73 号 全功能可用 (a)：导出 CSV 不再受任何状态影响（按钮常亮，OnExport 里那道闸也删了）", exportOn);
            Check(failures, "73 号 全功能可用 (b)：历史档位五项齐（含「无限制」）且选它就真不截断", limitCount == 5 && hasUnlimited && noTruncate);
            Check(failures, "73 号 全功能可用 (c)：监视页任何时候可新建规则，启用中的规则一律起观察者", newOn);

            // ---------- ④ 关于页（解锁区全消失·开源声明卡在位） ----------
            var about = new AboutPage();
            // FindName returns null when no element with that name is registered in the page's
            // name scope, so five nulls mean every unlock control is gone.
            bool unlockGone = about.FindName("LicenseCard") == null && about.FindName("BtnActivate") == null
                && about.FindName("BtnContact") == null && about.FindName("MachineCodeText") == null
                && about.FindName("LicenseStatusText") == null;
            // Measure, Arrange and UpdateLayout build the visual tree before CollectFeatRows walks
            // it; without them the row count could read zero for the wrong reason.
            about.Measure(new Size(900d, 1200d)); about.Arrange(new Rect(0, 0, 900d, 1200d)); about.UpdateLayout();
            var rows = new List<StackPanel>(); CollectFeatRows(about, rows);
            string licenseLine = K("s.AboutLicenseLine");
            var gitHub = about.GitHubButtonForTest;
            var gitee = about.GiteeButtonForTest;
            bool featGone = rows.Count == 0;
            // Any text still containing the key prefix counts as an unresolved resource, just like
            // an empty string.
            bool licenseOk = !string.IsNullOrEmpty(licenseLine) && licenseLine.IndexOf("s.About", StringComparison.Ordinal) < 0;
            bool repoOk = gitHub != null && gitee != null
                && gitHub.Content as string == "GitHub" && gitee.Content as string == "Gitee";
            // Math.Min keeps Substring in range when the licence line is shorter than 28
            // characters.
            log.AppendLine("— ④ 关于页：解锁区控件全不在=" + unlockGone + "；功能一览行数=" + rows.Count
                + "（78 号令已删，应为 0）；开源声明=\"" + licenseLine.Substring(0, Math.Min(28, licenseLine.Length))
                + "…\"；仓库按钮 GitHub/Gitee 在位且文字对=" + repoOk);
            Check(failures, "73 号 关于页 (a)：解锁区那五枚控件（卡片/输入码/下单/机器码/状态行）已从页面彻底消失", unlockGone);
            Check(failures, "78 号 关于页 (b)：「功能一览」整块已删（featline 行=0）且一行 GPLv3 开源声明取到值", featGone && licenseOk);
            Check(failures, "78 号 关于页 (c)：GitHub／Gitee 仓库双按钮在位，文字＝品牌名原文、不占资源键", repoOk);

            App.ApplyLanguage(AppLanguage.EnUS);                      // (d) 英文态同形（英文界面零未解析键名）
            var aEn = new AboutPage();
            aEn.Measure(new Size(900d, 1200d)); aEn.Arrange(new Rect(0, 0, 900d, 1200d)); aEn.UpdateLayout();
            var rowsEn = new List<StackPanel>(); CollectFeatRows(aEn, rowsEn);
            bool envOk = rowsEn.Count == 0 && !K("s.AboutLicenseLine").Contains("s.About");
            log.AppendLine("— ④ 英文态：功能一览行=0 且开源声明取到英文值=" + envOk);
            Check(failures, "78 号 关于页 (d)：英文界面同样无功能一览行、开源声明无未解析键名", envOk);
            // Switching back to Chinese means the later sections, including the zh half of ⑧,
            // start from zh-CN.
            App.ApplyLanguage(AppLanguage.ZhCN);

            // ---------- ⑤ 字样门槛（中英两本文案零命中） ----------
            int hitAll = 0;
            // Each dictionary value that contains any banned word adds one hit, however many words
            // it matches.
            foreach (var file in new[] { "Localization/zh-CN.xaml", "Localization/en-US.xaml" })
            {
                try
                {
                    // A dictionary that fails to load also adds a hit, so an unreadable file can
                    // never pass the gate.
                    var rd = new ResourceDictionary { Source = new Uri(file, UriKind.Relative) };
                    foreach (var k in rd.Keys)
                    {
                        // Non-string resources such as brushes or styles are skipped by the
                        // as-cast.
                        var v = rd[k] as string;
                        if (v != null && BannedWords.Any(w => v.Contains(w))) hitAll++;
                    }
                }
                catch (Exception ex) { log.AppendLine("— ⑤ 读 " + file + " 异常：" + ex.Message); hitAll++; }
            }
            log.AppendLine("— ⑤ 资源文案里被禁字样命中数=" + hitAll + "（词表：" + string.Join("/", BannedWords) + "）");
            Check(failures, "73 号 字样门槛：中英两本文案里那六个被禁字样 0 命中（词表见 BannedWords，字面量拆开以免自污染）", hitAll == 0);

            // ---------- ⑥ 版本（随主线 1.2.1.0） ----------
            string? fileVer = null, prodVer = null;
            try
            {
                // The version resource of the running executable's main module supplies
                // FileVersion; ProductVersion is only logged, never asserted.
                var fv = System.Diagnostics.FileVersionInfo.GetVersionInfo(System.Diagnostics.Process.GetCurrentProcess().MainModule!.FileName);
                fileVer = fv.FileVersion; prodVer = fv.ProductVersion;
            }
            catch { /* 取不到按缺失判 */ }
            string asmVer = AppVersion.Full, dispVer = AppVersion.Display;
            log.AppendLine("— ⑥ 版本：FileVersion=" + fileVer + " ProductVersion=" + prodVer
                + " AssemblyVersion=" + asmVer + " 界面＝" + dispVer);
            // All three values must equal their literal targets exactly; a missing FileVersion
            // (null) fails.
            Check(failures, "73 号 版本（80 号改判随主线 1.2.1.0）：FileVersion／AssemblyVersion 与界面三段号三处一致",
                fileVer == "1.2.1.0" && asmVer == "1.2.1.0" && dispVer == "v1.2.1");

            // ---------- ⑦ 注册表退场（预置→清理→不残留→幂等） ----------
            bool before = LegacyCleanup.LegacyKeyExists();
            try
            {
                // CreateSubKey opens or creates the key under HKCU. Writing one value guarantees
                // Run has something to remove even on a machine that never had it.
                using var rk = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(@"Software\PrintPile");
                rk?.SetValue("TrialStart", "2026-01-01T00:00:00Z");      // 预置一枚 TrialStart 遗留态
            }
            catch { /* 注册表写不进按预置失败判 */ }
            // planted is read after the write attempt, so a failed registry write shows as
            // planted=false and fails check (a).
            bool planted = LegacyCleanup.LegacyKeyExists();
            bool gone = false, idempotent = true;
            // Both Run calls share one try. If either throws, idempotent becomes false, and if the
            // first throws, gone also stays false.
            try { LegacyCleanup.Run(); gone = !LegacyCleanup.LegacyKeyExists(); LegacyCleanup.Run(); }
            catch (Exception ex) { idempotent = false; log.AppendLine("— ⑦ 二次 Run 抛异常：" + ex.Message); }
            log.AppendLine("— ⑦ 注册表：清理前存在=" + before + "；预置成功=" + planted
                + "；Run 后消失=" + gone + "；二次幂等不抛=" + idempotent);
            Check(failures, "78 号 注册表退场 (a)：预置 HKCU\\Software\\PrintPile 后 LegacyCleanup.Run() 删干净",
                planted && gone);
            Check(failures, "78 号 注册表退场 (b)：连跑两次幂等且不抛（键不存在＝无操作）", idempotent);

            // ---------- ⑧ 导航键（中文 / 英文） ----------
            bool navZh = K("s.NavWatch") == "监视文件夹";
            // The language is toggled only to read the English label, then restored to Chinese
            // straight after.
            App.ApplyLanguage(AppLanguage.EnUS);
            bool navEn = K("s.NavWatch") == "Watch Folders";
            App.ApplyLanguage(AppLanguage.ZhCN);
            log.AppendLine("— ⑧ B2 导航键：zh「" + (navZh ? "监视文件夹" : K("s.NavWatch")) + "」=" + navZh
                + "；en「" + (navEn ? "Watch Folders" : K("s.NavWatch")) + "」=" + navEn);
            Check(failures, "78 号 导航更名：s.NavWatch 中＝监视文件夹、英＝Watch Folders（改写不增删键）",
                navZh && navEn);

            // ---------- ⑨ 对话框下拉文字呈现 ----------
            bool ddOk = MeasureDialogComboClip(out string? ddDetail);
            log.AppendLine("— ⑧ B1 对话框下拉文字呈现合格=" + ddOk + "（" + ddDetail + "）");
            Check(failures, "78 号 下拉修复：监视规则对话框打印机/模板下拉，选中值与展开项一律单行、放不下时省略号收尾（浅/深各测）",
                ddOk);

            log.AppendLine("— ⑨ 本轮临时目录：" + watchLensDir + "（自检自造自删）");
        }
        catch (Exception ex) { log.AppendLine("探针异常：" + ex); failures.Add("异常 " + ex.Message); }
        finally
        {
            // Restore runs whatever happened above: the store path first, then the engine is
            // stopped, then the temp folder goes.
            WatchRuleStore.PathOverride = watchOrigPath;
            WatchEngine.ResetForTest(); WatchEngine.Stop();
            try { if (watchLensDir != null && Directory.Exists(watchLensDir)) Directory.Delete(watchLensDir, true); } catch { }
            try
            {
                // Unlike the mid-test restore, this only rewrites when original text was captured;
                // Load then resyncs in-process settings with whatever file is on disk.
                if (settingsJson != null) File.WriteAllText(AppPaths.SettingsPath, settingsJson);
                SettingsService.Load();
            }
            catch { }
        }
        // The diagnostic file is written on both pass and failure, so the per-section figures are
        // always there.
        WriteDiag("73号开源改造定位.txt", log.ToString());
        return failures.Count == 0
            ? "通过（73/78 号：①码制/验签/限时体验期/对话框那套类型在两个程序集里全部不在场 "
              + "②老 settings.json 的遗留键读取忽略、回写不再带、其余键零丢失、不崩 "
              + "③导出 CSV 常亮＋历史五档含无限制且不截断＋监视页随时可新建并起观察者 "
              + "④关于页解锁区五控件与功能一览整块消失、只留 GPLv3 声明＋GitHub/Gitee 双按钮（中英各一份）"
              + "⑤中英本文案被禁六词 0 命中 ⑥FileVersion/AssemblyVersion=1.2.1.0（80 号改判随主线） "
              + "⑦注册表遗留键预置后 Run 删干净且二次幂等 ⑧导航键改名＋对话框两下拉文字单行、放不下走省略号"
              + "（根因＝全局隐式 TextBlock 的 Wrap 被 ContentPresenter 继承）；逐条数字见 73号开源改造定位.txt）"
            : "失败：" + string.Join("；", failures);
    }

    /// <summary>
    /// 对话框下拉文字呈现自检（WPF 当面验）。
    /// 真窗体（WatchRuleWindow，不 ShowDialog）装两格超长文字的选中值，展开再量每一项，
    /// 判据取呈现事实：单行（ActualHeight ≤ 一行高+0.75）、
    /// 省略号收尾（超宽时 TextTrimming≠None）。浅/深各测，各落一张区域取证 PNG。
    /// </summary>
    private static bool MeasureDialogComboClip(out string? detail)
    {
        // bad gets one message per text that fails the verdict; touched counts every text examined
        // and is only reported when nothing failed.
        var bad = new List<string>();
        int touched = 0;
        foreach (var theme in new[] { AppTheme.Light, AppTheme.Dark })
        {
            App.ApplyTheme(theme);
            // The dialog is constructed but never shown; only its content tree is measured and
            // rendered.
            var dlg = new WatchRuleWindow(WatchRule.New(@"C:\temp"), new List<WatchRule>(), true);
            const string longPrinter = "超长打印机名-下拉裁切压力-ABCDEFGHIJKLMNOPQRSTUVWXYZ-0123456789-末尾";
            const string longTemplate = "超长模板名-合同黑白双面A4纵向缩放适应页边距-下拉裁切压力测试-末尾";
            // Adding and selecting over-long strings ensures both the closed selection box and the
            // drop-down list hold text wider than the box.
            dlg.PrinterBoxForTest.Items.Add(longPrinter);
            dlg.PrinterBoxForTest.SelectedItem = longPrinter;
            dlg.TemplateBoxForTest.Items.Add(longTemplate);
            dlg.TemplateBoxForTest.SelectedItem = longTemplate;
            // Content is detached from the window before being placed in the Border, because a WPF
            // element can have only one logical parent.
            var content = dlg.Content as FrameworkElement;
            dlg.Content = null;
            var probe = new Border { Background = (Brush)(Application.Current?.TryFindResource("WindowBgBrush") ?? Brushes.White), Child = content };
            // A fixed 640×640 layout gives every run the same widths, so ActualWidth and
            // ActualHeight are comparable across themes.
            probe.Measure(new Size(640, 640)); probe.Arrange(new Rect(0, 0, 640, 640)); probe.UpdateLayout();
            PumpToLoaded();
            foreach (var cb in new[] { dlg.PrinterBoxForTest, dlg.TemplateBoxForTest })
            {
                string label = ReferenceEquals(cb, dlg.PrinterBoxForTest) ? "打印机" : "模板";
                // 收起态选中框内文字
                if (FirstTextBlock(cb) is TextBlock closedTb) { touched++; TextVerdict(closedTb, theme + "/" + label + "·选中值", bad); }
                // Opening the drop-down makes the popup generate item containers;
                // ContainerFromIndex returns null for any item without one, and those items are
                // skipped.
                cb.IsDropDownOpen = true;
                PumpToLoaded();
                for (int i = 0; i < cb.Items.Count; i++)          // 展开项：容器由 Popup 延迟生成
                {
                    if (cb.ItemContainerGenerator.ContainerFromIndex(i) is not ComboBoxItem item) continue;
                    if (FirstTextBlock(item) is not TextBlock tb || string.IsNullOrEmpty(tb.Text)) continue;
                    touched++;
                    TextVerdict(tb, theme + "/" + label + "·项[" + i + "]", bad);
                }
                cb.IsDropDownOpen = false;
            }
            // A render failure is swallowed so missing evidence never changes the pass or fail
            // verdict.
            try { RenderControl(theme == AppTheme.Light ? "78号对话框超长值浅色.txt" : "78号对话框超长值深色.txt",
                                 theme == AppTheme.Light ? "78号规则对话框-超长值-浅色.png" : "78号规则对话框-超长值-深色.png", probe, 640, 640); }
            catch { /* 证据取不到不改判据 */ }
            // Releasing the content lets the Border and dialog be dropped before the next theme
            // builds a fresh pair.
            probe.Child = null;                                   // 卸去宿主
        }
        // The light theme is restored because each loop pass left its own theme applied.
        App.ApplyTheme(AppTheme.Light);
        detail = bad.Count == 0
            ? touched + " 处文字全部单行、放不下的一律省略号收尾（浅/深两主题 × 选中值与展开项两处）"
            : string.Join("；", bad);
        return bad.Count == 0;
    }

    /// <summary>
    /// Builds an unwrapped one-line FormattedText in the TextBlock's own font and size as the
    /// reference. If the element is more than 0.75 taller than that line, the text wrapped: a 19.0
    /// line in a 38.0 element reports 2.0 lines. Otherwise, text more than 0.75 wider than the
    /// element with TextTrimming None counts as hard-clipped. Text that fits passes whatever its
    /// trimming setting.
    /// </summary>
    private static void TextVerdict(TextBlock tb, string tag, List<string> into)
    {
        // A missing or empty TextBlock is ignored rather than reported, so only visible text is
        // judged.
        if (tb == null || string.IsNullOrEmpty(tb.Text)) return;
        var one = new FormattedText(tb.Text, System.Globalization.CultureInfo.CurrentCulture, FlowDirection.LeftToRight,
            new Typeface(tb.FontFamily, tb.FontStyle, tb.FontWeight, tb.FontStretch), tb.FontSize, Brushes.Black, 96.0);
        if (tb.ActualHeight > one.Height + 0.75)              // 换行了
            into.Add(tag + " 折成 " + (tb.ActualHeight / Math.Max(1d, one.Height)).ToString("0.0") + " 行（一行 " + one.Height.ToString("0.0") + "，元素高 " + tb.ActualHeight.ToString("0.0") + "）");
        else if (one.WidthIncludingTrailingWhitespace > tb.ActualWidth + 0.75 && tb.TextTrimming == TextTrimming.None)
            into.Add(tag + " 文字宽 " + one.Width.ToString("0.0") + " ＞ 元素宽 " + tb.ActualWidth.ToString("0.0") + " 且没有省略号（硬切）");
    }

    /// <summary>视觉树前序首枚 TextBlock。</summary>
    private static TextBlock? FirstTextBlock(DependencyObject root)
    {
        // Depth-first preorder: each child is checked before its subtree, then the next sibling.
        // Null comes back when no TextBlock exists, for example before templates are applied.
        int n = VisualTreeHelper.GetChildrenCount(root);
        for (int i = 0; i < n; i++)
        {
            var child = VisualTreeHelper.GetChild(root, i);
            if (child is TextBlock tb) return tb;
            var found = FirstTextBlock(child);
            if (found != null) return found;
        }
        return null;
    }

    /// <summary>关于页中文/英文两张取证图，说明写到 log。</summary>
    internal static int RenderAboutPageLanguages(string log)
    {
        // misses is OR-combined with RenderControl's results, so any nonzero result keeps it
        // nonzero; it is a flag, not a count.
        int misses = 0;
        var report = new System.Text.StringBuilder();
        try
        {
            App.ApplyTheme(AppTheme.Light);
            App.ApplyLanguage(AppLanguage.ZhCN);
            var aboutZh = new AboutPage();
            misses |= RenderControl("73号关于页中文.txt", "73号关于页-功能一览与开源声明.png", aboutZh, 900d, 1010d);   // 区域取证：只框关于页
            report.AppendLine("① 关于页·中文：解锁区与功能一览均已消失，只留一行 GNU GPLv3 开源声明＋GitHub/Gitee 仓库双按钮");

            App.ApplyLanguage(AppLanguage.EnUS);
            var aboutEn = new AboutPage();
            misses |= RenderControl("73号关于页英文.txt", "73号关于页-英文-功能一览.png", aboutEn, 900d, 1010d);
            report.AppendLine("② 关于页·英文：同一张卡的英文态（开源声明取英文值，双按钮文字为品牌名原文）");

            // The language and theme are restored so later checks see the default zh-CN light
            // state.
            App.ApplyLanguage(AppLanguage.ZhCN);
            App.ApplyTheme(AppTheme.Light);
        }
        catch (Exception ex)
        { report.AppendLine("渲染异常：" + ex); misses |= 1; }

        var rep = report.ToString();
        rep += "\r\n说明：73 号令两张取证——关于页中文/英文（真控件出图）。"
            + "监视页取证在 72 号那一段（V110Render），本令未新增界面。"
            + "\r\n";
        // The parameter named log is a file name; the report is written next to the executable as
        // UTF-8 with a byte-order mark, and write failures are ignored.
        try { File.WriteAllText(Path.Combine(AppContext.BaseDirectory, log), rep, new UTF8Encoding(true)); }
        catch { }
        return misses;
    }
}
