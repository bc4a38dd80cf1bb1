/*
 * Main window of a batch printer: files become RowVm rows in a grid (from the file dialog, a
 * folder, drag-drop or Ctrl+V), the user picks a printer and options, confirms a grouped task
 * plan, and a BatchPrinter runs the jobs on a background STA thread. That thread reports back only
 * through the Dispatcher: OnPrintProgress updates row states and the progress text (count, ETA,
 * failures), and FinishPrint stores records and history and keeps any unprinted rows in _remaining
 * so the next Start continues them. SetControlsBusy and _printBusy gate every way of changing the
 * list while a run is active. Watch rules can call WatchFire to print one file, but only when no
 * run is active and no paused list is waiting. Closing follows the saved close behaviour (exit,
 * tray, or ask).
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Drawing.Printing;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using Microsoft.Win32;
using Wpf.Ui.Controls;
using Button = System.Windows.Controls.Button;
using CheckBox = System.Windows.Controls.CheckBox;
using ComboBox = System.Windows.Controls.ComboBox;
using DataGrid = System.Windows.Controls.DataGrid;
using MessageBox = System.Windows.MessageBox;
using MessageBoxButton = System.Windows.MessageBoxButton;
using MessageBoxImage = System.Windows.MessageBoxImage;
using MessageBoxResult = System.Windows.MessageBoxResult;
using TextBox = System.Windows.Controls.TextBox;

namespace BatchPrintCN
{
    public partial class MainWindow : FluentWindow
    {
        /// <summary>
        /// Preview windows registered by PreviewOpened and dropped by PreviewClosed; exposed
        /// read-only through Previews.
        /// </summary>
        private readonly List<PreviewWindow> _previews = new List<PreviewWindow>();
        /// <summary>
        /// Replaced by a new timer in StartQueuePolling for every run and stopped and cleared by
        /// StopQueuePolling when FinishPrint runs.
        /// </summary>
        private DispatcherTimer _queueTimer;
        // —— 监视脚本（WATCH）：触发本软件打印的历史，进窗口日志 + 打印日志，只开内存不落盘 ——
        private readonly List<string> _watchLog = new List<string>();
        /// <summary>
        /// Written only by SetControlsBusy; adding files, drag-drop, paste and watch firing all
        /// refuse to act while it is true.
        /// </summary>
        private bool _printBusy;
        // ---- 文件列表 ----
        private readonly ObservableCollection<RowVm> _rows = new ObservableCollection<RowVm>();
        /// <summary>
        /// One shared instance: the settings panel edits it, StartWorker writes three saved
        /// settings into it before each run, and BuildTaskPlan resolves each row's override against
        /// it.
        /// </summary>
        private readonly PrintOptions _options = new PrintOptions();   // 默认参数，列表区显示用
        // ---- 打印计划与进度(单位:份数，commit 后按份数刷新) ----
        private int _progDoneRun;        // 本次已完成的份数
        /// <summary>
        /// Incremented for each failure stage in OnPrintProgress and reset only when OnStart begins
        /// a fresh batch, so failures from a paused segment still count after Continue.
        /// </summary>
        private int _progFailTotal;      // 本批累计的失败份数（不会被断点沿用清零）
        /// <summary>
        /// Set when a file reaches the Processing stage; CloseFileSample turns it into a duration
        /// sample and clears it.
        /// </summary>
        private DateTime? _curFileStart;                 // 当前文件开始处理的时间，算样本用
        /// <summary>
        /// Lets tests read the colour of the failure segment; rebuilt on every UpdateProgressText.
        /// </summary>
        private Run _failRun;                            // 进度文字里的失败那一段；无失败时为 null
        private const int EtaSampleWindow = 5;           // 估剩余时间只看最近几份，不看整段平均
        private const long EtaMaxSeconds = 21600;        // 估不出 6 小时以上就不显示，数都在猜
        // ---- 打印任务 ----
        private bool _exitRequested;
        /// <summary>
        /// The running BatchPrinter, assigned on the worker thread; OnStop and OnClosing set its
        /// CancelRequested flag, and FinishPrint clears it.
        /// </summary>
        private BatchPrinter _activePrinter;
        /// <summary>
        /// Each run start checks IsAlive so a second run cannot start while one is going.
        /// </summary>
        private Thread _worker;
        /// <summary>
        /// Last failure text from OnPrintProgress, appended to the failure toast; cleared when any
        /// run starts.
        /// </summary>
        private string _lastError;
        // 上次清单里没讲完的文件：Start 在有清单时续印（不重复、不漏）
        private List<RowVm> _remaining;
        /// <summary>
        /// A fresh start and WatchFire replace the list; continue and single-row retry keep it, and
        /// FinishPrint appends each segment, so the CSV report covers everything since the last
        /// fresh start.
        /// </summary>
        private List<PrintRecord> _records;              // 本次打印记录（无论成功失败都记）
        /// <summary>
        /// Printer used by the worker, the queue poller and the queue cancellation in OnStop.
        /// </summary>
        private string _lastPrinter;
        private int _progressTotal;                 // 进度条总份数（跨续印保留）
        private int _progressBase;                  // 当前这段进度的起点（续印时 = 已完成的份数）
        private readonly List<double> _fileSeconds = new List<double>();   // 最近 N 份的实际耗时(秒)，估剩余时间用
        /// <summary>
        /// Keeps at most one update dialog open; cleared on its Closed event so the next click
        /// builds a new one.
        /// </summary>
        private UpdateDialog _updateDialog;
        private string _templateName;               // 打印设置里选中的模板名
        private RowVm _currentRow;                  // 正在打印的那一行，查队列状态用
        // ---- 列表区操作 ----
        private bool _starQueued;
        /// <summary>
        /// Select-all box in the grid header; found after Loaded or taken from the first click.
        /// While it is null, UpdateHeaderCheckState does nothing.
        /// </summary>
        private CheckBox _headerCheck;

        /// <summary>
        /// Result of mapping a plan dialog outcome in NextPlanStep. AbortBackToStage has the same
        /// value 0 as Abort, so comparisons cannot tell them apart.
        /// </summary>
        internal enum PlanStep
        {
            Abort = 0,
            Start = 1,
            ShowSettingsThenPlan = 2,
            AbortBackToStage = Abort,
        }

        public MainWindow()
        {
            InitializeComponent();
            // Window and title bar both take the localized app name; OnLanguageChanged repeats
            // these two lines.
            Title = L("s.AppTitle");
            AppTitleBar.Title = L("s.AppTitle");   // 显式设一遍：FluentWindow 把 Title 代理给 TitleBar
            VersionLabel.Text = AppVersion.Display;
            // 顶栏「有新版」按钮：可见性和可用状态走共享的 UpdateState
            UpdateState.Changed += OnUpdateStateChanged;
            // Runs once now so the update button shows the state that already exists; later
            // changes arrive through the event.
            OnUpdateStateChanged();
            // These two static subscriptions are removed again in OnClosing.
            SettingsService.LanguageChanged += OnLanguageChanged;
            SettingsService.LastPrinterChanged += OnLastPrinterChanged;
            // Tray exit goes through RequestExitFromTray, which sets _exitRequested so OnClosing
            // skips the close-behaviour choice.
            TrayIcon.ExitRequested = RequestExitFromTray;
            EngineDetector.Detect();
            SqliteStore.EnsureDb();
            // The grid binds straight to the observable collection, so each Add, Remove or Clear
            // on _rows shows up without a refresh.
            Grid.ItemsSource = _rows;
            // 星列自己一路撑满（含只有一条时）
            Grid.SizeChanged += (s, e) => RequestStarFill();
            // 默认进「打印」页
            SelectInitialNavItem();
            // The header checkbox exists only after the template is applied, so it is searched for
            // on Loaded; the nav item is set again there as well.
            Loaded += (s, e) => { LocateHeaderCheck(); SelectInitialNavItem(); };
            Loaded += (s, e) => AutoUpdate.Start();
            // 监视脚本（WATCH）：按"设置 → 监视 → 规则"自动触发打印，机器的 FileSystemWatcher 由这里挂起来。
            Loaded += (s, e) => StartWatchFromMain();
            // Filling the printer list selects an item, which raises OnPrinterChanged and stores
            // that printer as the last one.
            LoadPrinters();
            UpdateStatus();
            AppendLog(L("s.LogStartHint"));
        }

        /// <summary>
        /// UpdateState can change on another thread; the handler re-posts itself to the UI thread
        /// before it touches the button, and it returns early while the button is not yet assigned.
        /// </summary>
        private void OnUpdateStateChanged()
        {
            if (BtnUpdate == null) return;
            if (!Dispatcher.CheckAccess()) { Dispatcher.BeginInvoke(new Action(OnUpdateStateChanged)); return; }
            BtnUpdate.Visibility = UpdateState.ButtonVisible ? Visibility.Visible : Visibility.Collapsed;
            BtnUpdate.IsEnabled = !UpdateState.Downloading;
        }

        /// <summary>
        /// Does nothing when no update is pending; a second click brings the open dialog to the
        /// front instead of opening another.
        /// </summary>
        private void OnUpdateButtonClick(object sender, RoutedEventArgs e)
        {
            var pending = UpdateState.Pending;
            if (pending == null) return;
            if (_updateDialog != null && _updateDialog.IsLoaded) { _updateDialog.Activate(); return; }
            _updateDialog = new UpdateDialog(pending, AutoUpdate.CurrentVersion(), UpdateInstaller.LooksInstalled()) { Owner = this };
            _updateDialog.Closed += (s, ev) => _updateDialog = null;
            _updateDialog.Show();
        }

        /// <summary>
        /// Re-applies every string that code sets (title, status, progress text, row texts); texts
        /// bound to resources update without this.
        /// </summary>
        private void OnLanguageChanged()
        {
            Title = L("s.AppTitle");
            AppTitleBar.Title = L("s.AppTitle");   // 显式设一遍：FluentWindow 把 Title 代理给 TitleBar
            UpdateStatus();
            UpdateProgressText();
            foreach (var row in _rows) row.RefreshTextsForLanguage();
        }

        /// <summary>
        /// Resource lookup by key with the key itself as the fallback, whether there is no
        /// Application, no resource, a non-string resource, or an exception. OverflowStatusText
        /// relies on this fallback to detect a missing key.
        /// </summary>
        private static string L(string key)
        {
            try { return (Application.Current?.TryFindResource(key) as string) ?? key; }
            catch { return key; }
        }

        // ================================================================
        // 加文件 / 移除 / 拖放 / 粘贴
        // ================================================================
        private void AddFiles(IEnumerable<string> paths)
        {
            // Each path is skipped if the file is missing, if FileClassifier gives no job, or if a
            // row already has that path (ignoring case). An exception on one file is logged and
            // the loop goes on.
            if (paths == null || _printBusy) return;
            int added = 0;
            foreach (string path in paths)
            {
                try
                {
                    if (!File.Exists(path)) continue;
                    var job = FileClassifier.CreateJob(path);
                    if (job == null) continue;
                    // 同一路径只进一次
                    if (_rows.Any(r => string.Equals(r.Job.FilePath, path, StringComparison.OrdinalIgnoreCase))) continue;
                    _rows.Add(new RowVm(job));
                    added++;
                }
                catch (Exception ex)
                {
                    AppendLog(L("s.LogAddFailed") + path + " → " + ex.Message);
                }
            }
            // Placeholders are replaced by hand; for example, 3 new files into a list that now
            // holds 10 fill {0} with 3 and {1} with 10.
            AppendLog(L("s.LogAdded").Replace("{0}", added.ToString()).Replace("{1}", _rows.Count.ToString()));
            UpdateStatus();
        }

        /// <summary>
        /// Test hook: adds files through the normal path and returns the resulting row count.
        /// </summary>
        internal int AddFilesForTest(IEnumerable<string> paths)
        {
            AddFiles(paths);
            return _rows.Count;
        }

        private void OnAddFiles(object sender, RoutedEventArgs e)
        {
            // The filter only narrows the dialog; with "all files" chosen, FileClassifier still
            // decides, and files it rejects are skipped without a message.
            var dlg = new OpenFileDialog
            {
                Title = L("s.AddFiles"),
                Multiselect = true,
                Filter = "支持的文件|*.pdf;*.doc;*.docx;*.odt;*.rtf;*.xls;*.xlsx;*.ods;*.csv;*.ppt;*.pptx;*.odp;*.txt;*.png;*.jpg;*.jpeg;*.bmp;*.tif;*.tiff;*.gif;*.webp;*.emf;*.wmf|所有文件|*.*"
            };
            if (dlg.ShowDialog(this) == true) AddFiles(dlg.FileNames);
        }

        private void OnAddFolder(object sender, RoutedEventArgs e)
        {
            var dlg = new OpenFolderDialog { Title = L("s.AddFolder"), Multiselect = false };
            if (dlg.ShowDialog(this) != true) return;
            try
            {
                // Searches every subfolder. If GetFiles throws, for example on a folder it cannot
                // read, nothing from that folder is added and the error is shown.
                AddFiles(Directory.GetFiles(dlg.FolderName, "*", SearchOption.AllDirectories));
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, L("s.Error") + ": " + ex.Message, L("s.Error"), MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void OnRemove(object sender, RoutedEventArgs e)
        {
            // Copied to a list first, because removing rows changes SelectedItems while it is
            // being enumerated.
            var selected = Grid.SelectedItems.Cast<RowVm>().ToList();
            foreach (var row in selected) _rows.Remove(row);
            // A changed list invalidates the paused plan; see ResetContinue.
            ResetContinue();
            AppendLog(L("s.LogRemoved").Replace("{0}", selected.Count.ToString()));
            UpdateStatus();
        }

        private void OnClear(object sender, RoutedEventArgs e)
        {
            _rows.Clear();
            ResetContinue();
            AppendLog(L("s.LogCleared"));
            UpdateStatus();
        }

        // 列表变了，上次没打完的清单作废，按钮回到「开始打印」
        private void ResetContinue()
        {
            // While the worker runs, the paused list is left alone; FinishPrint rebuilds it when
            // the run ends.
            if (_worker != null && _worker.IsAlive) return;
            if (_remaining != null && _remaining.Count > 0)
            {
                _remaining = null;
                BtnStart.Content = L("s.StartPrint");
            }
        }

        private void OnDragOver(object sender, DragEventArgs e)
        {
            if (_printBusy)
            {
                e.Effects = DragDropEffects.None;
                e.Handled = true;
                return;
            }
            // Only file drops are accepted; setting Handled keeps this effect from being
            // overridden by the element under the cursor.
            e.Effects = e.Data.GetDataPresent(DataFormats.FileDrop) ? DragDropEffects.Copy : DragDropEffects.None;
            e.Handled = true;
        }

        private void OnDrop(object sender, DragEventArgs e)
        {
            // GetData as string[] gives null for other payloads; AddFiles returns on null.
            if (_printBusy) return;
            if (e.Data.GetDataPresent(DataFormats.FileDrop))
                AddFiles(e.Data.GetData(DataFormats.FileDrop) as string[]);
        }

        // Ctrl+V 粘贴资源管理器里复制的文件
        private void OnPreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (_printBusy) return;
            // Only the Control bit is tested, so Ctrl+Shift+V also pastes; the key is marked
            // handled whether or not the clipboard held files.
            if (e.Key == Key.V && (Keyboard.Modifiers & ModifierKeys.Control) == ModifierKeys.Control)
            {
                PasteFromClipboard();
                e.Handled = true;
            }
        }

        /// <summary>
        /// Clipboard access throws when another process holds the clipboard; such errors are
        /// swallowed and nothing is added.
        /// </summary>
        private void PasteFromClipboard()
        {
            try
            {
                if (Clipboard.ContainsFileDropList())
                    AddFiles(Clipboard.GetFileDropList().Cast<string>());
            }
            catch { }
        }

        // ================================================================
        // 预览窗口
        // ================================================================
        internal IReadOnlyList<PreviewWindow> Previews => _previews;

        internal void PreviewOpened(PreviewWindow w)
        {
            // Ignores null and windows already registered, so a window is never listed twice.
            if (w != null && !_previews.Contains(w)) _previews.Add(w);
        }

        internal void PreviewClosed(PreviewWindow w)
        {
            if (w != null) _previews.Remove(w);
        }

        /// <summary>
        /// Called by a preview window to log that it queued a file under the given name.
        /// </summary>
        internal void PreviewQueued(string name) => AppendLog(L("s.PvQueuedFmt").Replace("{0}", name));

        // 双击行开预览；点在输入框、按钮这类控件上不算
        private void OnRowDoubleClick(object sender, MouseButtonEventArgs e)
        {
            // Uses the element that was actually clicked, because double-clicks inside editors or
            // buttons in a row must not open a preview.
            var source = e.OriginalSource as DependencyObject;
            if (InsideEditor(source)) return;
            // The row comes from the clicked element's DataContext chain; if none is found, the
            // grid's selected item is used.
            var row = RowOf(source) ?? Grid.SelectedItem as RowVm;
            if (row == null || row.Job == null) return;
            try
            {
                var pv = new PreviewWindow(this, row) { Owner = this };
                PreviewOpened(pv);
                pv.Show();
            }
            catch (Exception ex)
            {
                AppendLog(L("s.Error") + ": " + ex.Message);
            }
        }

        /// <summary>
        /// Walks up from the clicked element, using the logical Parent when there is no visual
        /// parent, and reports true at the first text box, button, checkbox, combo box or scroll
        /// bar.
        /// </summary>
        private static bool InsideEditor(DependencyObject d)
        {
            while (d != null)
            {
                if (d is TextBoxBase || d is ButtonBase || d is CheckBox || d is ComboBox || d is ScrollBar) return true;
                d = VisualTreeHelper.GetParent(d) ?? (d as FrameworkElement)?.Parent;
            }
            return false;
        }

        /// <summary>
        /// Returns the DataContext of the nearest ancestor element that is bound to a RowVm, or
        /// null at the top of the tree.
        /// </summary>
        private static RowVm RowOf(DependencyObject d)
        {
            while (d != null)
            {
                var fe = d as FrameworkElement;
                if (fe != null && fe.DataContext is RowVm vm) return vm;
                d = VisualTreeHelper.GetParent(d) ?? fe?.Parent;
            }
            return null;
        }

        internal PreviewWindow OpenPreviewForTest(RowVm row)
        {
            var pv = new PreviewWindow(this, row);
            // WPF rejects an Owner window that has not been shown, so the owner is set only while
            // this window is visible.
            try { if (IsVisible) pv.Owner = this; } catch { }
            PreviewOpened(pv);
            return pv;
        }

        // ----------------------------------------------------------------
        // 左侧导航切换(NavigationView SelectionChanged + 兜底 Click)
        // ----------------------------------------------------------------
        private void OnNavSelectionChanged(NavigationView sender, RoutedEventArgs e)
        {
            // Returns while any of the five panels is still unassigned, so selection events raised
            // during XAML loading have no effect.
            if (PrintPanel == null || SettingsHost == null || AboutHost == null || HistoryHost == null || WatchHost == null) return;
            var item = sender.SelectedItem as NavigationViewItem;
            if (item == null) return;
            SetNavActive(item);
            // An item without a string Tag counts as the print page.
            ShowPanel(item.Tag as string ?? "print");
        }

        /// <summary>
        /// Same switch as the selection handler, for clicks on the item that is already selected.
        /// </summary>
        private void OnNavItemClick(object sender, RoutedEventArgs e)
        {
            if (PrintPanel == null || SettingsHost == null || AboutHost == null || HistoryHost == null || WatchHost == null) return;
            var item = sender as NavigationViewItem;
            if (item != null) { SetNavActive(item); ShowPanel(item.Tag as string ?? "print"); }
        }

        /// <summary>
        /// Marks exactly the given item active and the other four inactive; nothing happens before
        /// the items exist.
        /// </summary>
        private void SetNavActive(NavigationViewItem active)
        {
            if (NavPrint == null) return;
            NavPrint.IsActive = (active == NavPrint);
            NavHistory.IsActive = (active == NavHistory);
            NavWatch.IsActive = (active == NavWatch);
            NavSettings.IsActive = (active == NavSettings);
            NavAbout.IsActive = (active == NavAbout);
        }

        private void SelectInitialNavItem() { if (NavPrint != null) NavPrint.IsActive = true; }

        /// <summary>
        /// Each panel is visible only when its tag matches; an unknown tag collapses all five.
        /// </summary>
        private void ShowPanel(string tag)
        {
            PrintPanel.Visibility = tag == "print" ? Visibility.Visible : Visibility.Collapsed;
            SettingsHost.Visibility = tag == "settings" ? Visibility.Visible : Visibility.Collapsed;
            AboutHost.Visibility = tag == "about" ? Visibility.Visible : Visibility.Collapsed;
            HistoryHost.Visibility = tag == "history" ? Visibility.Visible : Visibility.Collapsed;
            WatchHost.Visibility = tag == "watch" ? Visibility.Visible : Visibility.Collapsed;
        }

        // ================================================================
        // 打印机
        // ================================================================
        private void LoadPrinters()
        {
            // The current choice comes first and the saved last printer second, so a refresh keeps
            // the selection when that printer still exists.
            string keep = PrinterBox.Text;
            if (string.IsNullOrWhiteSpace(keep)) keep = SettingsService.LastPrinter;
            PrinterBox.Items.Clear();
            foreach (string p in PrinterSettings.InstalledPrinters) PrinterBox.Items.Add(p);
            // The localized "no printer" text becomes the only item; OnStart, retry, watch and
            // OnPrinterChanged compare against this text to detect it.
            if (PrinterBox.Items.Count == 0) PrinterBox.Items.Add(L("s.MsgNoPrinter"));
            if (!string.IsNullOrEmpty(keep) && PrinterBox.Items.Contains(keep))
                PrinterBox.SelectedItem = keep;
            else
            {
                // 没记上次、或记的那台已经没了 → 用 Windows 的默认打印机
                try
                {
                    // A new PrinterSettings starts on the system default printer, so its name is
                    // the Windows default.
                    string def = new PrinterSettings().PrinterName;
                    if (!string.IsNullOrEmpty(def) && PrinterBox.Items.Contains(def)) PrinterBox.SelectedItem = def;
                    else PrinterBox.SelectedIndex = 0;
                }
                catch { PrinterBox.SelectedIndex = 0; }
            }
        }

        private void OnRefresh(object sender, RoutedEventArgs e) => LoadPrinters();

        private void OnPrinterChanged(object sender, SelectionChangedEventArgs e)
        {
            if (PrinterBox == null) return;
            string name = PrinterBox.SelectedItem as string;
            // Clearing Items raises this handler with no selection; null and the placeholder are
            // never saved as the last printer.
            if (!string.IsNullOrWhiteSpace(name) && name != L("s.MsgNoPrinter"))
                SettingsService.SetLastPrinter(name);
        }

        // 别处改了「上次打印机」，这边的下拉跟着换
        private void OnLastPrinterChanged()
        {
            string name = SettingsService.LastPrinter;
            if (string.IsNullOrEmpty(name) || PrinterBox == null) return;
            // Acts only when the name is in the list and not already shown, so a change to the
            // same name does not reselect.
            if (PrinterBox.Items.Contains(name) && PrinterBox.Text != name)
                PrinterBox.SelectedItem = name;
        }

        private async void OnPrintSetup(object sender, RoutedEventArgs e) => await OpenPrintSettingsAsync();

        private async Task OpenPrintSettingsAsync()
        {
            // The panel receives the shared options and the trimmed printer name; on cancel the
            // template name and status stay as they were.
            var (ok, templateName) = await PrintSettingsPanel.ShowAsync(_options, (PrinterBox.Text ?? "").Trim());
            if (!ok) return;
            _templateName = templateName;
            UpdateStatus();
            AppendLog(L("s.PrintSettingsUpdated") + _options.Summary() + (string.IsNullOrEmpty(_templateName) ? "" : "（" + L("s.TemplateLabel") + _templateName + "）"));
        }

        // ================================================================
        // 开始 / 续印 / 重试 / 停止
        // ================================================================
        private async void OnStart(object sender, RoutedEventArgs e)
        {
            if (_worker != null && _worker.IsAlive) return;
            // Text, not SelectedItem, is used, so whatever the combo box shows is the printer
            // name.
            string printer = (PrinterBox.Text ?? "").Trim();
            if (printer == L("s.MsgNoPrinter") || printer.Length == 0)
            {
                MessageBox.Show(this, L("s.MsgNoPrinter"), L("s.Warning"), MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            _lastPrinter = printer;
            _lastError = null;

            List<PrintJob> jobs;
            // Continue path: uses the rows left from the last run, skips the checked filter and
            // the plan dialog, and keeps earlier records and failure counts.
            if (_remaining != null && _remaining.Count > 0)
            {
                // 续印：接着上次没打完的那些
                jobs = TakeRemainingJobs();
                if (_records == null) _records = new List<PrintRecord>();
            }
            else
            {
                if (_rows.Count == 0)
                {
                    MessageBox.Show(this, L("s.MsgNoFiles"), L("s.Hint"), MessageBoxButton.OK, MessageBoxImage.Information);
                    return;
                }
                var chosen = _rows.Where(r => r.Checked).ToList();
                var skipped = _rows.Where(r => !r.Checked).ToList();
                // Unchecked rows are marked skipped before the empty-selection check, so they keep
                // that mark even if the start is refused or the plan is declined.
                foreach (var r in skipped) r.SetStatus(L("s.StatusSkipped"), false, RowStatusKind.Plain);
                if (chosen.Count == 0)
                {
                    MessageBox.Show(this, L("s.MsgNoChecked"), L("s.Hint"), MessageBoxButton.OK, MessageBoxImage.Information);
                    return;
                }
                if (skipped.Count > 0) AppendLog(L("s.LogSkipped").Replace("{0}", skipped.Count.ToString()));
                // Merged before planning, because BuildTaskPlan groups by the job's copies and
                // range.
                MergeOverrides(chosen);
                jobs = chosen.Select(r => r.Job).ToList();
                _records = new List<PrintRecord>();
                int custom = chosen.Count(r => r.IsCustom);
                if (custom > 0) AppendLog(L("s.LogCustom").Replace("{0}", custom.ToString()));
                // Progress counts one unit per chosen row, however many copies each row has.
                _progressTotal = chosen.Count;
                _progressBase = 0;
                _progFailTotal = 0;
                _fileSeconds.Clear();
                // A declined plan returns here with the counters already reset but the controls
                // still idle.
                if (!await ConfirmPlanAsync(chosen, printer)) return;
            }

            SetControlsBusy(true);
            // The bar spans only the part left to do; for example, with 10 files and 6 already
            // done, it runs from 6 to 10 and starts empty.
            Progress.Minimum = _progressBase;
            Progress.Maximum = _progressTotal;
            Progress.Value = _progressBase;
            _progDoneRun = 0;
            _curFileStart = null;
            UpdateProgressText();
            StatusText.Text = L("s.StatusPrinting").Replace("{0}", jobs.Count.ToString());
            StartWorker(jobs);
        }

        // 把行上的份数、页码范围和单独设置合进 Job
        internal void MergeOverrides(List<RowVm> rows)
        {
            // Copies, range and override move from the row's edit fields into its job, and the row
            // status is cleared; PageIndexes is reset to null.
            foreach (var row in rows)
            {
                // Text that is not a number, or a number below 1, becomes 1: "3" gives 3, while
                // "0" and "abc" give 1.
                int copies = int.TryParse(row.Copies, out int n) && n >= 1 ? n : 1;
                row.Job.Copies = EffectiveOptions.Copies(row.Override, copies);
                row.Job.RangeText = EffectiveOptions.RangeText(row.Override, row.RangeText);
                row.Job.PageIndexes = null;
                row.Job.Override = row.Override;
                row.SetStatus("", false, RowStatusKind.Plain);
            }
        }

        /// <summary>
        /// Takes the paused rows and clears _remaining, so a second call returns an empty list.
        /// </summary>
        internal List<PrintJob> TakeRemainingJobs()
        {
            var rows = _remaining ?? new List<RowVm>();
            _remaining = null;
            MergeOverrides(rows);
            // The base is the number already done. With a total of 10 and 4 rows left, the base is
            // 6; if more rows remain than the total, the total becomes the row count and the base
            // 0.
            if (_progressTotal < rows.Count)
            {
                _progressTotal = rows.Count;
                _progressBase = 0;
            }
            else
            {
                _progressBase = _progressTotal - rows.Count;
            }
            return rows.Select(r => r.Job).ToList();
        }

        /// <summary>
        /// Confirmed starts, ModifySettings reopens settings, and every other outcome aborts.
        /// </summary>
        internal static PlanStep NextPlanStep(TaskPlanOutcome outcome)
        {
            if (outcome == TaskPlanOutcome.Confirmed) return PlanStep.Start;
            if (outcome == TaskPlanOutcome.ModifySettings) return PlanStep.ShowSettingsThenPlan;
            return PlanStep.Abort;
        }

        // 开打前给一眼任务计划；选「改设置」就开设置，改完再看一次计划
        internal async Task<bool> ConfirmPlanAsync(List<RowVm> rows, string printer,
            Func<List<TaskPlanGroup>, Task<TaskPlanOutcome>> showPlan = null,
            Func<Task> openSettings = null)
        {
            if (showPlan == null)
                showPlan = groups => TaskPlanPanel.ShowPlanAsync(this, groups, PlanSummary(rows, groups), _options.Summary(), _templateName);
            if (openSettings == null)
                openSettings = OpenPrintSettingsAsync;
            while (true)
            {
                // The plan is rebuilt on every pass, because changed settings can change the
                // effective options and so the grouping.
                var plan = BuildTaskPlan(rows, printer);
                var step = NextPlanStep(await showPlan(plan));
                if (step == PlanStep.Start) return true;
                if (step != PlanStep.ShowSettingsThenPlan) return false;
                await openSettings();
            }
        }

        /// <summary>
        /// Fills {0} with the row count and {1} with the group count.
        /// </summary>
        private string PlanSummary(List<RowVm> rows, List<TaskPlanGroup> groups) =>
            L("s.TaskPlanSummary").Replace("{0}", rows.Count.ToString()).Replace("{1}", groups.Count.ToString());

        // 份数、页码、生效参数、单独设置都一样的文件归成一组
        internal List<TaskPlanGroup> BuildTaskPlan(List<RowVm> rows, string printer)
        {
            var groups = new List<TaskPlanGroup>();
            var byKey = new Dictionary<string, TaskPlanGroup>();
            foreach (var row in rows)
            {
                var eff = EffectiveOptions.Resolve(_options, row.Override);
                string mark = CustomMark(row.Override);
                // The key joins copies, range, effective option summary and override mark with
                // "|"; only rows whose four parts all match share a group.
                string key = row.Job.Copies.ToString() + "|" + row.Job.RangeText + "|" + eff.Summary() + "|" + mark;
                if (!byKey.TryGetValue(key, out var group))
                {
                    group = new TaskPlanGroup
                    {
                        Key = key,
                        Header = printer + " · 份数 " + row.Job.Copies.ToString() + " · " + eff.Summary()
                                 + (string.IsNullOrEmpty(row.Job.RangeText) ? "" : " · 页码 " + row.Job.RangeText)
                                 + (mark.Length == 0 ? "" : " · " + mark)
                    };
                    byKey[key] = group;
                    groups.Add(group);
                }
                group.Files.Add(row.Name);
                group.Jobs.Add(row.Job);
            }
            return groups;
        }

        /// <summary>
        /// Empty when there is no override or it sets nothing; otherwise lists the overridden
        /// fields, joined with the localized separator and named through L.
        /// </summary>
        internal string CustomMark(PerFileOverride ov)
        {
            if (ov == null || !ov.HasAny) return "";
            return L("s.PlanCustomFields").Replace("{0}", string.Join(L("s.ListSep"), ov.CustomFields(L)));
        }

        private void StartWorker(List<PrintJob> jobs)
        {
            _worker = new Thread(() =>
            {
                // PDF 要密码时回 UI 线程弹框问，取消就返回 null
                Func<string, string> askPassword = file =>
                {
                    string result = null;
                    try
                    {
                        Dispatcher.Invoke(() =>
                        {
                            var dlg = new PdfPasswordWindow(Path.GetFileName(file), L("s.PdfPasswordHint")) { Owner = this };
                            result = dlg.ShowDialog() == true ? dlg.Password : null;
                        });
                    }
                    catch { }
                    return result;
                };
                // Three saved settings are copied into the shared options on the worker thread,
                // just before the printer object is built.
                _options.KeepConvertedPdf = SettingsService.KeepConvertedPdf;
                _options.ConvertOutputDirectory = SettingsService.ConvertOutputDirectory;
                _options.PrintoutDirectory = SettingsService.PrintoutDirectory;
                var printer = new BatchPrinter(_lastPrinter, _options,
                    line => AppendLog(line),
                    done => Dispatcher.BeginInvoke(new Action(() =>
                    {
                        _progDoneRun = done;
                        Progress.Value = Math.Min(_progressBase + done, Progress.Maximum);
                        UpdateProgressText();
                    })),
                    askPassword);
                printer.ConverterEngine = ConverterEngineName;
                // Stage callbacks arrive on this thread; OnPrintProgress re-posts itself to the UI
                // thread.
                printer.Progress = OnPrintProgress;
                _activePrinter = printer;
                PrintRunResult result = null;
                try
                {
                    result = printer.Run(jobs);
                }
                catch (Exception ex)
                {
                    AppendLog(L("s.Error") + ": " + ex.Message);
                }
                finally
                {
                    // 跑崩了就当一份都没打，整批留着续印
                    var final = result ?? new PrintRunResult { Ok = 0, Fail = 0, Remaining = new List<PrintJob>(jobs) };
                    // Posted with the same priority as the progress updates, so the dispatcher
                    // runs it after every update already queued.
                    Dispatcher.BeginInvoke(new Action(() => FinishPrint(final)));
                }
            });
            // Background threads do not keep the process alive, so closing the app ends an
            // unfinished run.
            _worker.SetApartmentState(ApartmentState.STA);
            _worker.IsBackground = true;
            _worker.Start();
            StartQueuePolling();
        }

        // 每 2 秒查一次打印队列，当前文件卡住就把原因写到行上
        private void StartQueuePolling()
        {
            // The timer runs on the UI thread. Each tick looks up the current row's name in the
            // printer's queue and writes a reason on the row only for the Failed state; errors
            // while setting it up are swallowed.
            try
            {
                _queueTimer?.Stop();
                _queueTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(2) };
                _queueTimer.Tick += (s, e) =>
                {
                    // Nothing is polled between files (_currentRow is null) or when no printer
                    // name is set.
                    if (_currentRow == null || string.IsNullOrWhiteSpace(_lastPrinter)) return;
                    var status = QueueMonitor.PollJobStatus(_lastPrinter, _currentRow.Name);
                    if (status != null && status.State == QueueState.Failed)
                        _currentRow.SetStatus(L("s.StatusFailedRow") + "：" + QueueReasonText(status.Reason), true, RowStatusKind.Plain);
                };
                _queueTimer.Start();
            }
            catch { }
        }

        private void StopQueuePolling()
        {
            try
            {
                _queueTimer?.Stop();
                _queueTimer = null;
            }
            catch { }
        }

        // 单行重打
        private void OnRetryClicked(object sender, RoutedEventArgs e)
        {
            // Retries one row, taken from the button's Tag: no checked filter and no plan;
            // progress becomes 1 file, and earlier records are kept.
            if (_worker != null && _worker.IsAlive) return;
            var row = (sender as Button)?.Tag as RowVm;
            if (row == null) return;
            string printer = (PrinterBox.Text ?? "").Trim();
            if (printer.Length == 0 || printer == L("s.MsgNoPrinter"))
            {
                MessageBox.Show(this, L("s.MsgNoPrinter"), L("s.Warning"), MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            _lastPrinter = printer;
            _lastError = null;
            MergeOverrides(new List<RowVm> { row });
            _records = _records ?? new List<PrintRecord>();
            SetControlsBusy(true);
            Progress.Minimum = 0;
            Progress.Maximum = 1;
            Progress.Value = 0;
            _progressTotal = 1;
            _progressBase = 0;
            _progDoneRun = 0;
            _curFileStart = null;
            UpdateProgressText();
            StatusText.Text = L("s.StatusPrinting").Replace("{0}", "1");
            StartWorker(new List<PrintJob> { row.Job });
        }

        private void OnStop(object sender, RoutedEventArgs e)
        {
            // The stop has two parts: the cancel flag, which BatchPrinter reads, and cancelling
            // the jobs in the printer queue. The run actually ends when the worker returns and
            // FinishPrint runs.
            if (_worker == null || !_worker.IsAlive) return;
            if (_activePrinter != null) _activePrinter.CancelRequested = true;
            try
            {
                int cancelled = PrinterQueue.CancelAllJobs(_lastPrinter);
                if (cancelled > 0) AppendLog(L("s.LogQueueCancelled").Replace("{0}", cancelled.ToString()));
            }
            catch { }
            // Only the stop button is disabled here; the other controls stay busy until
            // FinishPrint.
            BtnStop.IsEnabled = false;
            StatusText.Text = L("s.StatusStopping");
        }

        /// <summary>
        /// Runs on the UI thread after every run. Remaining jobs are mapped back to rows by their
        /// Job objects, so Continue uses the same rows.
        /// </summary>
        private void FinishPrint(PrintRunResult result)
        {
            StopQueuePolling();
            _activePrinter = null;
            if (_records == null) _records = new List<PrintRecord>();
            _records.AddRange(result.Records);
            var rem = new HashSet<PrintJob>(result.Remaining ?? new List<PrintJob>());
            _remaining = _rows.Where(r => rem.Contains(r.Job)).ToList();
            try
            {
                // History rows are written one by one; the first failure ends the writing without
                // a message.
                foreach (var rec in result.Records) SqliteStore.InsertHistory(rec);
            }
            catch { }

            // Paused: totals and base are kept so Continue can count on from where the run
            // stopped.
            if (_remaining.Count > 0)
            {
                // 中途停了：留着没打的，按钮改成「继续打印」
                SetControlsBusy(false);
                BtnStart.Content = L("s.ContinuePrint");
                StatusText.Text = L("s.StatusPaused").Replace("{0}", _remaining.Count.ToString());
                AppendLog(L("s.LogPaused").Replace("{0}", _remaining.Count.ToString()));
                _curFileStart = null;
                UpdateProgressText();
                return;
            }

            SetControlsBusy(false);
            // Fully finished: the counters are zeroed, which also hides the progress text.
            _progressTotal = 0;
            _progressBase = 0;
            _progDoneRun = 0;
            _curFileStart = null;
            UpdateProgressText();
            BtnStart.Content = L("s.StartPrint");
            StatusText.Text = L("s.StatusDone").Replace("{0}", result.Ok.ToString()).Replace("{1}", result.Fail.ToString());
            AppendLog(L("s.LogEnd").Replace("{0}", result.Ok.ToString()).Replace("{1}", result.Fail.ToString()));
            // The report covers all of _records, including earlier paused segments and retries
            // since the last fresh start.
            if (SettingsService.PrintReport) ExportReport(_records);
            if (result.Fail > 0)
            {
                string msg = L("s.ToastFail") + " " + L("s.ToastFailCount").Replace("{0}", result.Fail.ToString());
                // Only the last failure's text is shown, under the failure count.
                if (!string.IsNullOrWhiteSpace(_lastError)) msg = msg + "\n" + _lastError;
                ToastAlert.ShowError(msg, this);
                return;
            }
            ToastAlert.ShowSuccess(L("s.ToastSuccess") + " " + L("s.ToastSuccessCount").Replace("{0}", result.Ok.ToString()), this);
        }

        // 打印统计导出成带 BOM 的 UTF-8 CSV
        private void ExportReport(List<PrintRecord> records)
        {
            // The file name carries a timestamp to the second, so two reports in the same second
            // share a name; the BOM lets spreadsheet programs read the UTF-8 text.
            try
            {
                string dir = SettingsService.ReportDirectory;
                Directory.CreateDirectory(dir);
                string file = Path.Combine(dir, "打印统计-" + DateTime.Now.ToString("yyyyMMdd-HHmmss") + ".csv");
                var sb = new StringBuilder();
                sb.AppendLine("文件名,后缀,份数,页数,状态,时间,打印机,引擎");
                foreach (var rec in records)
                {
                    sb.AppendLine(string.Join(",", new[]
                    {
                        EscapeCsv(rec.Name),
                        EscapeCsv(rec.Ext),
                        rec.Copies.ToString(),
                        rec.Pages.ToString(),
                        rec.Success ? "成功" : "失败",
                        rec.Time.ToString("yyyy-MM-dd HH:mm:ss"),
                        EscapeCsv(rec.Printer),
                        EscapeCsv(rec.Engine ?? "-")
                    }));
                }
                File.WriteAllText(file, sb.ToString(), new UTF8Encoding(true));
                AppendLog(L("s.LogReportSaved") + file);
                ToastAlert.ShowSuccess(L("s.ToastReportSaved") + " " + file, this);
            }
            catch (Exception ex)
            {
                AppendLog(L("s.LogReportFailed") + ex.Message);
            }
        }

        /// <summary>
        /// Fields containing a comma, quote or line break are quoted, with inner quotes doubled:
        /// a,"b becomes "a,""b". Null and empty give an empty field.
        /// </summary>
        private static string EscapeCsv(string s)
        {
            if (string.IsNullOrEmpty(s)) return "";
            if (s.IndexOfAny(new[] { ',', '"', '\n', '\r' }) >= 0) return "\"" + s.Replace("\"", "\"\"") + "\"";
            return s;
        }

        internal void SetControlsBusyForTest(bool busy) => SetControlsBusy(busy);
        internal void FinishPrintForTest(PrintRunResult r) => FinishPrint(r);
        internal void PrintProgressForTest(PrintProgress p) => OnPrintProgress(p);

        /// <summary>
        /// Test hook that sets the three progress counters directly and redraws the text.
        /// </summary>
        internal void SetProgressForTest(int total, int doneBase, int doneRun)
        {
            _progressTotal = total;
            _progressBase = doneBase;
            _progDoneRun = doneRun;
            UpdateProgressText();
        }

        internal void AddFileSampleForTest(double seconds)
        {
            _fileSeconds.Add(seconds);
            UpdateProgressText();
        }

        internal void ResetFileSamplesForTest() => _fileSeconds.Clear();

        internal string ProgressTextForTest => ProgressText?.Text;

        internal Color? ProgressFailColorForTest => (_failRun?.Foreground as SolidColorBrush)?.Color;

        // 进度文字：第几份 / 共几份 · 剩余时间 · 失败数（失败那段用失败色）
        private void UpdateProgressText()
        {
            // The inlines are rebuilt on each call and nothing is shown while the total is 0. With
            // total 10, base 6 and 3 done this run, done is 9 and the text reads 10 of 10; current
            // never passes the total.
            if (ProgressText == null) return;
            ProgressText.Inlines.Clear();
            _failRun = null;
            if (_progressTotal <= 0) return;
            int done = Math.Min(_progressBase + _progDoneRun, _progressTotal);
            int current = Math.Min(done + 1, _progressTotal);
            AddProgressRun(L("s.ProgCount").Replace("{0}", current.ToString()).Replace("{1}", _progressTotal.ToString()), null);
            string eta = EtaText(done);
            if (eta != null) AddProgressRun(" · " + L("s.ProgEta").Replace("{0}", eta), null);
            // The failure segment uses a resource brush key, not a fixed colour.
            if (_progFailTotal > 0) AddProgressRun(" · " + L("s.ProgFail").Replace("{0}", _progFailTotal.ToString()), "StatusFailTextBrush");
        }

        /// <summary>
        /// A resource reference keeps the colour in step with theme changes; _failRun keeps the
        /// last coloured segment.
        /// </summary>
        private void AddProgressRun(string text, string brushKey)
        {
            var run = new Run(text);
            if (brushKey != null)
            {
                run.SetResourceReference(TextElement.ForegroundProperty, brushKey);
                _failRun = run;
            }
            ProgressText.Inlines.Add(run);
        }

        /// <summary>
        /// Needs at least two samples and uses the last five. Because CloseFileSample never records
        /// less than 0.2 s, an average of 0.2 or below means every sample is at that minimum.
        /// Samples 10, 12, 8, 10, 10 give an average of 10 and a deviation of about 1.26 (ratio
        /// 0.13); with 7 files left that is 70 s, shown as 1 min 10 s.
        /// </summary>
        private string EtaText(int done)
        {
            int left = _progressTotal - done;
            if (left <= 0 || _fileSeconds.Count < 2) return null;
            var recent = _fileSeconds.Skip(Math.Max(0, _fileSeconds.Count - EtaSampleWindow)).ToList();
            double avg = recent.Average();
            if (avg <= 0.2) return null;
            // 耗时忽长忽短时估不准，不显示
            double sd = Math.Sqrt(recent.Sum(v => (v - avg) * (v - avg)) / recent.Count);
            // The ratio of deviation to mean must be 0.8 or less; more spread gives no estimate.
            if (sd / avg > 0.8) return null;
            long secs = (long)Math.Round(avg * left);
            if (secs > EtaMaxSeconds) return null;
            if (secs < 60) return L("s.ProgEtaSec").Replace("{0}", secs.ToString());
            if (secs < 3600) return L("s.ProgEtaMS").Replace("{0}", (secs / 60).ToString()).Replace("{1}", (secs % 60).ToString());
            // Seconds are dropped in the hour form: 7384 s shows as 2 h 3 min.
            return L("s.ProgEtaHS").Replace("{0}", (secs / 3600).ToString()).Replace("{1}", (secs % 3600 / 60).ToString());
        }

        // 当前文件打完（成功或失败），记一份耗时样本，最多留 40 份
        private void CloseFileSample()
        {
            // A Completed or failure stage without an earlier Processing stage adds no sample;
            // each sample is at least 0.2 s, and the oldest is dropped past 40.
            if (!_curFileStart.HasValue) return;
            _fileSeconds.Add(Math.Max(0.2, (DateTime.UtcNow - _curFileStart.Value).TotalSeconds));
            if (_fileSeconds.Count > 40) _fileSeconds.RemoveAt(0);
            _curFileStart = null;
        }

        internal bool PrintBusyForTest => _printBusy;

        private void SetControlsBusy(bool busy)
        {
            _printBusy = busy;
            BtnStart.IsEnabled = !busy;
            BtnStop.IsEnabled = busy;
            // The shared PrintLock receives the same flag, so code outside this window can see
            // that a run is active.
            PrintLock.Instance.Set(busy);
            PrinterBox.IsEnabled = !busy;
            BtnPrintSetup.IsEnabled = !busy;
            BtnClear.IsEnabled = !busy;
            BtnRemove.IsEnabled = !busy;
            BtnAddFiles.IsEnabled = !busy;
            BtnAddFolder.IsEnabled = !busy;
            BtnRefresh.IsEnabled = !busy;
            // Disabling AllowDrop stops drops at the window; OnDragOver and OnDrop also check
            // _printBusy.
            AllowDrop = !busy;
            if (PageSettings != null) PageSettings.SetPrintBusy(!busy);
        }

        // ================================================================
        // 关窗：按设置直接退出 / 缩到托盘 / 问一下
        // ================================================================
        protected override void OnClosing(CancelEventArgs e)
        {
            // A tray exit (_exitRequested) skips the close-behaviour choice. Minimize hides to the
            // tray and keeps the window, and Ask shows the prompt; when the prompt already covered
            // a running print, confirmed skips the second question.
            bool running = _worker != null && _worker.IsAlive;
            bool confirmed = false;
            if (!_exitRequested)
            {
                var behavior = SettingsService.CloseBehavior;
                if (behavior == CloseBehavior.Minimize)
                {
                    e.Cancel = true;
                    TrayIcon.HideToTray(this);
                    return;
                }
                if (behavior != CloseBehavior.Exit)
                {
                    var prompt = ClosePromptWindow.Show(this, running);
                    if (prompt.Cancelled)
                    {
                        e.Cancel = true;
                        return;
                    }
                    if (prompt.Remember) SettingsService.SetCloseBehavior(prompt.Choice);
                    // The settings page reads the behaviour only when built; show the remembered one.
                    if (prompt.Remember) PageSettings.RefreshCloseBox();
                    if (prompt.Choice == CloseBehavior.Minimize)
                    {
                        e.Cancel = true;
                        TrayIcon.HideToTray(this);
                        return;
                    }
                    // The prompt was shown with the running flag, so choosing to exit there counts
                    // as consent to stop the print.
                    confirmed = running;
                }
            }
            if (running)
            {
                if (!confirmed && MessageBox.Show(this, L("s.MsgExitConfirm"), L("s.ExitTitle"), MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
                {
                    // Declining resets the tray flag, so the next normal close consults the close
                    // behaviour again.
                    _exitRequested = false;
                    e.Cancel = true;
                    return;
                }
                // Only raises the cancel flag and does not wait; the background worker ends with
                // the process.
                if (_activePrinter != null) _activePrinter.CancelRequested = true;
            }
            SettingsService.LanguageChanged -= OnLanguageChanged;
            SettingsService.LastPrinterChanged -= OnLastPrinterChanged;
            // Delegate equality compares the target object and the method, so the tray callback is
            // cleared only if it still points at this window.
            if (TrayIcon.ExitRequested == (Action)RequestExitFromTray) TrayIcon.ExitRequested = null;
            TrayIcon.Dispose();
            base.OnClosing(e);
        }

        private void RequestExitFromTray()
        {
            // Set before Close so OnClosing skips the close-behaviour choice.
            _exitRequested = true;
            Close();
        }

        // ================================================================
        // 页码范围输入框的提示气泡
        // ================================================================
        private void OnRangeFocus(object sender, RoutedEventArgs e) => OpenRangeBubbleOnFocus(sender as TextBox);

        private void OnRangeBlur(object sender, RoutedEventArgs e) => CloseRangeBubbleOnBlur(sender as TextBox);

        /// <summary>
        /// The bubble opens above the box when there is no room below.
        /// </summary>
        internal void OpenRangeBubbleOnFocus(TextBox box) => OpenRangeBubble(box, BubbleWouldOverflow(box));

        internal void CloseRangeBubbleOnBlur(TextBox box) => CloseRangeBubble(box);

        /// <summary>
        /// A 2-pixel offset keeps the bubble clear of the box, upward or downward.
        /// </summary>
        internal static void OpenRangeBubble(TextBox box, bool above)
        {
            var pop = RangeBubbleOf(box);
            if (pop == null) return;
            pop.Placement = above ? PlacementMode.Top : PlacementMode.Bottom;
            pop.VerticalOffset = above ? -2 : 2;
            pop.IsOpen = true;
        }

        internal static void CloseRangeBubble(TextBox box)
        {
            var pop = RangeBubbleOf(box);
            if (pop != null) pop.IsOpen = false;
        }

        // 气泡是输入框的同级 Popup
        internal static Popup RangeBubbleOf(TextBox box)
        {
            // The bubble is the first Popup among the box's siblings; it is null when the box's
            // parent is not a Panel.
            var panel = box?.Parent as Panel;
            if (panel == null) return null;
            foreach (UIElement child in panel.Children)
                if (child is Popup pop) return pop;
            return null;
        }

        // 下方放不下（贴近工作区底边 8px 以内）就往上弹
        internal static bool PopupAbove(double anchorBottomPx, double workBottomPx, double needPx) =>
            anchorBottomPx + needPx > workBottomPx - 8;

        /// <summary>
        /// Height is measured from the popup content (at least 20, plus 2), or 40 when there is no
        /// content. Any exception places the bubble below.
        /// </summary>
        private static bool BubbleWouldOverflow(TextBox box)
        {
            if (box == null) return false;
            try
            {
                var pop = RangeBubbleOf(box);
                double need = 40;
                if (pop?.Child is FrameworkElement content)
                {
                    content.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
                    need = Math.Max(20, content.DesiredSize.Height) + 2;
                }
                // PointToScreen returns device pixels while WorkArea and the measured height are
                // in DIPs, so both are multiplied by the DPI scale.
                double scale = VisualTreeHelper.GetDpi(box).DpiScaleY;
                Point bottom = box.PointToScreen(new Point(0, box.ActualHeight));
                double workBottom = SystemParameters.WorkArea.Bottom * scale;
                return PopupAbove(bottom.Y, workBottom, need * scale);
            }
            catch { return false; }
        }

        internal TextBox RangeBoxForTest(RowVm row)
        {
            var grid = FindName("Grid") as DataGrid;
            if (grid == null || row == null) return null;
            return FindRangeBoxIn(grid.ItemContainerGenerator.ContainerFromItem(row) as DataGridRow);
        }

        /// <summary>
        /// Depth-first search for the text box named RangeBox; null if the tree cannot be read.
        /// </summary>
        private static TextBox FindRangeBoxIn(DependencyObject node)
        {
            if (node == null) return null;
            if (node is TextBox tb && tb.Name == "RangeBox") return tb;
            int n;
            try { n = VisualTreeHelper.GetChildrenCount(node); } catch { return null; }
            for (int i = 0; i < n; i++)
            {
                var found = FindRangeBoxIn(VisualTreeHelper.GetChild(node, i));
                if (found != null) return found;
            }
            return null;
        }

        // ================================================================
        // 监视脚本（WATCH）
        // ================================================================
        // 正在打、或有没打完的清单时，监视先不触发
        internal bool WatchBusyProbe() =>
            _printBusy || (_worker != null && _worker.IsAlive) || (_remaining != null && _remaining.Count > 0);

        /// <summary>
        /// Prints one file right away, with no plan dialog. It returns false when busy, when the
        /// file is missing or unsupported, when no printer resolves, or on an exception, and true
        /// once the worker has started.
        /// </summary>
        internal bool WatchFire(WatchRule rule, string path)
        {
            if (rule == null || string.IsNullOrWhiteSpace(path)) return false;
            if (WatchBusyProbe()) return false;
            try
            {
                if (!File.Exists(path)) return false;
                var job = FileClassifier.CreateJob(path);
                if (job == null) return false;
                string printer = ResolveWatchPrinter(rule);
                if (string.IsNullOrWhiteSpace(printer) || printer == L("s.MsgNoPrinter"))
                {
                    AppendLog(L("s.WatchNoPrinter") + "（" + WatchRules.DisplayNameOf(rule) + "）");
                    FileLogger.Write("监视：没有可用打印机，「" + Path.GetFileName(path) + "」未打印");
                    return false;
                }
                // An existing row for the same path (ignoring case) is reused and its status
                // cleared; the job created above is used only for a new row.
                var row = _rows.FirstOrDefault(r => string.Equals(r.Job.FilePath, path, StringComparison.OrdinalIgnoreCase));
                if (row == null)
                {
                    row = new RowVm(job);
                    _rows.Add(row);
                }
                else
                {
                    row.SetStatus("", false, RowStatusKind.Plain);
                }
                row.Checked = true;
                // The rule's template becomes the row override; with no template or no match, null
                // is passed and the rule follows the global settings.
                row.Override = WatchRules.TemplateToOverride(WatchTemplateOptions(rule));
                _lastPrinter = printer;
                _lastError = null;
                MergeOverrides(new List<RowVm> { row });
                var jobs = new List<PrintJob> { row.Job };
                // Records and timing samples start fresh, so a report after a watch run covers
                // only this file.
                _records = new List<PrintRecord>();
                _remaining = null;
                _progressTotal = 1;
                _progressBase = 0;
                _progDoneRun = 0;
                _curFileStart = null;
                _fileSeconds.Clear();
                SetControlsBusy(true);
                Progress.Minimum = 0;
                Progress.Maximum = 1;
                Progress.Value = 0;
                UpdateProgressText();
                StatusText.Text = L("s.StatusPrinting").Replace("{0}", "1");
                string line = L("s.WatchLogFired")
                    .Replace("{0}", Path.GetFileName(path))
                    .Replace("{1}", WatchRules.DisplayNameOf(rule))
                    .Replace("{2}", string.IsNullOrWhiteSpace(rule.TemplateName) ? L("s.WatchFollowGlobal") : rule.TemplateName)
                    .Replace("{3}", printer);
                AppendLog(line);
                FileLogger.Write("监视：来源＝监视（" + WatchRules.DisplayNameOf(rule) + "）→ " + Path.GetFileName(path) + " → " + printer);
                // The in-memory watch history is locked and capped at the 200 newest lines.
                lock (_watchLog)
                {
                    _watchLog.Add(line);
                    if (_watchLog.Count > 200) _watchLog.RemoveAt(0);
                }
                StartWorker(jobs);
                return true;
            }
            catch (Exception ex)
            {
                AppendLog(L("s.WatchFireFailed") + Path.GetFileName(path) + " → " + ex.Message);
                FileLogger.Write("监视：入队异常：" + ex);
                return false;
            }
        }

        // 规则里指定了打印机就用它，否则用当前选中的，再不行用上次的
        private string ResolveWatchPrinter(WatchRule rule)
        {
            // Order: the rule's printer, then the printer in the combo box (unless it is the
            // placeholder), then the saved last printer; the last may be empty, which WatchFire
            // rejects.
            if (rule != null && !string.IsNullOrWhiteSpace(rule.Printer)) return rule.Printer.Trim();
            string name = (PrinterBox != null ? PrinterBox.Text : null) ?? "";
            name = name.Trim();
            if (name.Length > 0 && name != L("s.MsgNoPrinter")) return name;
            return SettingsService.LastPrinter;
        }

        private static PrintOptions WatchTemplateOptions(WatchRule rule)
        {
            if (rule == null || string.IsNullOrWhiteSpace(rule.TemplateName)) return null;
            try
            {
                // Exact, case-sensitive match on the trimmed name; a default item with a null Name
                // means no template matched. Any exception also gives null.
                var hit = SqliteStore.LoadTemplates().FirstOrDefault(t => string.Equals(t.Name, rule.TemplateName.Trim(), StringComparison.Ordinal));
                return hit.Name == null ? null : hit.Opt;
            }
            catch { return null; }
        }

        internal void WatchReapply()
        {
            // Reloads the stored rules and re-applies them; failures are only written to the file
            // log.
            try { WatchEngine.Apply(WatchRuleStore.Load()); }
            catch (Exception ex) { FileLogger.Write("监视：重建监视失败：" + ex.Message); }
        }

        private void StartWatchFromMain()
        {
            try
            {
                // The engine gets the busy probe and the fire callback; the tracked rule count is
                // logged only when above zero.
                WatchEngine.StartFromMain(WatchBusyProbe, WatchFire);
                int count = WatchEngine.TrackedRuleCount;
                if (count > 0) AppendLog(L("s.WatchStarted").Replace("{0}", count.ToString()));
            }
            catch (Exception ex)
            {
                FileLogger.Write("监视：启动恢复失败：" + ex.Message);
            }
        }

        internal void AppendWatchLog(string line) => AppendLog(line);

        internal List<string> WatchRecentForTest(int max = 20)
        {
            lock (_watchLog)
            {
                // Returns up to max of the newest lines, newest first, under the same lock as the
                // writer.
                return _watchLog.Skip(Math.Max(0, _watchLog.Count - max)).Reverse().ToList();
            }
        }

        // ================================================================
        // 列表区
        // ================================================================
        private void UpdateStatus()
        {
            // Shows checked and total counts in the status line, then syncs the header box and the
            // name column width.
            int total = _rows.Count;
            int ch = _rows.Count(r => r.Checked);
            StatusText.Text = L("s.CheckedCount").Replace("{0}", ch.ToString()).Replace("{1}", total.ToString());
            UpdateHeaderCheckState();
            RequestStarFill();
        }

        // 先补一次星列，布局稳定后再补一次
        internal void RequestStarFill()
        {
            // Fills once now and once more after layout (Loaded priority), when the column widths
            // are known.
            FillStarColumn(Grid, ColName);
            if (_starQueued || Dispatcher == null) return;
            _starQueued = true;
            Dispatcher.BeginInvoke(new Action(() =>
            {
                _starQueued = false;
                FillStarColumn(Grid, ColName);
            }), DispatcherPriority.Loaded);
        }

        private void OnRowCheckClicked(object sender, RoutedEventArgs e) => UpdateStatus();

        private void OnHeaderCheckClicked(object sender, RoutedEventArgs e)
        {
            // The first click captures the header box if LocateHeaderCheck did not find it.
            if (_headerCheck == null) _headerCheck = sender as CheckBox;
            int total = _rows.Count;
            // With every row checked, all are unchecked; otherwise all are checked. An empty list
            // counts as all checked, so nothing changes.
            bool allOn = _rows.Count(r => r.Checked) == total;
            bool newState = !allOn;   // 不是全勾 → 全勾；全勾 → 全不
            foreach (var r in _rows) r.Checked = newState;
            UpdateStatus();
        }

        private void UpdateHeaderCheckState()
        {
            if (_headerCheck == null) return;
            int total = _rows.Count;
            int ch = _rows.Count(r => r.Checked);
            // Three states: none or no rows is false, all is true, any mix is null
            // (indeterminate), for example 3 of 5.
            _headerCheck.IsChecked = total == 0 ? (bool?)false : (ch == total ? (bool?)true : (ch == 0 ? (bool?)false : null));
        }

        private void LocateHeaderCheck()
        {
            try { _headerCheck = FindDescendantCheckBox(Grid, "HeaderCheck"); }
            catch { _headerCheck = null; }
        }

        /// <summary>
        /// Depth-first search of the visual tree for a CheckBox with the given Name.
        /// </summary>
        private static CheckBox FindDescendantCheckBox(DependencyObject root, string name)
        {
            if (root is CheckBox cb && cb.Name == name) return cb;
            int n = VisualTreeHelper.GetChildrenCount(root);
            for (int i = 0; i < n; i++)
            {
                var found = FindDescendantCheckBox(VisualTreeHelper.GetChild(root, i), name);
                if (found != null) return found;
            }
            return null;
        }

        /// <summary>
        /// Only writes to the file logger, which is why the worker thread can call it directly.
        /// </summary>
        private void AppendLog(string line) => FileLogger.Write(line);

        // 当前生效的默认参数（行里没改的格位用这个）+ 当前打印机名
        internal PrintOptions ActiveOptions => _options;
        /// <summary>
        /// Trimmed combo box text; it can be empty or the "no printer" placeholder.
        /// </summary>
        internal string ActivePrinterName => (PrinterBox != null ? PrinterBox.Text ?? "" : "").Trim();
        // 转换引擎设置 → 引擎与预览缓存认的名字
        internal static string ConverterEngineName => SettingsService.ConverterEngine == ConverterEngine.MiniPdf ? "minipdf"
            : SettingsService.ConverterEngine == ConverterEngine.Com ? "com" : "auto";

        private async void OnEditParams(object sender, RoutedEventArgs e)
        {
            // The row comes from the sender's Tag; the panel edits that row.
            var row = (sender as FrameworkElement)?.Tag as RowVm;
            if (row == null) return;
            await RowParamsPanel.ShowAsync(this, row);
        }

        // 测试钩子：往列表塞一行(不弹对话框)
        internal RowVm AddRowForTest(PrintJob job) { var r = new RowVm(job); _rows.Add(r); UpdateStatus(); return r; }
        internal int RowTotalForTest => _rows.Count;
        // 测试钩子：读写进度条总份数
        internal int ProgressTotalForTest { get => _progressTotal; set => _progressTotal = value; }
        internal int ProgressBaseForTest => _progressBase;
        // 测试钩子：停了再 Start 能不能续印（Remaining 是仅内存的字段）
        internal void SetRemainingForTest(List<RowVm> rows) => _remaining = rows;

        internal List<RowVm> RowsForTest => _rows.ToList();

        // 测试钩子：按给定尺寸 Measure + Arrange 强制算布局，不走 hwnd
        internal void UpdateLayoutForTest()
        {
            // Test hook that lays out the window at a fixed 1260 by 900.
            UpdateLayoutForTest(1260, 900);
        }
        /// <summary>
        /// Measures and arranges the content directly at the given size so layout is computed
        /// without a real window.
        /// </summary>
        internal void UpdateLayoutForTest(double width, double height)
        {
            var size = new Size(width, height);
            Measure(size);
            if (Content is FrameworkElement root)
            {
                root.Measure(size);
                root.Arrange(new Rect(0, 0, size.Width, size.Height));
                root.UpdateLayout();
            }
            if (FindName("Grid") is DataGrid g) g.UpdateLayout();
        }

        /// <summary>把星列补成至少吃住剩余量</summary>
        /// <remarks>
        /// 可用宽度取内层滚动区的 ViewportWidth，减去其余各列的实际宽度（还没排版的列按
        /// MinWidth、至少 20 算），剩下的给星列，但不小于它的 MinWidth。差不到 0.6 就不动。
        /// </remarks>
        internal static void FillStarColumn(DataGrid grid, DataGridColumn star)
        {
            // Example: with a viewport of 900 and the other columns at 44, 70, 140, 72, 76, 90 and
            // 90, the name column gets 318. It never gets less than its MinWidth of 160.
            if (grid == null || star == null || grid.ActualWidth <= 0) return;
            double avail = InnerScroller(grid)?.ViewportWidth ?? (grid.ActualWidth - 2);
            // Values below 80 are taken to mean no usable viewport, so the grid width minus 2 is
            // used instead.
            if (avail < 80) avail = grid.ActualWidth - 2;   // 没取到滚动区（模板没出来）就用窗口内宽
            double fixedSum = 0;
            foreach (DataGridColumn c in grid.Columns)
                if (!ReferenceEquals(c, star)) fixedSum += c.ActualWidth > 0 ? c.ActualWidth : Math.Max(c.MinWidth, 20);
            double target = Math.Max(star.MinWidth, Math.Round(avail - fixedSum, 1));
            // A width that is not absolute, such as star sizing, is always replaced with a fixed
            // one; an absolute width within 0.6 of the target is left alone.
            if (!star.Width.IsAbsolute || Math.Abs(star.Width.Value - target) > 0.6)
                star.Width = new DataGridLength(target);
        }

        // 在 DataGrid 的可视树里找第一个 ViewportWidth > 0 的 ScrollViewer
        private static ScrollViewer InnerScroller(DataGrid grid) => FindInnerScrollViewer(grid);

        /// <summary>
        /// Depth-first; a ScrollViewer whose ViewportWidth is still 0 is passed over, and its own
        /// descendants are not searched.
        /// </summary>
        private static ScrollViewer FindInnerScrollViewer(DependencyObject node)
        {
            if (node == null) return null;
            int n;
            try { n = VisualTreeHelper.GetChildrenCount(node); } catch { return null; }
            for (int i = 0; i < n; i++)
            {
                var child = VisualTreeHelper.GetChild(node, i);
                var hit = child as ScrollViewer ?? FindInnerScrollViewer(child);
                if (hit != null && hit.ViewportWidth > 0) return hit;
            }
            return null;
        }
        internal void UpdateStatusForTest() => UpdateStatus();
        internal void ShowPanelForTest(string tag) => ShowPanel(tag);

        // 主线程刷新进度(只刷状态文字 + 进度条)，不干活
        private void OnPrintProgress(PrintProgress p)
        {
            if (p == null) return;
            // 进度回调来自后台线程，切回 UI 线程再动控件
            if (!Dispatcher.CheckAccess()) { Dispatcher.BeginInvoke(new Action(() => OnPrintProgress(p))); return; }
            // Rows are matched by display name, so with duplicate names the first row gets the
            // status.
            var row = _rows.FirstOrDefault(r => r.Name == p.FileName);
            if (p.Stage == PrintStage.Processing)
            {
                // Processing starts the timing sample and marks this row as the one the queue
                // poller checks.
                _currentRow = row;
                _curFileStart = DateTime.UtcNow;
                if (row != null) row.SetStatus(L("s.StatusPrintingRow"), false, RowStatusKind.Printing);
            }
            else if (p.Stage == PrintStage.Completed)
            {
                if (row != null)
                {
                    // The page total must be set before RangeVerdict is built, because the verdict
                    // checks the range against it.
                    row.SetTotalPages(p.Pages);
                    // 页码范围里落在文档页数之外的部分记一笔日志
                    var verdict = RangeVerdict.Build(row.Job.RangeText, row.PageTotal);
                    if (verdict.Ignored > 0) AppendLog(L("s.LogRangeIgnored").Replace("{0}", verdict.Ignored.ToString()));
                    if (verdict.Mark == RangeMark.NothingToPrint && verdict.TotalKnown)   // 全在外面才算错，部分落在外面打印照常
                        row.SetStatus(L("s.StatusRangeInvalidFmt").Replace("{0}", verdict.Total.ToString()), false, RowStatusKind.RangeInvalid);
                    else if (OverflowStatusText(row.Job, out string overflowText)) row.SetStatus(overflowText, false, RowStatusKind.ContentOverflow);
                    else row.SetStatus(L("s.StatusDoneRow"), false, RowStatusKind.Done);
                }
                _currentRow = null;
                // Completed and failure stages both close the timing sample, so failed files also
                // shape the ETA.
                CloseFileSample();
            }
            else
            {
                // Any stage other than Processing or Completed counts as a failure.
                _currentRow = null;
                _progFailTotal++;
                string why = p.Reason ?? "";
                _lastError = L("s.StatusFailedRow") + "：" + p.FileName + (why.Length > 0 ? " → " + why : "");
                if (row != null) row.SetStatus(L("s.StatusFailedRow") + (why.Length > 0 ? "：" + why : ""), true, RowStatusKind.Failed);
                CloseFileSample();
            }
            UpdateProgressText();
        }

        /// <summary>
        /// With one overflow page, the message depends on whether content goes past the page or
        /// only near its edge; several pages give a count, and otherwise a too-wide source layout
        /// is reported in millimetres. It returns true only for real text: a result starting with
        /// "s.Status" is a key that L could not resolve.
        /// </summary>
        internal static bool OverflowStatusText(PrintJob job, out string text)
        {
            text = null;
            var diag = job?.Diag;
            if (diag == null) return false;
            var scan = diag.Overflow;
            if (scan != null && scan.HasOverflow)
            {
                bool beyond = scan.BeyondPageCount > 0;
                if (scan.OverflowPageCount == 1)
                    text = L(beyond ? "s.StatusOverflowFmt" : "s.StatusNearEdgeFmt").Replace("{0}", scan.Pages[0].Page.ToString());
                else
                    text = L("s.StatusOverflowManyFmt").Replace("{0}", scan.OverflowPageCount.ToString());
            }
            else if (diag.SourceLayout != null && diag.SourceLayout.Found)
                text = L("s.StatusSourceWideFmt").Replace("{0}", OverflowScan.MmText(diag.SourceLayout.OverMm));
            return !string.IsNullOrEmpty(text) && !text.StartsWith("s.Status");
        }

        /// <summary>
        /// Paper out, offline and deleting have their own texts; every other reason is reported as
        /// blocked.
        /// </summary>
        private string QueueReasonText(QueueReason r)
        {
            switch (r)
            {
                case QueueReason.PaperOut: return L("s.QueuePaperOut");
                case QueueReason.Offline: return L("s.QueueOffline");
                case QueueReason.Deleting: return L("s.QueueDeleting");
                default: return L("s.QueueBlocked");
            }
        }
    }
}
