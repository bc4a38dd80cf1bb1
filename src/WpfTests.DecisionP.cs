/*
 * Acceptance probes check several parts of the batch printer: the start-with-Windows switch, the
 * per-file print overrides, and the interface language rules. The auto-start probe works on the
 * real per-user Run registry value, settings.json, a laid-out SettingsPage and the version
 * numbers. The matrix probe resolves global options against per-file overrides without printing.
 * The virtual-print probes send real jobs to a PDF printer and measure the output pages. Every
 * probe adds failed check names to a list through Check and returns a pass or fail sentence, and
 * WriteDiag writes the numbers behind the verdict next to the executable.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Printing;
using System.Text;
using System.Windows;
using System.Windows.Media;
using Application = System.Windows.Application;
using Bitmap = System.Drawing.Bitmap;
using BrushConverter = System.Windows.Media.BrushConverter;
using Color = System.Windows.Media.Color;
using Graphics = System.Drawing.Graphics;
using PaperKind = System.Drawing.Printing.PaperKind;
using PrinterSettings = System.Drawing.Printing.PrinterSettings;
using ProgressBar = System.Windows.Controls.ProgressBar;
using SizeF = System.Drawing.SizeF;
using TextBox = System.Windows.Controls.TextBox;

namespace BatchPrintCN;

public static partial class WpfTests
{
    /// <summary>
    /// 验收探针：开机自启动开关。
    /// ①纯函数：路径一律带引号且空格不截断、空白剪净、null 不抛。
    /// ②真注册表往返：Apply(true) 后 ReadState=开且值＝带引号全路径；Apply(false) 后 ReadState=关（本机原值测毕还原）。
    /// ③幂等：连开两次值不变不抛；连关两次不抛。
    /// ④settings.json：老配置无该键读作关、保存后一律带上；DTO 至此 12 枚（原 11 枚＋开机自启动 1 枚）。
    /// ⑤设置页：开关在位、默认态=关、UI 翻动真的写／删注册表。
    /// ⑥版本：FileVersion／AssemblyVersion 均 1.2.1.0，界面显示 v1.2.1。
    /// </summary>
    internal static string AutoStartUi()
    {
        // diag holds the measured values that go to the diagnostics file at the end. bad holds the
        // names of failed checks, and the probe passes only if bad stays empty.
        StringBuilder diag = new();
        List<string> bad = new();
        // origSettings stays null when settings.json does not exist yet. snapshotOk separates that
        // case from a read that threw, so step ④ can refuse to overwrite a file it could not
        // capture.
        string? origSettings = null;
        bool snapshotOk = false;
        string? origRun = null;
        try
        {
            // Theme and language are fixed before anything else, so the SettingsPage built in step
            // ⑤ starts from a known state.
            App.ApplyTheme(AppTheme.Light);
            App.ApplyLanguage(AppLanguage.ZhCN);
            origRun = AutoStart.ReadValue();   // 记本机原值（多半为空），收尾必还原
            try
            {   // 记 settings.json 原值：④要先临时换成老配置、收尾必还原
                if (File.Exists(AppPaths.SettingsPath))
                {
                    origSettings = File.ReadAllText(AppPaths.SettingsPath);
                }
                // This is set after the optional read, so a missing file still counts as a usable
                // snapshot, with origSettings left null.
                snapshotOk = true;
            }
            catch { }

            // ── ① 纯函数 ──
            string quotedSpaces = AutoStart.BuildRunKeyValue(@"C:\Program Files\PrintPile\PrintPile.exe");
            // Covers three inputs: a path with inner spaces, a path padded with spaces on both
            // sides, and null. For example, "  C:\Users\me\my tools\a b.exe  " must come back
            // trimmed and wrapped in one pair of quotes, and null must come back as two bare
            // quotes.
            string quotedEdgeSpace = AutoStart.BuildRunKeyValue(@"  C:\Users\me\my tools\a b.exe  ");
            string quotedNull = AutoStart.BuildRunKeyValue(null);
            diag.AppendLine("— ① BuildRunKeyValue：空格路径=\"" + quotedSpaces + "\"；首尾空白剪掉=\"" + quotedEdgeSpace + "\"；null=\"" + quotedNull + "\"");
            Check(bad, "80 号 纯函数：BuildRunKeyValue 一律给「一对引号包住的全路径」（含空格不截断、空白剪净、null 也不抛）",
                quotedSpaces == "\"C:\\Program Files\\PrintPile\\PrintPile.exe\""
                && quotedEdgeSpace == "\"C:\\Users\\me\\my tools\\a b.exe\""
                && quotedNull == "\"\"");

            // ── ② 真注册表往返（先记原值，测毕写回）──
            bool towardsOn = AutoStart.Apply(true);
            // Each ReadState or ReadValue call comes right after the Apply it checks, so every
            // reading reflects only that one write.
            bool readOn = AutoStart.ReadState();
            string valOn = AutoStart.ReadValue();
            bool towardsOff = AutoStart.Apply(false);
            bool readOff = AutoStart.ReadState();
            // The expected value is built from CurrentExePath rather than a literal, so the check
            // holds wherever the test binary runs.
            string expQuoted = AutoStart.BuildRunKeyValue(AutoStart.CurrentExePath());
            diag.AppendLine("— ② 真注册表往返：Apply(true)=" + towardsOn + " 读到开=" + readOn + " 值=\"" + valOn + "\"；Apply(false)=" + towardsOff + " 读到开=" + readOff
                + "（值名 PrintPile，路径 Software\\Microsoft\\Windows\\CurrentVersion\\Run）");
            Check(bad, "80 号 真注册表往返：Apply(true) 后 ReadState 为开且值＝当前 exe 带引号全路径，Apply(false) 后 ReadState 为关",
                towardsOn && readOn && towardsOff && !readOff && valOn == expQuoted);

            // ── ③ 幂等 ──
            AutoStart.Apply(true);
            // firstVal is taken after the first Apply(true) and compared with the value after a
            // second Apply(true). Equal strings show that repeating the call neither changes nor
            // appends to the value.
            string firstVal = AutoStart.ReadValue();
            bool onceMore = AutoStart.Apply(true);       // 再开一次
            string secondVal = AutoStart.ReadValue();
            bool offOnce = AutoStart.Apply(false);       // 关
            // The value is already gone at this point, so this call checks that turning off twice
            // still returns true.
            bool offTwice = AutoStart.Apply(false);      // 再关（值已无，须不抛）
            // ReadState is read live here, so the diagnostics line records the registry state
            // after the double turn-off.
            diag.AppendLine("— ③ 幂等：连开两次不重复写=" + (onceMore && firstVal == secondVal) + "；连关两次不报错=" + (offOnce && offTwice) + "；收尾读到开=" + AutoStart.ReadState());
            Check(bad, "80 号 幂等：开→再开值不变（不追加不重复写），关→再关不抛不报错",
                onceMore && offOnce && offTwice && firstVal == secondVal && !AutoStart.ReadState());

            // ── ④ 设置兼容：老 settings.json 无该键读作关、保存后一律带 ──
            bool settingsOk = true;
            // All three flags start false, so an exception partway through step ④ leaves the later
            // flags false and the check fails.
            bool backCompatDefaultOff = false, writesBackKey = false, rewriteTowardsOn = false;
            try
            {
                // Throwing here sends control to the catch below before settings.json is touched,
                // so a file that could not be captured is never overwritten.
                if (!snapshotOk) throw new IOException("settings snapshot unavailable");
                // Writes a minimal two-key settings file with no AutoStart key, standing in for a
                // config saved before the switch existed.
                File.WriteAllText(AppPaths.SettingsPath,
                    "{\"Theme\":\"light\",\"Language\":\"zh\"}");
                SettingsService.Load();
                // Load re-reads the file into SettingsService's static state, so AutoStart
                // reflects the file that was just written.
                backCompatDefaultOff = !SettingsService.AutoStart;
                SettingsService.SetAutoStart(true);      // 保存即回写
                // This substring test only shows that the key name appears in the saved text, not
                // what value it holds.
                writesBackKey = File.ReadAllText(AppPaths.SettingsPath).Contains("AutoStart");
                SettingsService.SetAutoStart(false);
                // Reloading after SetAutoStart(false) shows that false survives the save-and-load
                // round trip, not just the in-memory setter.
                SettingsService.Load();
                rewriteTowardsOn = !SettingsService.AutoStart;
            }
            catch (Exception e)
            {
                settingsOk = false;
                diag.AppendLine("— ④ 老配置往返异常：" + e.Message);
            }
            // PersistKeyCount counts properties by reflection at this moment, and the diagnostics
            // line records that number.
            diag.AppendLine("— ④ settings.json：无键读作关=" + backCompatDefaultOff + "；回写带上该键=" + writesBackKey + "；开→关再读回=" + rewriteTowardsOn + "（DTO 现 " + PersistKeyCount() + " 枚）");
            Check(bad, "80 号 设置兼容：老配置缺该键读作 false（默认关），保存后一律带上；开关联动回写读回一致",
                settingsOk && backCompatDefaultOff && writesBackKey && rewriteTowardsOn);
            // The count must be exactly 12. PersistKeyCount gives -1 when the nested Persist type
            // is not found, which also fails.
            Check(bad, "80 号 键账：settings.json 持久化 DTO 12 枚（73 号 11 枚 ＋ 本令 autoStart 一枚）", PersistKeyCount() == 12);

            // ── ⑤ 设置页开关：实取＋默认关＋翻动真的写／删注册表（UI→注册表同一条路）──
            var page = new SettingsPage();
            // Measure, Arrange and UpdateLayout give the page a 900×620 layout without showing a
            // window. PumpToLoaded runs before the test hooks are read and again after each
            // toggle, before the registry is checked.
            page.Measure(new System.Windows.Size(900, 620));
            page.Arrange(new Rect(0, 0, 900, 620));
            page.UpdateLayout();
            PumpToLoaded();
            FrameworkElement? box = page.AutoStartBoxForTest;
            // The page must show off by default. Steps ③ and ④ both end with auto-start turned
            // off, so the default reading depends on those steps running first.
            bool defaultOff = !page.AutoStartShownForTest;
            // The toggle goes through the page's own hook, so regOn and regOff test the
            // UI-to-registry path rather than a direct AutoStart.Apply call.
            page.SetAutoStartForTest(true);
            PumpToLoaded();
            bool regOn = AutoStart.ReadState();
            page.SetAutoStartForTest(false);
            PumpToLoaded();
            bool regOff = !AutoStart.ReadState();
            diag.AppendLine("— ⑤ 设置页：开关在位=" + (box != null) + " 默认态=关=" + defaultOff + "；UI 打开→注册表出现=" + regOn + "；UI 关闭→注册表消失=" + regOff);
            Check(bad, "80 号 设置页开关：控件实取在位、默认关，且翻动真的写/删 HKCU 那枚值（UI→注册表同一条路）",
                box != null && defaultOff && regOn && regOff);

            // ── ⑥ 版本 ──
            string fileVer = null;
            // If the main module or its version info cannot be read, fileVer stays null and the
            // equality check below fails.
            try { fileVer = FileVersionInfo.GetVersionInfo(Process.GetCurrentProcess().MainModule!.FileName).FileVersion!; } catch { }
            diag.AppendLine("— ⑥ 版本：FileVersion=" + fileVer + " AssemblyVersion=" + AppVersion.Full + " 界面＝" + AppVersion.Display);
            Check(bad, "80 号 版本：FileVersion／AssemblyVersion 均 1.2.1.0，界面显示 v1.2.1",
                fileVer == AppVersion.Full && AppVersion.Full == "1.2.1.0" && AppVersion.Display == "v1.2.1");
        }
        catch (Exception e)
        {
            // An exception anywhere in the probe adds an entry to bad, so a probe that stopped
            // early cannot report a pass.
            diag.AppendLine("探针异常：" + e);
            bad.Add("异常 " + e.Message);
        }
        finally
        {
            // 收尾：本机原值写回（即便半路没剩这枚值也得幂等写一下原值）；settings.json 写回原文本
            AutoStart.RestoreValue(origRun);
            try
            {
                // The original text is written back only when one was captured. The Load that
                // follows re-reads the file, so the in-memory settings match the disk again.
                if (origSettings != null) { File.WriteAllText(AppPaths.SettingsPath, origSettings); }
                SettingsService.Load();
            }
            catch { }
        }
        // The diagnostics file is written after cleanup, whether the probe passed or failed.
        WriteDiag("80号开机自启动定位.txt", diag.ToString());
        // The pass text lists every step. On failure, the failed check names are joined with a
        // full-width semicolon.
        return bad.Count == 0
            ? "通过（80 号：①带引号全路径纯函数三例 ②真实 HKCU 开→读到→关→读不到 ③连开两次值不变·连关两次不抛 ④老配置缺键读作关且回写带上·DTO 12 枚 ⑤设置页开关实取在位默认关·翻动真的写删注册表 ⑥FileVersion=1.2.1.0；本机原值测毕已还原；逐条数字见 80号开机自启动定位.txt）"
            : "失败：" + string.Join("；", bad);
    }

    /// <summary>settings.json 持久化 DTO（SettingsService 内嵌 Persist）的公开实例属性枚数；取不到该类型时为 -1。</summary>
    private static int PersistKeyCount()
        => typeof(SettingsService).GetNestedType("Persist", System.Reflection.BindingFlags.NonPublic)?
            .GetProperties(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance).Length ?? -1;

    /// <summary>启动实景：①设置页「关闭行为」卡底部第二行＝开机自启动（开关默认关，看图验 浅／深色＋英文卡片不撑破）。</summary>
    internal static int RenderAutoStart(string log)
    {
        // code collects the RenderControl results with bitwise OR, so any nonzero result from any
        // render makes the whole run nonzero.
        int code = 0;
        StringBuilder diag = new();
        try
        {
            App.ApplyTheme(AppTheme.Light);
            App.ApplyLanguage(AppLanguage.ZhCN);
            // A new SettingsPage is built after each theme or language switch, so every screenshot
            // is taken from a page created under that state.
            code |= RenderControl("80号设置页自启动浅色.txt", "80号设置页-开机自启动-浅色.png", new SettingsPage(), 900, 640);
            diag.AppendLine("① 浅色·中文：关闭行为卡底部第二行＝开机自启动（标题＋一行灰说明＋右侧开关，默认关）");
            App.ApplyTheme(AppTheme.Dark);
            code |= RenderControl("80号设置页自启动深色.txt", "80号设置页-开机自启动-深色.png", new SettingsPage(), 900, 640);
            diag.AppendLine("② 深色：同一行换主题（字色与卡片底色跟随，无钉死色值）");
            // The theme goes back to light before switching to English, so the third image differs
            // from the first only in language.
            App.ApplyTheme(AppTheme.Light);
            App.ApplyLanguage(AppLanguage.EnUS);
            code |= RenderControl("80号设置页自启动英文.txt", "80号设置页-开机自启动-英文.png", new SettingsPage(), 900, 640);
            diag.AppendLine("③ 英文·浅色：Start with Windows 一行取到英文值，卡片不因此撑破");
            // 收尾还原中文＋浅色
            App.ApplyLanguage(AppLanguage.ZhCN);
            App.ApplyTheme(AppTheme.Light);
        }
        catch (Exception e)
        {
            diag.AppendLine("渲染异常：" + e);
            // An exception sets bit 1, so the run reports failure even if earlier renders returned
            // 0.
            code |= 1;
        }
        // The log is written as UTF-8 with a BOM to the executable's folder, and any write error
        // is ignored.
        try { File.WriteAllText(Path.Combine(AppContext.BaseDirectory, log), diag.ToString(), new UTF8Encoding(true)); }
        catch { }
        return code;
    }

    /// <summary>断言：不成立就把名字记进失败清单。</summary>
    private static void Check(List<string> bad, string name, bool ok)
    {
        // Failed names are added in call order, so the final message lists failures in the order
        // the checks ran.
        if (!ok)
        {
            bad.Add(name);
        }
    }

    /// <summary>本机装的 Microsoft Print to PDF 虚拟打印机名；没装为 null。</summary>
    private static string? VirtualPrinter()
        => PrinterSettings.InstalledPrinters.Cast<string>()
            .FirstOrDefault(p => p.IndexOf("Microsoft Print to PDF", StringComparison.OrdinalIgnoreCase) >= 0);

    /// <summary>输出目录里与源文件同名的 PDF 首页尺寸（pt）；没出文件时为空尺寸。</summary>
    private static SizeF OutputFirstPageSize(string dir, string sourceName)
    {
        // The output name is the source name with its extension replaced by .pdf. For example,
        // "b-a4.pdf" looks for "b-a4.pdf" in dir, and "fit.png" would look for "fit.pdf".
        string pdf = Path.Combine(dir, Path.GetFileNameWithoutExtension(sourceName) + ".pdf");
        if (!File.Exists(pdf))
        {
            // SizeF.Empty has zero width, and Near rejects zero width, so a missing output fails
            // the size checks.
            return SizeF.Empty;
        }
        using PdfiumFile doc = PdfiumFile.Open(pdf);
        // Only page index 0 is measured, because the sample PDFs have one page each.
        return doc.GetPageSizePt(0);
    }

    /// <summary>尺寸与目标宽高各差不超过 20pt。</summary>
    private static bool Near(SizeF size, double w, double h)
        => size.Width > 0 && Math.Abs(size.Width - w) <= 20 && Math.Abs(size.Height - h) <= 20;

    /// <summary>逐文件覆盖解析矩阵（全局＋覆盖→生效参数）、纸盒两态、份数／页码合并、语言三情形、逐文件生效摘要。</summary>
    private static string PerFileOverrideResolveMatrix()
    {
        try
        {
            // These are the baseline global options. Most checks below override one field and
            // compare against these values.
            PrintOptions globalOpts = new()
            {
                Duplex = DuplexMode.LongEdge,
                Color = ColorMode.Color,
                Orientation = OrientationMode.Portrait,
                Paper = PaperKind.A4,
                PaperDisplayName = "A4",
                FitToPage = true,
                Scale = ScaleMode.Fit,
                ScalePercent = 100,
                PagesPerSheet = 1,
                Booklet = false,
                PageParity = PageParityMode.All,
                PaperSourceName = null
            };
            List<string> bad = new();
            // With a null or empty override, Resolve must return the very same global instance,
            // not a copy, which is why the check uses ReferenceEquals.
            if (!ReferenceEquals(EffectiveOptions.Resolve(globalOpts, null), globalOpts))
            {
                bad.Add("null 覆盖未返回全局实例");
            }
            if (!ReferenceEquals(EffectiveOptions.Resolve(globalOpts, new PerFileOverride()), globalOpts))
            {
                bad.Add("空覆盖未返回全局实例");
            }
            if (new PerFileOverride().HasAny)
            {
                bad.Add("空覆盖 HasAny 为真");
            }
            Check(bad, "双面", EffectiveOptions.Resolve(globalOpts, new PerFileOverride { Duplex = DuplexMode.ShortEdge }).Duplex == DuplexMode.ShortEdge);
            Check(bad, "色彩", EffectiveOptions.Resolve(globalOpts, new PerFileOverride { Color = ColorMode.Grayscale }).Color == ColorMode.Grayscale);
            PrintOptions letter = EffectiveOptions.Resolve(globalOpts, new PerFileOverride { Paper = PaperKind.Letter, PaperDisplayName = "Letter" });
            Check(bad, "纸张", letter.Paper == PaperKind.Letter && letter.PaperDisplayName == "Letter");
            PrintOptions noScale = EffectiveOptions.Resolve(globalOpts, new PerFileOverride { Scale = ScaleMode.None });
            // Overriding the scale to None must also give FitToPage false in the result, so the
            // two settings cannot disagree.
            Check(bad, "缩放模式", noScale.EffectiveScale == ScaleMode.None && !noScale.FitToPage);
            Check(bad, "缩放百分比", EffectiveOptions.Resolve(globalOpts, new PerFileOverride { ScalePercent = 150 }).ScalePercent == 150);
            Check(bad, "每页版数", EffectiveOptions.Resolve(globalOpts, new PerFileOverride { PagesPerSheet = 4 }).PagesPerSheet == 4);
            Check(bad, "小册子", EffectiveOptions.Resolve(globalOpts, new PerFileOverride { Booklet = true }).Booklet);
            Check(bad, "奇偶页", EffectiveOptions.Resolve(globalOpts, new PerFileOverride { PageParity = PageParityMode.Odd }).PageParity == PageParityMode.Odd);
            // An empty-string tray must count as no override in three ways: HasAny is false,
            // Resolve returns the global instance, and CustomFields lists nothing.
            PerFileOverride emptyTray = new() { PaperSourceOverride = "" };
            Check(bad, "B-3 空串纸盒不算覆盖",
                !emptyTray.HasAny
                && ReferenceEquals(EffectiveOptions.Resolve(globalOpts, emptyTray), globalOpts)
                && emptyTray.CustomFields(k => k).Count == 0);
            Check(bad, "B-3 null 纸盒不算覆盖", !new PerFileOverride { PaperSourceOverride = null }.HasAny);
            Check(bad, "纸盒→指定", EffectiveOptions.Resolve(globalOpts, new PerFileOverride { PaperSourceOverride = "纸盒 2" }).PaperSourceName == "纸盒 2");
            // Orientation has no override field, so the resolved value must stay the global
            // Portrait.
            Check(bad, "方向不受覆盖影响", EffectiveOptions.Resolve(globalOpts, new PerFileOverride { Color = ColorMode.Grayscale }).Orientation == OrientationMode.Portrait);

            // This override sets every overridable field at once, including Copies and PageRange,
            // which are resolved through separate helpers.
            PerFileOverride full = new()
            {
                Duplex = DuplexMode.Simplex,
                Color = ColorMode.Grayscale,
                Paper = PaperKind.A5,
                PaperDisplayName = "A5",
                Scale = ScaleMode.Custom,
                ScalePercent = 80,
                PagesPerSheet = 2,
                Booklet = false,
                PageParity = PageParityMode.Even,
                PaperSourceOverride = "手动进纸",
                Copies = 3,
                PageRange = "1-2"
            };
            PrintOptions fullOut = EffectiveOptions.Resolve(globalOpts, full);
            Check(bad, "全字段覆盖",
                fullOut.Duplex == DuplexMode.Simplex && fullOut.Color == ColorMode.Grayscale && fullOut.Paper == PaperKind.A5
                && fullOut.PaperDisplayName == "A5" && fullOut.EffectiveScale == ScaleMode.Custom && fullOut.ScalePercent == 80
                && fullOut.PagesPerSheet == 2 && fullOut.PageParity == PageParityMode.Even && fullOut.PaperSourceName == "手动进纸");
            // The global values are checked after all the Resolve calls above. This shows that
            // overrides are applied to new instances and the global object is never modified.
            Check(bad, "全局实例未被改",
                globalOpts.Duplex == DuplexMode.LongEdge && globalOpts.Color == ColorMode.Color && globalOpts.Paper == PaperKind.A4
                && globalOpts.PaperDisplayName == "A4" && globalOpts.Scale == ScaleMode.Fit && globalOpts.ScalePercent == 100
                && globalOpts.PagesPerSheet == 1 && globalOpts.PageParity == PageParityMode.All && globalOpts.PaperSourceName == null);
            // Copies from the override (3) win over the global value (2). A null or empty override
            // falls back to 2.
            Check(bad, "份数覆盖", EffectiveOptions.Copies(full, 2) == 3);
            Check(bad, "份数跟随", EffectiveOptions.Copies(null, 2) == 2 && EffectiveOptions.Copies(new PerFileOverride(), 2) == 2);
            // RangeText works the same way: the override "1-2" replaces the global "5", and an
            // empty override keeps "5".
            Check(bad, "页码覆盖", EffectiveOptions.RangeText(full, "5") == "1-2");
            Check(bad, "页码跟随", EffectiveOptions.RangeText(new PerFileOverride(), "5") == "5");
            // CustomFields maps each set field through the given key function. The identity lambda
            // exposes the raw keys, which must come in order: duplex first, then pages per sheet.
            List<string> fields = new PerFileOverride { Duplex = DuplexMode.Simplex, PagesPerSheet = 2 }.CustomFields(k => k);
            Check(bad, "自定义字段清单", fields.Count == 2 && fields[0] == "s.PsDuplex" && fields[1] == "s.PsPagesPerSheet");

            // ── 界面语言 ──
            AppLanguage? noSaved = null;
            // With no saved language, the culture code decides: "zh" gives Chinese, while "en" and
            // also "de" give English.
            Check(bad, "修整8 无设置+zh-CN→中文", SettingsService.ResolveEffective(noSaved, "zh") == AppLanguage.ZhCN);
            Check(bad, "修整8 无设置+en-US→英文", SettingsService.ResolveEffective(noSaved, "en") == AppLanguage.EnUS);
            Check(bad, "修整8 无设置+de→英文", SettingsService.ResolveEffective(noSaved, "de") == AppLanguage.EnUS);
            // FromCulture ignores case, so "ZH" counts as Chinese. A null code gives English.
            Check(bad, "修整8 zh 大小写兼容", SettingsService.FromCulture("ZH") == AppLanguage.ZhCN);
            Check(bad, "修整8 空语言码→英文", SettingsService.FromCulture(null) == AppLanguage.EnUS);
            // A saved language always wins over the culture code, in both directions.
            Check(bad, "修整8 有保存值优先",
                SettingsService.ResolveEffective(AppLanguage.EnUS, "zh") == AppLanguage.EnUS
                && SettingsService.ResolveEffective(AppLanguage.ZhCN, "en") == AppLanguage.ZhCN);
            // ParseSavedLanguage gives no value for null, whitespace-only or unknown codes, so the
            // culture fallback applies in those cases.
            Check(bad, "修整8 已保存值解析",
                SettingsService.ParseSavedLanguage("zh") == AppLanguage.ZhCN
                && SettingsService.ParseSavedLanguage("en").GetValueOrDefault() == AppLanguage.EnUS
                && !SettingsService.ParseSavedLanguage(null).HasValue
                && !SettingsService.ParseSavedLanguage("  ").HasValue
                && !SettingsService.ParseSavedLanguage("fr").HasValue);

            // ── 逐文件日志写生效摘要，不污染全局 ──
            List<string> lines = new();
            // The job points to a file that does not exist and the printer name does not exist
            // either. Only the log lines matter here, not whether printing succeeds.
            PrintJob customJob = new()
            {
                FilePath = Path.Combine(Path.GetTempPath(), "A1-不存在.pdf"),
                Kind = DocKind.Pdf,
                Copies = 1,
                Override = new PerFileOverride { Paper = PaperKind.Letter, PaperDisplayName = "Letter" }
            };
            new BatchPrinter("__BatchPrintCN-A1-测专用不存在打印机__", globalOpts, line => lines.Add(line), null, null)
                .Run(new List<PrintJob> { customJob });
            // The first log line starting with the printing prefix is the per-file summary. It
            // must mention the custom marker and Letter.
            string? customLine = lines.FirstOrDefault(l => l.StartsWith("正在打印", StringComparison.Ordinal));
            Check(bad, "A-1 逐文件日志=生效摘要", customLine != null && customLine.Contains("自定义参数") && customLine.Contains("Letter"));
            // After the run, the global options must still say A4, so the per-file Letter override
            // did not leak into them.
            Check(bad, "A-1 全局摘要未被逐文件污染", globalOpts.Paper == PaperKind.A4);

            // A second run on the same file without an override must log a summary with no custom
            // marker.
            List<string> lines2 = new();
            PrintJob followJob = new() { FilePath = customJob.FilePath, Kind = DocKind.Pdf, Copies = 1 };
            new BatchPrinter("__BatchPrintCN-A1-测专用不存在打印机__", globalOpts, line => lines2.Add(line), null, null)
                .Run(new List<PrintJob> { followJob });
            string? followLine = lines2.FirstOrDefault(l => l.StartsWith("正在打印", StringComparison.Ordinal));
            Check(bad, "A-1 跟随全局不留自定义痕迹", followLine != null && !followLine.Contains("自定义参数"));

            // Failure names are joined with " | ".
            return bad.Count > 0
                ? "失败：" + string.Join(" | ", bad)
                : "通过（解析矩阵 + B-3 纸盒两态 + 份数/页码合并 + 全局未被污染 + 修整8 语言三情形 + A-1 逐文件生效摘要）";
        }
        catch (Exception e)
        {
            // Any exception becomes a failure carrying its message, instead of escaping the
            // caller.
            return "失败：" + e.Message;
        }
    }

    /// <summary>实打：同一次运行两份 PDF，自定义 Letter 的出 Letter、跟随全局的出 A4；顺带图片缩放两档。</summary>
    private static string PerFilePaperVirtualPrint()
    {
        try
        {
            // Without the PDF virtual printer, the probe returns a skip message rather than a
            // failure.
            string? printer = VirtualPrinter();
            if (printer == null)
            {
                return "跳过（未安装 Microsoft Print to PDF）";
            }
            // A fresh GUID folder in the temp directory keeps each run's inputs and outputs apart
            // from earlier runs.
            string work = Path.Combine(Path.GetTempPath(), "BatchPrintCNV44-" + Guid.NewGuid().ToString("N"));
            string inDir = Path.Combine(work, "in");
            string outDir = Path.Combine(work, "out");
            Directory.CreateDirectory(inDir);
            Directory.CreateDirectory(outDir);
            string letterPdf = Path.Combine(inDir, "a-letter.pdf");
            string a4Pdf = Path.Combine(inDir, "b-a4.pdf");
            // Both inputs are one-page sample PDFs. Only the Letter override on the first job
            // should make their outputs differ.
            BuildSamplePdf(letterPdf, 1);
            BuildSamplePdf(a4Pdf, 1);
            // PrintoutDirectory sends the output PDFs to outDir, where OutputFirstPageSize looks
            // for them by source name.
            PrintOptions opts = new() { PrintoutDirectory = outDir };
            PrintJob letterJob = new()
            {
                FilePath = letterPdf,
                Kind = DocKind.Pdf,
                Copies = 1,
                Override = new PerFileOverride { Paper = PaperKind.Letter, PaperDisplayName = "Letter" }
            };
            PrintJob a4Job = new() { FilePath = a4Pdf, Kind = DocKind.Pdf, Copies = 1 };
            // Both jobs go through one BatchPrinter run, and the log callback discards every line.
            PrintRunResult result = new BatchPrinter(printer, opts, line => { }, null, null)
                .Run(new List<PrintJob> { letterJob, a4Job });
            // Result.Ok must be 2. Otherwise the size checks would compare outputs that may be
            // missing.
            if (result.Ok != 2)
            {
                return "失败：两份未全部打印成功（Ok=" + result.Ok + "）";
            }
            SizeF letterSize = OutputFirstPageSize(outDir, "a-letter.pdf");
            SizeF a4Size = OutputFirstPageSize(outDir, "b-a4.pdf");
            List<string> bad = new();
            // Letter is 612×792 pt (8.5×11 inches at 72 pt per inch). A4 is about 595×842 pt. Near
            // allows 20 pt of difference on each side.
            Check(bad, "A 文件出 Letter", Near(letterSize, 612, 792));
            Check(bad, "B 文件出 A4", Near(a4Size, 595, 842));
            string png = Path.Combine(inDir, "sample.png");
            BuildSamplePng(png, 200, 100);
            // Image-scale failures go into the same list, so one message covers both paper and
            // scaling.
            bad.AddRange(ImageScaleVirtualPrint(printer, inDir, Path.Combine(work, "img"), png));
            if (bad.Count > 0)
            {
                // The measured sizes are added to the failure text, each rounded to at most one
                // decimal place.
                return "失败：" + string.Join(" | ", bad)
                    + "（实测 A=" + letterSize.Width.ToString("0.#") + "x" + letterSize.Height.ToString("0.#")
                    + "pt，B=" + a4Size.Width.ToString("0.#") + "x" + a4Size.Height.ToString("0.#") + "pt）";
            }
            return "通过（同一次运行：自定义 Letter 的文件出 " + letterSize.Width.ToString("0.#") + "x" + letterSize.Height.ToString("0.#")
                + "pt、跟随全局的出 " + a4Size.Width.ToString("0.#") + "x" + a4Size.Height.ToString("0.#")
                + "pt；B-4 图片缩放三档实测见同一份 txt）";
        }
        catch (Exception e)
        {
            return "失败：" + e.Message;
        }
    }

    /// <summary>同一张图按「不缩放」与「适合页面」各打一份，量墨迹宽度比对。</summary>
    private static List<string> ImageScaleVirtualPrint(string printer, string inDir, string workDir, string img)
    {
        List<string> bad = new();
        // Separate output folders keep the two image jobs' PDFs apart.
        string noneDir = Path.Combine(workDir, "none");
        string fitDir = Path.Combine(workDir, "fit");
        Directory.CreateDirectory(noneDir);
        Directory.CreateDirectory(fitDir);
        // Two copies under distinct names produce outputs named none.pdf and fit.pdf.
        CopyFile(img, Path.Combine(inDir, "none.png"));
        CopyFile(img, Path.Combine(inDir, "fit.png"));

        // Scale and FitToPage are set together for each mode, None with false and Fit with true,
        // so the two settings never contradict each other.
        PrintOptions noneOpts = new() { PrintoutDirectory = noneDir, Scale = ScaleMode.None, FitToPage = false };
        new BatchPrinter(printer, noneOpts, line => { }, null, null)
            .Run(new List<PrintJob> { new PrintJob { FilePath = Path.Combine(inDir, "none.png"), Kind = DocKind.Image, Copies = 1 } });
        PrintOptions fitOpts = new() { PrintoutDirectory = fitDir, Scale = ScaleMode.Fit, FitToPage = true };
        new BatchPrinter(printer, fitOpts, line => { }, null, null)
            .Run(new List<PrintJob> { new PrintJob { FilePath = Path.Combine(inDir, "fit.png"), Kind = DocKind.Image, Copies = 1 } });

        // InkWidthPt gives -1 for a missing PDF and 0 for a blank page. The checks below require
        // positive widths.
        double noneInk = InkWidthPt(noneDir, "none.pdf");
        double fitInk = InkWidthPt(fitDir, "fit.pdf");
        // The sample is 200 px at 96 dpi, which is 200 × 72 / 96 = 150 pt, so an unscaled print
        // should measure about 150 pt wide, within ±25 pt.
        Check(bad, "B-4 图片不缩放=原尺寸(150pt±25)", noneInk > 0 && Math.Abs(noneInk - 150) <= 25);
        // A fitted image should be much wider than that, at over 350 pt. The next check requires
        // the two widths to differ by more than 100 pt.
        Check(bad, "B-4 图片适合页面=铺满(>350pt)", fitInk > 350);
        Check(bad, "B-4 两档确有差异", noneInk > 0 && fitInk > 0 && fitInk - noneInk > 100);
        WriteDiag("B-4图片缩放自检.txt",
            "图片 200x100px@96dpi（原生 150x75pt）\r\n不缩放：墨迹宽 " + noneInk.ToString("0.#") + "pt\r\n适合页面：墨迹宽 " + fitInk.ToString("0.#") + "pt\r\n");
        return bad;
    }

    /// <summary>复制文件（覆盖已有）。</summary>
    private static void CopyFile(string src, string dst)
    {
        File.Copy(src, dst, true);
    }

    /// <summary>生成一张全黑、96 dpi 的样例 PNG。</summary>
    private static void BuildSamplePng(string file, int w, int h)
    {
        using Bitmap bmp = new(w, h);
        // The Graphics object is disposed before SetResolution and Save, so drawing is finished
        // before the file is written.
        using (Graphics g = Graphics.FromImage(bmp))
        {
            g.Clear(System.Drawing.Color.Black);
        }
        // 96 dpi fixes the image's physical size: 200×100 px becomes 150×75 pt, the width that the
        // unscaled check expects.
        bmp.SetResolution(96, 96);
        bmp.Save(file, System.Drawing.Imaging.ImageFormat.Png);
    }

    /// <summary>以 72 dpi 渲染 PDF 首页，量非白像素的横向跨度（pt）；无文件为 -1，无墨迹为 0。</summary>
    private static double InkWidthPt(string dir, string name)
    {
        string pdf = Path.Combine(dir, name);
        if (!File.Exists(pdf))
        {
            return -1;
        }
        using PdfiumFile doc = PdfiumFile.Open(pdf);
        using Bitmap page = doc.RenderPage(0, 72f);
        // Rendering at 72 dpi makes one pixel equal one point, so the pixel span is already a
        // width in points. The sentinels mean no ink found yet.
        int minX = int.MaxValue;
        int maxX = -1;
        for (int y = 0; y < page.Height; y++)
        {
            for (int x = 0; x < page.Width; x++)
            {
                System.Drawing.Color px = page.GetPixel(x, y);
                // A pixel counts as ink if any colour channel is below 200, so near-white
                // antialiasing is ignored.
                if (px.R < 200 || px.G < 200 || px.B < 200)
                {
                    if (x < minX)
                    {
                        minX = x;
                    }
                    if (x > maxX)
                    {
                        maxX = x;
                    }
                }
            }
        }
        // The span counts both edge pixels. For example, minX 100 and maxX 249 give 150. maxX
        // still -1 means no ink, which returns 0.
        return maxX < 0 ? 0 : maxX - minX + 1;
    }

    /// <summary>把诊断文本以带 BOM 的 UTF-8 写到程序目录；写不了就算了。</summary>
    private static void WriteDiag(string name, string text)
    {
        try
        {
            // An existing file is overwritten and written with a BOM. Any IO error is ignored so
            // diagnostics never fail a probe.
            File.WriteAllText(Path.Combine(AppContext.BaseDirectory, name), text, new UTF8Encoding(true));
        }
        catch { }
    }
}
