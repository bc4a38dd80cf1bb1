/*
 * Downloads an update package named by an UpdateChecker.Entry into the temp folder and reports how
 * it went as an Outcome rather than by throwing. RunAsync first checks the address against
 * UpdateChecker's allow rule, then derives a fixed destination from the entry's version and URL
 * with TempPathFor. It streams the body through FetchAsync, or through FetchOverride when that is
 * set, and deletes the destination on any failure. Progress objects carry byte counts that
 * PercentOf turns into a percentage. A single lazily created HttpClient is shared by every
 * download.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace BatchPrintCN
{
    /// <summary>
    /// 应用内更新的下载：只下 UpdateChecker 放行的地址，落到 %TEMP%\PrintPile-update-&lt;版本&gt;.&lt;exe|zip&gt;，
    /// 带进度；失败或取消时删掉半截文件。下载超时 8 分钟（清单检查的 10 秒另算）。
    /// </summary>
    public static class UpdateDownloader
    {
        private static readonly TimeSpan DownloadTimeout = TimeSpan.FromMinutes(8);

        /// <summary>
        /// A new instance is created for each chunk reported, so a receiver can keep one without it
        /// changing under it later.
        /// </summary>
        public sealed class Progress
        {
            public long Received;
            /// <summary>总字节数；服务器没给长度时为 -1。</summary>
            public long Total;
        }

        /// <summary>
        /// When Ok is false, Path stays null and Fail and Error describe the cause; Success leaves
        /// Fail at its default value.
        /// </summary>
        public sealed class Outcome
        {
            public bool Ok;
            public string Path;
            public UpdateChecker.FailKind Fail;
            public string Error;

            public static Outcome Success(string path) => new Outcome { Ok = true, Path = path };
            public static Outcome Failed(UpdateChecker.FailKind kind, string error) => new Outcome { Fail = kind, Error = error };
        }

        /// <summary>测试挂点：(地址, 进度, 取消) → 结果；设置后不发真实请求（结果里的路径不采用）。</summary>
        internal static Func<string, IProgress<Progress>, CancellationToken, Task<Outcome>> FetchOverride;

        private static HttpClient _http;
        /// <summary>
        /// Created on first use and then kept for the process, so every download shares one client
        /// and its eight-minute timeout.
        /// </summary>
        private static HttpClient Http => _http ??= new HttpClient { Timeout = DownloadTimeout };

        public static bool UrlAllowed(string url) => UpdateChecker.IsAllowedUrl(url);

        /// <summary>清单里的版本只取开头的数字段（最多四段），取不到为 "unknown"，挡住路径穿越。</summary>
        public static string SafeVersion(string version)
        {
            var m = Regex.Match(version ?? "", @"^\s*[vV]?(\d+(?:\.\d+){0,3})");
            return m.Success ? m.Groups[1].Value : "unknown";
        }

        /// <summary>临时文件路径；扩展名看 URL 路径的结尾（查询串不算）：.zip 为便携包，其余按安装程序 .exe。</summary>
        public static string TempPathFor(UpdateChecker.Entry entry)
        {
            string ext = ".exe";
            if (Uri.TryCreate(entry.Url, UriKind.Absolute, out Uri u)
                && u.AbsolutePath.EndsWith(".zip", StringComparison.OrdinalIgnoreCase)) ext = ".zip";
            return System.IO.Path.Combine(System.IO.Path.GetTempPath(),
                "PrintPile-update-" + SafeVersion(entry.Version) + ext);
        }

        public static bool TempExists(UpdateChecker.Entry entry) => File.Exists(TempPathFor(entry));

        /// <summary>百分比 0–100；总量未知（≤0）为 0。</summary>
        public static double PercentOf(long received, long total)
            => total <= 0 ? 0.0 : Math.Min(100.0, received * 100.0 / total);

        /// <summary>
        /// 下载条目的文件。成功时 Path = 本次的临时文件路径；不抛：拒下、失败、取消都回 Ok=false 的结果。
        /// </summary>
        public static async Task<Outcome> RunAsync(UpdateChecker.Entry entry, IProgress<Progress> progress, CancellationToken ct)
        {
            // The rejection is returned as a Network failure, so a caller can't tell it apart from
            // a connection error by Fail alone.
            if (!UrlAllowed(entry.Url))
            {
                FileLogger.Write("更新下载：地址不在放行范围，拒绝下载");
                return Outcome.Failed(UpdateChecker.FailKind.Network, "url not allowed");
            }
            string dest = TempPathFor(entry);
            try
            {
                var fetch = FetchOverride;
                var r = fetch != null
                    ? await fetch(entry.Url, progress, ct).ConfigureAwait(false)
                    : await FetchAsync(entry.Url, dest, progress, ct).ConfigureAwait(false);
                // When FetchOverride is set, its returned Path is ignored and dest is reported
                // instead, so the result always points at the computed temp path.
                if (r.Ok) return Outcome.Success(dest);
                // Removes any partial file left by a failed or cancelled fetch, and also any older
                // file with the same name.
                TryDelete(dest);
                return r;
            }
            catch (Exception ex)
            {
                TryDelete(dest);
                FileLogger.Write("更新下载失败：" + ex.Message);
                // Cancellation surfaces here as an exception, so it is logged, the file is deleted
                // and the result is classified like any other error.
                return Outcome.Failed(UpdateChecker.Classify(ex), ex.Message);
            }
        }

        private static async Task<Outcome> FetchAsync(string url, string dest, IProgress<Progress> progress, CancellationToken ct)
        {
            // ResponseHeadersRead returns once headers arrive, so the body is streamed to disk in
            // chunks and not buffered whole in memory.
            using (var resp = await Http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false))
            {
                // A non-success status throws here, before the destination file is created;
                // RunAsync catches it.
                resp.EnsureSuccessStatusCode();
                long total = resp.Content.Headers.ContentLength ?? -1;
                // File.Create truncates an existing file at dest, so a leftover from an earlier
                // attempt is overwritten.
                using (var src = await resp.Content.ReadAsStreamAsync(ct).ConfigureAwait(false))
                using (var dst = File.Create(dest))
                {
                    var buf = new byte[81920];
                    long got = 0;
                    int n;
                    while ((n = await src.ReadAsync(buf, 0, buf.Length, ct).ConfigureAwait(false)) > 0)
                    {
                        await dst.WriteAsync(buf, 0, n, ct).ConfigureAwait(false);
                        got += n;
                        // Total stays -1 for every report when Content-Length is missing, and
                        // PercentOf then shows 0.
                        progress?.Report(new Progress { Received = got, Total = total });
                    }
                }
            }
            FileLogger.Write("更新下载完成：" + dest);
            return Outcome.Success(dest);
        }

        private static void TryDelete(string path)
        {
            // Errors are swallowed on purpose, so cleanup never replaces the original failure
            // result.
            try { if (File.Exists(path)) File.Delete(path); } catch { }
        }
    }
}
