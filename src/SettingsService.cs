/*
 * Holds every user preference in private static fields, exposes them as read-only properties, and
 * stores them as one JSON document at AppPaths.SettingsPath. Until Load runs, properties return
 * the field initializers; Load replaces them with parsed file values and keeps them when the file
 * is missing or unreadable. Each setter returns early on an unchanged value, otherwise updates the
 * field, rewrites the whole file through Save, and for theme, language, report and printer raises
 * its change event after saving. Stored strings are parsed leniently, so absent or unknown values
 * fall back to defaults.
 */
using System;
using System.IO;
using System.Text.Json;
using System.Windows;
using System.Globalization;

namespace BatchPrintCN;

/// <summary>
/// 设置服务：本地配置落盘到 AppPaths.SettingsPath（JSON）。
/// • 目前使用：主题、语言、打印报告生成、历史上限、关闭行为、更新、开机自启等偏好。
/// </summary>
public static class SettingsService
{
    public static AppTheme Theme => _theme;

    /// <summary>
    /// Effective UI language for all text resources.
    /// First launch → follows Windows UI culture.
    /// After user picks a language → use the saved value thereafter.
    /// </summary>
    public static AppLanguage Language => ResolveEffective(_language, System.Globalization.CultureInfo.CurrentUICulture.TwoLetterISOLanguageName);

    /// <summary>Pure rule: saved value wins; first launch (null) follows the OS.</summary>
    internal static AppLanguage ResolveEffective(AppLanguage? saved, string uiCultureTwoLetterIso)
    {
        // A saved choice wins; null means never chosen. Example: null with OS culture "zh" → ZhCN,
        // with "ja" → EnUS.
        if (saved is { } s) return s;
        return FromCulture(uiCultureTwoLetterIso);
    }

    /// <summary>
    /// Only "zh" (trimmed, case-insensitive) gives Chinese; null is treated as empty, so it gives
    /// EnUS.
    /// </summary>
    internal static AppLanguage FromCulture(string twoLetterIso)
        => string.Equals((twoLetterIso ?? "").Trim(), "zh", StringComparison.OrdinalIgnoreCase)
            ? AppLanguage.ZhCN : AppLanguage.EnUS;

    /// <summary>Only recognizes the zh / en prefix labels, everything else = "follow system" (null).</summary>
    internal static AppLanguage? ParseSavedLanguage(string? saved)
    {
        // Matched by prefix after lowercasing: "ZH-cn" → ZhCN, "en-GB" → EnUS, "fr" or null →
        // null, meaning follow the OS.
        var s = (saved ?? "").Trim().ToLowerInvariant();
        if (s.StartsWith("zh", StringComparison.Ordinal)) return AppLanguage.ZhCN;
        if (s.StartsWith("en", StringComparison.Ordinal)) return AppLanguage.EnUS;
        return null;
    }
    /// <summary>PDF 转换引擎（固定为 Auto）。</summary>
    public static ConverterEngine ConverterEngine => _engine;

    /// <summary>是否为每个打印作业生成打印报告（写在日志目录）。</summary>
    public static bool PrintReport => _printReport;

    /// <summary>方便「打开目录」直接复用的目录（就是日志目录，不单开一个只为报告的目录）。</summary>
    public static string ReportDirectory => FileLogger.LogDirectory;

    /// <summary>历史记录保留上限。</summary>
    public static HistoryLimit HistoryLimit => _historyLimit;

    /// <summary>关闭行为偏好：每次询问 / 最小化到托盘 / 退出应用，跨会话持久化。</summary>
    public static CloseBehavior CloseBehavior => _closeBehavior;

    public static void SetCloseBehavior(CloseBehavior b)
    {
        // Skipping equal values avoids rewriting the file on every redundant call.
        if (_closeBehavior == b) return;
        _closeBehavior = b;
        Save();
    }

    /// <summary>"ask" / "minimize" / "exit" → Ask/Minimize/Exit；未知 → Ask（绝不静默最小化到无人知道的托盘）。</summary>
    internal static CloseBehavior ParseCloseBehavior(string? saved) => (saved ?? "").Trim().ToLowerInvariant() switch
    {
        "minimize" => CloseBehavior.Minimize,
        "exit" => CloseBehavior.Exit,
        _ => CloseBehavior.Ask,
    };

    /// <summary>
    /// Inverse of ParseCloseBehavior; Ask and any other value write "ask".
    /// </summary>
    internal static string CloseBehaviorToKey(CloseBehavior b) => b switch
    {
        CloseBehavior.Exit => "exit",
        CloseBehavior.Minimize => "minimize",
        _ => "ask",
    };

    /// <summary>启动后静默检查更新开关——默认开。</summary>
    public static bool AutoCheckUpdate => _autoCheckUpdate;

    /// <summary>未知值（老 json 无此字段）→ 默认开，不因老配置文件失去升级能力。</summary>
    internal static bool ParseAutoCheck(bool? saved) => saved ?? true;

    public static void SetAutoCheckUpdate(bool on)
    {
        if (_autoCheckUpdate == on) return;
        _autoCheckUpdate = on;
        Save();
    }

    /// <summary>开机自启动开关（持久化意图；注册表写入见 AutoStart.Apply）。</summary>
    public static bool AutoStart => _autoStart;

    public static void SetAutoStart(bool on)
    {
        // Stores only the intent; nothing outside the settings file is changed here.
        if (_autoStart == on) return;
        _autoStart = on;
        Save();
    }

    /// <summary>上次静默自动检查的时刻（UTC）。</summary>
    public static DateTime? LastAutoCheckUtc => ParseUtc(_lastAutoCheckUtc);

    public static void SetLastAutoCheckUtc(DateTime utc)
    {
        // Stored as a UTC round-trip "O" string; comparing strings means saving the same instant
        // twice writes nothing. A DateTime of Unspecified kind is treated as local by
        // ToUniversalTime.
        var iso = utc.ToUniversalTime().ToString("O");
        if (_lastAutoCheckUtc == iso) return;
        _lastAutoCheckUtc = iso;
        Save();
    }

    /// <summary>坏 ISO 串 → null。</summary>
    internal static DateTime? ParseUtc(string? saved)
        => string.IsNullOrWhiteSpace(saved)
            ? null
            : DateTime.TryParse(saved, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var dt) ? dt.ToUniversalTime() : null;

    /// <summary>更新通道。</summary>
    public static UpdateChannel UpdateChannel => _updateChannel;

    public static void SetUpdateChannel(UpdateChannel c)
    {
        if (_updateChannel == c) return;
        _updateChannel = c;
        Save();
    }

    /// <summary>"preview" → Preview，其余（空/老 json 无此字段/未知值）→ Stable。</summary>
    internal static UpdateChannel ParseChannel(string? saved)
        => (saved ?? "").Trim().ToLowerInvariant() == "preview" ? UpdateChannel.Preview : UpdateChannel.Stable;

    /// <summary>反馈窗默认附加日志开关。</summary>
    public static bool FeedbackAutoLogs => _feedbackAutoLogs;

    /// <summary>全局配色名：ThemeService.ThemeDef.Name 或 null。</summary>
    public static string? ThemeName => _themeName;

    /// <summary>写配色名（空白 = 清空为 null）。</summary>
    public static void SetThemeName(string? name)
    {
        // Whitespace or null clears the name; trimming makes " X " and "X" the same value.
        var n = string.IsNullOrWhiteSpace(name) ? null : name.Trim();
        if (_themeName == n) return;
        _themeName = n;
        Save();
    }

    /// <summary>未选过配色（null = 字段缺失 / 老 json）→ 按明暗模式取默认配色名。</summary>
    internal static string? ResolveThemeName(string? saved, AppTheme mode) => !string.IsNullOrWhiteSpace(saved) ? saved.Trim() : mode == AppTheme.Dark ? "深色" : "浅色";

    public static void SetFeedbackAutoLogs(bool on)
    {
        if (_feedbackAutoLogs == on) return;
        _feedbackAutoLogs = on;
        Save();
    }

    /// <summary>UpdateChannel→对外键（Stable→"stable" / Preview→"preview"，对偶 ParseChannel）。</summary>
    internal static string ChannelToKey(UpdateChannel c) => c switch
    {
        UpdateChannel.Preview => "preview",
        _ => "stable",
    };

    /// <summary>上次使用的打印机。</summary>
    public static string? LastPrinter => _lastPrinter;

    /// <summary>
    /// Fixed at false and not stored in the settings file.
    /// </summary>
    public static bool KeepConvertedPdf => false;

    /// <summary>打印文件目录。</summary>
    public static string PrintoutDirectory => DefaultPrintoutDirectory;

    /// <summary>转换输出目录。</summary>
    public static string ConvertOutputDirectory => DefaultPrintoutDirectory;

    /// <summary>打印输出文件存放位置。</summary>
    public static string DefaultPrintoutDirectory => AppPaths.PrintoutDir;

    /// <summary>主题变化事件</summary>
    public static event Action? ThemeChanged;

    /// <summary>语言变化事件（UI 文本刷新）</summary>
    public static event Action? LanguageChanged;

    /// <summary>打印报告开关变化事件</summary>
    public static event Action? ReportSettingsChanged;

    /// <summary>上次打印机变化事件</summary>
    public static event Action? LastPrinterChanged;

    /// <summary>
    /// Read from AppPaths on every access.
    /// </summary>
    private static string SettingsPath => AppPaths.SettingsPath;
    /// <summary>
    /// Taken only inside Save, so two concurrent saves do not build and write the file at once.
    /// </summary>
    private static readonly object Sync = new();

    /// <summary>
    /// These initializers are the defaults used when the file or a field is absent.
    /// </summary>
    private static AppTheme _theme = AppTheme.Light;
    private static readonly ConverterEngine _engine = ConverterEngine.Auto;
    private static bool _printReport;
    private static HistoryLimit _historyLimit = HistoryLimit.R200;
    private static CloseBehavior _closeBehavior = CloseBehavior.Ask; // 默认：点叉=询问
    private static bool _autoCheckUpdate = true; // 默认开
    private static UpdateChannel _updateChannel = UpdateChannel.Stable;
    private static bool _feedbackAutoLogs = true; // 默认开
    /// <summary>
    /// Null means the user never picked a language; Save writes null back so the file keeps
    /// following the OS.
    /// </summary>
    private static AppLanguage? _language = null; // nullable: 首次跟随系统
    private static string? _themeName = null; // 全局配色
    private static string? _lastPrinter = null;
    private static bool _autoStart;

    /// <summary>
    /// Kept as the stored string and parsed on each read of LastAutoCheckUtc.
    /// </summary>
    private static string? _lastAutoCheckUtc = null; // 上次静默自动检查 UTC

    public static void Load()
    {
        try
        {
            // A missing file leaves every default in place.
            if (!File.Exists(SettingsPath)) return;
            var json = File.ReadAllText(SettingsPath);
            // A JSON null literal deserializes to null and is treated like a missing file.
            var p = JsonSerializer.Deserialize<Persist>(json);
            if (p == null) return;
            // Only "dark" changes the theme; any other value leaves the current one.
            if (string.Equals(p.Theme, "dark", StringComparison.OrdinalIgnoreCase)) _theme = AppTheme.Dark;
            _language = ParseSavedLanguage(p.Language);
            _printReport = p.PrintReport;
            _historyLimit = ParseHistoryLimit(p.HistoryLimit);
            // Same normalization as SetLastPrinter: trimmed, blank becomes null.
            _lastPrinter = string.IsNullOrWhiteSpace(p.LastPrinter) ? null : p.LastPrinter.Trim();
            _closeBehavior = ParseCloseBehavior(p.CloseBehavior);
            _autoCheckUpdate = ParseAutoCheck(p.AutoCheckUpdate);
            _lastAutoCheckUtc = string.IsNullOrWhiteSpace(p.LastAutoCheckUtc) ? null : p.LastAutoCheckUtc.Trim();
            _updateChannel = ParseChannel(p.UpdateChannel);
            _feedbackAutoLogs = p.FeedbackAutoLogs ?? true; // 老 json 无此字段 → 默认开
            // AutoStart is a plain bool, so an absent field reads as false.
            _autoStart = p.AutoStart;
            _themeName = string.IsNullOrWhiteSpace(p.ThemeName) ? null : p.ThemeName.Trim();
        }
        catch { /* 忽略本地设置损坏，使用默认值 */ }
    }

    private static HistoryLimit ParseHistoryLimit(string? s)
    {
        // Matching is case-insensitive, while Save always writes these exact keys; "200", unknown
        // and null values give R200.
        if (string.Equals(s, "100", StringComparison.OrdinalIgnoreCase)) return HistoryLimit.R100;
        if (string.Equals(s, "tendays", StringComparison.OrdinalIgnoreCase)) return HistoryLimit.TenDays;
        if (string.Equals(s, "hidden", StringComparison.OrdinalIgnoreCase)) return HistoryLimit.Hidden;
        if (string.Equals(s, "unlimited", StringComparison.OrdinalIgnoreCase)) return HistoryLimit.Unlimited;
        return HistoryLimit.R200; // "200" / 未知 / 空
    }

    public static void Save()
    {
        try
        {
            lock (Sync)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(SettingsPath)!);
                // A full snapshot of every field is written on each save, using the same keys the
                // parse helpers read back.
                var p = new Persist
                {
                    Theme = _theme == AppTheme.Dark ? "dark" : "light",
                    Language = _language is null ? null : _language == AppLanguage.EnUS ? "en" : "zh",
                    PrintReport = _printReport,
                    HistoryLimit = _historyLimit == HistoryLimit.R100 ? "100"
                        : _historyLimit == HistoryLimit.TenDays ? "tendays"
                        : _historyLimit == HistoryLimit.Hidden ? "hidden"
                        : _historyLimit == HistoryLimit.Unlimited ? "unlimited" : "200",
                    LastPrinter = _lastPrinter,
                    CloseBehavior = CloseBehaviorToKey(_closeBehavior),
                    AutoCheckUpdate = _autoCheckUpdate,
                    LastAutoCheckUtc = _lastAutoCheckUtc,
                    UpdateChannel = ChannelToKey(_updateChannel),
                    FeedbackAutoLogs = _feedbackAutoLogs,
                    ThemeName = _themeName,
                    AutoStart = _autoStart,
                };
                // Write failures are swallowed, leaving the new value in memory while the file
                // keeps the old one.
                File.WriteAllText(SettingsPath, JsonSerializer.Serialize(p));
            }
        }
        catch { /* 忽略写入失败 */ }
    }

    public static void SetTheme(AppTheme theme)
    {
        if (_theme == theme) return;
        _theme = theme;
        Save();
        // Raised after Save, even if the write failed, so subscribers always read the new value.
        ThemeChanged?.Invoke();
    }

    public static void SetLanguage(AppLanguage lang)
    {
        // Because _language starts null, the first explicit pick is stored even when it matches
        // the language already resolved from the OS.
        if (_language == lang) return;
        _language = lang;
        Save();
        LanguageChanged?.Invoke();
    }

    public static void SetPrintReport(bool enabled)
    {
        if (_printReport == enabled) return;
        _printReport = enabled;
        Save();
        ReportSettingsChanged?.Invoke();
    }

    public static void SetHistoryLimit(HistoryLimit limit)
    {
        if (_historyLimit == limit) return;
        _historyLimit = limit;
        Save();
    }

    public static void SetLastPrinter(string? name)
    {
        var n = string.IsNullOrWhiteSpace(name) ? null : name.Trim();
        if (_lastPrinter == n) return;
        _lastPrinter = n;
        Save();
        // SettingsPage listens to this event to move its printer selection.
        LastPrinterChanged?.Invoke();
    }

    /// <summary>持久化报文</summary>
    private sealed class Persist
    {
        /// <summary>
        /// Property names are the JSON keys; nullable bools let a missing field be told apart from
        /// an explicit false.
        /// </summary>
        public string? Theme { get; set; }
        public string? Language { get; set; }
        public bool PrintReport { get; set; }
        public string? HistoryLimit { get; set; }

        // 上次使用的打印机
        public string? LastPrinter { get; set; }

        // X 关闭行为偏好（ask/minimize/exit）
        public string? CloseBehavior { get; set; }

        // 静默自动检查更新（开关 / 上次检查时刻 / 通道）
        public bool? AutoCheckUpdate { get; set; }
        public string? LastAutoCheckUtc { get; set; }
        public string? UpdateChannel { get; set; }
        public bool? FeedbackAutoLogs { get; set; }
        public string? ThemeName { get; set; }
        /// <summary>
        /// Non-nullable, so an absent field reads as false.
        /// </summary>
        public bool AutoStart { get; set; }
    }
}
