/*
 * Shows print history rows in a grid, loaded by Refresh from SqliteStore.QueryHistory on a
 * background task and copied into _rows on the UI scheduler. The printer and time-range combos and
 * the global history-limit setting shape each query. The search box only filters the default
 * collection view locally, and that filter also drives the count line and CSV export. _refreshing
 * stops programmatic combo changes from re-entering Refresh, and _queryVersion lets only the
 * latest query fill the table. Test hooks can freeze Refresh and seed rows directly.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using Microsoft.Win32;
using MsMessageBox = System.Windows.MessageBox;
using MsApplication = System.Windows.Application;
using MsButton = System.Windows.Controls.Button;
using MsComboBox = System.Windows.Controls.ComboBox;
using MsContextMenu = System.Windows.Controls.ContextMenu;
using MsDataGrid = System.Windows.Controls.DataGrid;
using MsMenuItem = System.Windows.Controls.MenuItem;
using MsTextBlock = System.Windows.Controls.TextBlock;
using MsTextBox = System.Windows.Controls.TextBox;
using MsUserControl = System.Windows.Controls.UserControl;

namespace BatchPrintCN
{
    /// <summary>
    /// 打印历史页：大表格平铺最近打印。
    /// 顶部有打印机/时间范围筛选、条数预设、关键词搜索与 CSV 导出；
    /// 打印机列标题带下拉筛选。
    /// </summary>
    public partial class HistoryPage : MsUserControl
    {
        /// <summary>
        /// Refresh and the seeding hook clear and refill this same instance instead of replacing
        /// it, so the grid binding and the view filter set in the constructor stay attached.
        /// </summary>
        private readonly ObservableCollection<SqliteStore.HistoryRow> _rows =
            new ObservableCollection<SqliteStore.HistoryRow>();
        // 记录是否正在刷新，避免 ComboBox 赋值时触发 OnLimitChanged → Refresh → 再触发的互相递归
        private bool _refreshing;
        // 查询版本号：筛选条很密（下拉/条数/搜索框都会触发），只认最后一次，
        // 前面被取代的查询结果直接丢弃。
        private int _queryVersion;
        // 筛选视图：搜索框输入只刷新这个视图、不重建表（纯本地过滤）
        private ICollectionView? _view;

        public HistoryPage()
        {
            InitializeComponent();
            Grid.ItemsSource = _rows;

            // 表格尺寸或行数变化 → 重算文件名星标列
            Grid.SizeChanged += (_, __) => RequestStarFill();
            // Each Add during a refill raises this, but _starQueued keeps the deferred pass to one
            // per dispatcher turn.
            _rows.CollectionChanged += (_, __) => RequestStarFill();

            // 筛选：搜索框输入 → 视图过滤
            _view = CollectionViewSource.GetDefaultView(_rows);
            // SearchBox may still be null here, in which case SearchMatch gets a null keyword and
            // every row passes. Existing rows are re-filtered when OnSearchChanged calls
            // _view.Refresh, and rows added later are checked as they arrive.
            _view.Filter = obj => SearchMatch(obj as SqliteStore.HistoryRow, SearchBox?.Text);

            // 打印历史设置改成全局驱动：
            // 页可见 → 重查；关掉再打开也要按当前设置查，不吃旧缓存
            IsVisibleChanged += (_, __) => { if (IsVisible) Refresh(); };

            // Filling the combos sets SelectedIndex, which raises OnFilterChanged and
            // OnLimitChanged. With _refreshing set they return at once, so no query runs until the
            // explicit Refresh at the end of the constructor.
            _refreshing = true;
            InitFilterControls();
            _refreshing = false;

            _printerFilterButton = FindName("PrinterFilterButton") as MsButton;

            // 切换语言 → 重刷计数行与表格显示文字
            SettingsService.LanguageChanged += OnLanguageChangedForStatus;
            // The event is static, so unsubscribing on Unloaded stops it from keeping a removed
            // page alive; Loaded adds the handler back.
            Unloaded += (_, __) => SettingsService.LanguageChanged -= OnLanguageChangedForStatus;
            Loaded += (_, __) =>
            {
                // A Loaded after Unloaded subscribes again; removing first keeps a single handler.
                SettingsService.LanguageChanged -= OnLanguageChangedForStatus;
                SettingsService.LanguageChanged += OnLanguageChangedForStatus;
            };

            Refresh(); // 页面实例化时先灌一次数据
        }

        internal string CountTextForTest => CountText?.Text;
        internal MsComboBox LimitBoxForTest => LimitBox;
        internal MsButton PrinterFilterButtonForTest =>
            _printerFilterButton ?? FindName("PrinterFilterButton") as MsButton;
        internal MsButton ExportButtonForTest => BtnExport;

        /// <summary>
        /// Runs on a language switch: rebuilds the count line from the new resources and re-renders
        /// the grid rows. Any exception is ignored.
        /// </summary>
        private void OnLanguageChangedForStatus()
        {
            try
            {
                UpdateCountText();
                Grid.Items.Refresh();
            }
            catch { }
        }

        /// <summary>
        /// 自测/排障专用：把本页刷新直接冻住——冻住后连 Window 的
        /// IsVisibleChanged（窗口首次显示触发）都不能清栏。
        /// </summary>
        internal void FreezeRefreshForTest() => _freezeRefresh = true;

        /// <summary>
        /// 自测专用：灌 n 行带假路径的历史数据，返回实际灌入数。
        /// </summary>
        internal int SeedRowsForTest(int n)
        {
            // Freezing first means a later IsVisibleChanged or filter change cannot call Refresh
            // and clear the seeded rows.
            _freezeRefresh = true;
            _queryVersion++;   // 种子会冻死 Refresh，那些在飞查询回来也不能清掉种子
            _rows.Clear();
            // Pages cycles 0..29, and every fifth row, starting at index 0, has Success false; for
            // n = 10, rows 0 and 5 are failures.
            for (int i = 0; i < n; i++)
                _rows.Add(new SqliteStore.HistoryRow
                {
                    Name = "历史页长文件名取证样本第" + (i + 1) + "条-2026秋季学期报名材料.pdf",
                    Ext = ".pdf",
                    Copies = 2,
                    Pages = i % 30,
                    // 每五条含一条失败行
                    Success = i % 5 != 0,
                    Time = new System.DateTime(2026, 9, 23, 12, 34, 0),
                    Printer = "校园公共打印池-3F-彩色",
                    Engine = "-",
                    Folder = @"D:\打印输出\教务处\2026 秋季学期报名材料归档目录"
                });
            UpdateCountText();
            // Returns the collection count, which equals n for n >= 0 and 0 for a negative n.
            return _rows.Count;
        }

        // ---------- 自动填平星标 ----------

        private bool _starQueued;
        // 自测冻结开关（FreezeRefreshForTest）：冻住后 Refresh 直接返回，
        // 种子数据不会被刷新清掉
        private bool _freezeRefresh;

        /// <summary>
        /// Fills the star column immediately, then queues one more pass at Loaded priority so it
        /// also runs after layout has measured the new rows. While a pass is queued, further calls
        /// only do the immediate fill.
        /// </summary>
        internal void RequestStarFill()
        {
            MainWindow.FillStarColumn(Grid, ColName);
            if (_starQueued || Dispatcher == null) return;

            _starQueued = true;
            Dispatcher.BeginInvoke(new System.Action(() =>
            {
                // Cleared before filling, so a request raised during this pass can queue a new
                // one.
                _starQueued = false;
                MainWindow.FillStarColumn(Grid, ColName);
            }), System.Windows.Threading.DispatcherPriority.Loaded);
        }

        /// <summary>
        /// 初始化筛选下拉选项（含打印机列表）。
        /// </summary>
        private void InitFilterControls()
        {
            // 打印机筛选
            FilterPrinter.Items.Add(L("s.HistoryAllPrinter"));
            // This combo is filled only here, so printers first recorded after construction are
            // missing from it even though the column-header menu lists them.
            foreach (var p in SqliteStore.QueryPrinters())
                FilterPrinter.Items.Add(p);
            FilterPrinter.SelectedIndex = 0;

            // 时间范围筛选
            FilterRange.Items.Add(L("s.HistoryRangeAll"));
            FilterRange.Items.Add(L("s.HistoryRangeToday"));
            FilterRange.Items.Add(L("s.HistoryRangeWeek"));
            FilterRange.SelectedIndex = 0;

            RebuildLimitItems();
        }

        /// <summary>
        /// 条数预设（与下载选项的通用五档互不影响）。
        /// </summary>
        internal void RebuildLimitItems()
        {
            if (LimitBox == null) return;
            // Guarded so that clearing items and setting SelectedIndex do not fire OnLimitChanged,
            // which would otherwise save the setting back and start a query.
            _refreshing = true;
            try
            {
                LimitBox.Items.Clear();
                // The five items must stay in this order, because both the switch below and
                // OnLimitChanged translate by index (0 = R200 through 4 = Unlimited).
                LimitBox.Items.Add(L("s.HistoryLimit200"));
                LimitBox.Items.Add(L("s.HistoryLimit100"));
                LimitBox.Items.Add(L("s.HistoryLimit10d"));
                LimitBox.Items.Add(L("s.HistoryLimitHidden"));
                LimitBox.Items.Add(L("s.HistoryLimitUnlimited"));
                LimitBox.SelectedIndex = SettingsService.HistoryLimit switch
                {
                    HistoryLimit.R100 => 1,
                    HistoryLimit.TenDays => 2,
                    HistoryLimit.Hidden => 3,
                    HistoryLimit.Unlimited => 4,
                    _ => 0
                };
                if (LimitBox.SelectedIndex < 0) LimitBox.SelectedIndex = 0;
            }
            finally { _refreshing = false; }
        }

        /// <summary>
        /// 从 SQLite 全量查询打印历史并按筛选条件重建 ObservableCollection。
        /// </summary>
        internal void Refresh()
        {
            // Returns without work while another Refresh, a combo rebuild or the test freeze is
            // active; calls made then are dropped, not deferred.
            if (_refreshing || _freezeRefresh) return;
            _refreshing = true;
            try
            {
                // 全局选项 Hidden：不查库、清空表格，计数槽换成隐藏说明，
                // 条数预设留在页上方可随时改回。
                if (SettingsService.HistoryLimit == HistoryLimit.Hidden)
                {
                    // Bumping the version here discards any query still in flight, so an older
                    // result cannot refill the table after it was hidden.
                    _queryVersion++;
                    _rows.Clear();
                    EmptyText.Visibility = Visibility.Collapsed;
                    CountText.Text = L("s.HistoryHidden");
                    return;
                }

                EmptyText.Visibility = Visibility.Collapsed;
                CountText.Text = L("s.HistoryLoading");

                // DB 查询跑后台线程。每次刷新带版本号，
                // 只有最后一次发起的查询才允许回填，避免慢查询结果错覆盖新列表。
                var printerFilter = FilterPrinter.SelectedItem as string;

                // The "all" entry is item 0 (its text stays in the language it was built in). A
                // null or empty selection also means no printer filter.
                var printer = FilterPrinter.SelectedIndex <= 0 || string.IsNullOrEmpty(printerFilter)
                    ? null
                    : printerFilter;
                var range = FilterRange.SelectedIndex == 1
                    ? "today"
                    : FilterRange.SelectedIndex == 2 ? "week" : "all";
                // 十天：走时间窗；普通预设走 LimitRows 给出的条数
                if (SettingsService.HistoryLimit == HistoryLimit.TenDays) range = "tendays";
                // Example: the TenDays preset gives range "tendays" and n = 0 whatever the range
                // combo shows, while R100 with the Today item gives "today" and 100.
                var n = LimitRows(SettingsService.HistoryLimit);

                // The captured ver is compared in the continuation; any later Refresh, Hidden
                // switch or seed increments _queryVersion and makes this result stale.
                var ver = ++_queryVersion;
                System.Threading.Tasks.TaskScheduler ui;
                // Uses the UI synchronization context when one exists so the continuation can
                // touch _rows. FromCurrentSynchronizationContext throws without one, and then the
                // default scheduler is used.
                try { ui = System.Threading.Tasks.TaskScheduler.FromCurrentSynchronizationContext(); }
                catch { ui = System.Threading.Tasks.TaskScheduler.Default; }

                // _refreshing is cleared in finally as soon as the task is started, so it only
                // guards the synchronous part; overlapping queries are resolved by the version
                // check instead.
                System.Threading.Tasks.Task
                    .Run(() => SqliteStore.QueryHistory(printer, range, n))
                    .ContinueWith(t =>
                    {
                        try
                        {
                            if (ver != _queryVersion) return; // 已被更新一次刷新取代
                            _rows.Clear();
                            // A faulted query rethrows from t.Result after the clear, so the catch
                            // leaves an empty table and the count line still showing the loading
                            // text.
                            foreach (var r in t.Result) _rows.Add(r);
                            UpdateCountText();
                        }
                        catch { /* 空就空，不弹错 */ }
                    }, ui);
            }
            finally
            {
                _refreshing = false;
            }
        }

        /// <summary>
        /// Shared handler for the printer and range combos; it is skipped while _refreshing so that
        /// programmatic selection changes do not start queries.
        /// </summary>
        private void OnFilterChanged(object sender, SelectionChangedEventArgs e)
        {
            if (_refreshing) return;
            Refresh();
        }

        /// <summary>条数预设 → 查询 LIMIT（0=不限条数；默认 200）。</summary>
        internal static int LimitRows(HistoryLimit limit) => limit switch
        {
            HistoryLimit.R100 => 100,
            HistoryLimit.TenDays => 0, // 时间窗另行约束
            HistoryLimit.Unlimited => 0,
            _ => 200
        };

        /// <summary>
        /// Maps the combo index back to a preset in the same order as RebuildLimitItems, saves it
        /// globally, then re-queries. Hidden is saved too, and Refresh then empties the table.
        /// </summary>
        private void OnLimitChanged(object sender, SelectionChangedEventArgs e)
        {
            if (_refreshing || LimitBox == null || LimitBox.SelectedIndex < 0) return;
            var limit = LimitBox.SelectedIndex switch
            {
                1 => HistoryLimit.R100,
                2 => HistoryLimit.TenDays,
                3 => HistoryLimit.Hidden,
                4 => HistoryLimit.Unlimited,
                _ => HistoryLimit.R200
            };
            SettingsService.SetHistoryLimit(limit); // 全局选项：改选立即保存
            Refresh();
        }

        /// <summary>
        /// Only the local view and the count line are refreshed; no database query runs for a
        /// keystroke.
        /// </summary>
        private void OnSearchChanged(object sender, TextChangedEventArgs e)
        {
            if (SearchHint != null)
                SearchHint.Visibility = string.IsNullOrEmpty(SearchBox.Text)
                    ? Visibility.Visible
                    : Visibility.Collapsed;
            _view?.Refresh();
            UpdateCountText();
        }

        private void OnRefresh(object sender, RoutedEventArgs e) => Refresh();

        // -------- 打印机列标题下拉筛选 --------

        private MsButton _printerFilterButton;

        /// <summary>
        /// 点击"打印机"列标题右侧的 ▼ 按钮，弹出菜单：可选"全部打印机"
        /// 或指定打印机，选中即过滤（复用顶部那个打印机下拉）。
        /// </summary>
        private void OnPrinterFilterClick(object sender, RoutedEventArgs e)
        {
            // A new menu is built on each click with the printer list re-read, so it can offer
            // printers that the top combo lacks. Choosing one of those leaves the filter
            // unchanged.
            var menu = new MsContextMenu();
            string allLabel = L("s.HistoryAllPrinter");

            var allItem = new MsMenuItem
            {
                Header = allLabel,
                IsChecked = FilterPrinter.SelectedIndex <= 0
            };
            allItem.Click += (_, _) => ApplyPrinterColumnFilter(null);
            menu.Items.Add(allItem);

            foreach (var printer in SqliteStore.QueryPrinters())
            {
                var name = printer;
                var item = new MsMenuItem
                {
                    Header = name,
                    IsChecked = FilterPrinter.SelectedItem as string == name
                };
                item.Click += (_, _) => ApplyPrinterColumnFilter(name);
                menu.Items.Add(item);
            }

            menu.PlacementTarget = sender as System.Windows.UIElement;
            menu.Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom;
            menu.IsOpen = true;
        }

        /// <summary>
        /// Selects the printer in the top combo and re-queries, with null meaning the "all" entry
        /// at index 0. Returns false when the name is not among the combo items, and makes no query
        /// when that item is already selected.
        /// </summary>
        internal bool ApplyPrinterColumnFilter(string? printer)
        {
            var idx = printer is null ? 0 : FilterPrinter.Items.IndexOf(printer);
            if (idx < 0) return false;

            // Setting SelectedIndex also raises OnFilterChanged, which starts a query; the
            // explicit Refresh then starts another that supersedes it through the version number.
            if (FilterPrinter.SelectedIndex != idx)
            {
                FilterPrinter.SelectedIndex = idx;
                Refresh();
            }
            return true;
        }

        // ---------- 关键词搜索 ----------

        /// <summary>
        /// 搜索匹配：文件名或文件夹含关键词（不区分大小写，空关键词全匹配）。
        /// </summary>
        internal static bool SearchMatch(SqliteStore.HistoryRow? row, string? keyword)
        {
            // A non-row object always passes, so the filter never hides unexpected items.
            if (row == null) return true;
            var kw = (keyword ?? "").Trim();
            if (kw.Length == 0) return true;
            // Example: keyword "  Report " is trimmed to "Report" and matches a Name such as
            // "q1_report.pdf"; a row also matches when only its Folder contains the keyword.
            return (row.Name ?? "").IndexOf(kw, StringComparison.OrdinalIgnoreCase) >= 0
                || (row.Folder ?? "").IndexOf(kw, StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>按当前搜索关键词刷新顶部计数行。</summary>
        private void UpdateCountText()
        {
            // Counts come from _rows, not the filtered view, so total is every loaded row and
            // matched is recounted with SearchMatch.
            var total = _rows.Count;
            if (total == 0)
            {
                EmptyText.Text = L("s.HistoryEmpty");
                EmptyText.Visibility = Visibility.Visible;
                CountText.Text = "";
                return;
            }
            EmptyText.Visibility = Visibility.Collapsed;

            var kw = SearchBox?.Text;
            if (string.IsNullOrEmpty((kw ?? "").Trim()))
            {
                // Placeholders are filled with string.Replace rather than string.Format, so a
                // resource without {0}, or the key itself returned by L, still gives text without
                // throwing.
                var countText = L("s.HistoryCount").Replace("{0}", total.ToString());
                // 封顶提示：打到条数上限时说明还有更老的，避免用户误以为这就是全部
                if (total >= 200 && SettingsService.HistoryLimit == HistoryLimit.R200)
                    countText += L("s.HistoryCapHint");
                CountText.Text = countText;
            }
            else
            {
                var matched = 0;
                foreach (SqliteStore.HistoryRow r in _rows) if (SearchMatch(r, kw)) matched++;
                CountText.Text = L("s.HistoryCountFiltered")
                    .Replace("{0}", matched.ToString())
                    .Replace("{1}", total.ToString());
            }
        }

        // ---------- 导出 CSV ----------

        private void OnExport(object sender, RoutedEventArgs e)
        {
            // Any exception from the dialog, the file write or logging is shown in a warning box
            // instead of escaping the click handler.
            try
            {
                // 导出按当前搜索关键词过滤：有关键词导出匹配部分，无关键词导出全部
                var kw = SearchBox?.Text;
                var rows = new System.Collections.Generic.List<SqliteStore.HistoryRow>();
                // Rows come from _rows, so the export reflects the last completed query (printer,
                // range and limit) narrowed by the current keyword, the same as the view.
                foreach (SqliteStore.HistoryRow r in _rows)
                {
                    if (SearchMatch(r, kw)) rows.Add(r);
                }

                if (rows.Count == 0)
                {
                    MsMessageBox.Show(L("s.HistoryExportEmpty"), L("s.HistoryTitle"),
                        MessageBoxButton.OK, MessageBoxImage.Information);
                    return;
                }

                var dlg = new Microsoft.Win32.SaveFileDialog
                {
                    Filter = "CSV 文件 (*.csv)|*.csv|所有文件 (*.*)|*.*",
                    FileName = "打印历史-" + System.DateTime.Now.ToString("yyyyMMdd-HHmm") + ".csv"
                };
                try
                {
                    var dir = AppPaths.PrintoutDir;
                    if (!string.IsNullOrEmpty(dir) && Directory.Exists(dir))
                        dlg.InitialDirectory = dir;
                }
                catch { }

                if (dlg.ShowDialog() != true) return;

                WriteCsv(dlg.FileName, rows);
                FileLogger.Write("历史导出成功：" + dlg.FileName + "（" + rows.Count + " 条）");
                MsMessageBox.Show(L("s.HistoryExportDone").Replace("{0}", rows.Count.ToString())
                    .Replace("{1}", dlg.FileName), L("s.HistoryTitle"),
                    MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                FileLogger.Write("历史导出失败：" + ex.Message);
                MsMessageBox.Show(L("s.HistoryExportFail") + ex.Message, L("s.HistoryTitle"),
                    MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        /// <summary>把记录写成 CSV（UTF-8 BOM，Excel 直接识别中文）。</summary>
        private static void WriteCsv(string path, System.Collections.Generic.List<SqliteStore.HistoryRow> rows)
        {
            var sb = new StringBuilder();
            sb.AppendLine("文件名,所在文件夹,后缀,份数,页数,状态,时间,打印机,引擎");
            foreach (var r in rows)
            {
                // Copies and Pages are integers and need no quoting; text fields go through
                // CsvCell.
                sb.AppendLine(string.Join(",",
                    CsvCell(r.Name),
                    CsvCell(r.FolderText),
                    CsvCell(r.Ext),
                    r.Copies.ToString(),
                    r.Pages.ToString(),
                    CsvCell(r.StatusText),
                    r.Time.ToString("yyyy-MM-dd HH:mm:ss"),
                    CsvCell(r.Printer),
                    CsvCell(r.Engine)));
            }
            // utf-8 with BOM — Excel 打开中文不乱码
            File.WriteAllText(path, sb.ToString(), new UTF8Encoding(true));
        }

        /// <summary>CSV 单元格转义：含逗号/引号/换行就加引号并把引号翻倍。</summary>
        private static string CsvCell(string v)
        {
            // Null becomes an empty cell. Example: a"b,c contains a comma, so it is written as
            // "a""b,c", with the inner quote doubled and the whole cell quoted.
            v = v ?? "";
            if (v.IndexOf(',') >= 0 || v.IndexOf('"') >= 0 || v.IndexOf('\n') >= 0 || v.IndexOf('\r') >= 0)
                return "\"" + v.Replace("\"", "\"\"") + "\"";
            return v;
        }

        /// <summary>
        /// Besides a missing key, a non-string resource, a null Application.Current or a lookup
        /// exception also fall back to the key, so callers never receive null.
        /// </summary>
        private static string L(string key)
        {
            // A missing resource yields the key itself.
            try { return MsApplication.Current?.TryFindResource(key) as string ?? key; }
            catch { return key; }
        }
    }
}
