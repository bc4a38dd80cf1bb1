/*
 * Collects the newest non-empty .log and .txt files from a log directory, zips them under a 10 MB
 * cap, and posts the zip to a backend endpoint. Build lists and sorts the files newest first,
 * trims them by raw size, then calls ZipFiles repeatedly, dropping the oldest file whenever the
 * archive is too big. UploadAsync sends the bytes as multipart form data and reads a key from the
 * JSON reply through ExtractString. The two override delegates let tests replace the directory
 * lookup and the HTTP call, and ResolveDirectory yields the path Build expects.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading.Tasks;

namespace BatchPrintCN
{
    /// <summary>「发送后台日志」收集兜底通道：把最近的日志打成 zip 并上传到后端。
    ///
    /// 抽出 <c>LogPackager</c> 让打包/上传逻辑脱离 UI handler，便于测试。
    /// </summary>
    internal static class LogPackager
    {
        /// <summary>打包后压缩包大小硬上限：10 MB。客户端本地先把压缩包缩到这个上限里再上传。</summary>
        public const int MaxBytes = 10 * 1024 * 1024;

        /// <summary>后端上传端点相对基址路径。</summary>
        public const string UploadPath = "/api/feedback-logs";

        /// <summary>测试注入：替换上传 HTTP 调用。默认 null 走真实 HttpClient。</summary>
        internal static Func<byte[], string> UploadOverride;

        /// <summary>测试注入：强制日志目录。默认 null 使用 FileLogger.LogDirectory。</summary>
        internal static Func<string> DirectoryOverride;

        private static HttpClient _http;
        /// <summary>
        /// Created on the first real upload and reused afterwards; the 20-second timeout covers
        /// each post.
        /// </summary>
        private static HttpClient Http => _http ??= new HttpClient
        {
            Timeout = TimeSpan.FromSeconds(20)
        };

        /// <summary>收集要打包的日志目录。优先 DirectoryOverride（测试），其次
        /// FileLogger.LogDirectory（生产）。空字符串表示没有可打包的目录。</summary>
        internal static string ResolveDirectory()
        {
            // The ?? binds tighter than ?:, so the empty-string fallback applies only to
            // FileLogger; a DirectoryOverride that returns null passes null on, which Build treats
            // as missing.
            return DirectoryOverride != null ? DirectoryOverride() : FileLogger.LogDirectory ?? "";
        }

        /// <summary>打包结果。Zip 是 zip 字节数组；FileCount 是被收录的文件数；
        /// Reason 是失败原因。</summary>
        public sealed class Package
        {
            public byte[] Zip;
            public int FileCount;
            /// <summary>压缩包实际字节数（Zip.Length 的副本）。</summary>
            public long Size;
            public string Reason;
            /// <summary>
            /// Only the zip bytes decide success; Reason is filled in just on the failure paths.
            /// </summary>
            public bool Ok => Zip != null && Zip.Length > 0;
        }

        /// <summary>按时间倒序打包最近的日志文件。压缩后大小超过 <see cref="MaxBytes"/> 上限时
        /// 从最老的开始丢弃。每个文件单独一个 zip entry。
        /// 没有任何可打包文件时返回 Package{ Ok=false, Reason="..." }。</summary>
        public static Package Build(string dir)
        {
            var pkg = new Package();
            try
            {
                if (string.IsNullOrWhiteSpace(dir) || !Directory.Exists(dir))
                    { pkg.Reason = "日志目录不存在"; return pkg; }

                // 只打包 .log / .txt，跳过零字节的文件。
                var entries = Directory.GetFiles(dir)
                    .Where(f => { var e = Path.GetExtension(f).ToLowerInvariant();
                                return e == ".log" || e == ".txt"; })
                    .Select(f => new FileInfo(f))
                    .Where(fi => fi.Length > 0)
                    .OrderByDescending(fi => fi.LastWriteTimeUtc)
                    .ToList();
                if (entries.Count == 0)
                    { pkg.Reason = "日志目录没有可打包的日志文件"; return pkg; }

                // 全部加起来可能就超上限，先粗放丢最老的，压到 20MB 附近
                var included = new List<FileInfo>(entries);
                // The list is newest first, so removing the last item drops the oldest, and at
                // least one file always stays. Example: 15, 8 and 4 MB files sum to 27 MB, so
                // dropping 4 gives 23 and dropping 8 gives 15, which stops the loop.
                while (included.Count > 1 && included.Sum(fi => fi.Length) > 20 * 1024 * 1024L)
                    included.RemoveAt(included.Count - 1); // 先丢最老的

                // 压缩循环：试一次 zip，超 MaxBytes 就丢最老一个再试。
                for (int attempt = 0; attempt < included.Count + 1; attempt++)
                {
                    var zip = ZipFiles(included);
                    // A null zip from a read or compression error is handled like an oversize one,
                    // so it also costs the oldest file.
                    if (zip != null && zip.Length <= MaxBytes)
                    {
                        pkg.Zip = zip;
                        pkg.FileCount = included.Count;
                        pkg.Size = zip.Length;
                        return pkg;
                    }
                    if (included.Count <= 1)
                    {
                        // entries is never empty here, so the message depends only on whether one
                        // file is left.
                        pkg.Reason = included.Count == 1 && entries.Count >= 1
                            ? "最新单个日志就超过 10MB 上限"
                            : "日志打包后超过 10MB 上限";
                        return pkg;
                    }
                    // Drops the oldest remaining file before the next compression attempt.
                    included.RemoveAt(included.Count - 1);
                }
                pkg.Reason = "日志打包未能压进 10MB 上限";
                return pkg;
            }
            catch (Exception ex)
            {
                // Errors from listing or reading file metadata become a Reason instead of
                // escaping, and Zip stays null.
                pkg.Reason = "打包异常：" + ex.Message;
                return pkg;
            }
        }

        private static byte[] ZipFiles(List<FileInfo> files)
        {
            try
            {
                using var ms = new MemoryStream();
                // leaveOpen keeps ms usable after the archive is disposed, and disposal must come
                // before ToArray because that is when the zip's central directory is written.
                using (var archive = new ZipArchive(ms, ZipArchiveMode.Create, leaveOpen: true))
                {
                    foreach (var fi in files)
                    {
                        var entry = archive.CreateEntry(fi.Name, CompressionLevel.Optimal);
                        using var dst = entry.Open();
                        using var src = fi.OpenRead();
                        src.CopyTo(dst);
                    }
                }
                return ms.ToArray();
            }
            catch
            {
                // Any failure, such as a locked log file, yields null so that Build can shrink the
                // file set and retry.
                return null;
            }
        }

        /// <summary>multipart POST 到后端，返回后端给出的 key。网络/协议失败抛
        /// IOException。测试通过 <see cref="UploadOverride"/> 替换。</summary>
        public static async Task<string> UploadAsync(byte[] zip, string appVersion)
        {
            // The test hook receives only the bytes; appVersion is not passed to it.
            if (UploadOverride != null) return UploadOverride(zip);
            using var form = new MultipartFormDataContent();
            var fileContent = new ByteArrayContent(zip);
            fileContent.Headers.ContentType = new MediaTypeHeaderValue("application/zip");
            form.Add(fileContent, "logpkg", "logs.zip");
            form.Add(new StringContent(appVersion ?? ""), "app_version");
            var url = AboutLinks.HomeUrl.TrimEnd('/') + UploadPath;
            var resp = await Http.PostAsync(url, form).ConfigureAwait(false);
            var body = await resp.Content.ReadAsStringAsync().ConfigureAwait(false);
            // A non-success status surfaces as an IOException that carries only the numeric code.
            if (!resp.IsSuccessStatusCode)
                throw new IOException($"HTTP {(int)resp.StatusCode}");
            // 简易 JSON 解析：手工 scan 两个字段。
            var key = ExtractString(body, "key");
            // Success needs the exact text "ok":true with no space after the colon, plus a
            // non-blank key.
            if (body.IndexOf("\"ok\":true", StringComparison.Ordinal) < 0 ||
                string.IsNullOrWhiteSpace(key))
                throw new IOException("响应缺少 key");
            return key;
        }

        /// <summary>从 JSON 字符串里取一个顶层字符串字段的值。错误格式返回 null。</summary>
        internal static string ExtractString(string json, string field)
        {
            if (string.IsNullOrEmpty(json)) return null;
            var key = "\"" + field + "\"";
            var i = json.IndexOf(key, StringComparison.Ordinal);
            if (i < 0) return null;
            // The first occurrence of the quoted name is matched wherever it appears, and the
            // value ends at the next quote. For {"ok":true,"key":"abc"}, the name starts at 11,
            // the colon is at 16 and the quotes are at 17 and 21, which gives abc.
            var colon = json.IndexOf(':', i + key.Length);
            var open = json.IndexOf('"', colon + 1);
            var close = json.IndexOf('"', open + 1);
            if (open < 0 || close < 0) return null;
            return json.Substring(open + 1, close - open - 1);
        }
    }
}
