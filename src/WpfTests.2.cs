/*
 * Runs a self-test sequence and writes a UTF-8 text report with a byte-order mark to 自检报告.txt in
 * the program directory. It returns 0 when every gated check passed and 1 otherwise.
 * EngineSelfTest first builds a sample PDF in a fresh temp folder and reads it back through
 * PdfiumFile. It then records printers and which listed ProgIDs resolve, and runs page-range, log,
 * worker-process, SQLite, folder-layout and a long series of feature and UI checks. Each check
 * appends one line to a shared StringBuilder and folds its outcome into a single ok flag.
 * NoticeVersion supplies the NOTICE version that the report compares against the assembly version.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;

namespace BatchPrintCN;

/// <summary>
/// WPF 版冒烟自检：用 --selftest 触发。构造一份样本 PDF 交 pdfium 渲染，
/// 枚举打印机与 Office 引擎，并逐段跑各版本的引擎与界面冒烟。
/// 结果写到程序目录下的 自检报告.txt。
/// </summary>
public static partial class WpfTests
{
    /// <summary>
    /// Returns an exit code: 0 only when ok is still true after the last check, and 1 when any
    /// check failed or an exception escaped the try block.
    /// </summary>
    public static int EngineSelfTest()
    {
        // BeginGate is called outside the try block, so an exception thrown here is not caught
        // below and no report is written.
        BeginGate("selftest");
        // The report sits next to the executable. If that directory is not writable, the catch
        // block's own write fails too and the exception leaves the method.
        string logPath = Path.Combine(AppContext.BaseDirectory, "自检报告.txt");
        var sb = new StringBuilder();
        // ok starts true and every later assignment only ANDs a result into it. One failed check
        // therefore fails the whole run, while later checks still run and still add their lines.
        bool ok = true;
        try
        {
            sb.AppendLine($"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] WPF PrintPile 自检");
            // The assembly version is only printed here; the gated version comparison happens near
            // the end.
            var ver = typeof(WpfTests).Assembly.GetName().Version;
            sb.AppendLine($"程序版本: {ver}");
            // Whether pdfium.dll is present is reported but does not affect ok.
            sb.AppendLine($"pdfium.dll 存在: {File.Exists(Path.Combine(AppContext.BaseDirectory, "pdfium.dll"))}");

            // 1) 构造样本 PDF 并渲染
            string tmp = Path.Combine(Path.GetTempPath(), "PrintPile-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(tmp);
            string pdf = Path.Combine(tmp, "测试文档.pdf");
            BuildSamplePdf(pdf);
            // Opening and rendering the sample is not guarded locally: a failure here jumps to the
            // catch block and ends the run with 1.
            using (var f = PdfiumFile.Open(pdf))
            {
                sb.AppendLine($"PDF 页数: {f.PageCount}");
                // Renders the first page (index 0); the bitmap is disposed as soon as its size has
                // been recorded.
                using (var bmp = f.RenderPage(0, 144))
                    sb.AppendLine($"渲染尺寸: {bmp.Width}x{bmp.Height}");
            }
            Mark("样本PDF构造+pdfium读取");

            // 2) 打印机枚举
            var printers = System.Drawing.Printing.PrinterSettings.InstalledPrinters.Cast<string>().ToArray();
            sb.AppendLine($"打印机数量: {printers.Length}");

            // 3) Office 引擎（ProgID）探测
            string[] progIds = { "Kwps.Application", "Word.Application", "Ket.Application",
                                 "Excel.Application", "Kwpp.Application", "PowerPoint.Application" };
            foreach (string id in progIds)
            {
                // GetTypeFromProgID returns null for an unregistered ProgID, so only registered
                // ones get a line. Having none registered produces no lines and no failure.
                if (Type.GetTypeFromProgID(id) != null) sb.AppendLine($"可用 Office 引擎: {id}");
            }
            Mark("打印机枚举+Office ProgID 探测");

            // 4) 页码解析
            int[] some = BatchPrinter.ParseRange("1,3-5", 8);
            // No earlier step has touched ok, so at this point ok alone reflects this check when
            // the next line picks 通过 or 失败.
            ok &= some.Length == 4 && some[0] == 0 && some[1] == 2 && some[2] == 3 && some[3] == 4;
            sb.AppendLine($"页码解析 '1,3-5' (共8页) -> {string.Join(",", some.Select(i => (i + 1).ToString()))}" + (ok ? " 通过" : " 失败"));

            // "1-5" within 8 pages must give five indices; only the count is checked, not the
            // values.
            int[] all = BatchPrinter.ParseRange("1-5", 8);
            bool okAll = all.Length == 5;
            sb.AppendLine($"页码解析 '1-5' (共8页) -> {all.Length} 页" + (okAll ? " 通过" : " 失败"));
            ok &= okAll;

            // 4.5) 日志目录可写冒烟：写一行再看目录在位
            FileLogger.Write("自检日志写入测试");
            // After the write, only the directory's existence is tested, not the contents of the
            // written line.
            bool logOk = Directory.Exists(FileLogger.LogDirectory);
            sb.AppendLine($"日志目录可写: {FileLogger.LogDirectory} -> {(logOk ? "通过" : "失败")}");
            ok &= logOk;

            // 5) 转换子进程存在性冒烟
            string worker = Path.Combine(AppContext.BaseDirectory, "PrintPileWorker.exe");
            string workerDev = Path.Combine(AppContext.BaseDirectory, "bin", "PrintPileWorker.exe");
            // Prefers the worker beside the executable and falls back to the bin subfolder. If
            // neither exists, workerReal is the bin path and workerOk is false.
            string workerReal = File.Exists(worker) ? worker : workerDev;
            bool workerOk = File.Exists(workerReal);
            sb.AppendLine($"转换子进程 PrintPileWorker.exe 存在: {workerOk}（实际取 {(workerOk ? workerReal : "两路径皆缺")}）");
            ok &= workerOk;
            // 冒烟：无参启动应立即以 exit 2 自退（参数错误路径），证明子进程链路在位
            if (workerOk)
            {
                // The initial 99 stays when the process fails to start, Start returns null, or it
                // does not exit within 15000 ms. All of those cases report as failed rather than
                // as a real exit code.
                int workerExit = 99;
                try
                {
                    // With UseShellExecute false the executable is started directly and
                    // CreateNoWindow is honoured; no arguments are passed, which is what this
                    // check exercises.
                    var psi = new ProcessStartInfo(workerReal) { CreateNoWindow = true, UseShellExecute = false };
                    using (var p = Process.Start(psi))
                    {
                        // WaitForExit returns false on timeout. ExitCode is read only after a
                        // confirmed exit, because reading it from a running process throws.
                        if (p != null && p.WaitForExit(15000)) workerExit = p.ExitCode;
                    }
                }
                catch { }
                sb.AppendLine($"Worker 无参冒烟退出码（期望 2=参数不足）: {workerExit}" +
                    (workerExit == 2 ? " 通过" : " 失败"));
                ok = ok && workerExit == 2;
            }
            Mark("页码解析/日志/转换子进程冒烟(V3.0)");

            // 6) 虚拟打印机回归
            string vp = Phase("虚拟打印机回归(V3.1)", () => VirtualPrintRegression());
            sb.AppendLine($"虚拟打印机回归: {vp}");
            ok &= !vp.StartsWith("失败");

            // 7) 引擎探测 / 新文件默认勾选 / SQLite 建库 / 便携目录
            EngineDetector.Detect();
            sb.AppendLine($"F1 引擎探测: {EngineDetector.Describe()}（{string.Join("/", EngineDetector.DetectedIds())}）");
            // 新发现的文件默认勾选
            var rowChecked = new RowVm(new PrintJob { FilePath = pdf, Kind = DocKind.Pdf }).Checked;
            sb.AppendLine($"F13 新文件默认勾选: {(rowChecked ? "通过" : "失败")}");
            ok &= rowChecked;
            // SQLite 建库冒烟——db 文件在位且可查询
            bool sqlOk = false;
            try
            {
                SqliteStore.EnsureDb();
                // Passing needs history.db under AppPaths.DataDir plus a query that returns
                // without throwing. The Count comparison holds for any returned list, so the query
                // part really tests only that it runs.
                sqlOk = File.Exists(Path.Combine(AppPaths.DataDir, "history.db")) && SqliteStore.QueryHistory(null, "all", 500).Count >= 0;
            }
            catch { }
            sb.AppendLine($"F2 SQLite 建库: {(sqlOk ? "通过" : "失败")}");
            ok &= sqlOk;
            // 便携目录布局——Root=程序目录、logs/data/tmp 都在场
            bool pathsOk = AppPaths.Root == AppContext.BaseDirectory
                && Directory.Exists(AppPaths.LogsDir) && Directory.Exists(AppPaths.DataDir) && Directory.Exists(AppPaths.TmpDir);
            sb.AppendLine($"V4.1 便携目录: {(pathsOk ? "通过" : "失败")}（{AppPaths.Describe()}）");
            ok &= pathsOk;
            // SQLite 写读冒烟（在临时 db 上进行）
            string sqlSt = Phase("SQLite读写冒烟(V4.1)", () =>
                SqliteStore.SelfTest(Path.Combine(Path.GetTempPath(), "BatchPrintCNSt-" + Guid.NewGuid().ToString("N"))));
            sb.AppendLine($"V4.1 SQLite 读写冒烟: {sqlSt}");
            // From here on, most checks use ok = ok && result.StartsWith(...). The result string
            // is computed first, so short-circuiting skips only the prefix test, never the check
            // itself.
            ok = ok && sqlSt.StartsWith("通过");
            // 历史页交互冒烟
            string histSt = Phase("历史页交互冒烟(V4.1)", () => HistoryPageSmoke());
            sb.AppendLine($"V4.1 历史页交互冒烟: {histSt}");
            ok = ok && histSt.StartsWith("通过");
            // folder 列检查与迁移冒烟
            string folderSt = SqliteStore.FolderColumnCheck();
            sb.AppendLine($"V4.2 folder 列检查: {folderSt}");
            ok = ok && folderSt.StartsWith("通过");
            string f42 = Phase("folder迁移冒烟(V4.2)", () =>
                SqliteStore.SelfTestFolderMigration(Path.Combine(Path.GetTempPath(), "BatchPrintCNV42-" + Guid.NewGuid().ToString("N"))));
            sb.AppendLine($"V4.2 folder 迁移冒烟: {f42}");
            ok = ok && f42.StartsWith("通过");
            bool srch = TestSearchFilter();
            // The "1 of 3 rows matched" wording appears only in the pass branch; a failure reports
            // just 失败.
            sb.AppendLine($"V4.2 搜索过滤冒烟: {(srch ? "通过（3 行命中 1 行）" : "失败")}");
            ok &= srch;
            // 历史上限归位历史页，设置页对应下拉已删
            bool histLimitOk = false;
            // Both pages are constructed for real and queried with FindName. Any exception during
            // construction leaves histLimitOk false instead of aborting the run.
            try { var sp1 = new SettingsPage(); var hp1 = new HistoryPage();
                histLimitOk = sp1.FindName("HistoryLimitBox") == null && hp1.FindName("LimitBox") != null; }
            catch { }
            sb.AppendLine($"V4.2 档位归位: {(histLimitOk ? "通过（设置页无 HistoryLimitBox / 历史页有 LimitBox）" : "失败")}");
            ok &= histLimitOk;
            // 模板控件归属
            string tplMove = Phase("模板控件归属(V4.2修整二)", () => TemplateControlsMoved());
            sb.AppendLine($"V4.2 修整二·模板控件归属: {tplMove}");
            ok = ok && tplMove.StartsWith("通过");
            // 模板套用冒烟
            string tplApp = Phase("模板套用冒烟(V4.2修整二)", () => TemplateApplySmoke());
            sb.AppendLine($"V4.2 修整二·模板套用冒烟: {tplApp}");
            ok = ok && tplApp.StartsWith("通过");
            // 规划窗冒烟
            string plan = Phase("规划窗冒烟(V4.2修整三)", () => TaskPlanSmoke());
            sb.AppendLine($"V4.2 修整三·规划窗冒烟: {plan}");
            ok = ok && plan.StartsWith("通过");
            // 历史页工具栏
            string tb1 = Phase("历史页工具栏(V4.2修整一)", () => HistoryToolbarSmoke());
            sb.AppendLine($"V4.2 修整一·历史页工具栏: {tb1}");
            ok = ok && tb1.StartsWith("通过");

            // 换骨冒烟
            string u2 = Phase("U2换骨冒烟(V4.2.5)", () => MainShellSmoke());
            sb.AppendLine($"V4.2.5 U2 换骨冒烟: {u2}");
            ok = ok && u2.StartsWith("通过");

            // 页序计划
            string f6s = Phase("F6页序计划(V4.3)", () => PageSequencePlanSmoke());
            sb.AppendLine($"V4.3 F6 页序计划: {f6s}");
            ok = ok && f6s.StartsWith("通过");
            // 虚拟打印取证
            string f6v = Phase("F6虚拟打印取证(V4.3)", () => PrintedPageCountSmoke());
            sb.AppendLine($"V4.3 F6 虚拟打印取证: {f6v}");
            ok = ok && f6v.StartsWith("通过");

            // 界面断言
            string f1516 = Phase("F15/F16界面断言(V4.3)", () => PrinterGroupAndHistoryHeadersSmoke());
            sb.AppendLine($"V4.3 F15/F16 界面断言: {f1516}");
            ok = ok && f1516.StartsWith("通过");

            // ① 生效参数解析矩阵
            string v44r = Phase("F5①解析矩阵(V4.4)", () => PerFileOverrideResolveMatrix());
            sb.AppendLine($"V4.4 F5 ① 生效参数解析矩阵: {v44r}");
            ok = ok && v44r.StartsWith("通过");
            // ② 双文件不同纸张虚拟打印
            string v44x = Phase("F5②双纸虚拟打印(V4.4)", () => PerFilePaperVirtualPrint());
            sb.AppendLine($"V4.4 F5 ② 双文件不同纸张虚拟打印: {v44x}");
            ok = ok && v44x.StartsWith("通过");
            // ③ 任务规划按生效参数分组
            string v44g = Phase("F5③规划分组(V4.4)", () => PlanGroupingAndResumeUi());
            sb.AppendLine($"V4.4 F5 ③ 任务规划按生效参数分组: {v44g}");
            ok = ok && v44g.StartsWith("通过");
            // ④⑦ 逐文件参数弹窗与置灰联动
            string v44u = Phase("F5④⑦参数弹窗(V4.4)", () => RowParamsDialogUi());
            sb.AppendLine($"V4.4 F5 ④⑦ 逐文件参数弹窗与置灰联动: {v44u}");
            ok = ok && v44u.StartsWith("通过");
            // Like its neighbours, this result counts only when its text begins with 通过; the long
            // label is report text only.
            string v44f2 = Phase("修整9~15(V4.4二批)", () => FileGridLayoutUi());
            sb.AppendLine($"V4.4 二批 修整9~15（全选一次点到位/截断悬浮全名/删大小列/输入框铺满/缩放自适应/边框连贯/列头居中加粗）: {v44f2}");
            ok = ok && v44f2.StartsWith("通过");
            // 深色缺陷
            string v44f3 = Phase("深色缺陷A/B(V4.4三批)", () => DarkThemeColorsUi());
            sb.AppendLine($"V4.4 三批 深色缺陷A/B（数据行底色随主题·浅色零变化/两页样式对象一致/浅底按钮固定字色+对比度/实底按钮白字）: {v44f3}");
            ok = ok && v44f3.StartsWith("通过");
            string v44f4 = Phase("修整16/17(V4.4四批)", () => StatusAndCopiesColumnsUi());
            sb.AppendLine($"V4.4 四批 修整16/17（状态列收窄·1120 参数按钮不滚/三态颜色只看结构化种类·浅深中英对比度≥4.5/份数输入框水平+垂直铺满）: {v44f4}");
            ok = ok && v44f4.StartsWith("通过");
            string v44f5 = Phase("修整18~23(V4.4五批)", () => LongListBusyProgressUi());
            sb.AppendLine($"V4.4 五批 修整18~23（长列表补一拍不滚/打印中禁用清单全量+异常恢复/进度第X·N与剩余预估/历史页最小窗+气泡/目录行初始显示/日志去重）: {v44f5}");
            ok = ok && v44f5.StartsWith("通过");
            string v45 = Phase("V4.5四项", () => ButtonColorsHistoryScrollCheckAllUi());
            sb.AppendLine($"V4.5 四项（按钮字色按主题分治/历史页状态列汉化/打印中锁交互不锁滚动/全选清除行上√即时消失；F7 监视文件夹已移出）: {v45}");
            ok = ok && v45.StartsWith("通过");

            string v47 = Phase("V4.7拆分+V4.8", () => TemplatesHistoryLicenseUi());
            sb.AppendLine($"V4.7 拆分（监视已移除/模板限 5/历史限 200/PolyForm 随包/措辞中性化）+ 版本内修整（设置页按钮右对齐/关于页检查更新）+ V4.8（后端地址写死生产常量、不可被 settings.json 改）+ 48 号（检查更新基址切 Pages 域、旧 Workers 域仅进下载白名单；失败文案分三类中文化，异常原文只进日志不上屏）: {v47}");
            ok = ok && v47.StartsWith("通过");

            string v49 = Phase("V4.9改进优化版", () => CloseFeedbackPrinterPropsUi());
            sb.AppendLine($"V4.9 改进优化版（关闭按钮行为三选/问题反馈/打印机属性 ArgumentList 加固；不含任何 PDF 功能）: {v49}");
            ok = ok && v49.StartsWith("通过");

            // 打印范围反馈
            string v49r = Phase("V4.9范围反馈(40号)", () => PageRangeFeedbackUi());
            sb.AppendLine($"V4.9 版本内修整·打印范围反馈（修1 全角归一化/修2 页数列三态联动/修3 聚焦气泡/修4 无效标红/修5 悬停提示/修6 状态列范围无效；行高锁死、打印行为零变化）: {v49r}");
            ok = ok && v49r.StartsWith("通过");

            string v49b = Phase("V4.9第二批(41号)", () => TrayAndTrimmedPagesUi());
            sb.AppendLine($"V4.9 版本内修整第二批（修A 最小化到系统托盘/修B 单实例守卫/修C 反馈入口改跳官网/修D 设置页精简四块/修E 关于页精简标题块；打印引擎与 40 号成果零改动）: {v49b}");
            ok = ok && v49b.StartsWith("通过");

            string v49c = Phase("V4.9缺陷返修(44号)", () => GateSwitchAndClosePromptUi());
            sb.AppendLine($"V4.9 缺陷返修（缺1 自检入口归一化+收尾释放托盘并交退出码+结论上 stdout+真子进程复现验收打法/缺2 关闭提示窗正文与托盘行为对齐；托盘等用户可见行为零改动）: {v49c}");
            ok = ok && v49c.StartsWith("通过");

            string v492 = Phase("V4.9.2三项(45号)", () => OverflowLogAndPreviewUi());
            sb.AppendLine($"V4.9.2 三项（改1 转换后超界检测与状态列黄警告/改2 逐文件作业摘要日志/改3 双击行打印预览；打印行为与 40、41、44 号成果零改动）: {v492}");
            ok = ok && v492.StartsWith("通过");

            // 预览交互增强
            string v492c = Phase("V4.9.2预览交互(46+47号)", () => PreviewInteractionUi());
            sb.AppendLine($"V4.9.2 预览交互增强（增1 以指针为锚点的 Ctrl+滚轮缩放 25~400% 档位、按目标 DPI 重渲染、Ctrl+0/Ctrl+1 恢复口；47 号修订：非 Ctrl 滚轮不再翻页（滚动权交还 ScrollViewer＝页内连续滚动）、信息条补「−」「＋」缩放按钮、翻页改「上一页／第 x / N 页／下一页」按钮＋PgUp/PgDn 统一走 GoToPage（边界 no-op＋按钮置灰、缩放保留、缩略图同步）；45 号三项与打印行为零改动）: {v492c}");
            ok = ok && v492c.StartsWith("通过");

            // 关于页改版
            string v493 = Phase("V4.9.3关于页(49号)", () => AboutPageAndUpdateUi());
            sb.AppendLine($"V4.9.3 关于页改版（版1 标题区与三枚按钮（官网/数据目录/日志，「日志位置」expander 由按钮承接）；版2 自动检查更新（默认开、24 小时一次、失败静默只写日志、发现新版出托盘气泡＋关于页内联同步、四项自检模式不起定时器）；版3 更新渠道 stable/preview 预发布解析矩阵；版4 立即检查内联六态（中英各一遍）＋白名单拒绝分支＋检查中防连点；48 号 UpdateChecker 判定/分类/白名单/文案原样复用，打印管线与 40~48 号成果零改动零回退）: {v493}");
            ok = ok && v493.StartsWith("通过");

            string v100 = Phase("52号主题引擎", () => ThemeEngineUi());
            sb.AppendLine($"52 号 主题引擎（12 令牌·内置主题·.bptheme 导入·设置页色卡·深浅基座联动）: {v100}");
            ok = ok && v100.StartsWith("通过");

            string v66 = Phase("66号更新按钮", () => UpdateButtonAndDialogUi());
            sb.AppendLine($"66 号 更新体验（左下角橙色按钮→弹窗确认→下载到 %TEMP%→安装版交棒 Setup／便携版解压提示；白名单与取消语义）: {v66}");
            ok = ok && v66.StartsWith("通过");

            string vDefTpl = Phase("68号模板与更新卡", () => BuiltinTemplatesAndUpdateCardUi());
            sb.AppendLine($"68 号 剩余两项（四枚内置默认模板＋「恢复默认模板」入口／检查更新 found 态三档窗宽×中英不竖排；限时体验弹窗与机器码两组断言随 73 号令功能删除一并退场）: {vDefTpl}");
            ok = ok && vDefTpl.StartsWith("通过");

            string v72 = Phase("72号监视文件夹", () => WatchFolderUi());
            sb.AppendLine($"72 号 监视文件夹 F7（规则 CRUD 与 watch-rules.json 往返、稳定性判定（半写入不入队／写完入队）、时段过滤纯函数矩阵（含跨零点）、目录保护五档、同文件去重、模板→逐文件覆盖（生效参数与全局无关）、监视在任意状态下工作（73 号令取消门控，原三态就地改判）、版本随主线（80 号起 1.2.1.0）；打印执行链路零改动、settings.json 键账零新增）: {v72}");
            ok = ok && v72.StartsWith("通过");

            string v73 = Phase("73号开源改造", () => OpenSourceEditionUi());
            sb.AppendLine($"73 号 free & open 改造（D-36 推翻 D-24）：码制／验签／限时体验／功能上限整体拆除——①解锁体系类型在两程序集里全部不在场 ②老 settings.json 的遗留键读取忽略、回写不再带、其余键零丢失 ③导出 CSV 常亮＋历史五档含无限制且不截断＋监视随时可用 ④关于页解锁区与功能一览整块消失、只留 GNU GPLv3 声明＋仓库双按钮（78 号改判）⑤中英本文案被禁六词 0 命中 ⑥FileVersion 三处一致（80 号改判随主线 1.2.1.0）: {v73}");
            ok = ok && v73.StartsWith("通过");

            string v80 = Phase("80号开机自启动", () => AutoStartUi());
            sb.AppendLine($"80 号 开机自启动（V1.2.1）：设置页「关闭行为」卡底部第二行开关（默认关，中英各加 2 枚键）——①BuildRunKeyValue 带引号全路径三例 ②真实 HKCU 开→读到→关→读不到（本机原值测毕还原，不抹别人已开的自启动）③连开两次值不变·连关两次不抛 ④老配置缺该键读作 false 且回写带上·settings DTO 11→12 枚 ⑤设置页开关实取在位·默认关·翻动真的写删注册表 ⑥FileVersion=1.2.1.0: {v80}");
            ok = ok && v80.StartsWith("通过");
            // Repeats the history-page result under a second label. ok already includes histSt, so
            // this AND cannot change the outcome.
            sb.AppendLine($"V4.2 修整·历史页交互冒烟: {histSt}");
            ok &= histSt.StartsWith("通过");
            // WinForms 口径：主程序须引用 System.Windows.Forms（托盘 NotifyIcon）；
            // 发布目录里 WinForms/VisualBasic 系程序集要么一枚没有（单文件），要么恰好是基线 8 枚（平铺）
            {
                // These are the eight names a flat publish folder must contain in full. An empty
                // folder listing is accepted separately as the single-file layout.
                string[] baseline = { "Microsoft.VisualBasic.Core.dll", "Microsoft.VisualBasic.Forms.dll", "Microsoft.VisualBasic.dll",
                    "System.Windows.Forms.Design.Editors.dll", "System.Windows.Forms.Design.dll", "System.Windows.Forms.Primitives.dll",
                    "System.Windows.Forms.dll", "WindowsFormsIntegration.dll" };
                // Reads this assembly's compiled reference list rather than the disk, so the
                // result is the same for single-file and flat publishes.
                bool sp = System.Linq.Enumerable.ToList(
                    System.Linq.Enumerable.Select(typeof(WpfTests).Assembly.GetReferencedAssemblies(), (System.Reflection.AssemblyName a) => a.Name))
                    .Contains("System.Windows.Forms");
                var uiDlls = new List<string>();
                // DLL names in the program directory are filtered and sorted case-insensitively.
                // If listing fails, uiDlls stays empty, which the layout rule then treats as
                // single-file.
                try { uiDlls = System.Linq.Enumerable.ToList(System.Linq.Enumerable.OrderBy(
                        System.Linq.Enumerable.Where(System.Linq.Enumerable.Select(Directory.GetFiles(AppContext.BaseDirectory, "*.dll"), Path.GetFileName),
                            n => n.StartsWith("System.Windows.Forms", StringComparison.OrdinalIgnoreCase)
                                 || n.StartsWith("Microsoft.VisualBasic", StringComparison.OrdinalIgnoreCase)
                                 || n.Equals("WindowsFormsIntegration.dll", StringComparison.OrdinalIgnoreCase)),
                        n => n, StringComparer.OrdinalIgnoreCase)); }
                catch { }
                // extra holds names outside the baseline and lost holds baseline names that are
                // absent. With all eight plus one more, extra is 1 and the check fails; with only
                // seven, lost is 1 and the check fails.
                var extra = System.Linq.Enumerable.ToList(System.Linq.Enumerable.Except(uiDlls, baseline, StringComparer.OrdinalIgnoreCase));
                var lost  = System.Linq.Enumerable.ToList(System.Linq.Enumerable.Except(baseline, uiDlls, StringComparer.OrdinalIgnoreCase));
                // Core counts as present if its DLL is in the folder (flat) or an assembly named
                // BatchPrintCN.Core is already loaded (single-file).
                bool dllOk = File.Exists(Path.Combine(AppContext.BaseDirectory, "BatchPrintCN.Core.dll"))
                    || System.Linq.Enumerable.Any(AppDomain.CurrentDomain.GetAssemblies(),
                        (System.Reflection.Assembly a) => a.GetName().Name == "BatchPrintCN.Core");
                // The layout passes with zero such DLLs or with no baseline name missing; extra
                // names are tested separately in the overall condition.
                bool layoutOk = uiDlls.Count == 0 || lost.Count == 0;
                sb.AppendLine($"V4.2.3→41 号·修A WinForms 口径（64 号·B：单文件＝目录 0 枚，平铺＝恰好基线 8 枚）: {(sp && extra.Count == 0 && layoutOk ? "通过" : "失败")}（主程序引用 System.Windows.Forms＝{sp}，托盘 NotifyIcon 所需；发布目录 WinForms/VisualBasic 系程序集 {uiDlls.Count} 枚，相对修A 之前基线多出 {extra.Count} 枚{(extra.Count==0?"":"："+string.Join(",",extra))}、少了 {lost.Count} 枚{(lost.Count==0?"":"："+string.Join(",",lost))}；基线名单={string.Join(",",baseline)}）");
                sb.AppendLine($"V4.2.3 引擎类库 BatchPrintCN.Core: {(dllOk ? "通过（64 号·B 改判：平铺看目录 dll 在位／单文件看 Core 程序集已加载）" : "失败：既不在发布目录，也未随单文件包加载")}");
                ok &= sp && (extra.Count == 0) && layoutOk && dllOk;
            }
            Mark("M6 守护(读引用+扫发布目录)");

            // 版本一致：程序集版本前三段须与 NOTICE 中的版本一致
            {
                // NoticeVersion gives null when no NOTICE or no usable version line exists; vOk is
                // then false and the report shows 未找到.
                string notice = NoticeVersion();
                string asm = typeof(WpfTests).Assembly.GetName().Version.ToString(3);
                bool vOk = !string.IsNullOrEmpty(notice) && notice == asm;
                sb.AppendLine($"V4.2.3 版本一致（程序集 {asm} / NOTICE {notice ?? "未找到"}）: {(vOk ? "通过" : "失败")}");
                ok &= vOk;
            }

            // 资源键守护
            string app42 = Phase("资源键守护(V4.2.3)", () => ResourceKeysCheck());
            sb.AppendLine($"V4.2.3 资源键守护: {app42}");
            ok = ok && app42.StartsWith("通过");

            // This line only reports GateWatchdogSeconds; nothing in this method enforces that
            // limit.
            sb.AppendLine($"门禁看门狗: 上限 {GateWatchdogSeconds} 秒、超时退出码 8（挂起会带着「最后完成段」自行现形）；命令行直跑（裸写或带 -- 都认）跑完必自行退出。");
            sb.AppendLine($"分段耗时: {GateTimingsFull()}");
            sb.AppendLine(ok ? "自检结果: 通过" : "自检结果: 失败");
            // UTF8Encoding(true) writes a byte-order mark, so editors that rely on it open the
            // Chinese text as UTF-8.
            File.WriteAllText(logPath, sb.ToString(), new UTF8Encoding(true));
            return ok ? 0 : 1;
        }
        catch (Exception ex)
        {
            // The lines gathered so far are kept and the exception text is appended, so the report
            // shows which checks completed before the failure.
            sb.AppendLine("自检失败");
            sb.AppendLine(ex.ToString());
            File.WriteAllText(logPath, sb.ToString(), new UTF8Encoding(true));
            return 1;
        }
    }

    /// <summary>NOTICE 中「版本」行给出的版本号；找不到时为 null。
    /// NOTICE 在程序目录或其 licenses 子目录下。</summary>
    private static string? NoticeVersion()
    {
        // Any I/O or access error is swallowed and yields null, which the caller treats the same
        // as a missing NOTICE.
        try
        {
            // The program directory is tried first, then its licenses subfolder;
            // FirstOrDefault(File.Exists) takes the first one that exists.
            string p = new[] { Path.Combine(AppContext.BaseDirectory, "NOTICE"),
                               Path.Combine(AppContext.BaseDirectory, "licenses", "NOTICE") }
                .FirstOrDefault(File.Exists);
            if (p is null) return null;
            foreach (string ln in File.ReadAllLines(p, Encoding.UTF8))
            {
                // Only lines containing 版本 are considered; the file is read in full as UTF-8 and
                // scanned in order.
                if (ln.IndexOf("版本", StringComparison.Ordinal) < 0) continue;
                // Removes both the full-width and ASCII colon label forms and every lowercase v,
                // so "版本：v1.2.1" becomes "1.2.1". A line whose remainder does not start with a
                // digit is skipped, and the first qualifying line wins.
                string v = ln.Replace("版本：", "").Replace("版本:", "").Replace("v", "").Trim();
                if (v.Length > 0 && char.IsDigit(v[0])) return v;
            }
        }
        catch { }
        // Reached when no file exists or no line qualifies.
        return null;
    }
}
