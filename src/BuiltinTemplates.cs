/*
 * Seeds four A4 option presets into the template store once per database, named from the current
 * language's resource strings. Specs pairs each resource key with an options mutator. Names,
 * OptionsFor and Seed all walk Specs in order, and each new PrintOptions gets PaperDisplayName
 * "A4" before its mutator runs. EnsureSeeded checks a meta flag in SqliteStore; once the flag is
 * set it never seeds again, so deleted presets stay gone.
 */
using System;
using System.Collections.Generic;
using System.Drawing.Printing;
using System.Windows;

namespace BatchPrintCN
{
    /// <summary>
    /// 默认模板预置：四枚常见组合（A4 × 彩色/黑白 × 单双面），首次启动装进模板库。
    /// 模板名取自当前语言字典；模板只带选项，不带打印机。
    /// </summary>
    internal static class BuiltinTemplates
    {
        /// <summary>播种标记：有了就不再播——删掉某枚也不会回来。</summary>
        internal const string MetaSeeded = "builtin_tpl_seeded_v1";

        /// <summary>预置枚数。</summary>
        internal const int Count = 4;

        /// <summary>
        /// 四枚名字（取自当前语言字典；缺 key 或空白的略过）。
        /// </summary>
        internal static List<string> Names()
        {
            var list = new List<string>(Specs.Length);
            foreach (var kv in Specs)
            {
                var n = Res(kv.Key);
                // Names are trimmed, and a missing or blank resource drops that entry, so the list
                // can hold fewer than four.
                if (!string.IsNullOrWhiteSpace(n)) list.Add(n.Trim());
            }
            return list;
        }

        /// <summary>某枚的选项样子（按名字精确匹配；页尺显示名为 A4）。</summary>
        internal static PrintOptions OptionsFor(string name)
        {
            foreach (var kv in Specs)
            {
                // Ordinal, case-sensitive match of the untrimmed resource text against the trimmed
                // argument. A null name is compared as "".
                if (string.Equals(Res(kv.Key), name == null ? "" : name.Trim(), StringComparison.Ordinal))
                {
                    var o = new PrintOptions(); o.PaperDisplayName = "A4";
                    kv.Value(o);
                    return o;
                }
            }
            return null;                                  // 名不在表内
        }

        /// <summary>播种动作：逐枚落库；返回 SaveBuiltinTemplate 报告新增的枚数。</summary>
        internal static int Seed()
        {
            // The database is ensured here as well, because Seed can be called directly.
            SqliteStore.EnsureDb();
            int added = 0;
            foreach (var kv in Specs)
            {
                var name = (Res(kv.Key) ?? "").Trim();
                if (name.Length == 0) continue;
                var o = new PrintOptions(); o.PaperDisplayName = "A4";
                kv.Value(o);
                // A false result from SaveBuiltinTemplate is not counted, so added can be below
                // four.
                if (SqliteStore.SaveBuiltinTemplate(name, o)) added++;
            }
            return added;
        }

        /// <summary>
        /// 启动时调一次（在主窗体创建之前）：无标记 = 播种 + 落标记 + 写一行日志；有标记 = 直接返回 0。
        /// </summary>
        internal static int EnsureSeeded()
        {
            SqliteStore.EnsureDb();
            // Any non-empty meta value counts as seeded; its content is not checked.
            if (!string.IsNullOrEmpty(SqliteStore.GetMeta(MetaSeeded))) return 0;
            int n = Seed();
            // The flag is written even when zero templates were added, for example when every
            // resource name was missing, so later launches do not retry.
            SqliteStore.SetMeta(MetaSeeded, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
            FileLogger.Write("默认模板预置：本次新增 " + n.ToString() + " 枚（内置标记 builtin=1，不吃免费版自建名额）。");
            return n;
        }

        /// <summary>读本语言字典里的资源名（缺 key 则返回 null，调用方自兜底）。</summary>
        private static string Res(string key)
        {
            try
            {
                // Unlike the L helpers elsewhere, this returns null for a missing key rather than
                // the key itself.
                return (Application.Current == null ? null : Application.Current.TryFindResource(key)) as string;
            }
            catch { return null; }
        }

        /// <summary>四枚组合表（资源名 → 选项 mutator）。顺序即列表显示序。</summary>
        private static readonly KeyValuePair<string, Action<PrintOptions>>[] Specs = new[]
        {
            new KeyValuePair<string, Action<PrintOptions>>("s.TplBuiltinA4MonoSimplex", o =>
            {
                o.Paper  = PaperKind.A4;
                o.Color  = ColorMode.Mono;
                o.Duplex = DuplexMode.Simplex;
            }),
            new KeyValuePair<string, Action<PrintOptions>>("s.TplBuiltinA4MonoDuplex", o =>
            {
                o.Paper  = PaperKind.A4;
                o.Color  = ColorMode.Mono;
                o.Duplex = DuplexMode.Duplex;
            }),
            new KeyValuePair<string, Action<PrintOptions>>("s.TplBuiltinA4ColorSimplex", o =>
            {
                o.Paper  = PaperKind.A4;
                o.Color  = ColorMode.Color;
                o.Duplex = DuplexMode.Simplex;
            }),
            new KeyValuePair<string, Action<PrintOptions>>("s.TplBuiltinA4ColorDuplex", o =>
            {
                o.Paper  = PaperKind.A4;
                o.Color  = ColorMode.Color;
                o.Duplex = DuplexMode.Duplex;
            }),
        };
    }
}
