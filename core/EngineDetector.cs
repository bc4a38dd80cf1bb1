/*
 * Finds which Office/WPS automation servers are registered by probing ProgIDs and caches the
 * answer for the other calls. Describe, DetectedIds and Has run a first detection lazily; only
 * Detect refreshes the cache and logs the result.
 */
namespace BatchPrintCN.Core;

using System;
using System.Collections.Generic;
using System.Linq;

/// <summary>
/// 探测本机装了哪些 Office / WPS 的 COM 引擎（按 ProgID）；非 Windows 上一个也没有。
/// MiniPdf 替身总在，作为兜底。
/// </summary>
public static class EngineDetector
{
    private const string MiniPdfId = "minipdf";

    private static readonly (string ProgId, string Name)[] Engines =
    {
        ("Word.Application", "Microsoft Word"), ("KWPS.Application", "WPS 文字"),
        ("Excel.Application", "Microsoft Excel"), ("KET.Application", "WPS 表格"),
        ("PowerPoint.Application", "Microsoft PowerPoint"), ("KWPP.Application", "WPS 演示"),
    };

    /// <summary>
    /// Null until the first detection; afterwards only Detect replaces it.
    /// </summary>
    private static string[] _found;

    /// <summary>重新探测，返回装了的 ProgID。</summary>
    public static string[] Detect()
    {
        // A ProgID counts as installed when Windows resolves it to a COM type; no application is
        // started.
        _found = OperatingSystem.IsWindows()
            ? Engines.Where(e => Type.GetTypeFromProgID(e.ProgId) != null).Select(e => e.ProgId).ToArray()
            : Array.Empty<string>();
        FileLogger.Write("引擎探测：" + Describe());
        return _found;
    }

    /// <summary>装了的 ProgID，最后是 minipdf 兜底。</summary>
    public static string[] DetectedIds() => (_found ?? Detect()).Append(MiniPdfId).ToArray();

    public static string Describe()
    {
        var found = _found ?? Detect();
        var names = Engines.Where(e => found.Contains(e.ProgId)).Select(e => e.Name).ToList();
        return names.Count == 0
            ? "未发现 Office/WPS，Office 文档走 MiniPdf 替身（只转文字）"
            : string.Join("、", names) + "；MiniPdf 替身兜底";
    }

    /// <summary>
    /// Case-insensitive, so callers may spell ProgIDs in any case.
    /// </summary>
    internal static bool Has(string progId) => (_found ?? Detect()).Contains(progId, StringComparer.OrdinalIgnoreCase);
}
