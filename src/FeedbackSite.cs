using System;

namespace BatchPrintCN
{
    /// <summary>
    /// 「帮助改进」：用默认浏览器打开官网反馈页（带来源与版本），把日志目录复制到剪贴板方便用户附上；
    /// 勾了自动附日志时先把日志打包上传，拿到的 key 追加到地址上（上传失败则照旧只给地址）。
    /// </summary>
    public static class FeedbackSite
    {
        /// <summary>官网反馈页（由 AboutLinks 的主站基址派生）。</summary>
        public const string UrlBase = AboutLinks.SiteBase + "/feedback.html";

        /// <summary>测试挂点：取代打开浏览器；返回是否打开了。</summary>
        internal static Func<string, bool> OpenOverride;

        /// <summary>一次跳转的结果（关于页据此写状态行）。</summary>
        public sealed class Jump
        {
            public string Url;
            public bool BrowserLaunched;
            public bool LogPathCopied;
            public string LogDirectory;
            /// <summary>复制日志目录失败的原因。</summary>
            public string Error;
            public bool AutoLogAttempted;
            public string LogPackageKey;
            public string UploadError;
        }

        /// <summary>反馈页地址：基址 + ?from=app&amp;v=当前版本。</summary>
        public static string Url() => UrlBase + "?from=app&v=" + Uri.EscapeDataString(AppVersion.Full);

        public static Jump Open(bool attachLogs)
        {
            var j = new Jump { Url = Url(), LogDirectory = AboutLinks.LogDirectory };
            if (attachLogs)
            {
                j.AutoLogAttempted = true;
                var pkg = LogPackager.Build(LogPackager.ResolveDirectory());
                if (!pkg.Ok) j.UploadError = pkg.Reason;
                else
                {
                    try
                    {
                        // UploadAsync continues off the UI thread, so waiting here cannot deadlock.
                        j.LogPackageKey = LogPackager.UploadAsync(pkg.Zip, AppVersion.Full).GetAwaiter().GetResult();
                        j.Url += "&logpkg=" + Uri.EscapeDataString(j.LogPackageKey);
                        FileLogger.Write("反馈：日志包已上传（" + pkg.FileCount + " 个文件，" + pkg.Size + " 字节）");
                    }
                    catch (Exception ex)
                    {
                        j.UploadError = ex.Message;
                        FileLogger.Write("反馈：日志包上传失败：" + ex.Message);
                    }
                }
            }
            // With the package uploaded there is nothing for the user to attach by hand.
            if (j.LogPackageKey == null)
            {
                try { CopyText(j.LogDirectory); j.LogPathCopied = true; }
                catch (Exception ex) { j.Error = ex.Message; }
            }
            var over = OpenOverride;
            j.BrowserLaunched = over != null ? over(j.Url) : AboutLinks.OpenUrl(j.Url).Ok;
            return j;
        }

        // A method of its own: where WPF is missing the call fails here and Open goes on.
        private static void CopyText(string text) => System.Windows.Clipboard.SetText(text);
    }
}
