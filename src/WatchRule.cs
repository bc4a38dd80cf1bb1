/*
 * Holds one folder-watch rule as plain settable properties, which the JSON store writes and reads
 * as they are. New creates a rule with a fresh Id and defaults. Display derives the name shown to
 * the user from Name, or from the folder when Name is blank.
 */
using System;

namespace BatchPrintCN
{
    /// <summary>一条「文件夹监视」规则 —— 选中的文件夹一旦出现支持的文档，自动按规则打印。
    /// 规则存在独立的 watch-rules.json 里。</summary>
    public sealed class WatchRule
    {
        /// <summary>规则的唯一标识（GUID）—— 「改名 / 改路径」不影响对同一条规则的识别。</summary>
        public string Id { get; set; }
        /// <summary>用户取的名字（可空）—— 为空时列表里显示文件夹名。</summary>
        public string Name { get; set; }
        /// <summary>文件夹的完整路径（绝对路径）。不会自建不存在的文件夹。</summary>
        public string Folder { get; set; }
        /// <summary>子文件夹里出现的文档是否也纳入监视。</summary>
        public bool IncludeSubfolders { get; set; }
        /// <summary>允许的扩展名，分号/逗号/空白分隔，带不带点均可（pdf docx）；
        /// 留空 = 所有支持的文档格式。</summary>
        public string Types { get; set; }
        /// <summary>监视全天候？</summary>
        public bool AllDay { get; set; }
        /// <summary>监视时段的起点 HH:mm。跨零点合法（22:00 起、06:00 止）。</summary>
        public string StartTime { get; set; }
        /// <summary>监视时段的终点 HH:mm；起点 = 终点的一刻语义为「全天候」。</summary>
        public string EndTime { get; set; }
        /// <summary>这条规则的打印机（设备名，可空 = 跟随全局「打印机策略」）。</summary>
        public string Printer { get; set; }
        /// <summary>套用的模板名（可空 = 不套模板）。</summary>
        public string TemplateName { get; set; }
        /// <summary>打印成功后是否把文件移走；默认「不动原文件」。</summary>
        public bool MoveAfterPrint { get; set; }
        /// <summary>这条规则是开的。关掉 = 只暂停监视，规则本身保留。</summary>
        public bool Enabled { get; set; }

        /// <summary>新建一条默认规则：全天候、不限类型、跟随全局打印机、启用。</summary>
        public static WatchRule New(string folder)
        {
            // The Id is a 32-character hex GUID with no dashes. StartTime and EndTime hold 08:00
            // and 18:00 even though AllDay is on, so turning AllDay off starts from that window.
            return new WatchRule
            {
                Id = Guid.NewGuid().ToString("N"),
                Folder = folder,
                Name = "",
                Types = "",
                AllDay = true,
                StartTime = "08:00",
                EndTime = "18:00",
                Printer = "",
                TemplateName = "",
                MoveAfterPrint = false,
                Enabled = true,
            };
        }

        /// <summary>界面上显示的名字：有自定义名用之，否则用文件夹名（不含完整路径）。</summary>
        public string Display
        {
            get
            {
                // A custom name wins and is trimmed; a blank or whitespace-only name falls back to
                // the folder.
                if (!string.IsNullOrWhiteSpace(Name)) return Name.Trim();
                return SafeDirName(Folder);
            }
        }

        private static string SafeDirName(string folder)
        {
            try
            {
                // A blank folder gives an empty display name, and so does any exception below.
                if (string.IsNullOrWhiteSpace(folder)) return "";
                // Trailing separators are trimmed first because GetFileName of "D:\Scan\" returns
                // empty; after trimming, "D:\Scan" gives "Scan".
                return System.IO.Path.GetFileName(folder.TrimEnd(
                    System.IO.Path.DirectorySeparatorChar,
                    System.IO.Path.AltDirectorySeparatorChar));
            }
            catch { return ""; }
        }
    }
}
