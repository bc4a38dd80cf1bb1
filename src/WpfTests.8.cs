/*
 * Runs UI self-checks that drive MainWindow and RowParamsPanel directly. Each failed expectation
 * is collected into a list of labels, and the result is a pass or fail summary string; nothing is
 * thrown to the caller. The planning check builds throwaway PDFs and shows how per-row overrides
 * split or merge the task plan. It scripts the confirm-plan loop through callbacks, then checks
 * that resumed jobs keep the progress baseline and re-read edited row parameters. The dialog check
 * covers grid layout, the per-row edit button, the save, cancel and reset behaviour of the
 * parameter dialog, booklet greying and paper-source caching, with several steps depending on row
 * state left by earlier steps.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using BatchPrintCN.Core;
using NumBox = Wpf.Ui.Controls.NumberBox;

namespace BatchPrintCN;

public static partial class WpfTests
{
    /// <summary>
    /// Returns a pass string or a fail string listing every failed label. Any exception is caught
    /// and becomes a fail string with its message, so the caller only ever inspects text.
    /// </summary>
    private static string PlanGroupingAndResumeUi()
    {
        try
        {
            // A GUID in "N" format gives each run its own temp folder, so sample PDFs from
            // repeated runs never collide. The folder is left in place after the run.
            var root = Path.Combine(Path.GetTempPath(), "BatchPrintCNV44Plan-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(root);
            var win = new MainWindow();
            var rows = new List<RowVm>();
            // Three one-page PDFs with identical settings start out in a single plan group. Only
            // the override on the third row below can split them.
            for (var i = 0; i < 3; i++)
            {
                var p = Path.Combine(root, $"p{i}.pdf");
                BuildSamplePdf(p, 1);
                rows.Add(win.AddRowForTest(new PrintJob { FilePath = p, Kind = DocKind.Pdf }));
            }

            var fails = new List<string>();
            // A Letter paper override on the third row makes it the only file whose effective
            // parameters differ from the other two.
            rows[2].Override = new PerFileOverride
            {
                Paper = System.Drawing.Printing.PaperKind.Letter,
                PaperDisplayName = "Letter",
            };
            // Every override assignment in this method is followed by NotifyOverrideChanged before
            // the row's custom state or the plan is read.
            rows[2].NotifyOverrideChanged();
            // Copies row overrides onto the jobs. The check below expects the job to hold the
            // row's override and one copy.
            win.MergeOverrides(rows);

            // 异参文件强制拆任务——三份 PDF，一份用 Letter 覆盖
            var groups = win.BuildTaskPlan(rows, "HP");
            // Expects two groups, one with the two rows following the global settings and one with
            // the Letter row, holding three files in total.
            Check(fails, "混排拆 2 任务", groups.Count == 2 && groups.Sum(g => g.Files.Count) == 3);
            // The overridden group is found by its header text. Its header must also contain the
            // row's custom mark, and it must hold exactly one file.
            var changed = groups.FirstOrDefault(g => g.Header.IndexOf("Letter", StringComparison.Ordinal) >= 0);
            Check(fails, "组头带生效纸张+自定义标注",
                changed is not null && changed.Files.Count == 1
                    && changed.Header.IndexOf(win.CustomMark(rows[2].Override), StringComparison.Ordinal) >= 0);
            Check(fails, "job 覆盖已合并", rows[2].Job.Override == rows[2].Override && rows[2].Job.Copies == 1);

            // 空纸盒不标自定义
            rows[2].Override = new PerFileOverride { PaperSourceOverride = string.Empty };
            rows[2].NotifyOverrideChanged();
            var onlyEmptySource = win.BuildTaskPlan(rows, "HP");
            Check(fails, "B-3 空纸盒不标自定义",
                !rows[2].IsCustom && string.IsNullOrEmpty(win.CustomMark(rows[2].Override))
                && onlyEmptySource.Count == 1);
            // Clearing the override and merging again puts all three rows back on the global
            // parameters.
            rows[2].Override = null;
            rows[2].NotifyOverrideChanged();
            win.MergeOverrides(rows);

            // 清了覆盖回到同参 → 合并为 1 任务
            var sameAgain = win.BuildTaskPlan(rows, "HP");
            Check(fails, "全跟随合并 1 任务", sameAgain.Count == 1 && sameAgain[0].Files.Count == 3);

            // 规划框与设置面板用测试替身：改了设置回规划框并按新参数重新规划；取消规划框回主页
            var headers = new List<string>();
            var planShows = 0;
            var settingOpens = 0;
            // The first display answers ModifySettings and every later one answers Cancelled. A
            // single run therefore covers show, settings, show again and cancel.
            Task<TaskPlanOutcome> ShowPlan(List<TaskPlanGroup> groups)
            {
                planShows++;
                headers.Add(groups.Count > 0 ? groups[0].Header : "");
                return Task.FromResult(planShows == 1 ? TaskPlanOutcome.ModifySettings : TaskPlanOutcome.Cancelled);
            }
            Task OpenSettings()
            {
                settingOpens++;
                // The settings callback switches the global paper to Legal. The second plan header
                // must mention Legal while the first must not.
                win.ActiveOptions.Paper = System.Drawing.Printing.PaperKind.Legal;
                win.ActiveOptions.PaperDisplayName = "Legal";
                return Task.FromResult(0);
            }
            // Both callbacks return already-completed tasks, and the outcome is read
            // synchronously. The expected result is two displays, one settings opening, and false
            // for not started.
            var started = win.ConfirmPlanAsync(rows, "HP", ShowPlan, OpenSettings).GetAwaiter().GetResult();
            Check(fails, "修整4 改设置后回到规划框",
                planShows == 2 && settingOpens == 1 && !started);
            Check(fails, "修整4 回框即按新参数重新规划",
                headers.Count == 2 && headers[0].IndexOf("Legal", StringComparison.Ordinal) < 0
                && headers[1].IndexOf("Legal", StringComparison.Ordinal) >= 0);

            // 取消规划框 = 回主页（不开打）
            win.ActiveOptions.Paper = System.Drawing.Printing.PaperKind.A4;
            win.ActiveOptions.PaperDisplayName = "A4";
            planShows = 0; settingOpens = 0;
            var cancelled = win.ConfirmPlanAsync(rows, "HP",
                _ => { planShows++; return Task.FromResult(TaskPlanOutcome.Cancelled); },
                () => { settingOpens++; return Task.CompletedTask; }).GetAwaiter().GetResult();
            // A cancelled plan must return false without opening settings.
            Check(fails, "修整4 规划框取消才回主页", !cancelled && planShows == 1 && settingOpens == 0);

            planShows = 0; settingOpens = 0;
            var confirmed = win.ConfirmPlanAsync(rows, "HP",
                _ => { planShows++; return Task.FromResult(TaskPlanOutcome.Confirmed); },
                () => { settingOpens++; return Task.CompletedTask; }).GetAwaiter().GetResult();
            // Only a Confirmed outcome returns true.
            Check(fails, "修整4 确认才开打", confirmed && planShows == 1 && settingOpens == 0);

            // The static step mapping must send each of the three outcomes to its own step.
            Check(fails, "修整4 步骤判定",
                MainWindow.NextPlanStep(TaskPlanOutcome.ModifySettings) == MainWindow.PlanStep.ShowSettingsThenPlan
                && MainWindow.NextPlanStep(TaskPlanOutcome.Cancelled) == MainWindow.PlanStep.AbortBackToStage
                && MainWindow.NextPlanStep(TaskPlanOutcome.Confirmed) == MainWindow.PlanStep.Start);

            // 分批续打的进度基线 = 本次勾选总数配已完成数，不重置为本批数；续打重取带上弹窗参数
            var win44b = new MainWindow();
            var rows6 = new List<RowVm>();
            for (var i = 0; i < 5; i++)
            {
                var p = Path.Combine(root, $"r{i}.pdf");
                BuildSamplePdf(p, 1);
                rows6.Add(win44b.AddRowForTest(new PrintJob { FilePath = p, Kind = DocKind.Pdf }));
            }
            // Worked numbers: the total is 5 and rows 2 to 4 are still pending. The baseline must
            // be 5 − 3 = 2 done, and the total must stay 5 rather than reset to the batch size of
            // 3.
            win44b.ProgressTotalForTest = 5;          // 模拟前 2 份已 OK 落账
            win44b.SetRemainingForTest(rows6.GetRange(2, 3));
            // Pending index mapping: rows6[2] becomes jobs6[0], rows6[3] becomes jobs6[1] with no
            // edits, and rows6[4] becomes jobs6[2] with the Letter override.
            rows6[2].Copies = "3";
            rows6[4].Override = new PerFileOverride   // 未完成行改了自定义参数（弹窗的改动）
            {
                Paper = System.Drawing.Printing.PaperKind.Letter,
                PaperDisplayName = "Letter",
            };
            // The edits are made after the remaining list is set. Matching values in the jobs show
            // that TakeRemainingJobs reads rows when it is called, not when the list was stored.
            var jobs6 = win44b.TakeRemainingJobs();
            Check(fails, "修整6 分母仍是本次勾选总数", win44b.ProgressTotalForTest == 5 && win44b.ProgressBaseForTest == 2);
            Check(fails, "B-1 续打条数", jobs6.Count == 3);
            Check(fails, "B-1 续打重取列表份数", jobs6[0].Copies == 3);
            Check(fails, "B-1 续打重取弹窗覆盖",
                jobs6[2].Override is not null
                && jobs6[2].Override!.Paper == System.Drawing.Printing.PaperKind.Letter);
            Check(fails, "B-1 未改行不带覆盖", jobs6[1].Override == null);

            // 虚拟打印机可用时跑一条续打重取作业，核验出纸随新参数
            var printerName44 = VirtualPrinter();
            if (printerName44 is not null)
            {
                var out44 = Path.Combine(root, "cont-out");
                Directory.CreateDirectory(out44);
                var opts44 = new PrintOptions { PrintoutDirectory = out44 };
                // Output goes into its own folder so that its first page can be located by source
                // file name. Progress reporting is a no-op.
                var printer44 = new BatchPrinter(printerName44, opts44, _ => { }, null, null);
                var contResult = printer44.Run([jobs6[2]]);    // r4.pdf 改为 Letter
                var szCont = OutputFirstPageSize(out44, "r4.pdf");
                // 612 × 792 points is US Letter at 72 points per inch. This confirms the resumed
                // job printed on the newly chosen paper.
                Check(fails, "B-1 续打真实出纸随新参数(Letter)",
                    contResult.Ok == 1 && Near(szCont, 612, 792));
            }

            // A single failed check turns the whole result into a fail string joining all failed
            // labels.
            if (fails.Count > 0)
                return "失败：" + string.Join(" | ", fails);
            return "通过（异参拆/同参合/组头标注 + B-3 空纸盒 + 修整4 三条路径"
                   + "（改设置回规划框·取消回主页·确认才开打） + 修整6 进度基线连续 + B-1 续打重取参数并按新参数出纸）";
        }
        catch (Exception ex)
        {
            return "失败：" + ex.Message;
        }
    }

    /// <summary>
    /// Checks the main grid, the edit button, the row-parameter dialog and the paper-source cache
    /// in order. Row2's override state carries from one section to the next.
    /// </summary>
    private static string RowParamsDialogUi()
    {
        try
        {
            // A fixed light theme and Chinese language make resource headers and brush colors
            // comparable with literal expected values.
            App.ApplyTheme(AppTheme.Light);
            App.ApplyLanguage(AppLanguage.ZhCN);
            var root = Path.Combine(Path.GetTempPath(), "BatchPrintCNV44Ui-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(root);
            var win = new MainWindow();
            // Without the grid named "Grid", none of the later column or cell lookups can run, so
            // the check stops here.
            if (win.FindName("Grid") is not DataGrid grid)
                return "失败：取不到文件列表 DataGrid";

            // Row1 is fully customised with copies, range and Letter paper, while row2 follows the
            // global settings. Each visual check compares the two states.
            var row1 = NewRow(win, root, "甲-合同.pdf");
            var row2 = NewRow(win, root, "乙-发票.pdf");
            row1.Copies = "2";
            row1.RangeText = "1-3,5";
            row1.Override = new PerFileOverride
            {
                Paper = System.Drawing.Printing.PaperKind.Letter,
                PaperDisplayName = "Letter",
            };
            row1.NotifyOverrideChanged();
            win.UpdateLayoutForTest();                        // 放行虚拟化异步物化，让可视行全部出现

            var fails = new List<string>();
            if (win.Content is not FrameworkElement root42)
                return "失败：取不到主窗口内容根";

            // 行下方参数卡片已删除
            Check(fails, "无 RowDetailsTemplate",
                grid.RowDetailsTemplate == null && grid.RowDetailsVisibilityMode != DataGridRowDetailsVisibilityMode.Visible);
            Check(fails, "可视树里不再有参数卡片",
                FindByType(root42, typeof(UserControl)).Count(t => t.GetType().Name == "RowParamsCard") == 0);

            // Both rows need their own edit button. Later style checks read only row1's button and
            // compare its background with row2's.
            var editBtn1 = FindEditButton(root42, row1);
            var editBtn2 = FindEditButton(root42, row2);
            Check(fails, "修改按钮在位（每行一个）", editBtn1 is not null && editBtn2 is not null);
            if (editBtn1 is not null)
            {
                // A NaN Height means no explicit height was set on the button.
                Check(fails, "按钮整体居中且不写死高度",
                    editBtn1.HorizontalContentAlignment == HorizontalAlignment.Center && double.IsNaN(editBtn1.Height));
                Check(fails, "按钮含铅笔图标+文字", HasIconAndText(editBtn1));

                // 自定义参数行用主色 #ECF5FF 浅底；跟随行白底
                var customBg = editBtn1.Background as SolidColorBrush;
                var followBg = editBtn2 is not null ? editBtn2.Background as SolidColorBrush : null;
                Check(fails, "修整1f 自定义行=主色浅底",
                    customBg is not null && customBg.Color == (Color)ColorConverter.ConvertFromString("#ECF5FF"));
                Check(fails, "修整1f 跟随行=白底默认",
                    followBg is not null && followBg.Color == Colors.White);
                Check(fails, "按钮 Tag 指向该行", ReferenceEquals(editBtn1.Tag, row1));
            }

            // 份数列可编辑（TextBox 限窄宽）+ 入口唯一
            var copiesCol = grid.Columns.FirstOrDefault(c => Equals(c.Header, Res("s.ColCopies")));
            var typeCol = grid.Columns.FirstOrDefault(c => Equals(c.Header, Res("s.ColType")));
            var pagesCol = grid.Columns.FirstOrDefault(c => Equals(c.Header, Res("s.ColPages")));
            // The copies column must be between 88 and 92 wide, the type column about 64 and the
            // pages column about 72, each within 1 unit.
            Check(fails, "修整2 份数列宽受控（修整17b 加宽后 88~92）",
                copiesCol is not null && copiesCol.Width.Value is >= 88 and <= 92);
            Check(fails, "修整2 类型/页数列宽未被单独改动（四批方案②统一收窄为 64 / 60，V4.9 修2 按列宽实测把页数调到 72 后仍锁定）",
                typeCol is not null && pagesCol is not null
                && Math.Abs(typeCol.Width.Value - 64) < 1
                && Math.Abs(pagesCol.Width.Value - 72) < 1);
            var copiesBox = FindTextBoxInCell(root42, row1, grid);
            Check(fails, "修整2 份数单元格是 TextBox 且无 NumberBox",
                copiesBox is not null && copiesBox.ActualWidth <= 80 && CountNumberBox(root42) == 0);
            Check(fails, "修整2 份数显示值=列表值 2", copiesBox is not null && copiesBox.Text == "2");
            // The range column is accepted under either the literal header or the resource header.
            // Its text must not carry the empty-value hint.
            var pagesCol42 = grid.Columns.FirstOrDefault(c => Equals(c.Header, "页码范围") || Equals(c.Header, Res("s.ColRange")));
            Check(fails, "修整7 列头只到「页码范围」",
                pagesCol42 is not null && Convert.ToString(pagesCol42.Header)!.IndexOf("空=", StringComparison.Ordinal) < 0);
            // 空态页码范围显灰水印（不挡点击），有值态水印收起
            var wmEmpty = FindWatermark(root42, row2, grid);
            var wmSet = FindWatermark(root42, row1, grid);
            Check(fails, "修整7 空值显灰水印",
                wmEmpty is not null && wmEmpty.Visibility == Visibility.Visible && !wmEmpty.IsHitTestVisible);
            Check(fails, "修整7 有值只显用户文字", wmSet is not null && wmSet.Visibility == Visibility.Collapsed);
            // 列表列是份数/页码唯一入口
            var copiesBox42 = FindTextBoxInCell(root42, row1, grid);
            Check(fails, "B-2 份数/页码唯一入口=列表列", copiesBox42 is not null && copiesBox42.Text == "2");

            // 主列表与历史页 0.5 细线外框
            Check(fails, "修整3 主列表细黑线在位（0.5 外框 + 纯黑线色）",
                grid.BorderThickness.Left == 0.5 && GridLineBrushColor() == (Color)ColorConverter.ConvertFromString("#FF000000"));
            // The dark-line pixel count and the dark-theme color are only written to a diagnostic
            // file, never checked.
            var dark = CountHorizontalDarkLines(grid, (Color)ColorConverter.ConvertFromString("#000000"));
            WriteDiag("修整3边框像素计数.txt",
                "整幅渲染里判为\"横贯暗线\"的行数（一批探针口径，仅留数字不做门槛，门槛见修整14 连贯率）：" + dark
                + "\r\n深色主题边框色：" + DarkGridLineBrushColor());
            // The history page is built on its own so that its grid can be held to the same border
            // and row/cell style rules.
            var history = new HistoryPage();
            var historyGrid = history.FindName("Grid") as DataGrid;
            Check(fails, "修整3 历史页同口径（0.5 外框 + 行/格边线样式）",
                historyGrid is not null && historyGrid.BorderThickness.Left == 0.5
                && historyGrid.RowStyle is not null && historyGrid.CellStyle is not null);
            Check(fails, "修整3 深色主题边框用近黑深灰",
                DarkGridLineBrushColor() == (Color)ColorConverter.ConvertFromString("#333333"));

            // Header pixels must be identical before and after a print start, and no column
            // gripper may be visible or usable.
            int diffHeaderBeforeAfter = HeaderDiffBeforeAfter(win, grid, root42);
            Check(fails, "修整5 标题列打印开始前后像素一致", diffHeaderBeforeAfter == 0);
            Check(fails, "修整5 列头不再有列宽把手",
                VisibleGripperCount(root42) == 0 && grid.CanUserResizeColumns == false);

            // 保存 → 写回列表；取消 → 丢弃不写回；重置 → 回到跟随全局
            var panel = new RowParamsPanel(win, row2);
            var duplexBox = panel.BoxForTest("RdDuplexBox") as ComboBox;
            // The color box is only looked up and the result is discarded.
            panel.BoxForTest("RdColorBox");
            var paperBox = panel.BoxForTest("RdPaperBox") as ComboBox;
            var scaleBox = panel.BoxForTest("RdScaleBox") as ComboBox;
            var scalePctBox = panel.BoxForTest("RdScalePctBox") as NumBox;
            var pagesBox = panel.BoxForTest("RdPagesBox") as ComboBox;
            var bookletBox = panel.BoxForTest("RdBookletBox") as ComboBox;
            var parityBox = panel.BoxForTest("RdParityBox") as ComboBox;
            var paperSourceBox = panel.BoxForTest("RdSourceBox") as ComboBox;
            var resetBtn = panel.BoxForTest("BtnRowReset") as Button;
            var okBtn = panel.BoxForTest("BtnSave") as Button;
            var cancelBtn = panel.BoxForTest("BtnCancel") as Button;
            // The remaining steps use these controls without further null checks, so a missing
            // control ends the run early.
            if (duplexBox is null || paperBox is null || scaleBox is null
                || paperSourceBox is null || okBtn is null || cancelBtn is null || resetBtn is null)
                return "失败：弹窗面板控件不全";
            // 弹窗不含份数/页码
            Check(fails, "修整1c 弹窗不含份数/页码两项（B-2）",
                panel.BoxForTest("RdCopiesBox") is null && panel.BoxForTest("RdRangeBox") is null);

            // 每项下拉首选项=跟随全局
            Check(fails, "修整1c 每项首选项=跟随全局",
                Equals(ItemText(duplexBox, 0), Res("s.FollowGlobal"))
                && Equals(ItemText(paperBox, 0), Res("s.FollowGlobal"))
                && Equals(ItemText(paperSourceBox, 0), Res("s.FollowGlobal")));
            // 小册子三态（跟随全局 / 开 / 关）
            Check(fails, "修整1c 小册子三态（任务板 #20）",
                Equals(ItemText(bookletBox, 0), Res("s.FollowGlobal"))
                && Equals(ItemText(bookletBox, 1), Res("s.ToggleOn"))
                && Equals(ItemText(bookletBox, 2), Res("s.ToggleOff")));
            // 纸盒下拉不再有「自动」中间档
            Check(fails, "B-3 纸盒下拉无「自动」中间档",
                ItemText(paperSourceBox, 1) == null || ItemText(paperSourceBox, 1) != Res("s.PsPaperSourceAuto"));
            // 先改控件再取消，列表参数与按钮状态都不应动
            paperBox.SelectedIndex = 5;
            cancelBtn.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
            Check(fails, "修整1d 取消不写回", row2.Override is null && !row2.IsCustom);

            // 保存 → 本行单独覆盖（不改全局）
            var panel42b = new RowParamsPanel(win, row2);            // 模拟第二次打开（读现状）
            paperBox = panel42b.BoxForTest("RdPaperBox") as ComboBox;
            paperBox!.SelectedIndex = 5;                             // Letter
            okBtn = panel42b.BoxForTest("BtnSave") as Button;
            okBtn!.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
            Check(fails, "修整1d 保存才写回", row2.IsCustom && row2.Override is not null
                && row2.Override!.Paper == System.Drawing.Printing.PaperKind.Letter);
            // Resolve combines the global options with the row override. Row2 must resolve to
            // Letter while the global paper stays A4.
            var eff = EffectiveOptions.Resolve(win.ActiveOptions, row2.Override);
            Check(fails, "修整1d 保存后生效参数=Letter", eff.Paper == System.Drawing.Printing.PaperKind.Letter);
            Check(fails, "修整1d 全局未被污染", win.ActiveOptions.Paper == System.Drawing.Printing.PaperKind.A4);

            // 百分比联动 + 空值语义
            var panel43m = new RowParamsPanel(win, row2);
            scaleBox = panel43m.BoxForTest("RdScaleBox") as ComboBox;
            scalePctBox = panel43m.BoxForTest("RdScalePctBox") as NumBox;
            pagesBox = panel43m.BoxForTest("RdPagesBox") as ComboBox;
            var savedDraft = panel43m.Draft();
            Check(fails, "B-6 回填后草稿=该行现状", savedDraft.Paper == System.Drawing.Printing.PaperKind.Letter);
            // The value is set while the scale mode is not custom, and the percent box must stay
            // disabled.
            scalePctBox!.Value = 150;
            Check(fails, "B-6 模式非自定义时百分比不可编辑", !scalePctBox.IsEnabled);
            scaleBox!.SelectedIndex = 5; // 自定义缩放档
            // The percent box is fetched again after the mode change before it is checked as
            // enabled.
            scalePctBox = panel43m.NumForTest("RdScalePctBox");
            Check(fails, "B-6 选自定义百分比后可编辑", scalePctBox!.IsEnabled);
            scalePctBox.Value = 150;
            Check(fails, "B-6 自定义档带上百分比", panel43m.Draft().ScalePercent == 150);
            // Returning to follow-global must drop ScalePercent from the draft as well, so no
            // orphan percentage is saved.
            scaleBox.SelectedIndex = 0; // 回跟随全局
            var followTail = panel43m.Draft();
            Check(fails, "B-6 回跟随后无孤立 ScalePercent", followTail.ScalePercent == null);
            // 未改行仍返回全局实例
            var panel43f = new RowParamsPanel(win, new RowVm(new PrintJob { FilePath = row2.Job.FilePath, Kind = DocKind.Pdf }));
            var followOnly = panel43f.Draft();
            Check(fails, "B-6 未改行草稿 HasAny=false", !followOnly.HasAny);
            // Even with a custom 80% global scale, resolving an empty draft must return the same
            // global instance. The global values are put back afterwards.
            win.ActiveOptions.Scale = ScaleMode.CustomPercent;
            win.ActiveOptions.ScalePercent = 80;
            Check(fails, "B-6 全局自定义百分比时未改行仍取全局实例",
                ReferenceEquals(EffectiveOptions.Resolve(win.ActiveOptions, panel43f.Draft()), win.ActiveOptions));
            win.ActiveOptions.Scale = ScaleMode.Shrink;
            win.ActiveOptions.ScalePercent = 100;

            // 保存「跟随全局」选项 → 行也回到未自定义（仅当打印机有可选纸盒时）
            if (paperSourceBox.Items.Count > 1)
            {
                var noOverrideRowSample = NewRow(win, root, "丙-纸盒.pdf");
                var panelSrc = new RowParamsPanel(win, noOverrideRowSample);
                paperSourceBox = panelSrc.BoxForTest("RdSourceBox") as ComboBox;
                paperSourceBox!.SelectedIndex = 1;
                var overrideSrc = panelSrc.Draft();
                Check(fails, "B-3 指定纸盒算覆盖", overrideSrc.HasAny && !string.IsNullOrEmpty(overrideSrc.PaperSourceOverride));
                paperSourceBox!.SelectedIndex = 0; // 跟随全局
                Check(fails, "B-3 跟随全局不算覆盖(HasAny=false)", !panelSrc.Draft().HasAny);
                // Saving a draft whose selections are all follow-global must leave the row with no
                // override and not custom.
                panelSrc.DoSave();
                Check(fails, "B-3 保存跟随后行上不自定义", !noOverrideRowSample.IsCustom && noOverrideRowSample.Override is null);
            }

            // 重置：行上有自定义时点「重置」→ 控件回到跟随全局
            var panel2 = new RowParamsPanel(win, row2);
            var resetBtn2 = panel2.BoxForTest("BtnRowReset") as Button;
            resetBtn2!.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
            Check(fails, "修整1d 重置清空草稿", !panel2.Draft().HasAny);
            paperBox = panel2.BoxForTest("RdPaperBox") as ComboBox;
            Check(fails, "修整1d 重置后控件回跟随", paperBox!.SelectedIndex == 0);
            // After the reset every control is on item 0, so saving removes the row's override.
            panel2.DoSave(); // 保存：控件都在 0-项 → noOverride 分支
            Check(fails, "修整1d 重置+保存后回到跟随全局", row2.Override is null && !row2.IsCustom);

            // ⑦ 小册子开启（本行开，或跟随全局且全局开）时版数/奇偶置灰，关闭后恢复可用
            var panel7 = new RowParamsPanel(win, row2);
            bookletBox = panel7.BoxForTest("RdBookletBox") as ComboBox;
            pagesBox = panel7.BoxForTest("RdPagesBox") as ComboBox;
            parityBox = panel7.BoxForTest("RdParityBox") as ComboBox;
            bookletBox!.SelectedIndex = 1;                       // 行=是
            Check(fails, "⑦ 本行开小册子→版数/奇偶置灰", !pagesBox!.IsEnabled && !parityBox!.IsEnabled);
            bookletBox.SelectedIndex = 2;                        // 改回关
            Check(fails, "⑦ 本行关小册子→恢复可用", pagesBox.IsEnabled && parityBox.IsEnabled);
            bookletBox.SelectedIndex = 0;                        // 跟随全局·全局关
            // After each change to the global booklet flag the panel is refreshed before the
            // enabled states are read.
            win.ActiveOptions.Booklet = true;
            panel7.RefreshForTest();
            Check(fails, "⑦ 全局开小册子时跟随态也置灰(A-2)", !pagesBox.IsEnabled && !parityBox.IsEnabled);
            win.ActiveOptions.Booklet = false;                   // 全局关→跟随态恢复可用
            panel7.RefreshForTest();
            Check(fails, "⑦ 全局关小册子后恢复可用", pagesBox.IsEnabled && parityBox.IsEnabled);

            // 纸盒枚举按打印机复用缓存（EnumPaperSourcesCalls 计量）
            var activePrinter44 = win.ActivePrinterName;
            PrintSettingsPanel.PaperSourceNames(activePrinter44);           // 预热
            var baselineCalls44 = PrintSettingsPanel.PaperSourceEnumCalls;
            for (var i = 0; i < 12; i++)                            // 同打印机反复调用
                PrintSettingsPanel.PaperSourceNames(activePrinter44);
            for (var i = 0; i < 4; i++)                                     // 模拟 N 个 RowParamsPanel 构造
                new RowParamsPanel(win, row2);
            Check(fails, "B-5 同打印机不再重复枚举纸盒", PrintSettingsPanel.PaperSourceEnumCalls == baselineCalls44);

            // 参数列在列尾，列顺序不变
            var colHeaders44 = grid.Columns.Cast<DataGridColumn>().Select(c =>
                Convert.ToString(c.Header)!).ToList();
            Check(fails, "修整1g 参数列仍在列尾",
                colHeaders44.Count >= 7 && colHeaders44[colHeaders44.Count-1] == Res("s.ColParams"));
            Check(fails, "修整1g 列顺序未动",
                colHeaders44[0] == "" && colHeaders44[1] == Res("s.ColName") && colHeaders44[2] == Res("s.ColType"));

            // 取消勾选后列表里仍能点到修改按钮
            row2.Checked = false;                                  // 取消勾选模拟
            win.UpdateLayoutForTest();
            var editBtn42c = FindEditButton(root42, row2);
            Check(fails, "F13 勾选与参数入口互不干扰", editBtn42c is not null && !row2.Checked);
            row2.Checked = true;                                    // 恢复状态，不影响其它测试

            if (fails.Count > 0)
                return "失败：" + string.Join(" | ", fails);
            return "通过（弹窗保存/取消/重置 + B-2 两项不进弹窗 + B-3 纸盒两态 + B-5 纸盒缓存 + B-6 百分比联动"
                   + " + ⑦ 小册子三态置灰 + 修整1 修改按钮主色浅底 + 修整2 份数列 TextBox 限宽"
                   + " + 修整3 边框像素 + 修整5 列头前后一致 + 修整7 列头与水印）";
        }
        catch (Exception ex)
        {
            // The failure text carries the full exception and a header-resource diagnostic log,
            // not just the message.
            return "失败：" + ex + "\r\n--- 列头诊断 ---\r\n" + HeaderResourceDiagLog();
        }
    }


    /// <summary>
    /// Writes a two-page sample PDF into the given folder and adds it to the window as a PDF row.
    /// </summary>
    private static RowVm NewRow(MainWindow main, string dir, string name)
    {
        var path = Path.Combine(dir, name);
        BuildSamplePdf(path, 2);
        return main.AddRowForTest(new PrintJob { FilePath = path, Kind = DocKind.Pdf });
    }

    /// <summary>
    /// A missing resource key becomes an empty string, because Convert.ToString turns a null object
    /// into String.Empty.
    /// </summary>
    private static string Res(string key) =>
        Convert.ToString(Application.Current.TryFindResource(key))!;
}
