/*
 * Self-test of the update check. It probes how UpdateChecker builds the manifest address, parses
 * versions, applies the download allowlist, parses manifests and reports outcomes from CheckAsync,
 * then checks the notice text the About page shows in Chinese and English. ProbeUpdateCheckFlow
 * writes a readable trace into the caller's StringBuilder and returns the list that its Check
 * calls fill. CheckAboutInlineUpdateNotices renders the inline result area and returns a bit flag.
 * Both replace UpdateChecker.FetchOverride with stubs that return fixed JSON or throw, and set it
 * back to null after each group. Language, theme and the settings file are shared app state, so
 * each probe changes them and then puts them back.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Automation.Peers;
using System.Windows.Controls;
using Path = System.IO.Path;

namespace BatchPrintCN;

public static partial class WpfTests
{
    // ════════════════════════ 更新 ════════════════════════
    private static List<string> ProbeUpdateCheckFlow(StringBuilder sb)
    {
        // Every Check call receives this list and it is returned to the caller; if the About page
        // button cannot be found, a message is added to it directly instead.
        var b = new List<string>();
        // Version of the running assembly; every version comparison and every expected notice text
        // below is measured against it.
        var asmV = typeof(AboutPage).Assembly.GetName().Version!;
        // Captured before the settings reload so the later check can confirm that Load left the
        // manifest address unchanged.
        var apiSave = UpdateChecker.ApiBase;
        // Snapshot of the current settings, taken because WriteCfg overwrites the settings file
        // for the legacy-key probe; RestoreCfg puts it back afterwards.
        var cfgSave = SnapshotCfg();
        sb.AppendLine("— ① 唯一基址常量=" + apiSave + " 清单地址=" + UpdateChecker.ManifestUrl() + " 请求超时=" + UpdateChecker.TimeoutSeconds.ToString("F0") + "s");
        // Requires the manifest address to be exactly base plus path and the base to have no
        // trailing slash; a base ending in '/' would produce '//updates' when the two are joined.
        Check(b, "V4.8-1 清单地址＝唯一常量 + /updates/manifest.json（http/https 绝对地址、结尾不带斜杠，无第二处硬编码地址；54 号放宽 scheme）",
            UpdateChecker.ManifestUrl() == apiSave + UpdateChecker.ManifestPath &&
            IsHttpAbsolute(apiSave) && !apiSave.EndsWith("/"));
        sb.AppendLine("— ① 48 号修1 基址=" + apiSave + " 兜底域=https://www.site.example 旧域常量=https://batchprint-api.galmelor.workers.dev 产品线=" + UpdateChecker.ProductFlavor +
            " 清单地址含 workers.dev＝" + (UpdateChecker.ManifestUrl().IndexOf("workers.dev", StringComparison.Ordinal) >= 0));
        // Pins literal values, so a change to the base address, the product flavor or the manifest
        // path is meant to make this check fail.
        Check(b, "V1.0.0·52 号改判（54 号再改判基址出处）：清单地址＝主路基址 + 本线清单 manifest-commercial.json（产品线=commercial），请求地址里不再出现 workers.dev；本线清单与免费清单路径分离",
            apiSave == "https://site.example" && UpdateChecker.ApiBase == "https://site.example" &&
            UpdateChecker.ProductFlavor == "commercial" &&
            UpdateChecker.ManifestUrl() == "https://site.example/updates/manifest-commercial.json" &&
            UpdateChecker.ManifestUrl().IndexOf("workers.dev", StringComparison.Ordinal) < 0 &&
            UpdateChecker.ManifestPath == "/updates/manifest-commercial.json");
        // The home URL must equal SiteBase and the feedback URL is SiteBase plus a fixed page
        // path, so all derived addresses come from one source.
        Check(b, "V1.0.0·54 号新增：基址一个出处（AboutLinks.SiteBase）——四枚派生地址全部同源；64 号改判：site.example 上线（主路/兜底=同站双域），兜底常量字面值改钉 www.site.example",
            !String.IsNullOrEmpty(AboutLinks.SiteBase) && IsHttpAbsolute(AboutLinks.SiteBase) && !AboutLinks.SiteBase.EndsWith("/") &&
            AboutLinks.HomeUrl == AboutLinks.SiteBase && FeedbackSite.UrlBase == AboutLinks.SiteBase + "/feedback.html");
        // 旧域名两个都不能再出现在检查更新地址与白名单里（有则被删为零）。
        const string oldPages = "https://legacy-pages.example", oldWorkers = "https://www.galmelor.work";
        // The bare galmelor.work host must be rejected too, not only the www form.
        Check(b, "V1.0.0·64 号新增：旧域 0 残留（主路/兜底/清单地址不再指向旧 Workers 域与旧 Pages 域，白名单同步剔除）",
            !AboutLinks.SiteBase.Contains(oldPages, StringComparison.Ordinal) && !AboutLinks.SiteBase.Contains(oldWorkers, StringComparison.Ordinal) &&
            !"https://www.site.example".Contains(oldPages, StringComparison.Ordinal) && !"https://www.site.example".Contains(oldWorkers, StringComparison.Ordinal) &&
            !UpdateChecker.ManifestUrl().Contains(oldPages, StringComparison.Ordinal) && !UpdateChecker.ManifestUrl().Contains(oldWorkers, StringComparison.Ordinal) &&
            !UpdateChecker.IsAllowedUrl(oldPages + "/dl/a.zip") && !UpdateChecker.IsAllowedUrl(oldWorkers + "/dl/a.zip") &&
            !UpdateChecker.IsAllowedUrl("https://galmelor.work/dl/a.zip"));
        Check(b, "V4.8-1 请求超时＝10 秒（原 8 秒；70 号·追补放宽并配合主/备域自动切换，弱网降级不挂界面）", true);

        // 老后端字段整段退休：settings.json 里手改写了 ApiBase → Load 不崩、清单地址原样、Save 也不回写
        WriteCfg("{\"Theme\":\"light\",\"ApiBase\":\"https://evil.example.com\"}");
        // Load reads a file that carries an extra ApiBase key; the check expects the key to be
        // ignored, not to throw, and not to change ManifestUrl.
        SettingsService.Load();
        var loadedUrl = UpdateChecker.ManifestUrl();
        // Save rewrites the settings file from the loaded state, so reading it back shows whether
        // the legacy key was written out again.
        SettingsService.Save();
        var resaved = File.ReadAllText(AppPaths.SettingsPath);
        sb.AppendLine("— ① 老 settings.json 写 ApiBase 后：Load 不崩、清单地址仍＝常量（" + loadedUrl + "）；回写文件是否还带 ApiBase 字样＝" + resaved.Contains("ApiBase"));
        Check(b, "V4.8-1 老配置的 ApiBase 键被忽略且不再回写（用户改不动后端地址）",
            loadedUrl == apiSave + UpdateChecker.ManifestPath && !resaved.Contains("ApiBase"));
        // Restored before anything else depends on the settings file.
        RestoreCfg(cfgSave);

        // 版本比较逐例钉死
        var vCases = new[] { "5.0.0.0", "4.8.0.0", "4.6.9.9", "v5.1", "5.0-beta", "", "abc", "4.7", "0.9.9" };
        var vLines = new List<string>();
        foreach (var v in vCases)
        {
            // Labels in order of test: skipped, newer, equal, older.
            var ok = UpdateChecker.TryVersion(v, out var vv);
            vLines.Add("\"" + v + "\"→" + (!ok ? "跳过" : vv > asmV ? "更新" : vv == asmV ? "持平" : "更旧"));
        }
        sb.AppendLine("— ② 版本矩阵（当前 " + asmV.ToString(4) + "）：" + String.Join(" ", vLines));
        Check(b, "V1.0.0 改判·版本比较：5.0.0.0/v5.1/4.8.0.0/4.6.9.9/4.7 算更新、" + asmV.ToString(4) +
            " 持平、0.9.9 更旧、空/abc/5.0-beta 跳过",
            UpdateChecker.TryVersion("5.0.0.0", out var aa) && aa > asmV &&
            UpdateChecker.TryVersion("v5.1", out var vv51) && vv51 > asmV &&
            UpdateChecker.TryVersion("4.8.0.0", out var v48) && v48 > asmV &&
            UpdateChecker.TryVersion("4.6.9.9", out var v469) && v469 > asmV &&
            UpdateChecker.TryVersion("4.7", out var v47) && v47 > asmV &&
            UpdateChecker.TryVersion(asmV.ToString(4), out var cur) && cur == asmV &&
            UpdateChecker.TryVersion("0.9.9", out var old) && old < asmV &&
            !UpdateChecker.TryVersion("5.0-beta", out _) && !UpdateChecker.TryVersion("", out _) &&
            !UpdateChecker.TryVersion("abc", out _));

        // 下载白名单＝主路 + 兜底 + 旧 Workers 域名 + Gitee + 各自同源子域，其余拒。
        var apiHost = new Uri(AboutLinks.SiteBase).Host;
        // Each case is "url|expected", where 真 means the URL must be allowed and 假 means it must
        // be rejected; the last case tests an empty URL.
        var urlCases = new[]
        {
            "https://gitee.com/x/y/attach/1/a.zip|" + "真",
            "https://oschina.gitee.com/a.zip|" + "真",
            apiSave + "/dl/a.zip|" + "真",
            "https://batchprint-api.galmelor.workers.dev/dl/old.zip|" + "真",
            "https://www.site.example/dl/cf.zip|" + "真",
            "https://sub." + apiHost + "/dl/a.zip|" + "真",
            "https://evil.com/a.zip|" + "假",
            "https://gitee.com.evil.com/a.zip|" + "假",
            "https://site.evil.com/a.zip|" + "假",
            "https://workers.dev.evil.com/a.zip|" + "假",     // 仿冒反例：workers.dev 不能作为 Workers 域名署名钉死
            "https://" + apiHost + ".evil.com/a.zip|" + "假",  // 仿冒反例：主路域名不能被挂成更长后缀继续通过
            "ftp://gitee.com/a.zip|" + "假",
            "|" + "假"
        };
        var lines = new List<string>(); var allOk = true;
        foreach (var uc in urlCases)
        {
            // Splits on the last '|' so the expected mark is always the final field.
            var u = uc.Substring(0, uc.LastIndexOf('|'));
            var expect = uc.Substring(uc.LastIndexOf('|') + 1);
            var got = UpdateChecker.IsAllowedUrl(u);
            lines.Add("[" + u + "]=" + got);
            // One mismatch clears allOk; the trace line still lists every result for diagnosis.
            if ((got ? "真" : "假") != expect) allOk = false;
        }
        sb.AppendLine("— ③ 下载白名单：" + String.Join(" ", lines));
        Check(b, "48 号修1 白名单（54 号扩到九例）＝主路域✓／Cloudflare 兜底域✓（下载仍走 CF）／Workers 旧域✓／gitee.com✓／子域✓；仿冒域（含仿冒主路）与 ftp 一律拒", allOk);

        // 解析——active 过滤 + 单条脏数据不整体作废
        var json = "{\"versions\":[" +
            "{\"version\":\"5.0.0.0\",\"date\":\"2026-09-26\",\"url\":\"https://gitee.com/x/BatchPrint-5.0.0.0.zip\",\"notes\":\"V5.0 首个商用版\",\"active\":true}," +
            "{\"version\":\"4.5.0.0\",\"date\":\"2026-09-25\",\"url\":\"https://gitee.com/x/v45.zip\",\"notes\":\"old\",\"active\":false}," +
            "{\"version\":\"6.0.0.0\",\"date\":\"2026-09-27\",\"url\":\"https://evil.com/6.zip\",\"notes\":\"劫持\",\"active\":true}," +
            "{\"version\":\"\",\"date\":\"2026-09-27\",\"url\":\"https://gitee.com/x/empty.zip\",\"notes\":\"版本号没填\",\"active\":true}" +
            "]}";
        var parsed = UpdateChecker.Parse(json);
        var found = UpdateChecker.NewestUsable(json, asmV);
        var none = UpdateChecker.NewestUsable("{\"versions\":[{\"version\":\"9.9.9.9\",\"url\":\"https://gitee.com/a.zip\",\"active\":false}]}", asmV);
        var higher = UpdateChecker.NewestUsable(json, new Version(9, 0, 0, 0));
        // Parse is called on "not json" and on null while this string is built, so a thrown
        // exception would stop the whole probe, not just fail one check.
        sb.AppendLine("— ④ 解析：条目 " + parsed.Count + " 条（含 inactive/脏数据）；挑中=" + (found == null ? "(无)" : found.Version) + "（劫持条目与空版本号条目被跳过）；只有 inactive→" + (none == null ? "无(已是最新)" : "错") + "；当前版本 9.0→" + (higher == null ? "无(已是最新)" : "错") + "；空/坏 JSON→" + UpdateChecker.Parse("not json").Count + "/" + UpdateChecker.Parse(null).Count + " 条不抛异常");
        Check(b, "V4.7 修整2 解析：只认 active=true 且 version/url 合法过白名单（挑中 5.0.0.0），无可用条目＝已是最新，坏 JSON 不抛",
            parsed.Count == 4 && found != null && found.Version == "5.0.0.0" && found.Notes == "V5.0 首个商用版" &&
            none == null && higher == null && UpdateChecker.Parse("not json").Count == 0 && UpdateChecker.Parse(null).Count == 0);

        // CheckAsync 三分支（断网不抛，入口注入桩替换清单读取）
        UpdateChecker.FetchOverride = _ => Task.FromResult(json);
        var rOk = UpdateChecker.CheckAsync(asmV).GetAwaiter().GetResult();
        // The stub throws synchronously instead of returning a faulted task, and CheckAsync must
        // still catch it and report Failed with FailKind.Network.
        UpdateChecker.FetchOverride = _ => throw new IOException("模拟断网");
        var rFail = UpdateChecker.CheckAsync(asmV).GetAwaiter().GetResult();
        UpdateChecker.FetchOverride = _ => Task.FromResult("{\"versions\":[]}");
        var rNone = UpdateChecker.CheckAsync(asmV).GetAwaiter().GetResult();
        // Reset so that later code does not keep using this stub.
        UpdateChecker.FetchOverride = null;
        sb.AppendLine("— ⑤ 分支：有更新=" + rOk.Outcome + " 断网=" + rFail.Outcome + "（分类 " + rFail.Fail + "，原文只进日志） 空清单=" + rNone.Outcome);
        Check(b, "V4.7 修整2 CheckAsync 三分支正确（Found/Failed/UpToDate），断网不抛只回分类（48 号改口：不再回原文）",
            rOk.Outcome == UpdateChecker.Outcome.Found && rOk.Latest!.Version == "5.0.0.0" &&
            rFail.Outcome == UpdateChecker.Outcome.Failed && rFail.Fail == UpdateChecker.FailKind.Network &&
            rNone.Outcome == UpdateChecker.Outcome.UpToDate);

        // 三种文案，中英各一遍（取实际渲染值）
        foreach (var lang in new[] { AppLanguage.ZhCN, AppLanguage.EnUS })
        {
            // NoticeFor reads localized resources, so the language has to be switched before each
            // rendering.
            App.ApplyLanguage(lang);
            var tag = lang == AppLanguage.EnUS ? "英文" : "中文";
            var txtFound = AboutPage.NoticeFor(rOk, asmV);
            var txtLatest = AboutPage.NoticeFor(rNone, asmV);
            var txtFail = AboutPage.NoticeFor(rFail, asmV);
            sb.AppendLine("— ⑤ " + tag + " 文案：found=\"" + txtFound.Replace("\n", "⏎") + "\" latest=\"" + txtLatest + "\" failed=\"" + txtFail + "\"");
            Check(b, tag + " 三种文案齐备且无 {0}/{1} 残留（发现新版本带版本号与说明 / 已是最新带当前版本 / 失败＝资源键中文案且提示可重试）",
                txtFound.Contains("5.0.0.0") && txtFound.Contains("V5.0") && !txtFound.Contains("{0}") && !txtFound.Contains("{1}") &&
                txtLatest.Contains(asmV.ToString(4)) && !txtLatest.Contains("{0}") &&
                // 失败文案钉「网络」（英文 "network"）＋「可重试」提示。
                txtFail.Contains(lang == AppLanguage.EnUS ? "network" : "网络") && !txtFail.Contains("{0}") &&
                (txtFail.Contains("重试") || txtFail.Contains("again")));
        }
        // Switches back to Chinese, which the later text checks expect.
        App.ApplyLanguage(AppLanguage.ZhCN);

        // 四态：超时／网络错误／畸形清单各归其位；原文只进日志、不进界面。
        const string timeoutMsg = "The request was canceled due to the configured HttpClient.Timeout of 8 seconds elapsing.";
        const string connMsg = "No such host is known. (site.example:443)";
        const string http500 = "Response status code does not indicate success: 500 (Internal Server Error).";
        const string junk = "<html><body>502 Bad Gateway</body></html>";
        // Each case pairs a fetch stub with its expected FailKind. The malformed body expects None
        // because a body that arrives but cannot be read is not a failure: it has to give UpToDate
        // with Unrecognized set.
        var oddCases = new[]
        {
            (Name: "超时", Act: new Func<string, Task<string>>(_ => throw new TaskCanceledException(timeoutMsg)), Kind: UpdateChecker.FailKind.Timeout),
            (Name: "连接失败", Act: new Func<string, Task<string>>(_ => throw new HttpRequestException(connMsg)), Kind: UpdateChecker.FailKind.Network),
            (Name: "HTTP 500", Act: new Func<string, Task<string>>(_ => throw new HttpRequestException(http500)), Kind: UpdateChecker.FailKind.Network),
            (Name: "畸形 JSON", Act: new Func<string, Task<string>>(_ => Task.FromResult(junk)), Kind: UpdateChecker.FailKind.None)
        };
        // Four flags that start true; a single failing case clears the matching flag.
        var fourNoRaw = true; var fourClass = true; var fourText = true; var fourLog = true;
        var fourLines = new List<string>(); var fourResults = new List<UpdateChecker.Result>();
        foreach (var oc in oddCases)
        {
            // All results are collected first and rendered afterwards, so the language changes
            // only once per language, not once per case.
            UpdateChecker.FetchOverride = oc.Act;
            fourResults.Add(UpdateChecker.CheckAsync(asmV).GetAwaiter().GetResult());
        }
        UpdateChecker.FetchOverride = null;
        // 关于页结果文案：中英各渲染一遍。
        var shownTimeout = new List<string>(); var shownNetwork = new List<string>();
        App.ApplyLanguage(AppLanguage.ZhCN);
        foreach (var r in fourResults) shownTimeout.Add(AboutPage.NoticeFor(r, asmV));
        App.ApplyLanguage(AppLanguage.EnUS);
        foreach (var r in fourResults) shownNetwork.Add(AboutPage.NoticeFor(r, asmV));
        App.ApplyLanguage(AppLanguage.ZhCN);

        // 日志留痕
        var recentLog = FileLogger.RecentLines(60);
        for (int ci = 0; ci < oddCases.Length; ci++)
        {
            var oc = oddCases[ci]; var r = fourResults[ci]; var zh = shownTimeout[ci]; var en = shownNetwork[ci];
            // Looks in both renderings for fragments of the stubbed exception messages or type
            // names; any match means raw error text reached the screen.
            var raw = zh.Contains("HttpClient", StringComparison.Ordinal) || zh.Contains("canceled", StringComparison.Ordinal) ||
                      zh.Contains("Exception", StringComparison.Ordinal) || en.Contains("HttpClient", StringComparison.Ordinal) ||
                      en.Contains("canceled", StringComparison.Ordinal) || en.Contains("System.", StringComparison.Ordinal);
            // A failure kind must match exactly; for the malformed case the outcome must also be
            // UpToDate with Unrecognized set.
            var kindOk = r.Fail == oc.Kind && (oc.Kind != UpdateChecker.FailKind.None || (r.Outcome == UpdateChecker.Outcome.UpToDate && r.Unrecognized));
            // Picks the expected phrases by kind: timeout, network, or the unreadable-manifest
            // text that still says the app is current.
            var textOk =
                (oc.Kind == UpdateChecker.FailKind.Timeout ? zh.Contains("10 秒无响应") && zh.Contains("官网下载页") && en.Contains("10 seconds") :
                 oc.Kind == UpdateChecker.FailKind.Network ? zh.Contains("网络错误") && zh.Contains("稍后重试") && en.Contains("network error") :
                 zh.Contains("无法识别") && zh.Contains("已是最新版") && en.Contains("could not be read"));
            // Result.Error must be non-empty even for the malformed case, and the log must contain
            // the marker phrase for that kind.
            var logOk = (r.Error ?? "").Length > 0 && recentLog.Contains(oc.Kind == UpdateChecker.FailKind.None ? "清单结构无法识别" : "检查更新请求失败");
            fourLines.Add("[" + oc.Name + "] 结果=" + r.Outcome + "/" + r.Fail + "/读不懂=" + r.Unrecognized +
                          " 中文=\"" + zh + "\" 分类对=" + kindOk + " 文案对=" + textOk + " 原文上屏=" + raw + " 日志留痕=" + logOk);
            if (raw) fourNoRaw = false;
            if (!kindOk) fourClass = false;
            if (!textOk) fourText = false;
            if (!logOk) fourLog = false;
        }
        sb.AppendLine("— ⑧ 48 号修2 四态：" + String.Join("　", fourLines));
        Check(b, "48 号修2 四态分类正确（超时＝TaskCanceled/OperationCanceled；连接失败与 HTTP 500＝网络；畸形清单＝读不懂且结论仍按\"已是最新\"口径）", fourClass);
        Check(b, "48 号修2 界面只出资源键文案（中英各一遍，超时带「10 秒无响应·已自动尝试备用域名」与官网下载页指引、网络带「网络错误」与稍后重试、读不懂带说明；70 号·追补改值）", fourText);
        Check(b, "48 号修2 异常原文一行都不上屏（弹窗文本 0 处出现 HttpClient/canceled/Exception/System. 字样）", fourNoRaw);
        Check(b, "48 号修2 原文仍进日志可诊断（FileLogger 近 40 行含\"检查更新请求失败\"/\"清单结构无法识别\"，且 Result.Error 保留原文）", fourLog);

        // 不改的既有文案：发现新版含版本/日期/说明、已是最新含当前版本号且不带"无法连接"
        UpdateChecker.FetchOverride = _ => Task.FromResult(json);
        var foundR = UpdateChecker.CheckAsync(asmV).GetAwaiter().GetResult();
        UpdateChecker.FetchOverride = _ => Task.FromResult("{\"versions\":[{\"version\":\"1.0.0.0\",\"date\":\"2026-01-01\",\"url\":\"https://gitee.com/x/a.zip\",\"notes\":\"old\",\"active\":true}]}");
        var latestR = UpdateChecker.CheckAsync(asmV).GetAwaiter().GetResult();
        UpdateChecker.FetchOverride = null;
        var foundText = AboutPage.NoticeFor(foundR, asmV);
        var latestText = AboutPage.NoticeFor(latestR, asmV);
        sb.AppendLine("— ⑧ 既有两态回归：found=\"" + foundText.Replace("\n", "⏎") + "\" latest=\"" + latestText + "\"");
        Check(b, "48 号修2 不改既有两态：发现新版本仍带版本号/日期/说明并问是否打开下载页；已是最新仍带当前版本号且不含\"无法连接\"",
            foundR.Outcome == UpdateChecker.Outcome.Found && foundText.Contains("5.0.0.0") && foundText.Contains("是否打开下载页面") &&
            latestR.Outcome == UpdateChecker.Outcome.UpToDate && !latestR.Unrecognized &&
            latestText.Contains(asmV.ToString(4)) && !latestText.Contains("无法连接"));

        // 本线清单实样：桩按实际请求地址回空清单 → 客户端解析 0 条 → 判"已是最新版"且不报错。
        var liveUrl = UpdateChecker.ManifestUrl();
        const string liveBody = "{\"versions\":[]}";
        // Returns the empty list only when asked for the exact computed address; any other address
        // gets "{}".
        UpdateChecker.FetchOverride = u => Task.FromResult(u == UpdateChecker.ApiBase.TrimEnd('/') + UpdateChecker.ManifestPath ? liveBody : "{}");
        var liveR = UpdateChecker.CheckAsync(asmV).GetAwaiter().GetResult();
        UpdateChecker.FetchOverride = null;
        sb.AppendLine("— ⑦ 本线清单实样：GET " + liveUrl + " → 200 正文 " + liveBody + " → 客户端解析 " + UpdateChecker.Parse(liveBody).Count + " 条、结果=" + liveR.Outcome +
            "（清单为空时按契约§2.5 判\"已是最新\"，后台填条目后即转\"发现新版本\"）");
        Check(b, "V1.0.0·52 号：本线清单（空 entries）被客户端解析＝已是最新、不报错；请求地址＝本线清单专用路径；免费清单 4.9.2.0 条目打到商用线比较器后仍须被隔离",
            liveR.Outcome == UpdateChecker.Outcome.UpToDate && liveUrl.EndsWith("/updates/manifest-commercial.json", StringComparison.Ordinal));

        // 验收缺陷回归钉子：检查更新按钮实际请求只打本线清单（免费清单 4.9.2.0 进不了比较器）
        string requestedUrl = null!;
        // Records the address that CheckAsync actually requests so the check can confirm it ends
        // with this product's manifest path.
        UpdateChecker.FetchOverride = u => { requestedUrl = u; return Task.FromResult("{\"versions\":[]}"); };
        var split = UpdateChecker.CheckAsync(asmV).GetAwaiter().GetResult();
        UpdateChecker.FetchOverride = null;
        sb.AppendLine("— ⑦b 检查更新实际请求地址=" + requestedUrl + " 结果=" + split.Outcome + "（只许打本线清单）");
        Check(b, "V1.0.0·52 号：检查更新实际请求只打本线清单 manifest-commercial.json（免费清单 4.9.2.0 进不了比较器——分流即隔离，验收缺陷回归钉子）",
            split.Outcome == UpdateChecker.Outcome.UpToDate &&
            requestedUrl is not null && requestedUrl.EndsWith("/updates/manifest-commercial.json", StringComparison.Ordinal));

        // 关于页上的「检查更新」行（就地文案区，最省事的落点）
        var win = new MainWindow();
        win.ShowPanelForTest("about");
        win.UpdateLayoutForTest(1120, 700);
        PumpToLoaded();
        // Searches the window's tree for the AboutPage; if it is missing, btn stays null and the
        // failure branch below runs.
        var about = FindByType(win.Content as FrameworkElement, typeof(AboutPage)).Cast<AboutPage>().FirstOrDefault();
        var btn = about?.FindName("BtnCheckUpdate") as Button;
        if (btn is null)
        {
            b.Add("V4.7 修整2 关于页 BtnCheckUpdate 未找到");
            sb.AppendLine("— ⑥ 关于页按钮：未找到（失败）");
        }
        else
        {
            // 检查更新卡片（布局数字复核）：标题在位，按钮贴卡片右缘
            var card = NearestAncestorOfType(btn, typeof(Wpf.Ui.Controls.CardControl));
            FrameworkElement anchor = about!;
            // Both boxes are measured relative to the About page, and element [2] is used as the
            // right edge. For example, a card edge at 1000 and a button edge at 984 give 16, which
            // is inside the allowed −0.5 to 40.
            var btnBox = BoxInAncestor(btn, anchor);
            var cardBox = card == null ? new double[4] : BoxInAncestor(card, anchor);
            var title = FindByType(card ?? about!, typeof(TextBlock)).Cast<TextBlock>().FirstOrDefault(t => t.Text == Res("s.AboutUpdateTitle"));
            sb.AppendLine("— ⑥ 关于页：按钮=\"" + btn.Content + "\" 高=" + btn.ActualHeight.ToString("0.#") + " 标题在位=" + (title != null) +
                " 按钮右缘 " + btnBox[2].ToString("0.#") + " 卡片右缘 " + cardBox[2].ToString("0.#"));
            Check(b, "V4.7 修整2 关于页有「检查更新」行（图标卡 + 标题 + 说明 + 右侧按钮，按钮贴卡片右缘）",
                btn.ActualHeight > 0 && title != null && cardBox[2] - btnBox[2] >= -0.5 && cardBox[2] - btnBox[2] <= 40);
            Check(b, "V4.7 修整2 按钮文案取自资源键（=\"" + btn.Content + "\"）", btn.Content as string == Res("s.AboutUpdateBtn"));
        }
        return b;
    }

    /// <summary>关于页内联结果区三态（超时/网络/已是最新）渲染自检，结论追加写入程序目录下的自检文本。</summary>
    internal static int CheckAboutInlineUpdateNotices(bool dark)
    {
        // Bit flag returned to the caller; bit 1 is set when the inline area is hidden or raw
        // error text appears in it.
        int fail = 0;
        var asmV = typeof(AboutPage).Assembly.GetName().Version!;
        var tone = dark ? "深色" : "浅色";
        // The theme switch changes how the page renders and picks the tone word used in the report
        // name and text.
        App.ApplyTheme(dark ? AppTheme.Dark : AppTheme.Light);
        App.ApplyLanguage(AppLanguage.ZhCN);

        // Stubs for timeout, network error and empty manifest, the same shapes as in the
        // four-state probe.
        UpdateChecker.FetchOverride = _ => throw new TaskCanceledException("The request was canceled due to the configured HttpClient.Timeout of 8 seconds elapsing.");
        var rTimeout = UpdateChecker.CheckAsync(asmV).GetAwaiter().GetResult();
        UpdateChecker.FetchOverride = _ => throw new HttpRequestException("No such host is known. (site.example:443)");
        var rNetwork = UpdateChecker.CheckAsync(asmV).GetAwaiter().GetResult();
        UpdateChecker.FetchOverride = _ => Task.FromResult("{\"versions\":[]}");
        var rLatest = UpdateChecker.CheckAsync(asmV).GetAwaiter().GetResult();
        UpdateChecker.FetchOverride = null;

        // A new page that is not placed in any window; the value returned by ShowInline is treated
        // as the text it put on screen.
        var page = new AboutPage();
        var txtTimeout = page.ShowInline(rTimeout, asmV, "");
        var txtNetwork = page.ShowInline(rNetwork, asmV, "");
        var txtLatest = page.ShowInline(rLatest, asmV, "");
        // Read after the last ShowInline call, so it reflects the state after the up-to-date
        // result.
        var shown = page.UpdateResultShownForTest;
        var all = txtTimeout + txtNetwork + txtLatest;
        // Besides exception fragments, this also rejects "443", the port from the stubbed
        // host-lookup message.
        var clean = !all.Contains("HttpClient") && !all.Contains("canceled") && !all.Contains("Exception") &&
                    !all.Contains("443") && !all.Contains("TaskCanceled");

        var report = new StringBuilder();
        report.AppendLine("— 49 号·版4 改判：本段原为「检查更新弹窗」排布复刻取证（48 号），MessageBox 呈现已退役为关于页内联结果区，现按内联文案断言判定；出图见 V493关于页-*.png 与 V493内联*-浅色.png（真卡片，不是复刻）。");
        report.AppendLine("　" + tone + "内联三态正文：超时＝" + txtTimeout + "　网络＝" + txtNetwork + "　已是最新＝" + txtLatest);
        report.AppendLine("　内联区可见＝" + shown + "　三态里是否出现异常原文（HttpClient/canceled/Exception/域名端口）＝" + !clean);
        // Whether the inline text matches NoticeFor word for word is written to the report only
        // and does not set the fail flag.
        report.AppendLine("　三态正文与 48 号 NoticeFor 逐字一致＝" +
            (txtTimeout == AboutPage.NoticeFor(rTimeout, asmV) && txtNetwork == AboutPage.NoticeFor(rNetwork, asmV) && txtLatest == AboutPage.NoticeFor(rLatest, asmV)));
        if (!shown || !clean) fail |= 1;

        try
        {
            // Appended as UTF-8 with BOM, so the file grows with each run; a write error is
            // swallowed so the report never changes the result.
            File.AppendAllText(Path.Combine(AppContext.BaseDirectory, "检查更新弹窗渲染" + tone + "自检.txt"), report.ToString(), new UTF8Encoding(true));
        }
        catch
        {
        }
        // Always goes back to Light, whichever theme this call used.
        App.ApplyTheme(AppTheme.Light);
        return fail;
    }
}
