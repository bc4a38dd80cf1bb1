/*
 * Keeps print history, saved print templates and app_meta key-value pairs in one SQLite file under
 * the data directory, and each public operation opens its own fresh connection. EnsureDb creates
 * the directory, the file and the schema. EnsureSchema brings older databases forward by adding
 * the folder and builtin columns only when HasColumn reports them missing. The history, template
 * and meta operations each run inside one shared lock, and most of them log or swallow errors and
 * return a default instead of throwing. Templates are stored as PrintOptions JSON. The self-test
 * methods check the live schema, the library and the migration, and the last two use throwaway
 * database files.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using Microsoft.Data.Sqlite;

namespace BatchPrintCN
{
    /// <summary>
    /// 本地 SQLite 数据库：保存打印历史、打印模板与 app_meta 键值。
    /// 数据库文件存于软件自己的数据目录。
    /// </summary>
    public static class SqliteStore
    {
        /// <summary>LoadTemplates 时观察到的「空壳」模板条目数（如 {}）。</summary>
        public static int EmptyTemplateCount { get; private set; }

        /// <summary>
        /// Shared by SaveTemplate, SaveBuiltinTemplate and LoadTemplates, so PrintOptions is
        /// written and read with the same settings. IncludeFields makes public fields serialize
        /// alongside properties, so a field-based option is neither dropped on save nor left at its
        /// default on load.
        /// </summary>
        static readonly JsonSerializerOptions JsonOpt = new JsonSerializerOptions { IncludeFields = true };

        /// <summary>
        /// Process-wide lock object. Every history, template and meta method holds it for the whole
        /// life of its connection, so only one of them works on the database at a time.
        /// </summary>
        static readonly object Sync = new object();
        /// <summary>
        /// Recomputed on each access from AppPaths.DataDir, so the file always sits in whatever
        /// that directory currently resolves to.
        /// </summary>
        static string DbPath => Path.Combine(AppPaths.DataDir, "history.db");
        static string ConnStr => "Data Source=" + DbPath;

        /// <summary>
        /// Makes the main database usable: directory, file and schema. Failures are only logged, so
        /// callers carry on, and later operations log their own errors if the database is still
        /// unusable.
        /// </summary>
        public static void EnsureDb()
        {
            lock (Sync)
            {
                try
                {
                    // CreateDirectory does nothing when the folder already exists, so this is
                    // harmless on every call.
                    Directory.CreateDirectory(Path.GetDirectoryName(DbPath)!);
                    using var c = new SqliteConnection(ConnStr);
                    // With the default open mode, opening creates history.db when it is absent.
                    c.Open();
                    EnsureSchema(c);
                }
                catch (Exception ex) { FileLogger.Write("SqliteStore.EnsureDb 失败：" + ex.Message); }
            }
        }

        /// <summary>
        /// Idempotent schema setup that works on any connection, including the self-test databases.
        /// It creates missing tables and indexes, then adds columns that older databases lack.
        /// Running it twice is harmless because creation uses IF NOT EXISTS and each ALTER is
        /// guarded by HasColumn.
        /// </summary>
        internal static void EnsureSchema(SqliteConnection conn)
        {
            // 建表（已存在则不动；老用户升级时不丢数据）
            using (var cmd = conn.CreateCommand())
            {
                // A fresh database gets folder and builtin right here, so the ALTERs below are
                // skipped. The UNIQUE on print_templates.name is what the ON CONFLICT(name)
                // clauses of SaveTemplate and SaveBuiltinTemplate rely on.
                cmd.CommandText = @"
CREATE TABLE IF NOT EXISTS print_history (
    id INTEGER PRIMARY KEY AUTOINCREMENT,
    name TEXT NOT NULL,
    ext TEXT NOT NULL DEFAULT '',
    copies INTEGER NOT NULL DEFAULT 1,
    pages INTEGER NOT NULL DEFAULT 0,
    success INTEGER NOT NULL DEFAULT 0,
    time TEXT NOT NULL,
    printer TEXT NOT NULL DEFAULT '',
    engine TEXT NOT NULL DEFAULT '',
    folder TEXT NOT NULL DEFAULT ''
);
CREATE TABLE IF NOT EXISTS print_templates (
    id INTEGER PRIMARY KEY AUTOINCREMENT,
    name TEXT NOT NULL UNIQUE,
    options_json TEXT NOT NULL,
    created_at TEXT NOT NULL,
    builtin INTEGER NOT NULL DEFAULT 0
);
CREATE TABLE IF NOT EXISTS app_meta (
    key TEXT PRIMARY KEY,
    value TEXT NOT NULL
);
CREATE INDEX IF NOT EXISTS idx_history_time ON print_history(time);
CREATE INDEX IF NOT EXISTS idx_history_printer ON print_history(printer);";
                cmd.ExecuteNonQuery();
            }
            // folder 列：旧库中该列不存在，按列存在与否决定是否 ALTER
            if (!HasColumn(conn, "print_history", "folder"))
            {
                using var alter = conn.CreateCommand();
                // SQLite needs a default for a NOT NULL column added by ALTER, and existing rows
                // take it. For example, two old rows both read folder='' afterwards, which
                // SelfTestFolderMigration checks.
                alter.CommandText = "ALTER TABLE print_history ADD COLUMN folder TEXT NOT NULL DEFAULT ''";
                alter.ExecuteNonQuery();
            }
            // builtin 列：区分内置模板与用户自存模板，默认 0（用户模板）。
            if (!HasColumn(conn, "print_templates", "builtin"))
            {
                using var alter = conn.CreateCommand();
                // Existing templates get builtin=0, so every template saved before this column
                // existed counts as a user template.
                alter.CommandText = "ALTER TABLE print_templates ADD COLUMN builtin INTEGER NOT NULL DEFAULT 0";
                alter.ExecuteNonQuery();
            }
        }

        /// <summary>检查 SQLite 表里某列是否已存在（ALTER 迁移的兼容判断，避免重复 ADD 报错）。</summary>
        internal static bool HasColumn(SqliteConnection conn, string table, string column)
        {
            using var cmd = conn.CreateCommand();
            cmd.CommandText = "PRAGMA table_info(" + table + ")";
            using var r = cmd.ExecuteReader();
            // Compared case-insensitively, matching SQLite's own handling of column names; for
            // example, FOLDER matches folder.
            while (r.Read()) { if (string.Equals(r.GetString(1), column, StringComparison.OrdinalIgnoreCase)) return true; }
            return false;
        }

        /// <summary>
        /// 自检：确保库 folder 列已就位（不存在则当场 ALTER 补齐）并报告结论。
        /// 写进自检报告，便于判断"列是否真的建好了"。
        /// </summary>
        public static string FolderColumnCheck()
        {
            try
            {
                // EnsureDb runs the migration first, so this reports whether the ALTER really left
                // the column in place. An EnsureDb failure was only logged, so the column test
                // below is what exposes it.
                EnsureDb();
                // Separate connection opened after EnsureDb has released the lock.
                using var c = new SqliteConnection(ConnStr);
                c.Open();
                return HasColumn(c, "print_history", "folder") ? "通过（print_history.folder 列存在）" : "失败：folder 列缺失";
            }
            catch (Exception ex) { return "失败：" + ex.Message; }
        }

        /// <summary>
        /// 自检：确认 print_templates.builtin 列已就位（不存在则当场 ALTER 补齐），
        /// 且 app_meta 表可读写（写入一个探针键、读回后删除）。
        /// </summary>
        public static string BuiltinSchemaCheck()
        {
            try
            {
                EnsureDb();
                bool hasBuiltin;
                using (var c = new SqliteConnection(ConnStr))
                {
                    c.Open();
                    // This connection is closed before SetMeta and GetMeta, which open their own
                    // under Sync.
                    hasBuiltin = HasColumn(c, "print_templates", "builtin");
                }
                if (!hasBuiltin) return "失败：print_templates.builtin 列缺失";
                // GUID-based key, so the probe does not overwrite an existing meta entry.
                var key = "probe-" + Guid.NewGuid().ToString("N");
                // SetMeta and GetMeta swallow their errors, so a broken app_meta shows up as back
                // being null or different, not as an exception.
                SetMeta(key, "1");
                var back = GetMeta(key);
                // Removes the probe row so the check leaves app_meta as it found it.
                using (var c = new SqliteConnection(ConnStr))
                {
                    c.Open();
                    using var del = c.CreateCommand();
                    del.CommandText = "DELETE FROM app_meta WHERE key=$k";
                    del.Parameters.AddWithValue("$k", key);
                    del.ExecuteNonQuery();
                }
                // Ordinal comparison: only the exact string written counts as a pass.
                return string.Equals(back, "1", StringComparison.Ordinal)
                    ? "通过（builtin 列在位＋app_meta 可写读）"
                    : "失败：app_meta 读写不通";
            }
            catch (Exception ex) { return "失败：" + ex.Message; }
        }

        /// <summary>写入一条打印记录（失败静默）。</summary>
        public static void InsertHistory(PrintRecord r)
        {
            // A null record is ignored without logging.
            if (r == null) return;
            lock (Sync)
            {
                try
                {
                    using var c = new SqliteConnection(ConnStr);
                    c.Open();
                    using var cmd = c.CreateCommand();
                    cmd.CommandText = "INSERT INTO print_history(name, ext, copies, pages, success, time, printer, engine, folder) " +
                                      "VALUES($n,$e,$c,$p,$s,$t,$r,$g,$f)";
                    cmd.Parameters.AddWithValue("$n", r.Name ?? "");
                    cmd.Parameters.AddWithValue("$e", r.Ext ?? "");
                    cmd.Parameters.AddWithValue("$c", r.Copies);
                    cmd.Parameters.AddWithValue("$p", r.Pages);
                    // Stored as 1 unless Success is false. QueryHistory maps only 1 back to true.
                    cmd.Parameters.AddWithValue("$s", r.Success != false ? 1 : 0);
                    // Sortable text layout. QueryHistory's range filters compare this text against
                    // SQLite date strings, so the layout must stay. For example, 'YYYY-MM-DD
                    // 08:30:00' sorts at or after today's 'YYYY-MM-DD', so a row from today passes
                    // the today filter.
                    cmd.Parameters.AddWithValue("$t", r.Time.ToString("yyyy-MM-dd HH:mm:ss"));
                    cmd.Parameters.AddWithValue("$r", r.Printer ?? "");
                    // A missing engine is stored as '-', while the other missing text fields
                    // become ''.
                    cmd.Parameters.AddWithValue("$g", r.Engine ?? "-");
                    cmd.Parameters.AddWithValue("$f", r.SourceFolder ?? "");
                    cmd.ExecuteNonQuery();
                }
                catch (Exception ex) { FileLogger.Write("SqliteStore.InsertHistory 失败：" + ex.Message); }
            }
        }

        /// <summary>
        /// Holder for one print_history row as read by QueryHistory, plus two computed display
        /// strings.
        /// </summary>
        public sealed class HistoryRow
        {
            public string Name { get; set; }
            public string Ext { get; set; }
            public int Copies { get; set; }
            public int Pages { get; set; }
            public bool Success { get; set; }
            public DateTime Time { get; set; }
            public string Printer { get; set; }
            public string Engine { get; set; }
            /// <summary>来源文件夹绝对路径；老记录为空串。</summary>
            public string Folder { get; set; }

            /// <summary>
            /// 状态列显示文案：按资源键从当前应用资源中查找本地化文案；
            /// 找不到时兜底为中文"成功/失败"。
            /// </summary>
            public string StatusText
            {
                get
                {
                    // The resource key is chosen by Success, and the lookup goes through the
                    // running WPF application's resources.
                    var key = Success ? "s.HistStatusOk" : "s.HistStatusFail";
                    string? localized = null;
                    try
                    {
                        // Application.Current is null when no WPF application is running, and
                        // TryFindResource returns null for a missing key. The 'as string' cast
                        // also yields null for a non-string resource, so all three cases fall
                        // through to the built-in Chinese text.
                        localized = System.Windows.Application.Current != null
                            ? System.Windows.Application.Current.TryFindResource(key) as string
                            : null;
                    }
                    catch { localized = null; }
                    // An empty localized string is treated as missing too.
                    if (!string.IsNullOrEmpty(localized)) return localized;
                    return Success ? "成功" : "失败";
                }
            }

            /// <summary>来源文件夹列显示文案（空串→"—"）。</summary>
            public string FolderText => string.IsNullOrEmpty(Folder) ? "—" : Folder;
        }

        /// <summary>按时间降序读打印历史；printerFilter 为 null 查全部。</summary>
        public static List<HistoryRow> QueryHistory(string printerFilter = null, string range = "all", int limit = 500)
        {
            // Filled row by row. On an exception the error is logged and the rows read so far are
            // returned, so callers get a possibly short list, never an exception.
            var list = new List<HistoryRow>();
            lock (Sync)
            {
                try
                {
                    using var c = new SqliteConnection(ConnStr);
                    c.Open();
                    using var cmd = c.CreateCommand();
                    // WHERE 1=1 lets each optional filter be appended the same way, with AND.
                    var sql = "SELECT name,ext,copies,pages,success,time,printer,engine,folder FROM print_history WHERE 1=1";
                    // A blank or whitespace filter means all printers; otherwise the match is
                    // exact.
                    if (!string.IsNullOrWhiteSpace(printerFilter)) { sql += " AND printer=$p"; cmd.Parameters.AddWithValue("$p", printerFilter); }
                    // Range values other than today, week and tendays, such as the default all,
                    // add no time filter. today compares against date('now','localtime'), which
                    // has no time part, so it works by text: 'YYYY-MM-DD 00:00:01' >=
                    // 'YYYY-MM-DD'. week and tendays compare against a full local datetime 7 or 10
                    // days back.
                    if (range == "today") sql += " AND time >= date('now','localtime')";
                    else if (range == "week") sql += " AND time >= datetime('now','localtime','-7 days')";
                    else if (range == "tendays") sql += " AND time >= datetime('now','localtime','-10 days')";
                    // Newest inserted first. AUTOINCREMENT ids only grow, so this is insertion
                    // order, which can differ from the order of the stored time values.
                    sql += " ORDER BY id DESC";
                    // A limit of 0 or less removes the cap; the default is 500.
                    if (limit > 0) { sql += " LIMIT $l"; cmd.Parameters.AddWithValue("$l", limit); }
                    cmd.CommandText = sql;
                    using var r = cmd.ExecuteReader();
                    while (r.Read())
                    {
                        // Ordinals follow the SELECT list. A time that fails to parse becomes
                        // DateTime.MinValue instead of dropping the row, and only success=1 reads
                        // as true.
                        list.Add(new HistoryRow
                        {
                            Name = r.GetString(0),
                            Ext = r.GetString(1),
                            Copies = r.GetInt32(2),
                            Pages = r.GetInt32(3),
                            Success = r.GetInt32(4) == 1,
                            Time = DateTime.TryParse(r.GetString(5), out var ct) ? ct : DateTime.MinValue,
                            Printer = r.GetString(6),
                            Engine = r.GetString(7),
                            // folder 列 NOT NULL DEFAULT ''，ALTER 迁移后旧行即为空串；此处防御性判 null 兜底
                            Folder = r.IsDBNull(8) ? "" : r.GetString(8),
                        });
                    }
                }
                catch (Exception ex) { FileLogger.Write("SqliteStore.QueryHistory 失败：" + ex.Message); }
            }
            return list;
        }

        /// <summary>所有涉及过的打印机（去重，筛选下拉用）。</summary>
        public static List<string> QueryPrinters()
        {
            var list = new List<string>();
            lock (Sync)
            {
                try
                {
                    using var c = new SqliteConnection(ConnStr);
                    c.Open();
                    using var cmd = c.CreateCommand();
                    // Distinct non-empty printer names in ascending order. Any error is swallowed
                    // without a log entry and leaves an empty or partial list.
                    cmd.CommandText = "SELECT DISTINCT printer FROM print_history WHERE printer != '' ORDER BY printer";
                    using var r = cmd.ExecuteReader();
                    while (r.Read()) list.Add(r.GetString(0));
                }
                catch { }
            }
            return list;
        }

        /// <summary>保存/覆盖一个模板（按名字 UPSERT）。</summary>
        public static void SaveTemplate(string name, PrintOptions opt)
        {
            // Blank names and null options are ignored silently.
            if (string.IsNullOrWhiteSpace(name) || opt == null) return;
            lock (Sync)
            {
                try
                {
                    using var c = new SqliteConnection(ConnStr);
                    c.Open();
                    using var cmd = c.CreateCommand();
                    // UPSERT on the unique name. An existing row, even a built-in one, is
                    // overwritten and reset to builtin=0. Its created_at is refreshed, so it sorts
                    // first in UserTemplateNames and LoadTemplates.
                    cmd.CommandText = "INSERT INTO print_templates(name, options_json, created_at, builtin)\n" +
                        "VALUES($n,$j,$t,0)\n" +
                        "ON CONFLICT(name) DO UPDATE SET options_json=excluded.options_json, created_at=excluded.created_at, builtin=0";
                    // Trimmed, so ' A ' and 'A' address the same template. IsBuiltinTemplate and
                    // DeleteTemplate trim the same way.
                    cmd.Parameters.AddWithValue("$n", name.Trim());
                    cmd.Parameters.AddWithValue("$j", JsonSerializer.Serialize(opt, JsonOpt));
                    // Local time in a text layout whose string order is chronological, which the
                    // ORDER BY created_at DESC queries depend on.
                    cmd.Parameters.AddWithValue("$t", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
                    cmd.ExecuteNonQuery();
                }
                catch (Exception ex) { FileLogger.Write("SqliteStore.SaveTemplate 失败：" + ex.Message); }
            }
        }

        /// <summary>
        /// 插入一个内置模板（builtin=1）。同名模板已存在时什么也不做（DO NOTHING），
        /// 绝不覆盖已有模板。返回是否成功落库（命名冲突返 false = 跳过本条）。
        /// </summary>
        public static bool SaveBuiltinTemplate(string name, PrintOptions opt)
        {
            // Returns false for a blank name or null options without touching the database.
            if (string.IsNullOrWhiteSpace(name) || opt == null) return false;
            lock (Sync)
            {
                try
                {
                    using var c = new SqliteConnection(ConnStr);
                    c.Open();
                    using var cmd = c.CreateCommand();
                    // DO NOTHING leaves any existing template of that name, user or built-in,
                    // unchanged.
                    cmd.CommandText = "INSERT INTO print_templates(name, options_json, created_at, builtin)\n" +
                        "VALUES($n,$j,$t,1) ON CONFLICT(name) DO NOTHING";
                    cmd.Parameters.AddWithValue("$n", name.Trim());
                    cmd.Parameters.AddWithValue("$j", JsonSerializer.Serialize(opt, JsonOpt));
                    cmd.Parameters.AddWithValue("$t", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
                    // ExecuteNonQuery reports rows changed: 1 for a new insert, 0 when the name
                    // already existed. For example, seeding the same built-in twice yields true,
                    // then false.
                    return cmd.ExecuteNonQuery() > 0;
                }
                catch (Exception ex) { FileLogger.Write("SqliteStore.SaveBuiltinTemplate 失败：" + ex.Message); return false; }
            }
        }

        /// <summary>
        /// 用户自存模板名列表（builtin=0），按创建时间降序。
        /// </summary>
        public static List<string> UserTemplateNames()
        {
            var list = new List<string>();
            lock (Sync)
            {
                try
                {
                    using var c = new SqliteConnection(ConnStr);
                    c.Open();
                    using var cmd = c.CreateCommand();
                    // Only builtin=0 rows are listed. A name overwritten by SaveTemplate moves to
                    // the front because its created_at is refreshed.
                    cmd.CommandText = "SELECT name FROM print_templates WHERE builtin=0 ORDER BY created_at DESC";
                    using var r = cmd.ExecuteReader();
                    while (r.Read()) list.Add(r.GetString(0));
                }
                catch (Exception ex) { FileLogger.Write("SqliteStore.UserTemplateNames 失败：" + ex.Message); }
            }
            return list;
        }

        /// <summary>模板名是否属内置模板（builtin=1）。</summary>
        public static bool IsBuiltinTemplate(string name)
        {
            if (string.IsNullOrWhiteSpace(name)) return false;
            lock (Sync)
            {
                try
                {
                    using var c = new SqliteConnection(ConnStr);
                    c.Open();
                    using var cmd = c.CreateCommand();
                    // COUNT(*) comes back as a 64-bit integer, hence the long cast. A name stored
                    // as a user template counts as not built-in, and any error reads as false.
                    cmd.CommandText = "SELECT COUNT(*) FROM print_templates WHERE name=$n AND builtin=1";
                    cmd.Parameters.AddWithValue("$n", name.Trim());
                    return (long)cmd.ExecuteScalar() > 0;
                }
                catch { return false; }
            }
        }

        /// <summary>
        /// 按 key 读一条 app_meta（不存在返回 null）。
        /// </summary>
        public static string? GetMeta(string key)
        {
            // Blank keys return null without a query. Keys are trimmed here and in SetMeta, so
            // both agree on the stored key.
            if (string.IsNullOrWhiteSpace(key)) return null;
            lock (Sync)
            {
                try
                {
                    using var c = new SqliteConnection(ConnStr);
                    c.Open();
                    using var cmd = c.CreateCommand();
                    cmd.CommandText = "SELECT value FROM app_meta WHERE key=$k";
                    cmd.Parameters.AddWithValue("$k", key.Trim());
                    var obj = cmd.ExecuteScalar();
                    // ExecuteScalar gives null when no row matches. The value column is NOT NULL,
                    // so the DBNull branch only guards the conversion.
                    return obj == null || obj is DBNull ? null : Convert.ToString(obj);
                }
                catch (Exception ex) { FileLogger.Write("SqliteStore.GetMeta 失败：" + ex.Message); return null; }
            }
        }

        /// <summary>
        /// 设置一条 app_meta（UPSERT；失败静默）。
        /// </summary>
        public static void SetMeta(string key, string value)
        {
            if (string.IsNullOrWhiteSpace(key)) return;
            lock (Sync)
            {
                try
                {
                    using var c = new SqliteConnection(ConnStr);
                    c.Open();
                    using var cmd = c.CreateCommand();
                    // UPSERT on the key primary key: it inserts the entry or replaces its value. A
                    // null value is stored as '' because value is NOT NULL, so GetMeta later
                    // returns '' rather than null for it.
                    cmd.CommandText = "INSERT INTO app_meta(key, value) VALUES($k,$v) " +
                                      "ON CONFLICT(key) DO UPDATE SET value=excluded.value";
                    cmd.Parameters.AddWithValue("$k", key.Trim());
                    cmd.Parameters.AddWithValue("$v", value ?? "");
                    cmd.ExecuteNonQuery();
                }
                catch (Exception ex) { FileLogger.Write("SqliteStore.SetMeta 失败：" + ex.Message); }
            }
        }

        /// <summary>列出全部模板 → name,options。</summary>
        public static List<(string Name, PrintOptions Opt)> LoadTemplates()
        {
            var list = new List<(string Name, PrintOptions Opt)>();
            // 每次实际加载前重置，确保计数只反映"本次"观察
            EmptyTemplateCount = 0;
            lock (Sync)
            {
                try
                {
                    using var c = new SqliteConnection(ConnStr);
                    c.Open();
                    using var cmd = c.CreateCommand();
                    // All templates, built-in and user, newest created_at first.
                    cmd.CommandText = "SELECT name, options_json FROM print_templates ORDER BY created_at DESC";
                    using var r = cmd.ExecuteReader();
                    while (r.Read())
                    {
                        try
                        {
                            var name = r.GetString(0);
                            var json = r.GetString(1) ?? "";
                            var trimmed = json.Trim();
                            // 空壳 json（{}、空串、仅空白）按 Opt=null 返回，并计入 EmptyTemplateCount。
                            // JsonSerializer.Deserialize 对 "{}" 会得到一个非 null 且全默认的 PrintOptions，
                            // 故此处先判空短路。
                            if (trimmed.Length == 0 || trimmed.Replace(" ", "") == "{}")
                            {
                                // Only spaces are stripped before the test, so '{ }' counts as
                                // empty, while a brace pair split by a newline goes on to the
                                // deserializer.
                                EmptyTemplateCount++;
                                // The name stays in the list with a null Opt, so callers must
                                // check Opt before using it.
                                list.Add((name, null!));
                                continue;
                            }
                            // Deserialize returns null for the JSON literal null, and such rows
                            // are skipped. Rows that throw are skipped by the empty catch below.
                            // Neither kind changes EmptyTemplateCount.
                            var opt = JsonSerializer.Deserialize<PrintOptions>(trimmed, JsonOpt);
                            if (opt != null) list.Add((name, opt));
                        }
                        catch { }
                    }
                }
                catch (Exception ex) { FileLogger.Write("SqliteStore.LoadTemplates 失败：" + ex.Message); }
            }
            // If opening or querying fails, the error is logged and whatever was read so far is
            // returned.
            return list;
        }

        /// <summary>
        /// Deletes a template by its trimmed name, whether built-in or user. A missing name or any
        /// error is silently ignored.
        /// </summary>
        public static void DeleteTemplate(string name)
        {
            if (string.IsNullOrWhiteSpace(name)) return;
            lock (Sync)
            {
                try
                {
                    using var c = new SqliteConnection(ConnStr);
                    c.Open();
                    using var cmd = c.CreateCommand();
                    cmd.CommandText = "DELETE FROM print_templates WHERE name=$n";
                    cmd.Parameters.AddWithValue("$n", name.Trim());
                    cmd.ExecuteNonQuery();
                }
                catch { }
            }
        }

        /// <summary>
        /// 自检：Microsoft.Data.Sqlite 建表/插入/查询/删除（返回「通过/失败」结论，写进自检报告）。
        /// 方法：在 tempDir 下开一个独立的临时 sqlite 自检库（不碰主库 history.db，避免污染真实历史），
        ///       建表 → 插入 1 行 → 查询计数 → 删除 → 自检结束。
        /// 失败静默返回「失败：原因」。
        /// </summary>
        public static string SelfTest(string tempDir)
        {
            try
            {
                Directory.CreateDirectory(tempDir);
                // The GUID file name gives each run its own new database, separate from history.db
                // and from other runs.
                var dbFile = Path.Combine(tempDir, "selftest-" + Guid.NewGuid().ToString("N") + ".db");
                using (var c = new SqliteConnection("Data Source=" + dbFile))
                {
                    // Opening creates the file.
                    c.Open();
                    // 建表
                    using (var cmd = c.CreateCommand())
                    {
                        cmd.CommandText = "CREATE TABLE t(id INTEGER PRIMARY KEY, name TEXT);";
                        cmd.ExecuteNonQuery();
                    }
                    // 插入 1 行
                    using (var cmd = c.CreateCommand())
                    {
                        cmd.CommandText = "INSERT INTO t(name) VALUES('自检');";
                        cmd.ExecuteNonQuery();
                    }
                    // 查询计数
                    using (var cmd = c.CreateCommand())
                    {
                        cmd.CommandText = "SELECT COUNT(*) FROM t;";
                        // Exactly one row is expected after one insert.
                        var n = (long)cmd.ExecuteScalar();
                        if (n != 1) return "失败：插入/查询计数异常 " + n;
                    }
                    // 删除
                    using (var cmd = c.CreateCommand())
                    {
                        cmd.CommandText = "DELETE FROM t;";
                        cmd.ExecuteNonQuery();
                    }
                }
                // 清掉临时自检库文件（失败可忽略）
                try { if (File.Exists(dbFile)) File.Delete(dbFile); } catch { }
                return "通过（建表/插入/查询/删除）";
            }
            catch (Exception ex) { return "失败：" + ex.Message; }
        }

        /// <summary>
        /// 自检：folder 列迁移 + 兼容。旧库 ALTER 成功 / 再跑幂等 / 旧行空串兜底 / 新行读写回显。
        /// 用临时 sqlite 自检库，失败返回「失败：原因」。
        /// </summary>
        public static string SelfTestFolderMigration(string tempDir)
        {
            try
            {
                Directory.CreateDirectory(tempDir);
                // Fresh GUID-named database, so the table without the folder column is always
                // created from scratch.
                var dbFile = Path.Combine(tempDir, "selftest-v42-" + Guid.NewGuid().ToString("N") + ".db");
                using (var c = new SqliteConnection("Data Source=" + dbFile))
                {
                    c.Open();
                    // 1) 用旧结构建库（不含 folder 列），插两条旧行
                    using (var cmd = c.CreateCommand())
                    {
                        // print_history without the folder column: the layout EnsureSchema has to
                        // migrate.
                        cmd.CommandText = @"
CREATE TABLE print_history (
    id INTEGER PRIMARY KEY AUTOINCREMENT,
    name TEXT NOT NULL,
    ext TEXT NOT NULL DEFAULT '',
    copies INTEGER NOT NULL DEFAULT 1,
    pages INTEGER NOT NULL DEFAULT 0,
    success INTEGER NOT NULL DEFAULT 0,
    time TEXT NOT NULL,
    printer TEXT NOT NULL DEFAULT '',
    engine TEXT NOT NULL DEFAULT ''
);";
                        cmd.ExecuteNonQuery();
                    }
                    using (var cmd = c.CreateCommand())
                    {
                        // Two rows inserted without folder; the COUNT check below expects exactly
                        // these two.
                        cmd.CommandText = "INSERT INTO print_history(name, ext, copies, pages, success, time, printer, engine) " +
                                          "VALUES('旧文档.docx','.docx',1,2,1,'2026-09-17 10:00:00','Microsoft Print to PDF','com')";
                        cmd.ExecuteNonQuery();
                    }
                    using (var cmd = c.CreateCommand())
                    {
                        cmd.CommandText = "INSERT INTO print_history(name, ext, copies, pages, success, time, printer, engine) " +
                                          "VALUES('旧表.xlsx','.xlsx',1,1,0,'2026-09-17 10:05:00','Microsoft Print to PDF','minipdf')";
                        cmd.ExecuteNonQuery();
                    }
                    // 2) 跑 ALTER 迁移，不丢数据，旧行 folder 应为空串
                    EnsureSchema(c);
                    // 3) 幂等：再跑一遍不抛异常
                    EnsureSchema(c);
                    // Checked after both EnsureSchema calls. The second call must find the column
                    // through HasColumn and skip the ALTER; otherwise it would throw on the
                    // duplicate column and land in the catch.
                    if (!HasColumn(c, "print_history", "folder"))
                        return "失败：迁移后 folder 列缺失";
                    // 4) 旧行 folder 为空串
                    using (var cmd = c.CreateCommand())
                    {
                        cmd.CommandText = "SELECT COUNT(*) FROM print_history WHERE folder = ''";
                        var n = (long)cmd.ExecuteScalar();
                        // Both old rows must have received the ALTER default ''.
                        if (n != 2) return "失败：旧行 folder 应为空串，实际 " + n;
                    }
                    // 5) 新行能读写 folder 且回显
                    using (var cmd = c.CreateCommand())
                    {
                        // A new row with a non-empty folder shows that the migrated column accepts
                        // written values.
                        cmd.CommandText = "INSERT INTO print_history(name, ext, copies, pages, success, time, printer, engine, folder) " +
                                          "VALUES('新文档.docx','.docx',1,1,1,'2026-09-17 11:00:00','Microsoft Print to PDF','minipdf','C:\\docs\\报告')";
                        cmd.ExecuteNonQuery();
                    }
                    using (var cmd = c.CreateCommand())
                    {
                        cmd.CommandText = "SELECT folder FROM print_history WHERE name='新文档.docx'";
                        var o = cmd.ExecuteScalar();
                        // Exact string comparison confirms the value reads back unchanged.
                        if (o == null || (string)o != "C:\\docs\\报告") return "失败：folder 写入/读回异常";
                    }
                }
                // Runs after the using block has closed the connection; a failure to delete is
                // ignored.
                try { if (File.Exists(dbFile)) File.Delete(dbFile); } catch { }
                return "通过（旧库迁移/幂等/旧行空串/新行读写）";
            }
            catch (Exception ex) { return "失败：" + ex.Message; }
        }
    }
}
