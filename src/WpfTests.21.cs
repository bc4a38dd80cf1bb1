/*
 * Provides helpers and one suite of checks for the About page and the update settings. WriteDocx
 * builds a minimal .docx zip with two parts, content types and document.xml, writing each through
 * PutEntry; the body holds one empty table per grid plus section breaks that carry a page width
 * and left/right margins. AboutPageAndUpdateUi captures global state (shutdown mode, update clock,
 * auto-check flag, channel) and runs six probes in a fixed order. Each probe appends to a shared
 * report builder and returns failure labels. Afterwards the state and the test hooks are restored
 * in finally, the report is saved, and either a pass text or the joined failures is returned.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Printing;

namespace BatchPrintCN;

public static partial class WpfTests
{
    /// <summary>最小 .docx；分节符按节切换页面。</summary>
    private static void WriteDocx(string path, int[][] grids, Tuple<int,int,int>[] sections)
    {
        // Each grid becomes a table with one row and one cell, whose tblGrid gets one gridCol per
        // width in that array; the widths are written as given.
        var body = new System.Text.StringBuilder();
        for (int i = 0; i < grids.Length; i++)
        {
            body.Append("<w:tbl><w:tblPr><w:tblW w:w=\"0\" w:type=\"auto\"/></w:tblPr><w:tblGrid>");
            foreach (var c in grids[i]) body.Append("<w:gridCol w:w=\"" + c + "\"/>");
            body.Append("</w:tblGrid><w:tr><w:tc><w:tcPr><w:tcW w:w=\"0\" w:type=\"auto\"/></w:tcPr><w:p/></w:tc></w:tr></w:tbl>");
            // Every table but the last gets a section-break paragraph using sections[i], and the
            // final section is written once after the loop. Example: 3 grids and 3 sections give
            // table0, break(sections[0]), table1, break(sections[1]), table2, then
            // break(sections[2]). If there are more grids than sections, the extra tables get no
            // break of their own.
            if (i < sections.Length - 1)
                body.Append("<w:p><w:pPr><w:sectPr><w:pgSz w:w=\"" + sections[i].Item1
                    + "\" w:h=\"16838\"/><w:pgMar w:left=\"" + sections[i].Item2 + "\" w:right=\"" + sections[i].Item3
                    + "\" w:top=\"1440\" w:bottom=\"1440\"/></w:sectPr></w:pPr></w:p>");
        }
        // sections must hold at least one entry, since an empty array makes this index -1 and
        // throws. Page height and top/bottom margins are fixed literals in both break forms; only
        // width and the left/right margins vary.
        var last = sections[sections.Length - 1];
        body.Append("<w:p><w:pPr><w:sectPr><w:pgSz w:w=\"" + last.Item1 + "\" w:h=\"16838\"/><w:pgMar w:left=\""
                    + last.Item2 + "\" w:right=\"" + last.Item3 + "\" w:top=\"1440\" w:bottom=\"1440\"/></w:sectPr></w:pPr></w:p>");
        // The w prefix is bound once on the root element, so every w: element built above resolves
        // in this namespace.
        const string ns = "http://schemas.openxmlformats.org/wordprocessingml/2006/main";
        string xml = "<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"yes\"?><w:document xmlns:w=\"" + ns
                   + "\"><w:body>" + body + "</w:body></w:document>";
        // The content-types part maps .xml to a generic type and overrides document.xml as the
        // main WordprocessingML part; no relationships part is written.
        string types = "<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"yes\"?><Types xmlns="
                     + "\"http://schemas.openxmlformats.org/package/2006/content-types\">"
                     + "<Default Extension=\"xml\" ContentType=\"application/xml\"/>"
                     + "<Override PartName=\"/word/document.xml\" ContentType=\""
                     + "application/vnd.openxmlformats-officedocument.wordprocessingml.document.main+xml\"/></Types>";
        // FileMode.Create truncates an existing file. The nesting makes the archive dispose before
        // the file stream, so the zip directory is written before the file closes.
        using (var fs = new FileStream(path, FileMode.Create, FileAccess.Write))
        using (var z = new System.IO.Compression.ZipArchive(fs, System.IO.Compression.ZipArchiveMode.Create))
        {
            PutEntry(z, "[Content_Types].xml", types);
            PutEntry(z, "word/document.xml", xml);
        }
    }

    private static void PutEntry(System.IO.Compression.ZipArchive z, string name, string text)
    {
        // The writer is disposed before the entry stream (reverse declaration order), which
        // flushes its buffer into the entry; UTF8Encoding(false) keeps the parts free of a
        // byte-order mark.
        using var s = z.CreateEntry(name).Open();
        using var w = new StreamWriter(s, new System.Text.UTF8Encoding(false));
        w.Write(text);
    }

    /// <summary>
    /// Thin pass-throughs that expose PreviewCache members to these checks under local names.
    /// </summary>
    private static string PreviewCacheKeyOf(PrintJob job) => PreviewCache.KeyOf(job);
    private static string PreviewCacheDir() => PreviewCache.CacheDirectory;

    /// <summary>
    /// Passes null as the second EnsurePdf argument and forwards both out values unchanged.
    /// </summary>
    private static string PreviewCacheEnsure(PrintJob job, out bool fromCache, out string error)
        => PreviewCache.EnsurePdf(job, null, out fromCache, out error);

    /// <summary>
    /// Resolves a localized string by resource key from the running application. When there is no
    /// current application, or the resource is missing or not a string, the key itself comes back,
    /// so comparisons always have a value.
    /// </summary>
    private static string K(string key)
        => System.Windows.Application.Current?.TryFindResource(key) as string ?? key;

    // ============ 专测 ============

    internal static string AboutPageAndUpdateUi()
    {
        var sb = new System.Text.StringBuilder();
        var failures = new List<string>();
        // Everything captured here is written back in finally, because the probes replace the
        // clock, settings and hooks that the rest of the application reads.
        System.Windows.ShutdownMode prevMode = System.Windows.Application.Current.ShutdownMode;
        IClock prevClock = AutoUpdate.Clock;
        bool prevAuto = SettingsService.AutoCheckUpdate;
        UpdateChannel prevChannel = SettingsService.UpdateChannel;
        // A GUID in N format (32 hex digits) makes the scratch folder unique per run. It is handed
        // to the button probe for its directory cases and deleted recursively at the end, with
        // errors ignored.
        var tmp = Path.Combine(Path.GetTempPath(), "BatchPrintCNV493-" + Guid.NewGuid().ToString("N"));
        try
        {
            Directory.CreateDirectory(tmp);
            // With explicit shutdown, creating and discarding windows during the probes cannot end
            // the application.
            System.Windows.Application.Current.ShutdownMode = System.Windows.ShutdownMode.OnExplicitShutdown;
            App.ApplyTheme(AppTheme.Light); App.ApplyLanguage(AppLanguage.ZhCN);

            sb.AppendLine("======== 49 号·版1 标题区与构建行（纯函数逐数核对）+ 域名常量清单 ========");
            // Probes run in a fixed order, each writing its trace to sb; their failure labels are
            // accumulated rather than stopping at the first one.
            failures.AddRange(ProbeBuildLineAndTitle(sb));

            sb.AppendLine("======== 49 号·版1 关于页窗口：三枚按钮在位、注入启动器断 URL、目录两条分支 ========");
            failures.AddRange(ProbeAboutPageButtons(sb, tmp));

            sb.AppendLine("======== 49 号·版2/版3 设置三枚新键：默认值、真文件往返、老配置无键 ========");
            failures.AddRange(ProbeUpdateSettingsRoundTrip(sb));

            sb.AppendLine("======== 49 号·版2 自动检查：注入时钟三例、写回时刻、失败静默、气泡内容、自检不起表 ========");
            failures.AddRange(ProbeAutoUpdateCheck(sb));

            sb.AppendLine("======== 49 号·版3 更新渠道：预发布解析矩阵（stable 跳过／preview 参与／畸形不崩）========");
            failures.AddRange(ProbeStableChannel(sb));

            sb.AppendLine("======== 49 号·版4 立即检查：内联六态中英各一遍、白名单拒绝、检查中防连点 ========");
            failures.AddRange(ProbeAboutPageInlineUpdate(sb));
            // Theme and language are reapplied after the last probe, whose heading says it runs
            // both languages, so the app ends on the baseline set at the start.
            App.ApplyTheme(AppTheme.Light); App.ApplyLanguage(AppLanguage.ZhCN);
        }
        catch (Exception ex) { failures.Add("V4.93 异常 " + ex.Message); sb.AppendLine(ex.ToString()); }
        finally
        {
            // Restoration runs even when a probe throws. The hooks the probes replace are cleared
            // and the captured values are put back through their setters.
            AutoUpdate.Clock = prevClock;
            UpdateChecker.FetchOverride = null;
            AboutLinks.OpenUrlOverride = null; AboutLinks.OpenFolderOverride = null;
            AutoUpdate.BubbleOverride = null;
            SettingsService.SetAutoCheckUpdate(prevAuto);
            SettingsService.SetUpdateChannel(prevChannel);
            System.Windows.Application.Current.ShutdownMode = prevMode;
            try { Directory.Delete(tmp, true); } catch { }
        }
        // The report goes into the application base directory with a UTF-8 BOM; a write failure is
        // swallowed so it never changes the returned result.
        try { File.WriteAllText(Path.Combine(AppContext.BaseDirectory, "V493关于页定位.txt"), sb.ToString(), new System.Text.UTF8Encoding(true)); } catch { }
        // The fixed pass summary is returned only when no probe recorded a failure; otherwise the
        // labels are joined with a full-width semicolon after the failure prefix.
        return failures.Count == 0 ? "通过（版1 标题区与构建行逐数核对（哈希只取 8 位、无日期不留空括号、读不到就不显示构建段）＋四枚按钮对象实取与逻辑树实数、两枚网址按钮断到具体 URL、两枚目录按钮断到\"不存在先创建\"与\"断路径不弹框\"两条分支；版2 默认开、关掉存 false 重启读回 false、老配置无键按 true、注入时钟三例（超 24h 触发并写回 LastAutoCheckUtc／24h 内不触发／禁用不触发）、失败只写日志界面零动作、气泡文案含版本号、四项自检模式不起定时器；版3 stable 跳过预发布、preview 按主数字参与且展示保留原文、不比 48 号更激进（主数字不大于当前仍判已是最新）、畸形串两渠道都跳过不崩、默认 stable 与切 preview 真文件往返；版4 内联六态中英各一遍（失败两态与读不懂态零异常原文上屏）、只有发现新版本才出「打开下载页」、白名单拒绝分支不打开只提示、检查中按钮禁点且第二次调用不重入；48 号 UpdateChecker 判定/分类/白名单与 NoticeFor 文案原样复用，打印与 40~47 号成果零改动）"
                          : "失败：" + string.Join("；", failures);
    }

    private static List<string> ProbeBuildLineAndTitle(System.Text.StringBuilder sb)
    {
        var f = new List<string>();
        // 纯函数：哈希只取 8 位（40 位全哈希不上屏）、无 "+" 就不给加号、日期空就不留空括号、解析不出＝空行
        var withHash = AboutPage.FormatBuildLine("4.9.3+af8a606a678b16c657da9d94913d55200ebb3ba3", "4.9.3.0", "2026-10-03");
        var noHash = AboutPage.FormatBuildLine("4.9.3", "4.9.3.0", "2026-10-03");
        var noDate = AboutPage.FormatBuildLine("4.9.3+abc123def", "4.9.3.0", "");
        var fallback = AboutPage.FormatBuildLine(null, "4.9.3.0", "2026-10-03");
        var blank = AboutPage.FormatBuildLine("   ", "4.9.3.0", "2026-10-03");
        // BuildInfoText reads the real assembly attributes, so this value depends on the built
        // binary rather than on literals.
        var real = AboutPage.BuildInfoText();
        sb.AppendLine("— 构建行：正常=\"" + withHash + "\"　无哈希=\"" + noHash + "\"　无日期=\"" + noDate + "\"　读不到＝\"" + fallback + "\"　空白＝\"" + blank + "\"");
        sb.AppendLine("— 本机构建行（真读程序集特性）：\"" + real + "\"　标题行=\"" + AboutPage.AppTitleLine() + "\"");
        // The first fragment is 8 characters and the second 12, so together they prove the hash is
        // cut to exactly 8 whatever the surrounding layout.
        Check(f, "版1 构建行＝「构建 四段号+哈希前 8 位（日期）」（40 位全哈希不上屏）",
              withHash.Contains("4.9.3.0+af8a606a") && !withHash.Contains("af8a606a678b") && withHash.Contains("2026-10-03"));
        Check(f, "版1 没有 \"+\" 时不给加号（构建 4.9.3.0（日期））", noHash.Contains("4.9.3.0") && !noHash.Contains("+"));
        // abc123def has 9 characters, so seeing abc123de but not abc123def shows the 8-character
        // cut also applies to a short hash.
        Check(f, "版1 日期取不到时括号整段省掉（不留空括号），哈希超过 8 位截到 8 位",
              !noDate.Contains("（）") && noDate.Contains("abc123de") && !noDate.Contains("abc123def"));
        Check(f, "版1 解析失败（InformationalVersion 读不到／空白）→ 整行空，只剩标题区的版本号", fallback == "" && blank == "");
        Check(f, "版1 真读一遍本机构建行：不为空且含四段版本号", !string.IsNullOrWhiteSpace(real) && real.Contains(AppVersion.Full));
        // 标题区文字：两边都从资源键取（不硬编码应用名）；只钉形状「{应用名} v主.次.修订」——
        // 不再钉死字面版本号（正式版后字典值经 AppVersion.Display 随尾部而变，拿旧字面 .Contains 会误报）
        string shown = AppVersion.Display;
        // Counts dots by removing them and comparing lengths. For v1.2.3 the lengths are 6 and 4,
        // giving 2, which is the shape the check requires.
        int dots = shown.Length - shown.Replace(".", "").Length;
        Check(f, "V1.0.0 改判·版1 标题行＝应用名 + v主.次.修订（两边都从资源键取，不硬编码应用名；72 号起期望值取 AppVersion.Display 不钉死字面版本号）",
              AboutPage.AppTitleLine().StartsWith(K("s.AppTitle"))
              && AboutPage.AppTitleLine().Contains(shown)
              && shown.StartsWith("v", StringComparison.Ordinal) && dots == 2);
        // This line only records constants for the report; the next check pins the home address
        // and requires the feedback address to start with it yet differ from it.
        sb.AppendLine("— 域名/网址字面量清单（54 号令·B 起：主路基址唯一出处＝AboutLinks.SiteBase，Pages 降兜底）：ApiBase=" + UpdateChecker.ApiBase
                    + "　兜底域=https://www.pagestack.example"
                    + "　Legacy=https://batchprint-api.example　反馈页=" + FeedbackSite.UrlBase
                    + "　官网=" + AboutLinks.HomeUrl + "　license.html 那一页深链已随 73 号令删除（AboutLinks 不再有 ContactUrl）");
        Check(f, "版1 官网与反馈页同域不同用途（首页不带 /feedback.html）；64 号改判：pagestack.example 上线（主路/兜底=同站双域），仍钉派生关系与兜底常量字面值",
              AboutLinks.HomeUrl == "https://pagestack.example" && FeedbackSite.UrlBase.StartsWith(AboutLinks.HomeUrl) && FeedbackSite.UrlBase != AboutLinks.HomeUrl);
        bool gh1 = true;
        // Each localization dictionary is loaded from its relative URI. A load error also sets the
        // flag to false, so a dictionary that fails to load cannot pass the removed-keys check.
        foreach (var p in new[]{"Localization/zh-CN.xaml", "Localization/en-US.xaml"})
        {
            try
            {
                var d = new System.Windows.ResourceDictionary { Source = new Uri(p, UriKind.Relative) };
                if (d.Contains("s.AboutBtnGitHub") || d.Contains("s.AboutOpenedGitHub")) gh1 = false;
            } catch { gh1 = false; }
        }
        Check(f, "版1 GitHub 入口（59 号改判为『清零断言』）：GitHubUrl 常量与 s.AboutBtnGitHub／s.AboutOpenedGitHub 两对键全工程已删净，中英同一份口径", gh1);
        Check(f, "版1 数据目录与日志目录都取自既有口径（便携根下 data\\ 与 FileLogger 的日志目录，不另起一套）",
              AboutLinks.DataDirectory == AppPaths.DataDir && AboutLinks.LogDirectory == FileLogger.LogDirectory);
        return f;
    }

    private static List<string> ProbeAboutPageButtons(System.Text.StringBuilder sb, string dir)
    {
        var f = new List<string>();
        // A main window is created and switched to the about panel, while the checks below run
        // against a separately constructed AboutPage.
        var w = new MainWindow();
        w.ShowPanelForTest("about");
        var page = new AboutPage();
        try
        {
            var s = page.SiteButtonForTest; var g = page.GitHubButtonForTest; var gt = page.GiteeButtonForTest; var d = page.DataButtonForTest; var l = page.LogButtonForTest;
            // Counts buttons with string content in the page's logical tree; the check needs at
            // least five, one per fetched button.
            int total = CountTextButtons(page);
            sb.AppendLine("— 顶部三枚按钮在位＋仓库双按钮回归（78 号改判：59 号移除的 GitHub 连同新增 Gitee 一并回来）：官网=\"" + (s == null ? "无" : s.Content) + "\"　GitHub=\"" + (g == null ? "无" : g.Content) + "\"　Gitee=\"" + (gt == null ? "无" : gt.Content) + "\"　数据目录=\"" + (d == null ? "无" : d.Content) + "\"　日志=\"" + (l == null ? "无" : l.Content) + "\"　逻辑树里数到带文字的按钮=" + total);
            Check(f, "版1 按钮都在关于页里（官网/数据目录/日志三枚对象实取＋逻辑树≥3；78 号改判：GitHub/Gitee 仓库双按钮在位且文字＝品牌名原文、不占资源键）",
                  s != null && g != null && gt != null && d != null && l != null && total >= 5
                  && Equals(s.Content, K("s.AboutBtnSite")) && Equals(d.Content, K("s.AboutBtnData"))
                  && Equals(l.Content, K("s.AboutOpenLog"))
                  && (g.Content as string) == "GitHub" && (gt.Content as string) == "Gitee");
            Check(f, "版1 「打开日志」按钮文字已改口成\"打开日志\"（原 expander 里那枚同名按钮随块移除，键值沿用）",
                  l != null && (string)l.Content == "打开日志");

            var urls = new List<string>();
            // The hook records URLs instead of launching a browser, so the check can assert the
            // exact target and that PressSite opened exactly one.
            AboutLinks.OpenUrlOverride = u => urls.Add(u);
            string noteSite = page.PressSite();
            sb.AppendLine("— 注入启动器后依次收到：" + string.Join(" , ", urls));
            sb.AppendLine("　状态行1=\"" + noteSite + "\"");
            Check(f, "版1 「官网」＝用系统浏览器打开官网首页（注入断 URL；59 号改判：只剩这一枚网址按钮，GitHub 已移除故调用次数＝1）",
                  urls.Count == 1 && urls[0] == AboutLinks.HomeUrl && noteSite.Contains(AboutLinks.HomeUrl));
            Check(f, "版1 网址按钮的结果只落在页内那一行（LinkNoteText 可见且等于最后一句）——没有走任何弹窗",
                  page.LinkNoteShownForTest && page.LinkNoteForTest == noteSite);
            AboutLinks.OpenUrlOverride = null;

            // 「打开日志」仍走资源管理器目录（口径不倒退）
            var seen = new List<string>();
            // Folders use the same pattern: the hook records the path, and the returned note must
            // not include the created-folder resource text.
            AboutLinks.OpenFolderOverride = dd => seen.Add(dd);
            string note = page.PressLog();
            Check(f, "版1 「打开日志」＝资源管理器打开日志目录（41 号修E 保留的那个入口，如今由这枚按钮承接）",
                  seen.Count == 1 && seen[0] == FileLogger.LogDirectory && note.Contains(FileLogger.LogDirectory) && !note.Contains(K("s.AboutCreatedFmt")));

            // 目录分支 A：先创建（真的建出来 + Created 标志两种取值都被测到）
            string nd = Path.Combine(dir, "新数据目录");
            // Calling OpenFolder twice on one new path covers both Created values: the first call
            // creates it (true), the second finds it already there (false).
            var oc1 = AboutLinks.OpenFolder(nd, createIfMissing: true);
            var oc2 = AboutLinks.OpenFolder(nd, createIfMissing: true);
            sb.AppendLine("— 目录分支：不存在先创建 Ok=" + oc1.Ok + " Created=" + oc1.Created + " 目录真的生成=" + Directory.Exists(nd) + "　第二次 Created=" + oc2.Created);
            Check(f, "版1 「不存在先创建」分支是真的：目录被建出来、结果里 Created=true、再点一次不重复创建",
                  oc1.Ok && oc1.Created && Directory.Exists(nd) && oc2.Ok && !oc2.Created);
            // 目录分支 B：断路径（父级是文件）→ 不弹框、不抛异常，只在页内给一句话
            string blocker = Path.Combine(dir, "挡路的文件.bin"); File.WriteAllText(blocker, "x");
            // The parent of this path is a regular file, so the child directory cannot be created.
            // The check expects Ok false, a non-empty error, and a page note containing the file
            // path.
            var oc3 = AboutLinks.OpenFolder(blocker + "\\子目录", createIfMissing: true);
            string stateLine = page.ShowLinkNote(oc3, "s.AboutOpenedData");
            sb.AppendLine("— 断路径分支：Ok=" + oc3.Ok + "　Error 非空=" + (!string.IsNullOrEmpty(oc3.Error)) + "　页内状态行=\"" + stateLine + "\"");
            Check(f, "版1 断路径不抛异常、不弹框，只回 Ok=false 并在页内说一句\"没能打开\"（带路径）",
                  !oc3.Ok && !string.IsNullOrEmpty(oc3.Error) && stateLine.Contains(blocker));
            AboutLinks.OpenFolderOverride = null;
            Check(f, "版1 41 号修E 的「检查更新」行说明仍在位（键未删、句里含当前版本号）",
                  !string.IsNullOrEmpty(page.UpdateDescForTest) && page.UpdateDescForTest.Contains(AppVersion.Full));
            // FindName returns null for an unregistered name, which is how the channel selector is
            // asserted absent.
            Check(f, "V1.0.0·52 号改判：版2 自动检查开关在位（初值取自 settings）；版3 渠道下拉已按拍板移除（ChannelBox 不在名域）",
                  page.AutoSwitchForTest != null
                  && page.AutoCheckOnForTest == SettingsService.AutoCheckUpdate
                  && page.FindName("ChannelBox") == null);
        }
        catch (Exception ex) { f.Add("版1 窗口异常 " + ex.Message); sb.AppendLine(ex.ToString()); }
        finally { AboutLinks.OpenUrlOverride = null; AboutLinks.OpenFolderOverride = null; }
        return f;
    }

    private static int CountTextButtons(System.Windows.DependencyObject root)
    {
        // Depth-first count over the logical tree. Children are counted first, then the root
        // itself if it is a Button whose Content is a string; buttons with other content are
        // skipped.
        int n = 0;
        foreach (var c in System.Windows.LogicalTreeHelper.GetChildren(root).OfType<System.Windows.DependencyObject>())
            n += CountTextButtons(c);
        if (root is System.Windows.Controls.Button b && b.Content is string) n++;
        return n;
    }

    private static List<string> ProbeUpdateSettingsRoundTrip(System.Text.StringBuilder sb)
    {
        var f = new List<string>();
        // Works on the real settings file, so its text is saved first for finally to write back.
        string path = AppPaths.SettingsPath;
        string orig = null;
        // A read failure leaves orig null, and then finally only reloads instead of rewriting.
        try { if (File.Exists(path)) orig = File.ReadAllText(path); } catch { }
        try
        {
            // 默认值：老配置无键 ⇒ 与模板默认一致（开 / stable）
            Check(f, "版2 老配置无 AutoCheckUpdate 键 → 按默认开（ParseAutoCheck(null)=true，关掉才 false）",
                  SettingsService.ParseAutoCheck(null) && SettingsService.ParseAutoCheck(true) && !SettingsService.ParseAutoCheck(false));
            // The beta and Preview pair shows that unknown values fall back to stable and that
            // case does not matter.
            Check(f, "版3 老配置无 UpdateChannel 键 → 正式版；未知值也回落正式版（大小写不敏感）",
                  SettingsService.ParseChannel(null) == UpdateChannel.Stable && SettingsService.ParseChannel("beta") == UpdateChannel.Stable
                  && SettingsService.ParseChannel("Preview") == UpdateChannel.Preview);
            Check(f, "版2 时刻串写坏了当\"没查过\"（宁可多查一次，也不能永远不再查）",
                  SettingsService.ParseUtc("昨天下午") == null && SettingsService.ParseUtc(null) == null);

            // The defaults are set first and then the opposite values, so the reload has to
            // observe a real change away from the defaults.
            SettingsService.SetAutoCheckUpdate(true);
            SettingsService.SetUpdateChannel(UpdateChannel.Stable);
            SettingsService.SetAutoCheckUpdate(false);            // 用户把开关关掉
            SettingsService.SetUpdateChannel(UpdateChannel.Preview); // 选测试版
            // The stamp uses whole seconds and Utc kind, matching the check below that compares
            // the round trip to the second.
            var stamp = new DateTime(2026, 10, 3, 8, 9, 10, DateTimeKind.Utc);
            SettingsService.SetLastAutoCheckUtc(stamp);
            SettingsService.Load(); // 真重载：盘上是不是真写到了那几枚键
            string json = "";
            // The raw text is read too, so the checks can inspect the literal serialized keys and
            // not only the reloaded values. A read error leaves it empty, and the key checks then
            // fail.
            try { json = File.ReadAllText(path); } catch { }
            sb.AppendLine("— 真文件往返：AutoCheckUpdate=" + SettingsService.AutoCheckUpdate + "　渠道=" + SettingsService.UpdateChannel
                        + "　上次时刻=" + SettingsService.LastAutoCheckUtc + "　文件里三枚键=" + (json.Contains("AutoCheckUpdate") ? "在" : "缺") + "/" + (json.Contains("UpdateChannel") ? "在" : "缺") + "/" + (json.Contains("LastAutoCheckUtc") ? "在" : "缺"));
            // The literal match expects compact JSON with no space after the colon.
            Check(f, "版2 关闭后存 false、重启读回 false（真 settings.json 往返，不是内存里的值）",
                  !SettingsService.AutoCheckUpdate && json.Contains("\"AutoCheckUpdate\":false"));
            Check(f, "版3 切到测试版后持久化往返仍是 preview（文件里写小写键值，与 ParseChannel 一一对应）",
                  SettingsService.UpdateChannel == UpdateChannel.Preview && json.Contains("\"preview\""));
            Check(f, "版2 发起时刻按 ISO 往返到秒", SettingsService.LastAutoCheckUtc != null && SettingsService.LastAutoCheckUtc.Value == stamp);

            // 老配置（完全没有这三枚键）写盘后重新加载
            File.WriteAllText(path, "{\"Theme\":\"light\",\"Language\":\"zh\",\"PrintReport\":false,\"HistoryLimit\":\"200\",\"CloseBehavior\":\"ask\"}");
            // The file just written omits all three update keys, so reloading it checks the
            // defaults an older configuration receives.
            SettingsService.Load();
            sb.AppendLine("— 老配置（完全没有这三枚键）读回：AutoCheckUpdate=" + SettingsService.AutoCheckUpdate + "　渠道=" + SettingsService.UpdateChannel + "　上次时刻=" + (SettingsService.LastAutoCheckUtc == null ? "没查过" : "有值"));
            Check(f, "版2/版3 老配置升级：自动检查＝开、渠道＝正式版、上次时刻＝没查过（第一次加载就会查）",
                  SettingsService.AutoCheckUpdate && SettingsService.UpdateChannel == UpdateChannel.Stable && SettingsService.LastAutoCheckUtc == null);
        }
        catch (Exception ex) { f.Add("版2/版3 设置往返异常 " + ex.Message); }
        finally
        {
            // The original file is written back first and then reloaded, so the in-memory settings
            // match the disk again before AboutPageAndUpdateUi restores its own captured values.
            try { if (orig != null) File.WriteAllText(path, orig); SettingsService.Load(); } catch { }
        }
        return f;
    }
}
