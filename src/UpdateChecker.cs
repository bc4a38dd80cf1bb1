/*
 * Checks for a newer release by fetching a JSON manifest whose path depends on the build flavor
 * read from assembly metadata, trying a primary host and then a backup. The fetched text goes
 * through ProcessManifest, which separates unrecognized manifests from well-formed ones.
 * NewestUsable then parses the entries and keeps active ones with a parseable version above the
 * current one and a link that passes IsAllowedUrl, picking the highest. Outcomes come back as a
 * Result holding the chosen entry or failure details. OpenDownload re-checks the link before
 * handing it to the shell.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Text.Json;
using System.Threading.Tasks;

namespace BatchPrintCN
{
    /// <summary>
    /// 手动检查更新 + 免费/商业版清单分流。
    ///   - 免费版读 /updates/manifest.json，商业版读 /updates/manifest-commercial.json。
    ///   - 安全：下载链接仅放行 http(s) 且主机在更新域名或 gitee.com（含子域）内；链接交给默认浏览器打开，不自动下载。
    /// </summary>
    public static class UpdateChecker
    {
        public static readonly string ApiBase = "https://update-site.example";

        /// <summary>旧版《批印通》硬编码的 API 基址，仍作为下载链接白名单保留。</summary>
        public const string LegacyApiBase = "https://legacy-update-api.example";

        /// <summary>免费版 / 商业版。缺省免费版，仅带 ProductFlavor=commercial 的 exe 走商业版。</summary>
        static string _flavor;
        /// <summary>
        /// Computed once and cached in _flavor. The first ProductFlavor metadata key wins, its
        /// value is compared case-insensitively, and anything other than commercial yields free.
        /// </summary>
        public static string ProductFlavor
        {
            get
            {
                if (_flavor == null)
                {
                    _flavor = "free";
                    foreach (var m in typeof(UpdateChecker).Assembly.GetCustomAttributes(false)
                                        .OfType<AssemblyMetadataAttribute>())
                        if (m.Key == "ProductFlavor")
                        { _flavor = string.Equals(m.Value, "commercial", StringComparison.OrdinalIgnoreCase) ? "commercial" : "free"; break; }
                }
                return _flavor;
            }
        }

        /// <summary>按版本取清单路径：免费版读 manifest.json，商业版读 manifest-commercial.json。</summary>
        public static string ManifestPath => ProductFlavor == "commercial"
            ? "/updates/manifest-commercial.json"
            : "/updates/manifest.json";

        public const int TimeoutSeconds = 10;
        static readonly TimeSpan TimeoutSpan = TimeSpan.FromSeconds(TimeoutSeconds);

        /// <summary>测试挂点：internal，仅 InternalsVisibleTo 的测试程序集可见。
        /// 设置后 CheckAsync 不发真实网络请求，直接用返回值作为清单；主程序运行时永远为 null。</summary>
        internal static Func<string, Task<string>> FetchOverride;

        static HttpClient _http;
        /// <summary>
        /// One client is created on first use and shared by all checks. Its 10-second timeout
        /// surfaces as TaskCanceledException, which Classify maps to Timeout.
        /// </summary>
        static HttpClient Http => _http ?? (_http = new HttpClient { Timeout = TimeoutSpan });

        /// <summary>清单地址（自动按版本取 manifest.json / manifest-commercial.json）。</summary>
        public static string ManifestUrl() => ApiBase.TrimEnd('/') + ManifestPath;

        /// <summary>清单地址候选顺序：主地址在前，www 备用地址在后（去重）。</summary>
        public static string[] ManifestCandidateUrls()
        {
            var p = ManifestPath;
            var seen = new List<string>(2);
            foreach (var b in new[] { ApiBase, "https://www.update-site.example" })
            {
                var u = b.TrimEnd('/') + p;
                // If ApiBase equals the backup base, the list shrinks to one URL, and CheckAsync's
                // number of attempts follows the list length.
                if (!seen.Contains(u)) seen.Add(u);
            }
            return seen.ToArray();
        }

        /// <summary>
        /// One manifest item. Its string fields stay null when a key is missing or is not a JSON
        /// string.
        /// </summary>
        public sealed class Entry
        {
            public string Version;
            public string Date;
            public string Url;
            public string Notes;
            public bool Active;
        }

        /// <summary>
        /// 解析清单 JSON。整体容错：根节点不是对象 / 缺 versions / 数组里混进非预期结构，
        /// 都不抛出，只返回合法的条目。
        /// </summary>
        public static List<Entry> Parse(string json)
        {
            var list = new List<Entry>();
            if (string.IsNullOrWhiteSpace(json)) return list;
            try
            {
                using (JsonDocument doc = JsonDocument.Parse(json))
                {
                    JsonElement root = doc.RootElement;
                    JsonElement versions;
                    // A non-object root, a missing versions key or a non-array versions value
                    // gives an empty list, which NewestUsable reads as no update.
                    if (root.ValueKind != JsonValueKind.Object ||
                        !root.TryGetProperty("versions", out versions) ||
                        versions.ValueKind != JsonValueKind.Array) return list;
                    foreach (JsonElement o in versions.EnumerateArray())
                    {
                        // Non-object array items are skipped rather than ending the parse.
                        if (o.ValueKind != JsonValueKind.Object) continue;
                        var e = new Entry
                        {
                            Version = Str(o, "version"),
                            Date = Str(o, "date"),
                            Url = Str(o, "url"),
                            Notes = Str(o, "notes")
                        };
                        JsonElement a;
                        // active accepts true or a non-zero integer, while false, strings, null or
                        // a missing key leave it false. A number that doesn't fit Int32 makes
                        // GetInt32 throw, which ends the loop through the catch below, and the
                        // entries gathered so far are returned.
                        if (o.TryGetProperty("active", out a))
                            e.Active = a.ValueKind == JsonValueKind.True ||
                                       (a.ValueKind == JsonValueKind.Number && a.GetInt32() != 0);
                        list.Add(e);
                    }
                }
            }
            catch (Exception ex) { FileLogger.Write("UpdateChecker.Parse 失败：" + ex.Message); }
            return list;
        }

        static string Str(JsonElement o, string name)
        {
            JsonElement v;
            return o.TryGetProperty(name, out v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;
        }

        /// <summary>安全口径：http(s)，且主机为 gitee.com、更新域名或旧版 API 域名（均含子域）。
        /// 形如「允许的域名.其它域名」的主机不放行，ftp:// 等其它协议一律不放行。</summary>
        public static bool IsAllowedUrl(string url)
        {
            Uri u;
            // Relative URLs and blank strings are rejected before any host check.
            if (string.IsNullOrWhiteSpace(url) || !Uri.TryCreate(url, UriKind.Absolute, out u)) return false;
            if (u.Scheme != Uri.UriSchemeHttp && u.Scheme != Uri.UriSchemeHttps) return false;
            string host = u.Host.ToLowerInvariant();
            // Hosts are compared lower-cased, so letter case in the URL doesn't change the result.
            if (host == "gitee.com" || host.EndsWith(".gitee.com", StringComparison.Ordinal)) return true;
            return InDomain(host, ApiBase) || InDomain(host, "https://www.update-site.example") || InDomain(host, LegacyApiBase);
        }

        static bool InDomain(string host, string baseUrl)
        {
            Uri b;
            if (!Uri.TryCreate(baseUrl, UriKind.Absolute, out b)) return false;
            string bh = b.Host.ToLowerInvariant();
            // The dot in the suffix test matters. For a base host h, both h and cdn.h pass, but xh
            // (no dot) and h.other fail.
            return host == bh || host.EndsWith("." + bh, StringComparison.Ordinal);
        }

        /// <summary>
        /// 判定“清单结构无法识别”——空内容、JSON 非法、根节点不是对象、versions 数组缺失或类型不对。
        /// 区别于“已是最新版”：这里属于未知态，由调用方单独提示；其它情况返回 false。</summary>
        internal static bool MalformedManifest(string json)
        {
            // Unlike Parse, this looks only at the root and the versions array itself, so bad
            // items inside versions still count as well-formed.
            if (string.IsNullOrWhiteSpace(json)) return true;
            try
            {
                using (JsonDocument doc = JsonDocument.Parse(json))
                {
                    var root = doc.RootElement;
                    if (root.ValueKind != JsonValueKind.Object) return true;
                    JsonElement versions;
                    if (!root.TryGetProperty("versions", out versions)) return true;
                    if (versions.ValueKind != JsonValueKind.Array) return true;
                }
                return false;
            }
            catch (JsonException) { return true; }
        }

        /// <summary>
        /// 网络失败分类：取消类异常（HttpClient 超时抛 TaskCanceledException）记为超时，其余记为网络错误。
        /// </summary>
        internal static FailKind Classify(Exception ex)
        {
            // TaskCanceledException derives from OperationCanceledException, so the second test
            // also covers any other cancellation.
            if (ex is TaskCanceledException || ex is OperationCanceledException) return FailKind.Timeout;
            return FailKind.Network;
        }

        public enum FailKind { None, Timeout, Network }

        public enum Outcome { UpToDate, Found, Failed }

        public sealed class Result
        {
            public Outcome Outcome;
            public Entry Latest;
            public string Error;
            public FailKind Fail;
            /// <summary>清单结构无法识别 → 用户可见的提示，与“已是最新版”文案区别开。</summary>
            public bool Unrecognized;
            /// <summary>
            /// The private constructor means instances come only from the factories below. Latest
            /// is set only by Found, and Fail is set only by Failed.
            /// </summary>
            Result(Outcome o, Entry e, string err, FailKind k, bool unrec) { Outcome = o; Latest = e; Error = err; Fail = k; Unrecognized = unrec; }
            public static Result UpToDate() => new Result(Outcome.UpToDate, null, null, FailKind.None, false);
            /// <summary>
            /// Reports UpToDate but sets Unrecognized and puts the manifest snippet in Error.
            /// Callers must check Unrecognized before showing the up-to-date message.
            /// </summary>
            public static Result UpToDateUnrecognized(string detail) => new Result(Outcome.UpToDate, null, detail, FailKind.None, true);
            public static Result Found(Entry e) => new Result(Outcome.Found, e, null, FailKind.None, false);
            public static Result Failed(FailKind kind, string err) => new Result(Outcome.Failed, null, err, kind, false);
        }
        /// <summary>
        /// 正式版版本号解析：去掉首尾空白和前缀 v/V 后按 X.Y.Z 解析；带横线的预发布串（如 6.2.0-preview.1）解析失败。
        /// </summary>
        public static bool TryVersion(string s, out Version v)
        {
            v = null;
            if (string.IsNullOrWhiteSpace(s)) return false;
            // TrimStart strips every leading v or V, so "vV6.2.0" parses. Version.TryParse also
            // accepts two or four numeric parts, such as 6.2.
            return Version.TryParse(s.Trim().TrimStart('v', 'V'), out v);
        }

        /// <summary>预发布解析口径：取横线前的数值段解析（6.2.0-preview.1 → 6.2.0）；
        /// 没有横线或横线在开头时返回 false。</summary>
        public static bool TryPrereleaseVersion(string s, out Version v)
        {
            v = null;
            if (string.IsNullOrWhiteSpace(s)) return false;
            var val = s.Trim().TrimStart('v', 'V');
            int dash = val.IndexOf('-');
            if (dash <= 0) return false;          // 仅在仍有预发布尾缀时启用，正式版严格按 TryVersion
            // Example: "v6.2.0-preview.1" becomes "6.2.0-preview.1" with the dash at index 5, so
            // "6.2.0" is parsed. Likewise "6.2-rc" gives 6.2.
            return Version.TryParse(val.Substring(0, dash), out v);
        }

        /// <summary>版本解析总入口：
        ///   先尝试正式版 TryVersion；
        ///   测试版通道再兜底横线前的预发布数值段（6.2.0-preview.1 → 6.2.0）。</summary>
        public static bool TryVersionOf(string s, bool previewChannel, out Version v)
        {
            if (TryVersion(s, out v)) return true;
            // A prerelease thus compares equal to its release number. 6.2.0-preview.1 and 6.2.0
            // both become 6.2.0, so with current 6.2.0 neither counts as newer.
            if (previewChannel && TryPrereleaseVersion(s, out Version pv)) { v = pv; return true; }
            v = null; return false;
        }

        /// <summary>挑选可用更新：条目必须 Active、版本严格大于当前（current 为 null 时不比较）、且下载地址通过安全口径，
        /// 在其中取版本最高的一条。previewChannel = true 时预发布版本号按横线前数值段参与比较。</summary>
        public static Entry NewestUsable(string json, Version current) => NewestUsable(json, current, false);

        public static Entry NewestUsable(string json, Version current, bool previewChannel)
        {
            Entry best = null;
            Version bestV = null;
            foreach (var e in Parse(json))
            {
                Version v;
                // Versions compare component by component, and a missing component ranks lower, so
                // 6.2 is less than 6.2.0.
                if (!e.Active || !TryVersionOf(e.Version, previewChannel, out v) || !IsAllowedUrl(e.Url)) continue;
                if (current != null && v <= current) continue;
                // Strict greater-than keeps the first of equal versions. Example: with current
                // 6.1.0, an active 6.2.0, an inactive 6.3.0 and an active 6.2.5 on a disallowed
                // host, the 6.2.0 entry is returned.
                if (bestV == null || v > bestV) { best = e; bestV = v; }
            }
            return best;
        }

        public static Task<Result> CheckAsync(Version current) { return CheckAsync(current, false); }

        /// <summary>检查更新（支持测试版分支）。
        /// 按 ManifestCandidateUrls 顺序拉取清单，首个成功即解析并返回；全部失败时返回首个错误。</summary>
        public static async Task<Result> CheckAsync(Version current, bool previewChannel)
        {
            var candidates = ManifestCandidateUrls();
            // 首请求成功就退出；不成功就继续尝试备用；i 单调递增到 candidates.Length。
            Exception firstError = null;
            FailKind firstKind = FailKind.Network;

            // With two candidates the attempts go primary, backup, then backup again, because
            // Math.Min clamps the last index.
            for (int i = 0; i <= candidates.Length; i++)
            {
                string url = candidates[Math.Min(i, candidates.Length - 1)];
                string json;
                try
                {
                    var fetch = FetchOverride;
                    json = fetch != null ? await fetch(url).ConfigureAwait(false)
                                                : await Http.GetStringAsync(url).ConfigureAwait(false);
                }
                catch (Exception ex)
                {
                    FileLogger.Write($"检查更新请求失败（第 {i + 1} 次尝试，{SafeHost(url)}）：{ex.Message}");
                    // Only the first failure is kept for the result. A timeout on the primary host
                    // is reported even if the backup then fails differently.
                    if (firstError == null) { firstError = ex; firstKind = Classify(ex); }
                    continue;
                }
                // Any fetched body ends the loop here, even one that ProcessManifest then reports
                // as unrecognized. The backup is tried only after a request error.
                return ProcessManifest(json, current, previewChannel);
            }
            // 所有 candidate 都失败 → 回首请求的错误（即主路径错）
            return Result.Failed(firstKind, firstError?.Message);
        }

        static Result ProcessManifest(string json, Version current, bool previewChannel)
        {
            // 兜底：清单返回了内容但结构无法识别时，不笼统当成“已是最新版”，
            // 而是带上 Unrecognized 标记和正文前 200 个字符，让用户看到真实状态并能主动反馈。
            if (MalformedManifest(json))
            {
                FileLogger.Write("检查更新：清单结构无法识别（正文长度 " + (json == null ? -1 : json.Length) + "），已按\"已是最新版\"口径处理");
                // A null body reaches this branch too, because MalformedManifest treats blank text
                // as malformed. In that case the detail is a fixed placeholder instead of a
                // snippet.
                return Result.UpToDateUnrecognized(json == null ? "(空响应)" : json.Substring(0, Math.Min(json.Length, 200)));
            }
            try
            {
                var newest = NewestUsable(json, current, previewChannel);
                return newest == null ? Result.UpToDate() : Result.Found(newest);
            }
            catch (Exception ex)
            {
                FileLogger.Write("检查更新解析失败：" + ex.Message);
                return Result.Failed(Classify(ex), ex.Message);
            }
        }

        static string SafeHost(string url)
        {
            Uri u;
            // Only the host goes into the log, which keeps paths and query strings out of it.
            return Uri.TryCreate(url, UriKind.Absolute, out u) ? u.Host : "(无效地址)";
        }

        /// <summary>
        /// 交给默认浏览器打开更新清单里的下载页。
        /// 只放行 IsAllowedUrl 的 http(s) 链接，file:// 等其它类型一律拒绝。
        /// </summary>
        public static bool OpenDownload(Entry e)
        {
            // Checking again here means an entry built anywhere, not only by NewestUsable, still
            // can't open a host or scheme outside the allowed set.
            if (e == null || !IsAllowedUrl(e.Url)) return false;
            try
            {
                // UseShellExecute is needed for a URL to open in the default browser. Without it
                // Process.Start would try to run the URL as an executable.
                Process.Start(new ProcessStartInfo(e.Url) { UseShellExecute = true });
                FileLogger.Write("检查更新：已打开下载页 " + e.Url);
                return true;
            }
            catch (Exception ex)
            {
                FileLogger.Write("检查更新：打开下载页失败：" + ex.Message);
                return false;
            }
        }
    }
}
