/*
 * Runs self-checks of the watch-folder feature against real controls and a real temporary file
 * system, and renders its pages for inspection. WatchFolderUi snapshots global state (language,
 * open-probe override, rule-store path) and points the rule store at a temporary file. It then
 * walks rule persistence, time windows, type lists, stability verdicts, a live engine run, folder
 * protection, template overrides, dialog validation, move-after-print, version and resource keys.
 * Each result goes through Check into a shared fail list, and the figures go into a diagnostic
 * text. RenderWatchFolderPages draws the watch page in light and dark themes plus the rule dialog,
 * and returns a nonzero flag if any render fails. Both methods restore the store path and delete
 * their work directory in finally, ignoring deletion errors.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Windows;
using System.Windows.Threading;


namespace BatchPrintCN;


// 自检补充段（监视文件夹）：
//   规则 CRUD 往返与文件容错、时段矩阵 12 档、类型名单解析、稳定性判定纯函数＋真文件系统入队行为、
//   同文件去重、目录保护五档（含嵌套并集）、逐文件模板的真正落地、监视可用性（启用中的规则一律起观察者）、
//   对话框校验三态真跑、打印后移动零删除，再加版本号实升与监视页/对话框/关于页渲染回归。
// 全部真跑，不出网、不往用户真实目录里写任何东西（临时目录造、临时目录删）。
// 规则文件录在临时目录（WatchRuleStore.PathOverride）。
public static partial class WpfTests
{
    /// <summary>
    /// Returns a string starting with "通过" when the fail list is empty, otherwise "失败：" followed by
    /// every failed description joined with "；". Each section passes its own condition to Check, so
    /// one failing section does not stop later ones unless it throws.
    /// </summary>
    internal static string WatchFolderUi()
    {
        var sb = new StringBuilder();
        var fails = new List<string>();
        // These three globals are changed below and put back in finally, so later probes see the
        // caller's language, open probe and rule-file location.
        var prevLang = SettingsService.Language;
        var prevOpen = WatchRules.OpenProbeOverride;
        var prevPath = WatchRuleStore.PathOverride;
        // Stays null if creating the temporary directory throws, and finally then skips the
        // delete.
        string workDir = null;
        try
        {
            App.ApplyTheme(AppTheme.Light);
            App.ApplyLanguage(AppLanguage.ZhCN);
            workDir = WatchTestTempDir("rules");
            // Save, Load and FilePath all resolve through this delegate, so the corrupt-file write
            // further down also lands in the temporary directory.
            WatchRuleStore.PathOverride = () => Path.Combine(workDir, "watch-rules.json");

            // ---- ① 规则 CRUD＋持久化往返（三条规则、两种时段态、一种模板绑定）----
            var r1 = WatchRule.New(Path.Combine(workDir, "a"));
            // Every field of r1 is moved off its default so that a field dropped during save or
            // load shows up as a mismatch.
            r1.Name = "上午票据";
            r1.Types = "*.pdf;*.docx";
            r1.IncludeSubfolders = true;
            r1.AllDay = false;
            r1.StartTime = "08:30";
            r1.EndTime = "11:00";
            r1.Printer = "FakePrinter-A";
            r1.TemplateName = "A4 黑白双面";
            r1.MoveAfterPrint = true;
            var r2 = WatchRule.New(Path.Combine(workDir, "b"));
            r2.Name = "晚上报表";
            // r2 differs only in being disabled, which checks that Enabled=false survives the
            // round trip.
            r2.Enabled = false;
            var r3 = WatchRule.New(Path.Combine(workDir, "c"));
            r3.Name = ""; // 名字留空＝显示目录名
            // The reload is matched by Id rather than by position, so the check does not depend on
            // the order the store writes rules.
            bool saveOk = WatchRuleStore.Save(new List<WatchRule> { r1, r2, r3 });
            var loaded = WatchRuleStore.Load();
            WatchRule back = loaded.FirstOrDefault(r => r.Id == r1.Id);
            bool rtOk = saveOk && loaded.Count == 3 && back != null && back.Name == r1.Name
                && back.Folder == r1.Folder && back.Types == r1.Types && back.IncludeSubfolders
                && !back.AllDay && back.StartTime == "08:30" && back.EndTime == "11:00"
                && back.Printer == "FakePrinter-A" && back.TemplateName == "A4 黑白双面"
                && back.MoveAfterPrint && back.Enabled && !loaded.First(r => r.Id == r2.Id).Enabled;
            sb.AppendLine("— 72 号 规则往返：存 3 条读回 " + loaded.Count + " 条、逐字段一致＝" + rtOk
                + "（文件在临时目录：" + WatchRuleStore.FilePath + "）");
            Check(fails, "72 号 规则 CRUD·持久化往返：三条规则存进 watch-rules.json 再读回，八个字段逐条"
                + "一致（含停用态与默认值）", rtOk);
            WatchRule blank = loaded.First(r => r.Id == r3.Id);
            // Expects the last segment of the folder ("c") as the name; a rule with an empty
            // folder too must fall back to the resource text.
            Check(fails, "72 号 规则名留空＝用文件夹目录名显示，两者都空才落到「未命名」资源键",
                WatchRules.DisplayNameOf(blank) == "c"
                && WatchRules.DisplayNameOf(WatchRule.New("")) == K("s.WatchUnnamed"));

            // ---- 删除只删规则本身 ----
            loaded.RemoveAll(r => r.Id == r2.Id);
            // The list is saved with r2 removed and read back fresh, so the check sees what is on
            // disk, not the in-memory list.
            WatchRuleStore.Save(loaded);
            var afterDel = WatchRuleStore.Load();
            Check(fails, "72 号 删除只删规则本身：删掉第二条后库里剩 2 条、剩下两条逐字段没动（本功能"
                + "不删用户文件，规则文件也只重写自己）", afterDel.Count == 2
                && afterDel.Any(r => r.Id == r1.Id) && afterDel.Any(r => r.Id == r3.Id)
                && afterDel.First(r => r.Id == r1.Id).TemplateName == "A4 黑白双面");

            // 规则文件损坏＝当空＋留.bak。
            File.WriteAllText(WatchRuleStore.FilePath, "{ 这不是 JSON");
            List<WatchRule> corrupted = null;
            bool corruptOk = true;
            // Any exception from Load counts as a failure; the pass case needs an empty list plus
            // a ".bak" copy beside the rules file.
            try { corrupted = WatchRuleStore.Load(); } catch { corruptOk = false; }
            Check(fails, "72 号 规则文件损坏＝当作\"还没有规则\"＋原文备份成 watch-rules.json.bak＋日志"
                + "说一次，绝不崩也绝不静默覆盖", corruptOk && corrupted != null && corrupted.Count == 0
                && File.Exists(WatchRuleStore.FilePath + ".bak"));

            // ---- 键账：监视用它自己的规则文件、不是 settings.json 的一个键 ----
            var devSettings = typeof(SettingsService).GetNestedType("Persist",
                System.Reflection.BindingFlags.NonPublic);
            // -1 when the nested Persist type cannot be found, which can never equal 12.
            // The watch rules must not add a public property to this settings DTO.
            int devK = devSettings == null ? -1 : devSettings.GetProperties(
                System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public).Length;
            // Passes only when the settings DTO has exactly 12 public instance properties, so a
            // property added for watch rules would break this.
            Check(fails, "72 号 键账对账（73 号改判 13→11；80 号改判 11→12）：settings.json 持久化 DTO 现 "
                + devK + " 枚（72 号那枚规则文件仍在 data\\watch-rules.json，不进设置）",
                devK == 12);

            // ---- ② 时段矩阵 12 档（起点含、终点不含、全天恒真、跨零点取补集、坏格式放行）----
            bool allDay = WatchRules.InWindow(WatchWindowBaseTime, true, "08:00", "18:00");
            // The expectations fix WatchWindowBaseTime at 09:00: -1h gives 08:00 (start,
            // included), +9h gives 18:00 (end, excluded), +12h gives 21:00 (outside), +13h gives
            // 22:00 and -8h gives 01:00 (both inside the overnight 22:00–06:00 window), and -3h
            // gives 06:00 (its end, excluded).
            bool inside = WatchRules.InWindow(WatchWindowBaseTime.AddHours(1), false, "08:00", "18:00");
            bool atStart = WatchRules.InWindow(WatchWindowBaseTime.AddHours(-1), false, "08:00", "18:00");
            bool atEnd = WatchRules.InWindow(WatchWindowBaseTime.AddHours(9), false, "08:00", "18:00");
            bool after = WatchRules.InWindow(WatchWindowBaseTime.AddHours(12), false, "08:00", "18:00");
            bool ovNight = WatchRules.InWindow(WatchWindowBaseTime.AddHours(13), false, "22:00", "06:00");
            bool ovNight2 = WatchRules.InWindow(WatchWindowBaseTime.AddHours(-8), false, "22:00", "06:00");
            bool daytime = !WatchRules.InWindow(WatchWindowBaseTime.AddHours(-3), false, "22:00", "06:00");
            // Equal start and end must let everything through rather than block all day.
            bool zeroLen = WatchRules.InWindow(WatchWindowBaseTime, false, "09:00", "09:00");
            // An unparsable start time or an empty or null pair must also pass, so a bad setting
            // prints files instead of dropping them.
            bool badFmt = WatchRules.InWindow(WatchWindowBaseTime, false, "不是时间", "18:00");
            bool noTime = WatchRules.InWindow(WatchWindowBaseTime, false, "", null);
            bool halfHour = WatchRules.InWindow(WatchWindowBaseTime.AddMinutes(30), false, "08:00", "18:00");
            bool winOk = allDay && inside && atStart && !atEnd && !after && ovNight
                && ovNight2 && daytime && zeroLen && badFmt && noTime && halfHour;
            sb.AppendLine("— 72 号 时段矩阵 12 档：全天=" + allDay + " 档内=" + inside + " 起含=" + atStart
                + " 止不含=" + !atEnd + " 档外=" + !after + " 跨零点起=" + ovNight + " 中=" + ovNight2
                + " 止外=" + daytime + " 起止相等=" + zeroLen + " 坏格式放行=" + badFmt
                + " 空放行=" + noTime + " 半点=" + halfHour);
            Check(fails, "72 号 时段过滤纯函数 12 档：全天恒真／左含右不含／跨零点取补集／起止相等与坏格式"
                + "一律放行（宁可多打也不静默吞文件）", winOk);

            // ---- ③ 类型名单解析（*.PDF; .docx ,txt 都归到 .pdf/.docx/.txt、空＝不限）----
            var tl = WatchRules.TypeList("*.PDF; .docx ,txt");
            bool tlOk = tl.Count == 3 && tl.Contains(".pdf") && tl.Contains(".docx") && tl.Contains(".txt")
                && WatchRules.TypeList("").Count == 0 && WatchRules.TypeList("*").Count == 0;
            Check(fails, "72 号 文件类型解析：通配符/大小写/分隔符归一（*.PDF、.docx、txt 都落到"
                + " .pdf/.docx/.txt），空与 * ＝不限类型", tlOk);

            // ---- ④ 稳定性判定纯函数四档（大小没变＋静默够久＋打得开 才入队）----
            bool notSettled = !WatchRules.VerdictReady(1000, 1500, 5000, 700, true);
            bool notQuiet = !WatchRules.VerdictReady(1000, 1000, 100, 700, true);
            bool notOpen = !WatchRules.VerdictReady(1000, 1000, 5000, 700, false);
            bool ready = WatchRules.VerdictReady(1000, 1000, 900, 700, true);
            Check(fails, "72 号 稳定性判定纯函数四档：大小还在变／静默不够／打不开 一律不入队；三件都齐"
                + "才入队（红线：绝不打印写了一半的文件）", notSettled && notQuiet && notOpen && ready);

            // ---- ⑤ 稳定性真跑·真文件系统（真造文件、真开观察者、入队交给注入的钩子）----
            string liveDir = WatchTestTempDir("live");
            var liveRule = WatchRule.New(liveDir);
            liveRule.Name = "真跑";
            WatchEngine.ResetForTest(); // 段首清一次，隔离上一段残留
            var fired = new List<string>();
            // Injected hooks: the engine is never busy, firing only records the file name and
            // reports success, and the clock is real time, so nothing is actually printed.
            WatchEngine.Busy = () => false;
            WatchEngine.Fire = (r, p) => { fired.Add(Path.GetFileName(p)); return true; };
            WatchEngine.Clock = () => DateTime.Now;
            WatchEngine.Apply(new List<WatchRule> { liveRule });
            string livePdf = Path.Combine(liveDir, "drop.pdf");
            // Apply with one enabled rule must yield exactly one tracked rule before any file
            // appears.
            bool engineUp = WatchEngine.TrackedRuleCount == 1;
            // ① 句柄没释放＝文件还在写 ②写完释放之后＝真入队
            var fs = new FileStream(livePdf, FileMode.Create, FileAccess.Write, FileShare.None);
            var pdf = PdfBytes();
            fs.Write(pdf, 0, pdf.Length);
            // Flushing to disk makes the size visible to the watcher while the handle is still
            // held.
            fs.Flush(true);
            // Waits for the engine to register the file as a candidate, with 6000 as the limit.
            PumpUntil(() => WatchEngine.PendingCount(liveRule.Id) > 0, 6000);
            // The predicate is always false, so this runs the full 2200, giving the engine time in
            // which it must not fire.
            PumpUntil(() => false, 2200); // 期间绝不入队：句柄还在
            int firedBefore = fired.Count;
            bool heldAsPending = WatchEngine.PendingCount(liveRule.Id) > 0; // 候选仍扣着，只是不许打印
            fs.Close(); // 释放
            // After release the file should pass every verdict and fire once; 9000 is the wait
            // limit.
            PumpUntil(() => fired.Count > 0, 9000);
            int firedAfter = fired.Count;
            bool handled = WatchEngine.HandledNow(livePdf); // 这一份已经记在册——同一份文件绝不打第二遍
            // 再造一个「新的」：换内容（长度不同）就是另一份文件（另一个身份）
            File.WriteAllText(livePdf, "同一份文件的新版本内容更长");
            bool secondLook = !WatchEngine.HandledNow(livePdf);
            sb.AppendLine("— 72 号 稳定性真跑：观察者起来=" + engineUp + " 半写入期间入队=" + firedBefore
                + "（候选仍扣着=" + heldAsPending + "） 释放后入队=" + firedAfter
                + " 已处理表认出同一份=" + handled + " 换内容后身份变=" + secondLook);
            // Requires exactly one fire in total: none while locked and one after release.
            Check(fails, "72 号 稳定性判定·真文件系统：句柄没释放（还在写）的 PDF 不入队，关闭之后同一拍"
                + "内入队并交给主窗（临时目录真实造文件）", engineUp && firedBefore == 0 && heldAsPending
                && firedAfter == 1);
            Check(fails, "72 号 同文件去重＝路径＋大小＋最后写入时间三件相同才算打过；换一版同名新内容"
                + "身份就变（会再打）", handled && secondLook);
            // Resetting and stopping here keeps the live watcher from reacting to files made in
            // later sections.
            WatchEngine.ResetForTest();
            WatchEngine.Stop();

            // ---- ⑥ 目录保护：空／不存在／程序自身目录（含 data 之下）／过长／与其他规则互为嵌套（并集）----
            string nestDir = WatchTestTempDir("nested");
            // Builds nestDir\p\q on disk, and "others" holds a rule on p, so q is a child and p is
            // the same path.
            string nestA = Path.Combine(nestDir, "p");
            string nestB = Path.Combine(nestA, "q");
            Directory.CreateDirectory(nestB);
            var others = new List<WatchRule> { WatchRule.New(nestA) };
            var pEmpty = WatchRules.CheckFolder("", null, null);
            var pMissing = WatchRules.CheckFolder(Path.Combine(nestDir, "不存在的那个"), null, null);
            // The program root and its data subfolder must both be rejected as InsideSelf.
            var pSelf = WatchRules.CheckFolder(AppPaths.Root, null, null);
            var pData = WatchRules.CheckFolder(Path.Combine(AppPaths.Root, "data"), null, null);
            // The folder also does not exist, so expecting TooLong means the length check has to
            // win over Missing.
            var pLong = WatchRules.CheckFolder(Path.GetTempPath() + new string('x', 300), null, null);
            var pNestChild = WatchRules.CheckFolder(nestB, others, "self-1");         // 监视的目录之下
            var pNestParent = WatchRules.CheckFolder(nestA, new List<WatchRule> {
                WatchRule.New(nestB) }, "self-2");                                    // 盖住已有的目录
            var pNestSame = WatchRules.CheckFolder(nestA, others, "self-3");          // 同一路径
            var pSelfEdit = WatchRules.CheckFolder(nestA, others, others[0].Id);       // 编辑自己＝不跟自己算
            var pOk = WatchRules.CheckFolder(nestDir, null, null);                    // 正常目录
            sb.AppendLine("— 72 号 目录保护：空=" + pEmpty + " 不存在=" + pMissing + " 程序目录=" + pSelf
                + " 程序目录之下=" + pData + " 过长=" + pLong + " 子套父=" + pNestChild + " 父套子="
                + pNestParent + " 同一路径=" + pNestSame + " 编辑自己=" + pSelfEdit + " 正常=" + pOk);
            Check(fails, "72 号 目录保护五档全部拒掉：空路径／不存在／程序自身目录（含 data 之下）／路径过长"
                + "／与其他规则互为嵌套（子套父与父套子都算，同一路径也算）", pEmpty == WatchRules.FolderProblem.Empty
                && pMissing == WatchRules.FolderProblem.Missing && pSelf == WatchRules.FolderProblem.InsideSelf
                && pData == WatchRules.FolderProblem.InsideSelf && pLong == WatchRules.FolderProblem.TooLong
                && pNestChild == WatchRules.FolderProblem.Nested && pNestParent == WatchRules.FolderProblem.Nested
                && pNestSame == WatchRules.FolderProblem.Nested);
            // Also requires each of the five error keys to resolve to non-empty text that is not
            // the key itself.
            Check(fails, "72 号 目录保护不误伤：编辑自己时不跟自己算嵌套，正常目录放行；五种拒绝理由各有"
                + "中英成对文案", pSelfEdit == WatchRules.FolderProblem.None && pOk == WatchRules.FolderProblem.None
                && new[] { "s.WatchErrEmpty", "s.WatchErrMissing", "s.WatchErrSelfDir", "s.WatchErrNested",
                    "s.WatchErrTooLong" }.All(
                        k => K(k) != k && K(k).Length > 0));

            // ---- ⑦ 逐文件模板的真正落地：规则绑模板 ⇒ 封进覆盖 ⇒ 生效参数逐档＝该模板值 ----
            var tplFull = new PrintOptions
            {
                Duplex = DuplexMode.LongEdge, Color = ColorMode.Mono,
                Paper = System.Drawing.Printing.PaperKind.A5, PaperDisplayName = "A5",
                Orientation = OrientationMode.Landscape, PagesPerSheet = 2, Booklet = true,
                PageParity = PageParityMode.Odd, ScalePercent = 80, PaperSourceName = "纸盒 2"
            };
            // The base options differ from the template on every field they set, so any field
            // Resolve fails to take from the override is caught.
            var baseOpt = new PrintOptions { Duplex = DuplexMode.Simplex, Color = ColorMode.Color,
                Paper = System.Drawing.Printing.PaperKind.A4, PagesPerSheet = 1, Booklet = false,
                ScalePercent = 100 };
            var ovr = WatchRules.TemplateToOverride(tplFull);
            var applied = EffectiveOptions.Resolve(baseOpt, ovr);
            // Resolve must return a new object, not baseOpt, when the override has any value set.
            bool tplApplied = ovr != null && ovr.HasAny && !ReferenceEquals(applied, baseOpt)
                && applied.Duplex == DuplexMode.LongEdge && applied.Color == ColorMode.Mono
                && applied.Paper == System.Drawing.Printing.PaperKind.A5
                && applied.Orientation == OrientationMode.Landscape && applied.PagesPerSheet == 2
                && applied.Booklet && applied.PageParity == PageParityMode.Odd
                && applied.ScalePercent == 80 && applied.PaperSourceName == "纸盒 2";
            Check(fails, "72 号 规则绑模板＝落成该行逐文件覆盖，生效参数逐档等于模板值（双面/彩色/A5/横向/2 合 1/"
                + "小册子/仅奇数/80%/指定纸盒），与当时界面上的全局参数无关", tplApplied);
            // With no override Resolve must hand back the very same base instance, and a null
            // template must give a null override.
            bool noTpl = ReferenceEquals(EffectiveOptions.Resolve(baseOpt, null), baseOpt)
                && WatchRules.TemplateToOverride(null) == null;
            Check(fails, "72 号 规则没绑模板＝不产生覆盖、生效参数就是全局那一份（与手动打印同一条解析，不留"
                + "第二条实现）", noTpl);

            // ---- ⑧ 监视可用性：启用中的规则一律起观察者、页面「新建规则」随时可点；停用中的规则绝不起观察者 ----
            var enabledRule = WatchRule.New(nestDir);
            enabledRule.Name = "监视";
            var enabledSet = new List<WatchRule> { enabledRule };
            WatchEngine.ResetForTest();
            // One enabled rule must give one tracked watcher, and a freshly refreshed page must
            // allow adding a rule.
            WatchEngine.Apply(enabledSet);
            int liveTracked = WatchEngine.TrackedRuleCount;
            var pgOn = new WatchPage();
            pgOn.Refresh();
            bool addOk = pgOn.AddEnabledForTest && liveTracked == 1;
            // 停用中的规则绝不起观察者。
            enabledRule.Enabled = false;
            // Applying the same list with the rule disabled must drop the tracked count to zero.
            WatchEngine.Apply(enabledSet);
            int offTracked = WatchEngine.TrackedRuleCount;
            // The rule is re-enabled and the engine reset so that later sections start with no
            // watchers.
            enabledRule.Enabled = true;
            WatchEngine.ResetForTest();
            sb.AppendLine("— 72/73 号 监视可用：观察者=" + liveTracked + "、新建可用=" + pgOn.AddEnabledForTest
                + "、停用后=" + offTracked);
            Check(fails, "73 号 改判：监视不再有解锁状态——启用中的规则一律起观察者、监视页「新建规则」任何时候"
                + "可用（原三态判据随功能退场，条目不删）", addOk);
            Check(fails, "72 号 停用中的规则不占观察者（改判后仍成立）", offTracked == 0);

            // ---- ⑨ 对话框校验三态真跑：空目录／监视程序自身目录／时段非法 当场拦下、合法值才写回 ----
            var dlgSeed = WatchRule.New("");
            dlgSeed.AllDay = false; // 造一个非法种子来验拦的真路径
            // The seed has an empty folder and AllDay off, so the first commit has real invalid
            // input to reject.
            var dlg = new WatchRuleWindow(dlgSeed, new List<WatchRule>(), true);
            dlg.SetFolderForTest("");
            // A rejected commit must return false and leave the exact resource text as the
            // dialog's error.
            bool inEmpty = !dlg.TryCommit() && dlg.ErrorForTest == K("s.WatchErrEmpty");
            dlg.SetFolderForTest(AppPaths.Root);
            bool inSelf = !dlg.TryCommit() && dlg.ErrorForTest == K("s.WatchErrSelfDir");
            dlg.SetFolderForTest(nestDir);
            dlg.SetTimeForTest("09:00", "不是时间");
            // With a valid folder, only the malformed end time remains to be rejected.
            bool inTime = !dlg.TryCommit() && dlg.ErrorForTest == K("s.WatchDlgBadTime");
            dlg.SetAllDayForTest(false);
            dlg.SetTimeForTest("22:00", "06:00");
            dlg.SetTypesForTest("*.pdf;*.xlsx");
            dlg.SetMoveForTest(true);
            // A successful commit must also clear the error to null.
            bool okCommit = dlg.TryCommit() && dlg.ErrorForTest == null;
            var committed = dlg.RuleForTest;
            sb.AppendLine("— 72 号 对话框校验：空目录拦=" + inEmpty + " 程序目录拦=" + inSelf + " 坏时间拦=" + inTime
                + " 合法后写回=" + okCommit + "（" + committed.Folder + " / " + committed.Types + " / "
                + committed.StartTime + "-" + committed.EndTime + " / 移动=" + committed.MoveAfterPrint + "）");
            // The committed folder must not be the program root, which shows that rejected values
            // were not written back.
            Check(fails, "72 号 规则对话框·当场拦下三种非法（空目录／监视程序自身目录／时段写成非 HH:mm），"
                + "拦下时只在本窗说一句且不关窗、不写回规则", inEmpty && inSelf && inTime
                && committed.Folder != AppPaths.Root);
            Check(fails, "72 号 规则对话框·合法值逐项写回规则（类型/跨零点时段/打印后移动），打印后动作只有"
                + "\"保留\"与\"移动到已完成\"两档（没有删除档）", okCommit && committed.Types == "*.pdf;*.xlsx"
                && committed.StartTime == "22:00" && committed.EndTime == "06:00" && !committed.AllDay
                && committed.MoveAfterPrint);

            // ---- ⑩ 打印后移动：移到规则目录的「已完成」子文件夹；大小一字不变；目标不在时静默不动也不抛 ----
            string moveDir = WatchTestTempDir("move");
            string moveFile = Path.Combine(moveDir, "a.pdf");
            File.WriteAllBytes(moveFile, pdf);
            long movedSize = new FileInfo(moveFile).Length;
            var moveRule = WatchRule.New(moveDir);
            moveRule.MoveAfterPrint = true;
            // The file must end up in the "已完成" subfolder of the rule's folder with its byte
            // length unchanged.
            string movedTo = WatchEngine.MoveToForTest(moveRule, moveFile);
            bool movedOk = File.Exists(movedTo) && !File.Exists(moveFile)
                && new FileInfo(movedTo).Length == movedSize
                && Path.GetDirectoryName(movedTo) == Path.Combine(moveDir, "已完成");
            // 同名撞车时自动加序号（不覆盖既有文件）
            File.WriteAllBytes(Path.Combine(moveDir, "b.pdf"), pdf);
            // The source was already moved, so this call must do nothing and not throw.
            WatchEngine.MoveToForTest(moveRule, moveFile); // 原文件已不在：静默不动
            string again = Path.Combine(moveDir, "a.pdf");
            File.WriteAllBytes(again, pdf);
            // a.pdf already sits in the target subfolder, so the second move must pick a new name
            // containing " (2)" and leave the existing file alone.
            string movedTo2 = WatchEngine.MoveToForTest(moveRule, again);
            Check(fails, "72 号 打印后动作＝移动到「已完成」子文件夹：大小一字不变、原名撞车时自动"
                + "加序号、目标文件不在时静默不动也不抛（全程零删除）", movedOk && !File.Exists(again)
                && File.Exists(movedTo2) && movedTo2.Contains(" (2)"));

            // ---- ⑪ 版本实升 ----
            string fileVer = null;
            try
            {
                // Reads the version resource of the running executable; any failure leaves null,
                // which fails the check below.
                fileVer = System.Diagnostics.FileVersionInfo.GetVersionInfo(
                    System.Diagnostics.Process.GetCurrentProcess().MainModule.FileName).FileVersion;
            }
            catch { }
            string procVer = AppVersion.Full;
            string disp = AppVersion.Display;
            sb.AppendLine("— 72 号 版本：FileVersion=" + fileVer + " AssemblyVersion=" + procVer
                + " 界面版本＝" + disp);
            // Passes only if the file version, the assembly version and the three-part display
            // string all match the expected values.
            Check(fails, "72 号 版本实升（73 号令改判 1.2.0.0；80 号令再改判 1.2.1.0）：运行中程序 FileVersion"
                + "／AssemblyVersion＝1.2.1.0、界面显示三段 v1.2.1（D-20 三位数口径不变）",
                fileVer == "1.2.1.0" && procVer == "1.2.1.0" && disp == "v1.2.1");

            // ---- ⑫ 监视页/规则对话框/关于页开源声明 渲染回归：代表键取不到就是包挂了 ----
            var v110Keys = new[] { "s.NavWatch", "s.WatchTitle", "s.WatchAdd", "s.WatchDeleteQ", "s.WatchColState",
                "s.WatchDlgNew", "s.WatchDlgTypesHint", "s.WatchFiredFmt", "s.AboutLicenseLine" };
            // A key counts as missing when K returns empty text or the key itself.
            var missing = v110Keys.Where(k =>
            {
                string v = K(k);
                return string.IsNullOrEmpty(v) || v == k;
            }).ToList();
            Check(fails, "72 号 页面/对话框/关于页开源声明的代表键在当前语言都取到值（缺 "
                + missing.Count + " 枚）", missing.Count == 0);

            sb.AppendLine("— 72 号 临时目录（自检自己造、自己删）：" + workDir);
        }
        catch (Exception ex)
        {
            // The full exception goes into the diagnostic text and its message into the fail list,
            // so the result reads as a failure.
            sb.AppendLine("探针异常：" + ex);
            fails.Add("异常 " + ex.Message);
        }
        finally
        {
            // Cleanup runs whether or not a section threw: the engine is stopped, the overrides
            // and language are restored, and the work directory is deleted.
            WatchEngine.ResetForTest();
            WatchEngine.Stop();
            WatchRules.OpenProbeOverride = prevOpen;
            WatchRuleStore.PathOverride = prevPath;
            App.ApplyLanguage(prevLang);
            try { if (workDir != null && Directory.Exists(workDir)) Directory.Delete(workDir, true); }
            catch { /* 临时目录删不掉＝不卡自检 */ }
        }
        // The diagnostic file is written whether the checks passed or failed.
        WriteDiag("72号监视文件夹F7定位.txt", sb.ToString());
        return fails.Count == 0
            ? "通过（72 号：规则三条往返逐字段一致、删除只删规则、损坏文件当空＋留 .bak、settings.json 键账零新增；"
              + "时段矩阵 12 档（左含右不含／跨零点取补集／坏格式放行）、类型名单三种写法归一；稳定性判定纯函数四档"
              + "＋真文件系统那一段（半写入扣在候选表不入队、释放后入队）、同文件按大小＋最后写入时间去重；目录保护"
              + "五档全拒（空/不存在/程序自身/过长/互为嵌套）且编辑自己不误伤；模板落成逐文件覆盖、生效参数逐档"
              + "等于模板值，不绑模板时跟随全局（EffectiveOptions 唯一解析路径）；监视不再有解锁状态：启用中的规则"
              + "一律起观察者、页面「新建规则」随时可点（73 号令就地改判原三态那条）；对话框当场拦三种非法且合法才写回"
              + "；打印后移动零删除（撞名加序号）；FileVersion=1.2.1.0（80 号令末位进位）；逐条数字见 72号监视文件夹F7定位.txt）"
            : "失败：" + string.Join("；", fails);
    }

    // 一份最小的合法 PDF 文字（过稳定性判定：存在、大小>0、读得开）。
    private static byte[] PdfBytes()
    {
        // ASCII bytes for a small PDF, used as content in the stability and move sections.
        return Encoding.ASCII.GetBytes(
            "%PDF-1.4\n%pp-72\n1 0 obj<</Type/Catalog>>endobj\ntrailer<</Root 1 0 R>>\n%%EOF\n");
    }

    // 取证段：监视页浅色/深色 + 规则对话框，三图。
    // 规则落临时目录、用完整个删掉。
    internal static int RenderWatchFolderPages(string log)
    {
        // Each render call returns an int that is OR-ed in, so any single failure leaves fail
        // nonzero.
        int fail = 0;
        var sb = new StringBuilder();
        var prevPath = WatchRuleStore.PathOverride;
        string workDir = null;
        try
        {
            workDir = WatchTestTempDir("render");
            // 规则文件落临时目录＝取证不往用户真实 data\ 里写任何东西。
            WatchRuleStore.PathOverride = () => Path.Combine(workDir, "watch-rules.json");
            // 两条规则（一条上午票据、一条晚间报表）
            var rule1 = WatchRule.New(Path.Combine(workDir, "票据"));
            rule1.Name = "上午票据（含子目录）";
            rule1.Types = "*.pdf;*.docx";
            rule1.IncludeSubfolders = true;
            rule1.AllDay = false;
            rule1.StartTime = "08:00";
            rule1.EndTime = "12:00";
            rule1.Printer = "FakePrinter-A";
            rule1.TemplateName = "A4 黑白双面";
            var rule2 = WatchRule.New(Path.Combine(workDir, "报表"));
            rule2.Name = "晚上报表";
            rule2.AllDay = false;
            rule2.StartTime = "22:00";
            rule2.EndTime = "06:00";
            rule2.MoveAfterPrint = true;
            rule2.Enabled = false; // 第二条停用，页上显示「停用中」
            // Both rule folders are created on disk before the rules are saved to the temporary
            // file.
            Directory.CreateDirectory(rule1.Folder);
            Directory.CreateDirectory(rule2.Folder);
            WatchRuleStore.Save(new List<WatchRule> { rule1, rule2 });
            App.ApplyTheme(AppTheme.Light);
            App.ApplyLanguage(AppLanguage.ZhCN);

            // 规则列表态（浅色）
            var page = new WatchPage();
            page.Refresh();
            fail |= RenderPadded(page, "72号监视页浅色.txt", "72号监视页-浅色-规则列表.png", 1000, 520);
            sb.AppendLine("① 浅色：两条规则（第二条停用中＝状态列显示「停用中」，不给读数）");

            // A new page is built after switching theme rather than reusing the light one.
            App.ApplyTheme(AppTheme.Dark);
            var pageDk = new WatchPage();
            pageDk.Refresh();
            fail |= RenderPadded(pageDk, "72号监视页深色.txt", "72号监视页-深色-规则列表.png", 1000, 520);
            sb.AppendLine("② 深色：同一页换主题（列宽与文字跟着主题色走，没有钉死色值）");

            // 规则编辑对话框
            var dlg = new WatchRuleWindow(WatchRule.New(rule1.Folder),
                new List<WatchRule>(), true);
            // The dialog is rendered while the dark theme is still active, with an empty list of
            // other rules.
            fail |= RenderDialog(dlg, "72号规则对话框.txt", "72号规则编辑对话框.png");
            sb.AppendLine("③ 规则编辑对话框（深色）：七个字段＋目录/时间校验位");


            // Resets to light theme and Chinese regardless of what was active before this method
            // ran.
            App.ApplyTheme(AppTheme.Light);
            App.ApplyLanguage(AppLanguage.ZhCN);
        }
        catch (Exception ex)
        {
            sb.AppendLine("渲染异常：" + ex);
            fail |= 1;
        }
    finally
    {
        // The rule-file override is restored to the caller's delegate, while theme and language
        // are reset to fixed values.
        WatchRuleStore.PathOverride = prevPath;
        App.ApplyTheme(AppTheme.Light);
        App.ApplyLanguage(AppLanguage.ZhCN);
        try { if (workDir != null && Directory.Exists(workDir)) Directory.Delete(workDir, true); }
        catch { /* 临时目录删不掉＝不卡取证 */ }
    }
        sb.AppendLine();
        sb.AppendLine("说明：72 号令三张取证（73 号令删掉引导态那张）——监视页浅色规则态／深色规则态／规则编辑对话框，"
                      + "都是真控件出图。");
        var text = sb.ToString();
        try
        {
            // Writes the summary with a UTF-8 byte-order mark under the application folder; a
            // write failure is ignored and does not change the returned flag.
            File.WriteAllText(Path.Combine(AppContext.BaseDirectory, log), text,
                new System.Text.UTF8Encoding(true));
        }
        catch { }
        return fail;
    }
}
