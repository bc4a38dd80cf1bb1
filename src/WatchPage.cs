/*
 * Shows the folder-watch rules in a grid, one RuleRow per rule, and lets the user add, edit,
 * delete and switch rules on or off. Each action loads the rule list from WatchRuleStore, changes
 * that fresh copy and saves it. It then refreshes the grid and has the watch engine reapply the
 * rules, so the file on disk, not the grid, is the source of truth. A one-second DispatcherTimer,
 * started on Loaded and stopped on Unloaded, refreshes only the status column while the page is
 * visible. Rebuild keeps the existing row objects when the rule Ids are unchanged, so the
 * selection survives a reload.
 */
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;

namespace BatchPrintCN
{
    /// <summary>「监视」大类下的「监视规则」子页 —— 多条「文件夹 → 自动打印」规则。
    /// 改规则都会立刻重建监视，所以停在别的子页时规则照常生效。</summary>
    public partial class WatchPage : UserControl
    {
        /// <summary>
        /// Bound as the grid's ItemsSource. Rebuild either refills it or updates its rows in place,
        /// and every add or remove triggers a star-column refill through CollectionChanged.
        /// </summary>
        private readonly ObservableCollection<RuleRow> _rows = new ObservableCollection<RuleRow>();
        /// <summary>
        /// Set by the first Loaded, so a later Loaded (after the page was unloaded and shown again)
        /// only restores the handler and the timer, without a second refresh.
        /// </summary>
        private bool _loadedOnce;

        /// <summary>测试钩子：非 null 时「删除规则」确认不弹窗。</summary>
        internal static Func<string, bool> ConfirmOverride;

        /// <summary>
        /// Wires the grid and the refresh triggers. The final Refresh fills the grid at
        /// construction, and the first Loaded then refreshes it once more.
        /// </summary>
        public WatchPage()
        {
            InitializeComponent();
            Grid.ItemsSource = _rows;
            // A resize and any change in row count both change the width left for the params
            // column, so both request a refill.
            Grid.SizeChanged += (s, e) => RequestStarFill();
            _rows.CollectionChanged += (s, e) => RequestStarFill();

            // Becoming visible reloads from disk, which picks up rule changes made while another
            // sub-page was shown.
            IsVisibleChanged += (s, e) => { if (IsVisible) Refresh(); };
            SettingsService.LanguageChanged += OnLanguageChanged;
            // LanguageChanged is a static event, so without this the service would keep a
            // reference to the page after it leaves the tree; the timer is stopped for the same
            // lifetime.
            Unloaded += (s, e) => { SettingsService.LanguageChanged -= OnLanguageChanged; StopTick(); };
            Loaded += (s, e) =>
            {
                // Every Loaded restores what Unloaded stopped; removing before adding keeps a
                // single handler. Only the first Loaded refreshes here.
                SettingsService.LanguageChanged -= OnLanguageChanged;
                SettingsService.LanguageChanged += OnLanguageChanged;
                // StartTick ignores the call while a timer already runs, so repeated Loaded events
                // do not stack timers.
                StartTick();
                if (_loadedOnce) return;
                _loadedOnce = true;
                Refresh();
            };
            Refresh();
        }

        private void OnLanguageChanged()
        {
            // Only texts are redone, not the rule list: the rows re-raise their bindings and the
            // count line is rebuilt.
            RebuildTexts();
        }

        internal void Refresh()
        {
            // The entry point used by the page's events; it always reloads the whole list from
            // disk.
            Rebuild();
        }

        /// <summary>从规则表重建整张表，并算出每条规则的状态。</summary>
        private void Rebuild()
        {
            // Each call returns a new list, so after Rebuild the rows hold these objects and not
            // earlier ones.
            var rules = WatchRuleStore.Load();
            // ID 序列没变就不要整张表 Clear() 重建 —— 整表重建会把选中与滚动位置一起刷掉，
            // 用户点删除按钮的时候正好被清了 → 删除被跳过。
            var ids = new System.Collections.Generic.List<string>();
            // Null Ids compare as empty strings, so a rule without an Id still matches its row.
            foreach (var r in rules) ids.Add(r.Id ?? "");
            var cur = new System.Collections.Generic.List<string>();
            foreach (var x in _rows) cur.Add(x.Rule.Id ?? "");
            // Worked case: disk Ids [a,b,c] with rows [a,b,c] keep every row. Rows [a,c], or the
            // same Ids in the order [b,a,c], fail the check, and the grid is cleared and refilled.
            bool sameSet = ids.Count == cur.Count;
            if (sameSet)
            {
                for (int i = 0; i < ids.Count; i++) if (ids[i] != cur[i]) { sameSet = false; break; }
            }
            if (!sameSet)
            {
                // Clearing drops the selection, so this path is only taken when rules were added,
                // removed or reordered.
                _rows.Clear();
                foreach (var r in rules) _rows.Add(new RuleRow(r));
            }
            else
            {
                // Same Ids in the same order: each row takes the rule just loaded, so edits show.
                for (int i = 0; i < _rows.Count; i++) { _rows[i].Rule = rules[i]; _rows[i].Reload(); }
            }
            // States are computed after the rows settle, so new rows get a status at once instead
            // of on the next tick.
            UpdateStates();

            EmptyText.Visibility = _rows.Count > 0 ? Visibility.Collapsed : Visibility.Visible;
            int onCount = 0;
            foreach (var r in rules) if (r.Enabled) onCount++;
            // {0} receives the total rule count and {1} the number enabled; for example, 3 rules
            // with one switched off give 3 and 2.
            CountText.Text = L("s.WatchCount").Replace("{0}", rules.Count.ToString()).Replace("{1}", onCount.ToString());
            RequestStarFill();
        }

        /// <summary>只更新状态文字 —— 每秒刷新一次。</summary>
        private void UpdateStates()
        {
            // Reloaded from disk so the overlap checks compare against the stored rules. Because
            // the tick calls this every second, each pass also rechecks that every folder still
            // exists.
            var rules = WatchRuleStore.Load();
            foreach (var row in _rows)
            {
                // Passing the row's own Id makes CheckFolder skip that rule, so a rule is never
                // reported as overlapping itself.
                var problem = WatchRules.CheckFolder(row.Rule.Folder, rules, row.Rule.Id);
                // Precedence: a folder problem wins even for a disabled rule, then the disabled
                // state, then the engine's firing stats.
                if (problem != WatchRules.FolderProblem.None)
                {
                    row.Problem = true;
                    row.State = L(WatchRules.ProblemKey(problem));
                    continue;
                }
                if (!row.Rule.Enabled)
                {
                    row.Problem = false;
                    row.State = L("s.WatchOffState");
                    continue;
                }
                var st = WatchEngine.StatsOf(row.Rule.Id);
                row.Problem = false;
                // A fire count of 0 or less shows the never-fired text. Otherwise {0} is the count
                // and {1} the last file, or a dash when no file was recorded.
                row.State = st.Fired <= 0 ? L("s.WatchNever")
                    : L("s.WatchFiredFmt").Replace("{0}", st.Fired.ToString()).Replace("{1}", string.IsNullOrWhiteSpace(st.LastFile) ? "—" : st.LastFile);
            }
        }

        // ---------- 顶栏 ----------

        private void OnAdd(object sender, RoutedEventArgs e)
        {
            // The new rule starts with an empty folder. It goes into the freshly loaded list,
            // which is also handed to the dialog.
            var rules = WatchRuleStore.Load();
            var rule = WatchRule.New("");
            rule.AllDay = true; // 默认 24 小时
            // A cancelled dialog leaves both the disk and the grid untouched.
            if (!WatchRuleWindow.Edit(Owner(), rule, rules, isNew: true)) return;
            rules.Add(rule);
            // The grid and the engine are refreshed only when the write succeeded; after a failed
            // write nothing is refreshed.
            if (WatchRuleStore.Save(rules)) { Rebuild(); Reapply(); }
        }

        private void OnEdit(object sender, RoutedEventArgs e)
        {
            // With nothing selected there is nothing to edit; a double-click on an empty area ends
            // here too.
            if (!(Grid.SelectedItem is RuleRow row)) return;
            var rules = WatchRuleStore.Load();
            // 用磁盘里的最新一份来编辑（别的地方可能刚改过）
            var disk = rules.FirstOrDefault(r => string.Equals(r.Id, row.Rule.Id, StringComparison.Ordinal)) ?? row.Rule;
            // The dialog changes the rule object in place. When that object sits inside rules,
            // saving the list writes the edit.
            if (!WatchRuleWindow.Edit(Owner(), disk, rules, isNew: false)) return;
            WatchRuleStore.Save(rules);
            // Rebuild keeps the rows if the Id order is unchanged and hands each row its newly
            // loaded rule.
            Rebuild();
            Reapply();
        }

        private void OnRowDoubleClick(object sender, MouseButtonEventArgs e) { OnEdit(sender, new RoutedEventArgs()); }

        /// <summary>
        /// Deletes the selected rule after confirmation, then updates the grid, the engine and the
        /// watch log.
        /// </summary>
        private void OnDelete(object sender, RoutedEventArgs e)
        {
            if (!(Grid.SelectedItem is RuleRow row)) return;
            string what = WatchRules.DisplayNameOf(row.Rule);
            bool yes;
            // The message box defaults to No, so deleting needs an explicit Yes.
            if (ConfirmOverride != null) yes = ConfirmOverride(what);
            else yes = MessageBox.Show(Owner(), L("s.WatchDeleteQ").Replace("{0}", what),
                           L("s.WatchTitle"), MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No)
                       == MessageBoxResult.Yes;
            if (!yes) return;
            var rules = WatchRuleStore.Load();
            // Removal is by Id, not by row object, because this fresh load holds different objects
            // from the row's.
            rules.RemoveAll(r => string.Equals(r.Id, row.Rule.Id, StringComparison.Ordinal));
            if (WatchRuleStore.Save(rules))
            {
                // The Id list now differs from the rows, so Rebuild clears and refills the grid.
                Rebuild();
                Reapply();
                // The log line is written only when the page sits in a MainWindow, and only after
                // a successful save.
                if (Owner() is MainWindow mw) mw.AppendWatchLog(L("s.WatchDeleted").Replace("{0}", what));
            }
        }

        private void OnToggleEnabled(object sender, RoutedEventArgs e)
        {
            // The clicked checkbox's row is used (a click on the box does not select its row);
            // without one, the selected row.
            var row = ((sender as FrameworkElement)?.DataContext as RuleRow) ?? (Grid.SelectedItem as RuleRow);
            if (row == null) return;
            row.Enabled = row.Rule.Enabled; // 已经在行对象里了，把它落盘
            var rules = WatchRuleStore.Load();
            // Matched by Id in a fresh load, because the row's rule object is not part of that
            // list.
            var disk = rules.FirstOrDefault(r => string.Equals(r.Id, row.Rule.Id, StringComparison.Ordinal));
            if (disk != null) disk.Enabled = row.Rule.Enabled;
            WatchRuleStore.Save(rules);
            // Only the states are redone, not a full Rebuild, so the row keeps its place and its
            // selection.
            Reapply();
            UpdateStates();
        }

        private void Reapply()
        {
            // Inside a MainWindow the window reapplies the rules. Hosted anywhere else, the engine
            // is fed the rules straight from disk.
            if (Owner() is MainWindow mw) mw.WatchReapply();
            else WatchEngine.Apply(WatchRuleStore.Load());
        }

        private Window Owner()
        {
            // Prefers the window that hosts the page, then the application's main window; any
            // exception yields null.
            try
            {
                var w = Window.GetWindow(this);
                if (w != null) return w;
                return Application.Current?.MainWindow;
            }
            catch { return null; }
        }

        // ---------- 文本 ----------

        /// <summary>「参数」列：「扩展名列表 · 打印时段 · 打印机 · 模板 · 打完移走/保持原位」—— 一眼看全一条规则在干什么。</summary>
        internal static string ParamsText(WatchRule r)
        {
            // Example: Types "pdf docx", AllDay off from 22:00 to 06:00 with subfolders, a blank
            // printer, template "A4" and no move give "pdf docx · 22:00–06:00 · sub · follow · A4
            // · keep". The unquoted parts come from resources, and Types is shown trimmed as
            // entered, not run through TypeList.
            if (r == null) return "";
            string types = string.IsNullOrWhiteSpace(r.Types) ? L("s.WatchAllTypes") : r.Types.Trim();
            string time = r.AllDay ? L("s.WatchAllDay") : (r.StartTime + "–" + r.EndTime);
            // The subfolder mark joins the time segment rather than forming its own segment.
            if (r.IncludeSubfolders) time += " · " + L("s.WatchSub");
            string printer = string.IsNullOrWhiteSpace(r.Printer) ? L("s.WatchPrinterFollow") : r.Printer.Trim();
            string tpl = string.IsNullOrWhiteSpace(r.TemplateName) ? L("s.WatchTplNone") : r.TemplateName.Trim();
            string move = r.MoveAfterPrint ? L("s.WatchMove") : L("s.WatchKeep");
            return string.Join(" · ", new[] { types, time, printer, tpl, move });
        }

        /// <summary>让「参数」列铺满剩余宽度：立即铺一次，再在 Dispatcher 上排队补铺一次，
        /// 以便布局完成后按最终宽度重算。</summary>
        internal void RequestStarFill()
        {
            // This first pass uses the current width, which can still be stale while layout is
            // running.
            MainWindow.FillStarColumn(Grid, ColParams);
            // _starQueued collapses a burst of requests, such as a resize plus several row adds,
            // into one deferred pass.
            if (_starQueued || Dispatcher == null) return;
            _starQueued = true;
            // Loaded priority runs after layout, so this second pass sees the final column widths.
            Dispatcher.BeginInvoke(new Action(() =>
            {
                _starQueued = false;
                MainWindow.FillStarColumn(Grid, ColParams);
            }), DispatcherPriority.Loaded);
        }

        private bool _starQueued;
        /// <summary>
        /// Null whenever no timer runs; StartTick and StopTick use that as their flag.
        /// </summary>
        private DispatcherTimer _tick;

        private void StartTick()
        {
            if (_tick != null) return;
            _tick = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
            // A hidden page keeps its timer running but skips the work.
            _tick.Tick += (s, e) => { if (IsVisible) UpdateStates(); };
            _tick.Start();
        }

        private void StopTick()
        {
            // Clearing the field lets the next Loaded create a fresh timer.
            try { if (_tick != null) { _tick.Stop(); _tick = null; } } catch { }
        }

        internal void RebuildTexts()
        {
            // The rows re-raise Name, Params and the other columns, so resource texts re-evaluate
            // in the new language. State strings catch up on the next visible tick.
            foreach (var row in _rows) row.Reload();
            // The counts come from the rows, not from a disk read.
            CountText.Text = L("s.WatchCount").Replace("{0}", _rows.Count.ToString())
                .Replace("{1}", System.Linq.Enumerable.Count(_rows, r => r.Rule.Enabled).ToString());
        }

        /// <summary>
        /// A missing resource key comes back as the key itself.
        /// </summary>
        private static string L(string key) => WatchRules.L(key);

        // ---------- 测试钩子 ----------

        internal ObservableCollection<RuleRow> RowsForTest => _rows;

        /// <summary>
        /// True only when the add button exists and is enabled.
        /// </summary>
        internal bool AddEnabledForTest => BtnAdd != null && BtnAdd.IsEnabled;

        internal string CountTextForTest => CountText != null ? CountText.Text : null;

        /// <summary>
        /// Returns null when no row has that Id.
        /// </summary>
        internal string StateOfForTest(string ruleId)
        {
            var row = _rows.FirstOrDefault(r => string.Equals(r.Rule.Id, ruleId, StringComparison.Ordinal));
            return row != null ? row.State : null;
        }

        internal void PressAddForTest()
        {
            OnAdd(this, new RoutedEventArgs());
        }

        internal void PressDeleteForTest(string ruleId)
        {
            var row = _rows.FirstOrDefault(r => string.Equals(r.Rule.Id, ruleId, StringComparison.Ordinal));
            if (row == null) return;
            // The row is selected first because OnDelete acts on the grid selection.
            Grid.SelectedItem = row;
            OnDelete(this, new RoutedEventArgs());
        }

        internal void PressToggleForTest(string ruleId, bool on)
        {
            var row = _rows.FirstOrDefault(r => string.Equals(r.Rule.Id, ruleId, StringComparison.Ordinal));
            if (row == null) return;
            // Sets the flag as a checkbox click would. Unless the page's DataContext is a RuleRow,
            // OnToggleEnabled then falls back to the selected row set here.
            row.Rule.Enabled = on;
            Grid.SelectedItem = row;
            OnToggleEnabled(this, new RoutedEventArgs());
        }

        internal RuleRow SelectedRowForTest => Grid == null ? null : Grid.SelectedItem as RuleRow;

        /// <summary>表格里的一行：包一条规则，外加状态文字与「有问题」标记。</summary>
        public sealed class RuleRow : INotifyPropertyChanged
        {
            /// <summary>
            /// Stays empty until UpdateStates fills it.
            /// </summary>
            private string _state = "";
            private bool _problem;

            public RuleRow(WatchRule rule)
            {
                Rule = rule;
            }

            /// <summary>
            /// Replaced by Rebuild when the Id order is unchanged; Reload then refreshes the
            /// bindings.
            /// </summary>
            public WatchRule Rule { get; internal set; }

            /// <summary>
            /// Passes straight through to the rule and raises no change itself; Reload announces
            /// it.
            /// </summary>
            public bool Enabled
            {
                get => Rule.Enabled;
                set => Rule.Enabled = value;
            }

            /// <summary>
            /// Name, Folder and Params are computed on every read, so the grid shows new values
            /// only after Reload raises notifications.
            /// </summary>
            public string Name => WatchRules.DisplayNameOf(Rule);

            public string Folder => Rule.Folder ?? "";

            public string Params => ParamsText(Rule);

            public string State
            {
                get => _state;
                set
                {
                    // Raising only on a real change keeps the per-second tick from re-rendering
                    // unchanged cells.
                    if (_state != value)
                    {
                        _state = value;
                        OnChanged(nameof(State));
                    }
                }
            }

            public bool Problem
            {
                get => _problem;
                set
                {
                    if (_problem != value)
                    {
                        _problem = value;
                        OnChanged(nameof(Problem));
                    }
                }
            }

            /// <summary>规则内容可能变了：让界面重读启用、名称、文件夹、参数四列。</summary>
            public void Reload()
            {
                OnChanged(nameof(Enabled));
                OnChanged(nameof(Name));
                OnChanged(nameof(Folder));
                OnChanged(nameof(Params));
            }

            public event PropertyChangedEventHandler PropertyChanged;

            private void OnChanged(string p)
            {
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(p));
            }
        }
    }
}
