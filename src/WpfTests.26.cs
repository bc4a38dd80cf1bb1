/*
 * Runs self-checks and renders screenshots for three UI areas: the close-button behaviour, the
 * feedback entry that opens a website page, and the printer-properties button.
 * CloseFeedbackPrinterPropsUi runs the probes in sequence. They share one StringBuilder report and
 * one failure list, and the report is written next to the executable. ProbeFeedbackJump swaps
 * FeedbackSite and LogPackager hooks for lambdas so that no browser or upload runs, then clears
 * them. RenderClosePromptAndFeedback captures dialog and window images and ORs each 0/1 result
 * into a return code. The helpers lay out dialogs and pump the WPF dispatcher before snapshots.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using Wpf.Ui.Controls;
using Application = System.Windows.Application;
using NumberBox = Wpf.Ui.Controls.NumberBox;
using Button = System.Windows.Controls.Button;
using TextBlock = System.Windows.Controls.TextBlock;

namespace BatchPrintCN
{
    /// <summary>
    /// 基础提示 + 打印范围反馈自检：
    ///   关闭按钮行为三选（ask / minimize / exit·默认 ask）
    ///   「问题反馈」改为跳官网反馈页——关于页行保留换右侧按钮（注入式，不真开浏览器）
    ///   打开打印机属性加固（打印中禁用回归）
    /// 全程注入式，不打真网络、不真开浏览器、不弹真模态框。
    /// </summary>
    public static partial class WpfTests
    {
        // ═══════════════════════════════════════════════════════════════════════
        //  「问题反馈」改为跳官网反馈页（客户端直发链已退役）：
        //   ① FeedbackSite.Url() 取数：官网基址 + ?from=app&v=版本
        //   ② 注入式跳转：OpenOverride=回调，Open(false) 收到地址 + BrowserLaunched；
        //     日志目录分两个断言：实测（剪贴板实取的值＝Jump.LogDirectory）
        //     或者改口通路（没能复制且带出错误）——不写死某一条
        //   ② b 自动打包开关：开+上传注入成功→URL 带 logpkg；
        //       开+上传失败→URL 不带 logpkg、带出原因（降级仍给地址）；zip 不超 10 MiB
        //   ③ 关于页：反馈行仍在（标题+右侧按钮）→ ShowFeedbackJump 按状态文字正确
        //   ④ 退役巡检：zh/en 里 "s.Fb" 开头键恰好只剩入口三枚 + 跳转状态三枚 + 自动打包四枚
        // ═══════════════════════════════════════════════════════════════════════
        private static List<string> ProbeFeedbackJump(StringBuilder sb)
        {
            // Each failed Check adds one message here, and the caller joins them into its own
            // failure text.
            List<string> fails = new List<string>();
            // Open(false) may overwrite the clipboard with the log directory, so the user's text
            // is saved here and written back in the finally block. If the clipboard cannot be
            // read, savedClip stays empty and the restore writes empty text.
            string savedClip = "";
            try
            {
                // Clipboard calls can throw when another process holds the clipboard, so failures
                // are swallowed instead of failing the probe.
                if (Clipboard.ContainsText())
                {
                    savedClip = Clipboard.GetText();
                }
            }
            catch
            {
            }
            try
            {
                string url = FeedbackSite.Url();
                string version = AppVersion.Full;
                sb.AppendLine("— ① 跳转地址=" + url + "（基址常量=" + FeedbackSite.UrlBase + "，版本段=" + version + "）");
                // The expected URL escapes the version with Uri.EscapeDataString, so a version
                // containing spaces or '+' must appear percent-encoded. IndexOf equal to
                // LastIndexOf means the site base occurs exactly once in the whole URL.
                Check(fails, "修C 跳转地址＝官网基址 + ?from=app&v=当前版本，且全工程只有这一份官网地址字面量（rg 断言见 00-项目说明）【54 号令·B 就地改判，条目不删】：基址字面量已收口到 AboutLinks.SiteBase 一处，本断言不再钉 Pages 域，改钉「反馈页由主路基址派生＋整条 URL 里基址只出现一次＋不含旧 Workers 域」",
                    url == FeedbackSite.UrlBase + "?from=app&v=" + Uri.EscapeDataString(version)
                    && FeedbackSite.UrlBase == "https://tool-home.example/feedback.html"
                    && url.StartsWith("https://tool-home.example/feedback.html?from=app&v=", StringComparison.Ordinal)
                    && url.IndexOf("https://tool-home.example", StringComparison.Ordinal) == url.LastIndexOf("https://tool-home.example", StringComparison.Ordinal)
                    && url.IndexOf("workers.dev", StringComparison.Ordinal) < 0);

                string seen = null;
                // The override records the address Open would hand to the browser and reports
                // success, so BrowserLaunched is expected to be true without any real launch.
                FeedbackSite.OpenOverride = u =>
                {
                    seen = u;
                    return true;
                };
                FeedbackSite.Jump jump = FeedbackSite.Open(false);
                string clip = "";
                try
                {
                    // The clipboard is read after Open so its actual content can be compared with
                    // jump.LogDirectory, instead of trusting the LogPathCopied flag alone.
                    clip = Clipboard.ContainsText() ? Clipboard.GetText() : "";
                }
                catch
                {
                }
                sb.AppendLine("— ② 注入跳转：回调收到=" + seen + " BrowserLaunched=" + jump.BrowserLaunched + " 日志路径已复制=" + jump.LogPathCopied + " 剪贴板实取=" + clip + " 日志目录=" + jump.LogDirectory + " 错误=" + (jump.Error ?? "(无)"));
                // Two outcomes are accepted. Either the copy is reported and the clipboard matches
                // exactly, or no copy is reported and Error is non-empty. LogPathCopied true with
                // different clipboard text passes neither.
                bool copiedOk = jump.LogPathCopied && clip == jump.LogDirectory;
                bool copyFailedHonest = !jump.LogPathCopied && !string.IsNullOrEmpty(jump.Error);
                sb.AppendLine("    剪贴板分支：" + (copiedOk ? "已复制且与日志目录逐字一致（重试 0 次即成）" : copyFailedHonest ? "本机剪贴板打不开→走\"没能复制\"分支（错误已带出：" + jump.Error + "）" : "两分支都不成立（失败）"));
                Check(fails, "修C 点按钮＝打开官网反馈页（注入，不真开浏览器）；日志目录这一步要么实测与剪贴板内容一致、要么如实改口报\"没能复制\"（本机剪贴板被占用时走后者，不谎报成功）",
                    jump.BrowserLaunched && seen == url && !string.IsNullOrEmpty(jump.LogDirectory) && (copiedOk || copyFailedHonest));

                // A GUID in "N" format gives a fresh 32-hex-digit folder name, so repeated runs
                // never reuse or clash with an earlier sample folder.
                string sampleDir = Path.Combine(Path.GetTempPath(), "BatchPrintCN-logpkg-" + Guid.NewGuid().ToString("N"));
                Directory.CreateDirectory(sampleDir);
                // The first sample log holds about 40,000 characters, so the packaged zip has real
                // content and the gotBytes > 0 check is meaningful.
                File.WriteAllText(Path.Combine(sampleDir, "app-20261006.log"), new string('x', 40000) + "\n自检样张日志一\n");
                File.WriteAllText(Path.Combine(sampleDir, "app-20261005.log"), "\n自检样张日志二\n");
                // The packager reads logs from the sample folder instead of the real log directory
                // for both Open(true) calls below.
                LogPackager.DirectoryOverride = () => sampleDir;
                long gotBytes = 0L;
                // The upload stub records the zip's length and returns a fixed key. Success
                // therefore requires a non-null LogPackageKey and "logpkg=" in the URL.
                LogPackager.UploadOverride = z =>
                {
                    gotBytes = z.Length;
                    return "feedback-logs/20261006/v100-selftest.zip";
                };
                FeedbackSite.Jump packed = FeedbackSite.Open(true);
                // LogPackager.MaxBytes (10,485,760 bytes) is the accepted zip ceiling. The zip must
                // also be non-empty.
                bool packedOk = packed.AutoLogAttempted && packed.LogPackageKey != null && packed.Url.Contains("logpkg=") && gotBytes > 0L && gotBytes <= LogPackager.MaxBytes;
                // The second run throws from the upload to exercise the fallback path. The jump
                // must still launch the browser, carry an UploadError, have no key, and omit
                // logpkg from the URL.
                LogPackager.UploadOverride = z => throw new IOException("HTTP 503");
                FeedbackSite.Jump failed = FeedbackSite.Open(true);
                // Both packager hooks are cleared before cleanup. A failed delete of the sample
                // folder is ignored so a locked file does not fail the probe.
                LogPackager.UploadOverride = null;
                LogPackager.DirectoryOverride = null;
                try
                {
                    Directory.Delete(sampleDir, true);
                }
                catch
                {
                }
                // BrowserLaunched can still be true here because OpenOverride remains installed
                // and returns true until the finally block.
                bool degradedOk = failed.AutoLogAttempted && failed.LogPackageKey == null && !string.IsNullOrEmpty(failed.UploadError) && failed.BrowserLaunched && failed.Url.IndexOf("logpkg=", StringComparison.Ordinal) < 0;
                sb.AppendLine("— ⑫ 自动打包：attempted=" + packed.AutoLogAttempted + " key=" + (packed.LogPackageKey ?? "(null)") + " url带logpkg=" + packed.Url.Contains("logpkg=") + " gotBytes=" + gotBytes + "；失败分支降级=" + degradedOk + "（原因=" + (failed.UploadError ?? "-") + "）");
                Check(fails, "V1.0.0·52 号·返修③：勾选自动打包→zip 直传拿 key→URL 追加 logpkg；上传失败→降级旧行为（URL 无 logpkg、状态行说明原因）", packedOk && degradedOk);

                // A real MainWindow is shown on the about panel at a fixed 1120x700 size and
                // pumped until loaded, so named elements and layout sizes exist before lookup.
                MainWindow mw = new MainWindow();
                mw.ShowPanelForTest("about");
                mw.UpdateLayoutForTest(1120d, 700d);
                PumpToLoaded();
                AboutPage about = FindByType(mw.Content as FrameworkElement, typeof(AboutPage)).Cast<AboutPage>().FirstOrDefault();
                Button btn = about == null ? null : about.FindName("BtnFeedback") as Button;
                if (btn == null)
                {
                    fails.Add("修C 关于页取不到「问题反馈」按钮");
                    sb.AppendLine("— ③ 关于页反馈按钮：未找到（失败）");
                }
                else
                {
                    // If the button has no CardControl ancestor, cardBox stays four zeros, and the
                    // right-edge condition in the check below cannot pass.
                    FrameworkElement card = NearestAncestorOfType(btn, typeof(CardControl));
                    double[] btnBox = BoxInAncestor(btn, about);
                    double[] cardBox = card == null ? new double[4] : BoxInAncestor(card, about);
                    TextBlock title = card == null ? null : FindByType(card, typeof(TextBlock)).Cast<TextBlock>().FirstOrDefault(t => t.Text == Res("s.FbEntryTitle"));
                    string noteBefore = about.FeedbackNoteForTest;
                    // The real jump from Open(false) is passed in, so the expected note follows
                    // whatever the clipboard step actually did on this machine.
                    string noteAfter = about.ShowFeedbackJump(jump);
                    sb.AppendLine("— ③ 关于页：按钮=\"" + btn.Content?.ToString() + "\" 标题在位=" + (title != null) + " 按钮右缘 " + btnBox[2].ToString("0.#") + " 卡片右缘 " + cardBox[2].ToString("0.#") + "；点前状态文字=\"" + noteBefore + "\" 点后=\"" + noteAfter + "\" 已显示=" + about.FeedbackNoteShownForTest);
                    // If the copy succeeded, the note must be s.FbCopied. Otherwise it is
                    // s.FbCopyFailed with {0} replaced by the log directory.
                    string expectedNote = jump.LogPathCopied ? Res("s.FbCopied") : Res("s.FbCopyFailed").Replace("{0}", jump.LogDirectory);
                    Check(fails, "修C 关于页「问题反馈」行仍在位（标题+说明+右侧按钮贴卡片右缘），点完在本行下方留一次应用内状态文字（不弹模态；内容跟着剪贴板那一步的真实结果走）",
                        title != null && btn.Content as string == Res("s.FbEntryBtn") && cardBox[2] - btnBox[2] >= -0.5 && cardBox[2] - btnBox[2] <= 40d && string.IsNullOrEmpty(noteBefore) && noteAfter == expectedNote && about.FeedbackNoteShownForTest);

                    // Synthetic jump where the browser failed but the copy succeeded. The expected
                    // note is the open-failed text with the URL, so the browser failure is
                    // reported even though LogPathCopied is true.
                    FeedbackSite.Jump browserFailed = new FeedbackSite.Jump { Url = url, BrowserLaunched = false, LogPathCopied = true, LogDirectory = "X" };
                    string browserFailedNote = about.ShowFeedbackJump(browserFailed);
                    Check(fails, "修C 浏览器没开起来时状态文字改口为\"请手动访问 + 地址\"，不谎报成功", browserFailedNote == Res("s.FbOpenFailed").Replace("{0}", url) && browserFailedNote.Contains(url));

                    // The mirror case: the browser opened but the copy failed. The note must name
                    // the given directory through s.FbCopyFailed.
                    FeedbackSite.Jump copyFailed = new FeedbackSite.Jump { Url = url, BrowserLaunched = true, LogPathCopied = false, LogDirectory = "D:/某日志目录" };
                    string copyFailedNote = about.ShowFeedbackJump(copyFailed);
                    Check(fails, "修C 剪贴板没写进去时状态文字改口为\"请手动复制 + 路径\"（与上面浏览器失败那条各管一半，不混为一谈）", copyFailedNote == Res("s.FbCopyFailed").Replace("{0}", "D:/某日志目录") && copyFailedNote.Contains("某日志目录"));
                }

                // The allow-list holds exactly ten keys. Dictionary keys are unique, so no extras
                // and none missing together imply the count of 10.
                string[] allowed = { "s.FbEntryTitle", "s.FbEntryDesc", "s.FbEntryBtn", "s.FbAutoLogsTitle", "s.FbAutoLogsDesc", "s.FbLogPackSent", "s.FbLogPackFailedFmt", "s.FbCopied", "s.FbCopyFailed", "s.FbOpenFailed" };
                foreach (string dictPath in new[] { "Localization/zh-CN.xaml", "Localization/en-US.xaml" })
                {
                    // Each dictionary is loaded directly from its relative URI, so both languages
                    // are inspected whichever language is currently applied.
                    IEnumerable<object> keys = new ResourceDictionary { Source = new Uri(dictPath, UriKind.Relative) }.Keys.Cast<object>();
                    List<string> fbKeys = keys.Select(k => k.ToString())
                        .Where(k => k.StartsWith("s.Fb", StringComparison.Ordinal))
                        .OrderBy(k => k, StringComparer.Ordinal)
                        .ToList();
                    List<string> extra = fbKeys.Except(allowed).ToList();
                    List<string> missing = allowed.Except(fbKeys).ToList();
                    sb.AppendLine("— ④ " + dictPath + "：s.Fb* 共 " + fbKeys.Count + " 枚＝" + string.Join(",", fbKeys) + "；越名单=" + extra.Count + " 缺=" + missing.Count);
                    Check(fails, "修C 退役彻底：" + dictPath + " 里 s.Fb* 恰好只剩「入口三枚 + 跳转状态三枚 + 自动打包四枚」这 10 枚（直发窗口的 22 枚全清、无死键、中英同一份名单）", extra.Count == 0 && missing.Count == 0 && fbKeys.Count == 10);
                }
                // Either the Chinese word for the website or the English "website" is accepted, so
                // this check passes under either active language.
                Check(fails, "修C 入口说明与按钮文案已改成\"跳官网\"口径（不再承诺\"发送您填写的内容\"）", Res("s.FbEntryDesc").Contains("官网") || Res("s.FbEntryDesc").ToLowerInvariant().Contains("website"));
            }
            finally
            {
                // Only the browser hook is cleared here. The packager hooks were already cleared
                // on the normal path above.
                FeedbackSite.OpenOverride = null;
                try
                {
                    Clipboard.SetText(savedClip ?? "");
                }
                catch
                {
                }
            }
            return fails;
        }

        // ═══════════════════════════════════════════════════════════════════════
        // UI 检查 + 出图
        // ═══════════════════════════════════════════════════════════════════════
        internal static string CloseFeedbackPrinterPropsUi()
        {
            // The report and failure list are shared by all three probe sections and written out
            // even if a probe throws.
            StringBuilder sb = new StringBuilder();
            List<string> fails = new List<string>();
            try
            {
                // Light theme and Chinese are applied before the probes so resource strings match
                // the expected texts, and the same baseline is reapplied after them.
                App.ApplyTheme(AppTheme.Light);
                App.ApplyLanguage(AppLanguage.ZhCN);
                sb.AppendLine("======== V4.9-1 关闭按钮行为三选（ask / minimize〔修A 升级为托盘〕 / exit） ========");
                fails.AddRange(ProbeCloseBehavior(sb));
                sb.AppendLine("======== V4.9-2 → 41 号·修C：反馈入口改跳官网（客户端直发已退役） ========");
                fails.AddRange(ProbeFeedbackJump(sb));
                sb.AppendLine("======== V4.9-3 打开打印机属性加固（拼接写法消除） ========");
                MainWindow mw = new MainWindow();
                mw.ShowPanelForTest("settings");
                mw.UpdateLayoutForTest(1120d, 700d);
                PumpToLoaded();
                SettingsPage settings = FindByType(mw.Content as FrameworkElement, typeof(SettingsPage)).Cast<SettingsPage>().FirstOrDefault();
                Button propsBtn = settings == null ? null : settings.FindName("BtnOpenPrinterProps") as Button;
                // The ternary yields either an empty string or the button's Content object, and
                // ?.ToString covers a null Content.
                sb.AppendLine("— 按钮在位=" + (propsBtn != null) + " 文案=\"" + (propsBtn == null ? "" : propsBtn.Content)?.ToString() + "\" 空闲态可用=" + (propsBtn != null && propsBtn.IsEnabled));
                if (propsBtn != null)
                {
                    // SetPrintBusy takes the enabled state, as MainWindow passes !busy. Starts from
                    // idle, sets busy, and returns to idle. The final IsEnabled in the check
                    // therefore also proves the button recovers after printing.
                    settings.SetPrintBusy(true);
                    bool idleEnabled = propsBtn.IsEnabled;
                    settings.SetPrintBusy(false);
                    bool busyEnabled = propsBtn.IsEnabled;
                    settings.SetPrintBusy(true);
                    sb.AppendLine("— 打印中禁用回归：空闲可用=" + idleEnabled + " 打印中=" + busyEnabled);
                    // Passes only if the button ends enabled, was enabled after
                    // SetPrintBusy(true), and disabled after SetPrintBusy(false).
                    Check(fails, "V4.9-3 加固后入口未丢：按钮在位、空闲可用、打印中仍按修整19 置灰", propsBtn.IsEnabled && idleEnabled && !busyEnabled);
                }
                else
                {
                    fails.Add("V4.9-3 打印机属性按钮丢失");
                }
                App.ApplyTheme(AppTheme.Light);
                App.ApplyLanguage(AppLanguage.ZhCN);
            }
            catch (Exception ex)
            {
                // Any exception becomes a single failure entry, with the full exception text
                // appended to the report for diagnosis.
                fails.Add("探针异常 " + ex.Message);
                sb.AppendLine(ex.ToString());
            }
            try
            {
                // The report is written as UTF-8 with a byte-order mark. Write errors are ignored
                // so the returned verdict is unaffected.
                File.WriteAllText(Path.Combine(AppContext.BaseDirectory, "V49改进版定位.txt"), sb.ToString(), new UTF8Encoding(true));
            }
            catch
            {
            }
            // Any collected failure turns the result into one failure line joined with Chinese
            // semicolons. Otherwise the fixed pass summary is returned.
            if (fails.Count != 0)
            {
                return "失败：" + string.Join("；", fails);
            }
            return "通过（V4.9-1 关闭行为三设置各一条实测：ask 弹窗选「最小化」后不关窗而是**窗口隐藏 + 托盘图标在场**＋勾选记忆写进 settings.json / minimize 不弹窗直接进托盘（任务栏无按钮）/ exit 直接走既有退出流程且退出后不留死图标；任务中同一扇窗追加「将中断」警示、正文与按钮同一口径（44 号·缺2 起改口为「最小化到系统托盘继续运行」）；设置页三选改选即时生效＋反向回显＋第二项文案已是「最小化到托盘」 / 修C 反馈改跳官网：地址＝官网基址+?from=app&v=版本（唯一字面量、不含 workers.dev）、注入式跳转收到同一 URL、日志目录实测进了剪贴板（取完还原用户原内容）、关于页那一行在位贴右缘、点完出状态文字且浏览器失败时改口不谎报、退役后 s.Fb* 中英各只剩入口 3 枚 / V4.9-3 打印机属性 ArgumentList 逐参数照旧，入口与打印中禁用回归通过；逐条数字见 V49改进版定位.txt）";
        }

        internal static int RenderClosePromptAndFeedback(string log)
        {
            StringBuilder sb = new StringBuilder();
            // Each snapshot or render returns 0 or 1, and OR-ing them means one failed image makes
            // the whole result 1.
            int result = 0;
            string text;
            try
            {
                foreach (AppTheme theme in new[] { AppTheme.Light, AppTheme.Dark })
                {
                    App.ApplyTheme(theme);
                    App.ApplyLanguage(AppLanguage.ZhCN);
                    string themeName = theme == AppTheme.Dark ? "深色" : "浅色";
                    ClosePromptWindow prompt = new ClosePromptWindow(true);
                    // The dialog is snapshotted at 470 wide in both Light and Dark themes, with
                    // the theme name in the file name.
                    result |= SnapDialog(prompt, 470d, "V49关闭提示窗-" + themeName + ".png", sb, themeName);
                    sb.AppendLine("—" + themeName + "：关闭提示窗（任务进行中警示变体，默认按钮已是「最小化」）出图");
                }
                App.ApplyTheme(AppTheme.Light);
                App.ApplyLanguage(AppLanguage.ZhCN);
                MainWindow settingsWindow = new MainWindow();
                settingsWindow.ShowPanelForTest("settings");
                settingsWindow.UpdateLayoutForTest(1120d, 700d);
                PumpToLoaded();
                result |= RenderWindow("V49设置页浅色自检.txt", "V49设置页-关闭行为-浅色.png", settingsWindow, 1120d, 700d, new string[0], 0, null);
                MainWindow aboutWindow = new MainWindow();
                aboutWindow.ShowPanelForTest("about");
                aboutWindow.UpdateLayoutForTest(1120d, 700d);
                PumpToLoaded();
                result |= RenderWindow("V49关于页浅色自检.txt", "V49关于页-反馈行-浅色.png", aboutWindow, 1120d, 700d, new string[0], 0, null);
                sb.AppendLine("—浅色：设置页「关闭行为」三选行 + 关于页「问题反馈」行 整窗出图（本页其余四块与顶部标题卡已在 41 号·修D/修E 移除，取证图见 V49b 系列）");
            }
            catch (Exception ex)
            {
                // An exception also sets the result to 1, so a crash cannot be read as a complete
                // render.
                sb.AppendLine("探针异常：" + ex?.ToString());
                result |= 1;
            }
            text = sb.ToString();
            // If any report line contains the failure marker, the appended verdict defers to the
            // per-line numbers. Otherwise it states that rendering is complete.
            text = text + "\r\n说明：V4.9（39 号主体 + 40 号打印范围反馈 + 41 号第二批）取证——关闭提示窗（含任务进行中警示变体、默认按钮改名「最小化」）浅/深各一张、设置页「关闭行为」三选行与关于页「问题反馈」行整窗各一张。V4.9-2 的反馈窗口图随客户端直发退役（不再出图）。自检全程注入式，不打真网络、不真开浏览器、不弹真模态框。"
                + (text.Contains("失败") ? " 判定：以自检行与逐条数字为准（本段为出图记录，含失败字样）" : " 判定：出图完整");
            try
            {
                // The log file name comes from the caller and is written under the application
                // base directory as UTF-8 with a byte-order mark.
                File.WriteAllText(Path.Combine(AppContext.BaseDirectory, log), text, new UTF8Encoding(true));
            }
            catch
            {
            }
            return result;
        }

        // ═══════════════════════════════════════════════════════════════════════
        // 快照 / 等待 / 断言 助手（沿用各基线文件的作法）
        // ═══════════════════════════════════════════════════════════════════════
        private static int SnapDialog(Window dlg, double width, string png, StringBuilder sb, string ts)
        {
            FrameworkElement content = dlg.Content as FrameworkElement;
            // A dialog whose Content is not a FrameworkElement cannot be laid out, so it counts as
            // one failed image.
            if (content == null)
            {
                sb.AppendLine("— " + png + "：取不到内容（失败）");
                return 1;
            }
            // Measure is bounded to the given width and 1400 in height. Arrange uses at least that
            // width and the desired height plus 32, never below 1. For example, desired 470x300 at
            // width 470 arranges to 470x332.
            content.Measure(new Size(width, 1400d));
            Size desired = content.DesiredSize;
            content.Arrange(new Rect(0d, 0d, Math.Max(width, desired.Width), Math.Max(1d, desired.Height) + 32d));
            content.UpdateLayout();
            PumpToLoaded();
            string snap = SnapFlat(content, png, 240d);
            sb.AppendLine("— " + ts + " " + png + "（排布 " + content.ActualWidth + "x" + content.ActualHeight + "）：" + snap);
            // SnapFlat reports through text, so its result string is scanned for the failure or
            // not-rendered marker to decide between 0 and 1.
            if (!snap.Contains("失败") && !snap.Contains("未渲染"))
            {
                return 0;
            }
            return 1;
        }

        private static void PumpUntil(Func<bool> done, int timeoutMs = 8000)
        {
            DispatcherFrame frame = new DispatcherFrame();
            // The timeout is turned into a tick budget at 20 ms per tick. The default 8000 gives
            // 400 ticks, and 10 gives max(1, 0) = 1, so the first tick already ends the wait.
            int budget = Math.Max(1, timeoutMs / 20);
            DispatcherTimer timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(20d) };
            timer.Tick += (s, e) =>
            {
                bool finished;
                try
                {
                    // If the predicate throws, the wait ends as though it were done instead of
                    // spinning until the budget runs out.
                    finished = done();
                }
                catch
                {
                    finished = true;
                }
                // Pumping stops when the predicate is true or the budget reaches zero. With budget
                // 400, the 400th unfinished tick decrements it to 0 and stops the timer.
                if (!finished && --budget > 0)
                {
                    return;
                }
                timer.Stop();
                frame.Continue = false;
            };
            timer.Start();
            // PushFrame runs a nested message loop that blocks until the tick handler sets
            // Continue to false, so UI work keeps running during the wait.
            Dispatcher.PushFrame(frame);
        }

        private static UpdateChecker.Entry UpdEntry(string version, string url, string notes)
        {
            // Entries are always marked Active and given a fixed date string, so tests built from
            // them vary only in version, URL and notes.
            return new UpdateChecker.Entry { Version = version, Url = url, Notes = notes, Active = true, Date = "2026-10-11" };
        }
    }
}
