/*
 * Reads and writes the whole watch-rule list as one JSON file holding a version number and the
 * rule array. Load and Save share one lock, so within the process a read never overlaps a write.
 * Every Load returns a new list that callers may change freely before passing it back to Save.
 * Neither method throws: a broken file reads as empty after being copied aside, and a failed write
 * is logged and reported as false.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace BatchPrintCN
{
    /// <summary>watch-rules.json 的读写。规则逻辑在 WatchRules / WatchEngine。</summary>
    internal static class WatchRuleStore
    {
        /// <summary>测试钩子。</summary>
        internal static Func<string> PathOverride = null;

        /// <summary>
        /// PathOverride, when set, is called on every access, so tests can redirect each read and
        /// write.
        /// </summary>
        internal static string FilePath => PathOverride != null ? PathOverride() : Path.Combine(AppPaths.DataDir, "watch-rules.json");
        private static readonly object Sync = new object();

        /// <summary>取当前规则表。文件没有就返回个空表 —— 首次使用本来就是空的，不是故障；
        /// 文件坏了也当成空表用着，顺便把坏文件复制到 watch-rules.json.bak。</summary>
        internal static List<WatchRule> Load()
        {
            lock (Sync)
            {
                try
                {
                    string path = FilePath;
                    if (!File.Exists(path)) return new List<WatchRule>();
                    var file = JsonSerializer.Deserialize<RuleFile>(File.ReadAllText(path, Encoding.UTF8));
                    if (file == null || file.Rules == null) return new List<WatchRule>();
                    var rules = new List<WatchRule>();
                    // Null entries and rules with a blank Folder are dropped on read, so the next
                    // save no longer contains them.
                    foreach (var r in file.Rules) if (r != null && !string.IsNullOrWhiteSpace(r.Folder)) rules.Add(r);
                    return rules;
                }
                catch (Exception ex)
                {
                    // The broken file is copied aside before anything can overwrite it. The next
                    // Save replaces the original, which leaves .bak as the only copy.
                    TryBackupBroken();
                    FileLogger.Write("监视规则读取失败，已按空处理（原文件已备份为 watch-rules.json.bak）：" + ex.Message);
                    return new List<WatchRule>();
                }
            }
        }

        /// <summary>写整张规则表（先写 watch-rules.json.tmp 再替换）。失败落日志，调用方的内存态保留不动。</summary>
        internal static bool Save(List<WatchRule> rules)
        {
            lock (Sync)
            {
                try
                {
                    string path = FilePath;
                    // Creates the data folder on the first save.
                    Directory.CreateDirectory(Path.GetDirectoryName(path));
                    // Version is always written as 1, and a null list is saved as an empty rule
                    // array.
                    var f = new RuleFile { Version = 1, Rules = rules ?? new List<WatchRule>() };
                    string tmp = path + ".tmp";
                    // The text is written as UTF-8 without a byte-order mark.
                    File.WriteAllText(tmp, JsonSerializer.Serialize(f, new JsonSerializerOptions { WriteIndented = true }),
                        new UTF8Encoding(encoderShouldEmitUTF8Identifier: false));
                    // File.Replace swaps the temp file over the existing one without keeping a
                    // backup; the first save just moves the temp file into place. A failure while
                    // writing the temp file leaves the old file intact.
                    if (File.Exists(path)) File.Replace(tmp, path, null);
                    else File.Move(tmp, path);
                    return true;
                }
                catch (Exception ex)
                {
                    FileLogger.Write("监视规则保存失败：" + ex.Message);
                    return false;
                }
            }
        }

        private static void TryBackupBroken()
        {
            try
            {
                string path = FilePath;
                string bak = path + ".bak";
                // Overwrites any earlier .bak. All errors are swallowed, so Load still falls back
                // to an empty list.
                if (File.Exists(path)) File.Copy(path, bak, overwrite: true);
            }
            catch { }
        }

        private sealed class RuleFile
        {
            public int Version { get; set; }
            public List<WatchRule> Rules { get; set; }
        }
    }
}
