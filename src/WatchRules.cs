/*
 * Holds the watch rules' decision logic as static functions. They decide whether now falls in a
 * rule's time window, which extensions a rule accepts and when a newly written file is settled
 * enough to print. They also decide whether a watched folder is usable and how a template's print
 * settings become a per-file override. CheckFolder and CanOpenExclusive touch the file system, and
 * neither of them writes. L looks up interface text in the application resources and falls back to
 * the key.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace BatchPrintCN
{
    /// <summary>监视规则的「纯逻辑」—— 刻意不碰 UI、不碰文件系统写入，
    /// 让时段判定 / 类型过滤 / 父子包含 / 模板合并 都能单独验证。</summary>
    internal static class WatchRules
    {
        /// <summary>「已完成」子目录的名字 —— 打完移走的文件放在这里。</summary>
        public const string DoneFolderName = "已完成";

        /// <summary>出现的文档文件写完之后，最短多久不再变化才算「稳定」。
        /// 写文件是一点一点落的，盯得太紧就会读到写到一半的文件。</summary>
        public const int QuietMilliseconds = 700;

        /// <summary>测试钩子：非 null 时替代真实的独占打开试探。</summary>
        internal static Func<string, bool> OpenProbeOverride = null;

        // —— 时段判定 ——

        /// <summary>「此刻监视是否生效」。起点 = 终点表示 24 小时；
        /// 起点 &gt; 终点表示跨零点（如 22:00 到次日 06:00）。</summary>
        internal static bool InWindow(DateTime now, bool allDay, string start, string end)
        {
            // AllDay skips all parsing.
            if (allDay) return true;
            int s, e;
            if (!TryMinute(start, out s) || !TryMinute(end, out e)) return true; // 没填或乱填 = 当全天候
            // Equal times mean all day; for example, 08:00 to 08:00 is always true.
            if (s == e) return true;
            // Seconds are ignored, so 18:00:59 counts as minute 1080.
            int cur = now.Hour * 60 + now.Minute;
            // Start is inclusive and end exclusive: for 08:00–18:00 (480–1080), 17:59 is in and
            // 18:00 is out.
            if (s < e) return cur >= s && cur < e;
            // Wrap case, for example 22:00–06:00 (1320–360): 23:30 (1410) and 05:00 (300) are in,
            // and 07:00 (420) is out.
            return cur >= s || cur < e; // 跨零点
        }

        /// <summary>「HH:mm」能否解析成当天的分钟数。</summary>
        internal static bool IsValidTime(string hhmm) { int m; return TryMinute(hhmm, out m); }

        private static bool TryMinute(string hhmm, out int minute)
        {
            minute = 0;
            if (string.IsNullOrWhiteSpace(hhmm)) return false;
            // Only the first two parts are read, so "08:30:15" parses as 08:30, and "8:5" gives
            // 485.
            var p = hhmm.Trim().Split(':');
            if (p.Length < 2) return false;
            int h, m;
            if (!int.TryParse(p[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out h)) return false;
            if (!int.TryParse(p[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out m)) return false;
            // Hours must be 0–23 and minutes 0–59, so "24:00" is rejected.
            if (h < 0 || h > 23 || m < 0 || m > 59) return false;
            minute = h * 60 + m;
            return true;
        }

        // —— 类型过滤 ——

        /// <summary>「pdf;docx」(无点号，空白/分号/逗号分隔，「*」=不过滤) 规范成带点、
        /// 小写、去重的扩展名列表；传进来已是带点的也合法（「.pdf; .docx」）。</summary>
        internal static List<string> TypeList(string types)
        {
            var list = new List<string>();
            if (string.IsNullOrWhiteSpace(types)) return list;
            foreach (var raw in types.Split(new[] { ';', ',', '\r', '\n', ' ' },
                                            StringSplitOptions.RemoveEmptyEntries))
            {
                var t = raw.Trim().ToLowerInvariant();
                // A wildcard adds nothing, so a list holding only wildcards comes back empty,
                // which callers read as no filter.
                if (t == "*" || t == "*.*" || t == ".") continue; // <— 「任何类型」
                // For example, "*.DOCX" becomes ".docx", "pdf" becomes ".pdf", and ".txt" stays as
                // it is.
                if (t.StartsWith("*.", StringComparison.Ordinal)) t = t.Substring(1);
                else if (t.Length > 0 && t[0] != '.') t = "." + t;
                // Requiring a length over 1 rejects the bare dot left by "*.". Duplicates keep
                // their first position, so "PDF;pdf, .docx" yields [".pdf", ".docx"].
                if (t.Length > 1 && !list.Contains(t)) list.Add(t);
            }
            return list;
        }

        /// <summary>某文件过没过这条规则的「文档类型」筛选 —— 规则没填类型则只要是支持的文档格式即可。</summary>
        internal static bool MatchesType(string path, string types)
        {
            if (string.IsNullOrWhiteSpace(path)) return false;
            var wanted = TypeList(types);
            // A file without an extension yields an empty string, which fails any non-empty list.
            string ext = (Path.GetExtension(path) ?? "").ToLowerInvariant();
            // An empty list accepts any extension and leaves the decision to FileClassifier.
            if (wanted.Count > 0 && !wanted.Contains(ext)) return false;
            // 规则填了类型就只守规则 —— 但无论如何都要是支持的文档格式（监视不能吃进非文档文件）
            return FileClassifier.IsSupported(path);
        }

        /// <summary>稳定性判定：尺寸跟上次一样、静默时长达标、且能独占打开 → 就绪。</summary>
        internal static bool VerdictReady(long sizePrev, long sizeNow, double elapsedMs, int quietMs, bool exclusiveOpen)
        {
            // The checks run from cheapest to dearest, and the open-probe result arrives as an
            // argument, so the caller chooses when to run the probe.
            if (sizePrev != sizeNow) return false;  // 还在写的
            if (elapsedMs < quietMs) return false;   // 静默时长没跟上
            return exclusiveOpen;                    // 仍有别的句柄开着，还不能碰它
        }

        /// <summary>独占句柄试探：能以「不共享」模式打开 = 没有别的进程还锁着它在写。
        /// 失败返回 false = 这次不放行。</summary>
        internal static bool CanOpenExclusive(string path)
        {
            // The override is read into a local, so it cannot change between the null check and
            // the call.
            var p = OpenProbeOverride;
            if (p != null) return p(path);
            try
            {
                // The stream is closed at once, because only whether the open succeeded matters;
                // FileShare.None fails while any other handle has the file open.
                using (new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.None)) { }
                return true;
            }
            catch (IOException) { return false; }           // 被别的进程独占 / 正在传输 / 杀毒实时扫描
            catch (UnauthorizedAccessException) { return false; }
            catch { return false; }
        }

        // —— 文件夹合法性 ——

        /// <summary>监视文件夹的问题种类。</summary>
        internal enum FolderProblem
        {
            None = 0,
            /// <summary>空白</summary>
            Empty,
            /// <summary>不存在</summary>
            Missing,
            /// <summary>程序自身目录</summary>
            InsideSelf,
            /// <summary>和另一条规则路径有包含关系 —— 重复路由会让同一个文件被吃两份</summary>
            Nested,
            /// <summary>太长：超过 240 个字符</summary>
            TooLong,
        }

        /// <summary>检查监视文件夹路径的合法性：空白 / 太长 / 不存在 / 指向程序自身目录 / 跟其它规则重叠。</summary>
        internal static FolderProblem CheckFolder(string folder, IEnumerable<WatchRule> others, string selfId)
        {
            // The checks run in a fixed order and the first failure is returned: Empty, TooLong,
            // Missing, InsideSelf, Nested.
            if (string.IsNullOrWhiteSpace(folder)) return FolderProblem.Empty;
            string p = folder.Trim().TrimEnd('\\', '/');
            // The length is measured after trimming spaces and trailing separators.
            if (p.Length > 240) return FolderProblem.TooLong;
            // Exceptions from the existence check, such as those from a malformed path, count as
            // Missing.
            try { if (!Directory.Exists(p)) return FolderProblem.Missing; }
            catch { return FolderProblem.Missing; }
            // 程序自身目录：监视它会把程序自己写的文件当新作业再吃一圈 → 死循环。
            string np = Normalize(p);
            string root = Normalize(AppPaths.Root ?? "");
            // A three-way test: the same folder as the program root, a folder inside the root, or
            // the root inside the folder, all compared case-insensitively.
            if (string.Equals(np, root, StringComparison.OrdinalIgnoreCase)
                || np.StartsWith(root + "\\", StringComparison.OrdinalIgnoreCase)
                || root.StartsWith(np + "\\", StringComparison.OrdinalIgnoreCase))
                return FolderProblem.InsideSelf;
            if (others != null)
                foreach (var r in others)
                {
                    // A rule skips itself by Id, so editing a rule does not flag its own stored
                    // path.
                    if (r == null || string.Equals(r.Id, selfId, StringComparison.Ordinal)) continue;
                    string o = Normalize((r.Folder ?? "").Trim());
                    if (o.Length == 0) continue;
                    // The appended backslash keeps siblings apart: "C:\Scan" against "C:\Scan2"
                    // passes, but "C:\Scan" against "C:\Scan\In" is Nested. Only the first
                    // conflicting rule is reported.
                    if (np.Equals(o, StringComparison.OrdinalIgnoreCase)
                        || np.StartsWith(o + "\\", StringComparison.OrdinalIgnoreCase)
                        || o.StartsWith(np + "\\", StringComparison.OrdinalIgnoreCase))
                        return FolderProblem.Nested;
                }
            return FolderProblem.None;
        }

        /// <summary>问题种类 → 界面文字的资源键。</summary>
        internal static string ProblemKey(FolderProblem p)
        {
            switch (p)
            {
                case FolderProblem.Empty: return "s.WatchErrEmpty";
                case FolderProblem.Missing: return "s.WatchErrMissing";
                case FolderProblem.InsideSelf: return "s.WatchErrSelfDir";
                case FolderProblem.Nested: return "s.WatchErrNested";
                case FolderProblem.TooLong: return "s.WatchErrTooLong";
                // None and any unlisted value map to an empty key.
                default: return "";
            }
        }

        /// <summary>
        /// Forward slashes become backslashes after trimming, so "C:/Scan/" and "C:\Scan" compare
        /// equal.
        /// </summary>
        private static string Normalize(string p) =>
            (p ?? "").Trim().TrimEnd('\\', '/').Replace('/', '\\');

        /// <summary>模板 → 每文件例外兼套（监视规则复用模板的全部打印参数）。</summary>
        internal static PerFileOverride TemplateToOverride(PrintOptions t)
        {
            // No template means no override.
            if (t == null) return null;
            // The paper display name falls back to the Paper value's text, and a blank paper
            // source becomes null. Scale takes EffectiveScale, while ScalePercent is copied as
            // stored.
            return new PerFileOverride
            {
                Duplex = t.Duplex,
                Color = t.Color,
                Paper = t.Paper,
                PaperDisplayName = string.IsNullOrWhiteSpace(t.PaperDisplayName) ? t.Paper.ToString() : t.PaperDisplayName,
                Orientation = t.Orientation,
                Scale = t.EffectiveScale,
                ScalePercent = t.ScalePercent,
                PagesPerSheet = t.PagesPerSheet,
                Booklet = t.Booklet,
                PageParity = t.PageParity,
                PaperSourceOverride = string.IsNullOrWhiteSpace(t.PaperSourceName) ? null : t.PaperSourceName,
            };
        }

        /// <summary>路径做键时的规范化：只去首尾空白；大小写由比较处用 StringComparison.OrdinalIgnoreCase 处理。</summary>
        internal static string Key(string path) => (path ?? "").Trim();

        /// <summary>操作人能识别的规则名 —— 先用 Display，仍为空则退回「未命名」文案。</summary>
        internal static string DisplayNameOf(WatchRule r)
        {
            if (r == null) return "";
            var name = r.Display;
            // Example: a blank Name with folder "D:\In\" shows "In"; when both yield nothing, the
            // unnamed text is used.
            if (!string.IsNullOrWhiteSpace(name)) return name;
            return L("s.WatchUnnamed");
        }

        internal static string L(string key)
        {
            // When no Application is running, the key is missing, or the resource is not a string,
            // the key itself is returned.
            try { return System.Windows.Application.Current?.TryFindResource(key) as string ?? key; }
            catch { return key; }
        }
    }
}
