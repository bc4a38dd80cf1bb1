/*
 * Watches the folders of enabled rules and hands each finished new file to an injected print
 * callback, optionally moving it afterwards. FileSystemWatcher events only append candidates to
 * their rule's pending list. A dispatcher timer calls Pump and then PumpMoves on each tick. Pump
 * decides under Sync which candidates are stable, of the right type, not already printed and
 * inside the time window. The print callback, logging and moves run after the lock is released;
 * moves are queued in MoveQueue and carried out by PumpMoves only while Busy reports false.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Threading;

namespace BatchPrintCN
{
    /// <summary>
    /// 文件夹监视引擎：[FileSystemWatcher] 的事件只做一件事——登记候选（[Pending]）；真正 [Pump] 在 UI 线程每 500 毫秒跑一次：
    /// 文件大小稳定且能独占打开才放行，再按文件类型、已打印记录、生效时段检查后交给打印回调。
    /// 开了“打印后移动”的规则，文件会挪到监视目录下的 [已完成] 子目录，绝不删除。
    /// [Stats] 是当前运行段的累计计数（仅顶栏展示）。
    /// 并发模型：[Sync] 一把锁内只挑选候选不阻塞；打印回调与移动文件都在锁外做。
    /// </summary>
    internal static class WatchEngine
    {
        /// <summary>泵周期。</summary>
        internal const int PumpMilliseconds = 500;

        /// <summary>候选最大等待时长。写了这么久仍写不完（或一直被写方占着）就放弃——别为一份始终打不开的文件永久压住这条规则的泵。</summary>
        internal const long MaxWaitMilliseconds = 1800000L;

        /// <summary>已打印记录的上限，到了就丢掉前一半。</summary>
        private const int HandledCap = 4000;

        /// <summary>各规则的监视中状态（Id → 状态）。锁 [Sync] 内访问。</summary>
        private static readonly Dictionary<string, State> States = new Dictionary<string, State>(StringComparer.Ordinal);

        /// <summary>已打印过的文件：绝对路径 → "大小@写入时刻"。防止之后再触发的事件把同一份文件再打印一遍。</summary>
        private static readonly Dictionary<string, string> Handled = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        /// <summary>打印完成后待移动的文件。必须等 [Busy] 为假才移。</summary>
        private static readonly List<KeyValuePair<WatchRule, string>> MoveQueue = new List<KeyValuePair<WatchRule, string>>();

        /// <summary>
        /// Guards States, Handled, MoveQueue and _pump. OnEvent takes it from watcher event threads
        /// and Pump takes it from the timer, so Pump keeps the print callback, logging and file
        /// moves outside it.
        /// </summary>
        private static readonly object Sync = new object();
        /// <summary>
        /// Null means not running. Apply reuses an existing timer and only creates and wires a new
        /// one when this is null, so the Tick handler is attached once per timer.
        /// </summary>
        private static DispatcherTimer _pump;
        /// <summary>
        /// Origin for NowMs, reset by each Apply. Candidate timestamps are milliseconds since this
        /// moment.
        /// </summary>
        private static long _startedAtTicks;

        /// <summary>当前运行段的累计计数（供设置页顶栏展示）。</summary>
        internal sealed class RuleStats
        {
            /// <summary>
            /// Incremented in Pump at hand-off, before the callback runs, so it counts hand-offs
            /// even when the callback then refuses the file.
            /// </summary>
            public int Fired;       // 已交打印
            public int SkippedWindow; // 时段外跳过
            public int SkippedType;   // 文件格式不符跳过
            public int TimedOut;      // 写入等待超时后放弃
            public int Moved;         // 打印成功后已移走的文件数
            /// <summary>
            /// Holds the file name only, without the folder. It is set at hand-off, on a
            /// time-window skip and after a move attempt.
            /// </summary>
            public string LastFile = "";
        }

        /// <summary>
        /// A file waiting to finish being written. Size is the last observed length (-1 if
        /// unreadable), LastChangeMs is the NowMs value when that length last changed, and FirstMs
        /// is when the event arrived. MaxWaitMilliseconds is measured from FirstMs.
        /// </summary>
        private sealed class Cand
        {
            public string Path;
            public long Size;
            public long LastChangeMs;
            public long FirstMs;
        }

        /// <summary>
        /// Live state for one rule: the rule, its watcher and the candidates that watcher raised.
        /// Pending is scanned from the end, so entries can be removed while iterating.
        /// </summary>
        private sealed class State
        {
            public WatchRule Rule;
            public FileSystemWatcher Watcher;
            public readonly List<Cand> Pending = new List<Cand>();
            public readonly RuleStats Stats = new RuleStats();
        }

        // ---------- 接线（由主窗口注入） ----------

        /// <summary>「现在能不能打下一份」——为真就先不交打印、也不移动文件。</summary>
        internal static Func<bool> Busy;

        /// <summary>打印回调：参数 = 命中的规则 + 等着打印的文件绝对路径。在锁外执行。</summary>
        internal static Func<WatchRule, string, bool> Fire;

        /// <summary>现在几点几分（本机时区）。测试时换成函数返回固定时刻，真实运行保持默认。</summary>
        internal static Func<DateTime> Clock;

        /// <summary>打印后移动文件的方法：参数 = 规则 + 源文件绝对路径。测试用来模拟"文件被占用"，运行时为空（用文件系统 MOVE）。</summary>
        internal static Action<WatchRule, string> MoveOverride;

        /// <summary>泵是否在运行。</summary>
        internal static bool IsRunning
        {
            get
            {
                lock (Sync)
                {
                    return _pump != null;
                }
            }
        }

        /// <summary>现在几点几分（本机时区）。</summary>
        internal static DateTime Now() => Clock != null ? Clock() : DateTime.Now;

        /// <summary>
        /// Milliseconds since the last Apply, using the same Clock as Now, so tests that replace
        /// Clock also move candidate timing. Example: Clock set 700 ms past the Apply moment gives
        /// 700.
        /// </summary>
        private static long NowMs() => (Now().Ticks - _startedAtTicks) / TimeSpan.TicksPerMillisecond;

        /// <summary>按给定规则集合重启监视（启动时、设置页切页时调用；测试直接以参数调用）。
        /// 失败处理：某条规则监视目录起不来，只在日志记一行并跳过——不把整个引擎卡死，其余规则照常工作。
        /// 重启时内存里的候选与统计会一起丢失。</summary>
        internal static void Apply(IEnumerable<WatchRule> rules)
        {
            lock (Sync)
            {
                // Disposes every old watcher and clears States first, which is why earlier
                // candidates and counters are lost on restart.
                StopWatchersOnly();
                if (rules == null) return;

                foreach (WatchRule r in rules)
                {
                    if (r == null || !r.Enabled) continue;
                    if (string.IsNullOrWhiteSpace(r.Folder)) continue;
                    // CheckFolder is given the full rule list and this rule's Id, so it can
                    // compare the folder against the other rules. Any result other than None skips
                    // the rule without a log line.
                    if (WatchRules.CheckFolder(r.Folder, rules, r.Id) != WatchRules.FolderProblem.None) continue;

                    State st = new State { Rule = r };
                    try
                    {
                        // Only the Created and Renamed events are handled. A file overwritten in
                        // place, without being recreated or renamed, therefore raises no
                        // candidate.
                        st.Watcher = new FileSystemWatcher(r.Folder)
                        {
                            IncludeSubdirectories = r.IncludeSubfolders,
                            NotifyFilter = NotifyFilters.FileName | NotifyFilters.Size | NotifyFilters.LastWrite,
                            EnableRaisingEvents = true
                        };
                        // The handlers capture st, so events from this watcher always land in this
                        // rule's Pending list. Renamed uses the new full path.
                        st.Watcher.Created += (s, e) => OnEvent(st, e.FullPath);
                        st.Watcher.Renamed += (s, e) => OnEvent(st, e.FullPath);
                        st.Watcher.Error += (s, e) => FileLogger.Write("监视「" + WatchRules.DisplayNameOf(r) + "」观察者报错：" + (e.GetException() == null ? "" : e.GetException().Message));
                    }
                    catch (Exception ex)
                    {
                        // The rule is left out of States, so it has no stats and Pump never sees
                        // it.
                        FileLogger.Write("监视「" + WatchRules.DisplayNameOf(r) + "」起不来（已跳过这一条）：" + ex.Message);
                        continue;
                    }
                    States[r.Id] = st;
                }

                // When no rule could be watched, the timer reference is dropped, so IsRunning
                // reports false.
                if (States.Count == 0) { _pump = null; return; }
                // Reset after all watchers are created, so NowMs starts near zero for the new run.
                _startedAtTicks = Now().Ticks;
                if (_pump == null)
                {
                    _pump = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(PumpMilliseconds) };
                    // Pump runs before PumpMoves on each tick, so a move queued by this round's
                    // hand-off can be tried in the same tick if Busy is already false.
                    _pump.Tick += (s, e) => { Pump(); PumpMoves(); };
                }
                _pump.Start();
            }
        }

        /// <summary>主窗口调用：注入回调后按已保存的规则启动监视（GateMode 下不启动）。</summary>
        internal static void StartFromMain(Func<bool> busyProbe, Func<WatchRule, string, bool> fire)
        {
            // In GateMode the callbacks are not stored and no watching starts.
            if (App.GateMode) return;
            lock (Sync)
            {
                // A null argument keeps the previously injected delegate rather than clearing it.
                Busy = busyProbe ?? Busy;
                Fire = fire ?? Fire;
            }
            // Called after the lock is released; Apply takes Sync itself.
            Apply(WatchRuleStore.Load());
        }

        /// <summary>关闭监视、清空内存状态（保存设置后重启用 [Apply]）。</summary>
        internal static void Stop()
        {
            lock (Sync)
            {
                // Unlike StopWatchersOnly, this also forgets the printed-file records. After Stop,
                // a file that was already printed can be printed again.
                StopWatchersOnly();
                States.Clear();
                Handled.Clear();
            }
        }

        /// <summary>关掉观察者与泵并清空各规则状态（不清 [Handled]）。</summary>
        private static void StopWatchersOnly()
        {
            // Every caller holds Sync. Errors while disabling or disposing a watcher are
            // swallowed, so one bad watcher cannot keep the rest from being released.
            foreach (State st in States.Values)
            {
                try
                {
                    if (st.Watcher != null)
                    {
                        st.Watcher.EnableRaisingEvents = false;
                        st.Watcher.Dispose();
                    }
                }
                catch { }
            }
            States.Clear();
            // The timer is stopped but kept, so Apply can restart it without wiring another Tick
            // handler.
            try { if (_pump != null) _pump.Stop(); } catch { }
        }

        /// <summary>供设置页顶栏读取（当前运行段）。</summary>
        internal static RuleStats StatsOf(string ruleId)
        {
            lock (Sync)
            {
                State st;
                // An unknown or null Id yields a fresh zeroed RuleStats that is not stored
                // anywhere.
                return States.TryGetValue(ruleId ?? "", out st) ? st.Stats : new RuleStats();
            }
        }

        /// <summary>某规则状态里还攒着几条候选（0 = 没在等写完）。测试挂钩。</summary>
        internal static int PendingCount(string ruleId)
        {
            lock (Sync)
            {
                State st;
                // An unknown rule reports 0, the same as a rule with nothing waiting.
                return States.TryGetValue(ruleId ?? "", out st) ? st.Pending.Count : 0;
            }
        }

        /// <summary>正在监视的规则条数。</summary>
        internal static int TrackedRuleCount
        {
            get
            {
                lock (Sync)
                {
                    return States.Count;
                }
            }
        }

        /// <summary>
        /// Runs on the watcher's event thread. The existence and folder checks happen before taking
        /// Sync; only the duplicate check and the append are locked.
        /// </summary>
        private static void OnEvent(State st, string path)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(path) || !File.Exists(path)) return;
                // 「已完成」子目录里是打完移走的文件（含子目录监视时也会报上来），不再入队
                if (string.Equals(Path.GetDirectoryName(path), Path.Combine(st.Rule.Folder, WatchRules.DoneFolderName), StringComparison.OrdinalIgnoreCase)) return;
                lock (Sync)
                {
                    // A path that is already waiting is not added again. Repeated events while a
                    // file is being written therefore keep its original FirstMs.
                    if (st.Pending.Any(c => string.Equals(c.Path, path, StringComparison.OrdinalIgnoreCase))) return;
                    // The initial size may be -1 if the length cannot be read. Pump then treats
                    // any later readable size as a change.
                    long size = SafeSize(path);
                    long now = NowMs();
                    st.Pending.Add(new Cand { Path = path, Size = size, LastChangeMs = now, FirstMs = now });
                }
            }
            catch (Exception ex)
            {
                FileLogger.Write("监视事件处理异常（已忽略这一条）：" + ex.Message);
            }
        }

        private static long SafeSize(string path)
        {
            // Returning -1 for an unreadable file lets a read failure register as a size change in
            // Pump.
            try { return new FileInfo(path).Length; } catch { return -1; }
        }

        /// <summary>UI 线程每 [PumpMilliseconds] 调用一次。
        /// <para>大小不变且能独占打开的候选依次过 [WatchRules.MatchesType]、已打印记录与 [WatchRules.InWindow]，再 [MarkHandled] 交打印。</para>
        /// <para>[Busy] 为真时就绪的候选留在队列里，等下一轮。回调与日志在锁外做。</para></summary>
        internal static void Pump()
        {
            // Work is collected into local lists under Sync. The print callback, logging and moves
            // run from these lists after the lock is released. Each string entry is "ruleId|path".
            List<KeyValuePair<string, string>> fired = new List<KeyValuePair<string, string>>();     // ruleId, path
            List<string> moves = new List<string>();                                                 // ruleId|path（打印后需移动的）
            List<string> skippedWindow = new List<string>();
            List<string> skippedType = new List<string>();
            List<string> timedOut = new List<string>();
            Dictionary<string, WatchRule> ruleById = new Dictionary<string, WatchRule>(StringComparer.Ordinal);

            lock (Sync)
            {
                // Busy is evaluated once per round, with Sync held, and set after the first hand-off.
                bool busy = Busy != null && Busy();

                foreach (State st in States.Values)
                {
                    ruleById[st.Rule.Id] = st.Rule;
                    // Iterating from the last index lets RemoveAt(i) run without skipping entries.
                    // The newest candidates are therefore considered first.
                    for (int i = st.Pending.Count - 1; i >= 0; i--)
                    {
                        Cand c = st.Pending[i];

                        // A file deleted or renamed away before it became ready leaves the queue
                        // with no stats or log.
                        if (!File.Exists(c.Path)) { st.Pending.RemoveAt(i); continue; }

                        long sz = SafeSize(c.Path);
                        long now = NowMs();
                        // Any size change, including to or from -1, restarts the quiet period.
                        // Example: 10 KB seen at 0 ms and 20 KB at 500 ms sets LastChangeMs to
                        // 500, so quiet time is counted from 500.
                        if (sz != c.Size) { c.Size = sz; c.LastChangeMs = now; continue; }

                        // 大小连续 700ms 不变且能独占打开才算写完
                        if (!WatchRules.VerdictReady(c.Size, sz, now - c.LastChangeMs,
                                                     WatchRules.QuietMilliseconds,
                                                     WatchRules.CanOpenExclusive(c.Path)))
                        {
                            // A candidate that is not ready is given up only after more than
                            // MaxWaitMilliseconds since its first event; it is then counted and
                            // logged, never handed off. Example: first seen at 1 000 ms and still
                            // locked, it is dropped on the first tick after 1 801 000.
                            if (now - c.FirstMs > MaxWaitMilliseconds) { timedOut.Add(st.Rule.Id + "|" + c.Path); st.Pending.RemoveAt(i); }
                            continue;
                        }

                        // The type is checked only once the file is ready, so a wrong-type file
                        // still waits out its quiet period before it is discarded.
                        if (!WatchRules.MatchesType(c.Path, st.Rule.Types))
                        {
                            skippedType.Add(st.Rule.Id + "|" + c.Path);
                            st.Pending.RemoveAt(i);
                            continue;
                        }

                        // An already printed file whose size and write time are unchanged leaves
                        // the queue silently, without counting or logging.
                        if (IsAlreadyHandled(c.Path)) { st.Pending.RemoveAt(i); continue; }
                        // The window is evaluated with Now() at the moment of readiness, not at
                        // event time. A file outside the window is dropped, not held until the
                        // window opens.
                        if (!WatchRules.InWindow(Now(), st.Rule.AllDay, st.Rule.StartTime, st.Rule.EndTime))
                        {
                            skippedWindow.Add(st.Rule.Id + "|" + c.Path);
                            st.Pending.RemoveAt(i);
                            continue;
                        }

                        // When busy, the rest of this rule's older candidates are not examined
                        // this round; other rules still run their checks until they reach this
                        // line. The ready file stays in Pending for a later tick.
                        if (busy) break;

                        st.Pending.RemoveAt(i);
                        // Recorded before the callback runs, so a later event for the same
                        // unchanged file is ignored even if the callback refuses it.
                        MarkHandled(c.Path, sz);
                        st.Stats.Fired++;
                        st.Stats.LastFile = FileName(c.Path);
                        fired.Add(new KeyValuePair<string, string>(st.Rule.Id, c.Path));
                        // The move is only tentative: it is removed again after the lock if the
                        // callback returns false.
                        if (st.Rule.MoveAfterPrint) moves.Add(st.Rule.Id + "|" + c.Path);
                        // The main window prints one file at a time and refuses the next while it
                        // prints, so the other ready files wait for a later round.
                        busy = true;
                    }
                }

                // Counters are updated in a second pass, still under Sync. StateOf takes the same
                // lock again, which Monitor allows on one thread.
                foreach (string key in skippedWindow)
                {
                    State st = StateOf(key.Split('|')[0]);
                    if (st != null) { st.Stats.SkippedWindow++; st.Stats.LastFile = FileName(key.Split('|')[1]); }
                }
                foreach (string key in skippedType)
                {
                    State st = StateOf(key.Split('|')[0]);
                    if (st != null) st.Stats.SkippedType++;
                }
                foreach (string key in timedOut)
                {
                    State st = StateOf(key.Split('|')[0]);
                    if (st != null) st.Stats.TimedOut++;
                }
            }

            // Because busy is set after the first hand-off, this list holds at most one file per
            // round.
            foreach (KeyValuePair<string, string> f in fired)
            {
                WatchRule r;
                // A file the main window did not take (no printer, busy, error) stays where it is.
                if (ruleById.TryGetValue(f.Key, out r) && !RaiseFire(r, f.Value)) moves.Remove(f.Key + "|" + f.Value);
            }
            foreach (string key in timedOut)
            {
                string[] p = key.Split('|');
                FileLogger.Write("监视：文件等了 30 分钟仍没写完或一直被打不开，已放弃这一条：" + FileName(p[1]));
            }
            foreach (string key in skippedWindow)
            {
                string[] p = key.Split('|');
                FileLogger.Write("监视：「" + FileName(p[1]) + "」落在生效时段外，未打印（要改时段到「监视」页调整）");
            }
            foreach (string key in skippedType)
            {
                string[] p = key.Split('|');
                FileLogger.Write("监视：「" + FileName(p[1]) + "」不在本规则的文件类型里或应用不支持该格式，已跳过");
            }
            // Only moves for files the callback accepted remain here. ScheduleMove takes Sync
            // again and ignores duplicates, and the file is actually moved later by PumpMoves.
            foreach (string key in moves)
            {
                string[] p = key.Split('|');
                WatchRule r;
                if (ruleById.TryGetValue(p[0], out r)) ScheduleMove(r, p[1]);
            }
        }

        /// <summary>在锁外调用打印回调；回调出错只记日志。返回回调是否接下了这份文件。</summary>
        private static bool RaiseFire(WatchRule r, string path)
        {
            // Fire is read once into a local, so a concurrent StartFromMain or ResetForTest cannot
            // change it between the null check and the call. With no callback, the file counts as
            // not taken.
            Func<WatchRule, string, bool> fire = Fire;
            if (fire == null) return false;
            try
            {
                return fire(r, path);
            }
            catch (Exception ex)
            {
                FileLogger.Write("监视：交给打印队列失败（" + FileName(path) + "）：" + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Takes Sync itself; Pump calls it while already holding Sync, which the re-entrant lock
        /// allows.
        /// </summary>
        private static State StateOf(string id)
        {
            lock (Sync)
            {
                State st;
                return States.TryGetValue(id ?? "", out st) ? st : null;
            }
        }

        /// <summary>
        /// Falls back to the raw input when it cannot be parsed as a path, so building a log
        /// message does not throw.
        /// </summary>
        private static string FileName(string p) { try { return Path.GetFileName(p ?? ""); } catch { return p ?? ""; } }

        /// <summary>文件"身份" = 大小@最后写入时刻刻度；文件不存在或读不到时为 null。</summary>
        private static string HandledIdentity(WatchRule r, string path)
        {
            // Builds "length@UTC write ticks", the same format MarkHandled stores. Example: a
            // 2048-byte file gives "2048@" followed by its last-write ticks.
            try
            {
                FileInfo f = new FileInfo(path);
                if (!f.Exists) return null;
                return f.Length + "@" + f.LastWriteTimeUtc.Ticks;
            }
            catch { return null; }
        }

        /// <summary>身份与登记时一致才算已打印；同名文件被改写过（大小或写入时刻变了）就当新文件。</summary>
        private static bool IsAlreadyHandled(string path)
        {
            string stamp;
            if (!Handled.TryGetValue(path, out stamp)) return false;
            string current = HandledIdentity(null, path);
            // A missing or unreadable file never counts as handled, and any change in length or
            // write time makes it new. The caller holds Sync.
            return current != null && string.Equals(stamp, current, StringComparison.Ordinal);
        }

        private static void MarkHandled(string path, long size)
        {
            if (Handled.Count >= HandledCap)
            {
                // Once 4000 entries exist, the first 2000 keys in enumeration order are removed
                // and then the new entry is added, leaving 2001.
                foreach (string k in Handled.Keys.Take(Handled.Count / 2).ToList()) Handled.Remove(k);
            }
            // Uses the size Pump measured rather than reading it again. If the write time cannot
            // be read, the stamp uses DateTime.MinValue and will not match a later readable
            // identity.
            Handled[path] = size + "@" + SafeWriteUtc(path).Ticks;
        }

        private static DateTime SafeWriteUtc(string path)
        {
            try { return File.GetLastWriteTimeUtc(path); } catch { return DateTime.MinValue; }
        }

        /// <summary>登记打印后要移动的文件（同一规则同一路径只登记一次）。</summary>
        private static void ScheduleMove(WatchRule r, string path)
        {
            lock (Sync)
            {
                // Rules are compared by reference, so a rule object replaced by Apply counts as
                // different even when it has the same Id.
                if (!MoveQueue.Any(x => x.Key == r && string.Equals(x.Value, path, StringComparison.OrdinalIgnoreCase)))
                    MoveQueue.Add(new KeyValuePair<WatchRule, string>(r, path));
            }
        }

        /// <summary>UI 线程每周期调用（在 [Pump] 之后）。[Busy] 为假时把能独占打开的文件移到监视目录下的「已完成」子目录（**不删除任何文件**）；
        /// 已不存在的出队，打不开的留着下一周期再试。</summary>
        internal static void PumpMoves()
        {
            List<KeyValuePair<WatchRule, string>> batch;
            // Works on a snapshot, so the lock is not held during file I/O. Each finished job is
            // removed from the queue individually.
            lock (Sync) { batch = new List<KeyValuePair<WatchRule, string>>(MoveQueue); }
            if (batch.Count == 0) return;

            // Checked once per tick after the snapshot; if printing is under way, nothing moves
            // this tick.
            if (Busy != null && Busy()) return;

            foreach (KeyValuePair<WatchRule, string> job in batch)
            {
                WatchRule r = job.Key;
                string path = job.Value;
                // A source that has vanished is dropped without counting.
                if (!File.Exists(path))
                {
                    lock (Sync) { MoveQueue.Remove(job); }
                    continue;
                }

                // A file still held open elsewhere stays queued and is retried every tick, with no
                // time limit.
                if (WatchRules.CanOpenExclusive(path))
                {
                    // The job is removed whether or not the move succeeded. TryMove logs a failure
                    // and leaves the file in place, so a failed move is not retried.
                    string landed = TryMove(r, path);
                    lock (Sync) { MoveQueue.Remove(job); }
                    State st = StateOf(r.Id);
                    if (st != null)
                    {
                        if (landed != null) st.Stats.Moved++;
                        if (landed != path) st.Stats.LastFile = FileName(path);
                    }
                }
            }
        }

        /// <summary>把文件移到监视目录下的「已完成」子目录（**不删除任何文件**）；目标重名就追序号，绝不覆盖；失败时文件原地保留。</summary>
        private static string TryMove(WatchRule r, string path)
        {
            try
            {
                // Read once into a local, for the same reason as Fire in RaiseFire.
                Action<WatchRule, string> move = MoveOverride;
                // The override replaces the real move entirely, and the path is reported unchanged.
                if (move != null) { move(r, path); return path; }

                // The destination is under the rule's root folder even when the file came from a
                // subfolder, so files from different subfolders share one done folder.
                string dest = Path.Combine(r.Folder, "已完成");
                Directory.CreateDirectory(dest);
                string target = Path.Combine(dest, Path.GetFileName(path));

                // Name clashes get " (2)", " (3)" and so on before the extension. Example:
                // report.pdf, with report.pdf and report (2).pdf already present, becomes report
                // (3).pdf.
                int tryN = 2;
                while (File.Exists(target))
                {
                    string n = Path.GetFileNameWithoutExtension(path);
                    string ext = Path.GetExtension(path);
                    target = Path.Combine(dest, n + " (" + tryN + ")" + ext);
                    tryN++;
                }
                // File.Move does not overwrite. If a file appears at target between the check and
                // the move, the call throws, the catch runs and the source stays in place.
                File.Move(path, target);
                FileLogger.Write("监视：「" + Path.GetFileName(path) + "」已按规则「" + WatchRules.DisplayNameOf(r) + "」移动到 " + target);
                return target;
            }
            catch (Exception ex)
            {
                FileLogger.Write("监视：移动「" + FileName(path) + "」没成功，文件已原地保留（本功能不删除任何文件）：" + ex.Message);
                // On failure it returns the original path, the same value the override branch
                // returns.
                return path;
            }
        }

        // ==================== 供测试调用的确定性入口 ====================

        /// <summary>这份文件当前是否算已打印（身份与登记时一致）。</summary>
        internal static bool HandledNow(string path)
        {
            // Same comparison as IsAlreadyHandled, but it takes Sync and accepts null. A null
            // identity never equals a stored stamp.
            lock (Sync)
            {
                string stamp;
                return path != null && Handled.TryGetValue(path, out stamp)
                    && string.Equals(stamp, HandledIdentity(null, path), StringComparison.Ordinal);
            }
        }

        /// <summary>直接执行一次打印后移动；路径为空或文件不存在时原样返回。</summary>
        internal static string MoveToForTest(WatchRule rule, string path)
        {
            // Goes straight to TryMove, bypassing the move queue, Busy and the exclusive-open
            // check.
            if (string.IsNullOrWhiteSpace(path) || !File.Exists(path)) return path;
            return TryMove(rule, path);
        }

        /// <summary>清除所有测试挂钩并丢弃已登记/在队列中的文件。</summary>
        internal static void ResetForTest()
        {
            // Also empties the move queue, which Stop does not, and detaches every injected
            // delegate. A following Apply therefore runs with no Busy gate and no print callback.
            lock (Sync)
            {
                StopWatchersOnly();
                States.Clear();
                Handled.Clear();
                MoveQueue.Clear();
                Busy = null;
                Fire = null;
                Clock = null;
                MoveOverride = null;
            }
        }
    }
}
