/*
 * Shows a print-settings panel that copies a PrintOptions object into radio buttons and combo
 * boxes, rebuilds a preview and summary line after every edit, and writes the controls back into a
 * PrintOptions only when asked. The constructor fills the lists, loads state and then sets _ready,
 * so change handlers raised during setup skip template clearing. Templates come from SqliteStore
 * and are pushed into the controls while _applying is set, so those changes do not count as manual
 * edits. _suppressTemplateEvent hides programmatic template selection from OnTemplateSelected.
 * ShowAsync hosts the panel in the main window's content dialog and copies the settings back into
 * the caller's options only on confirm.
 */
using System;
using System.Collections.Generic;
using System.Drawing.Printing;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace BatchPrintCN
{
    public partial class PrintSettingsPanel : UserControl
    {
        /// <summary>
        /// Raised by the OK button; ShowAsync uses it to close the dialog with the primary result.
        /// </summary>
        public event Action? ConfirmRequested;
        public event Action? CancelRequested;

        /// <summary>
        /// Source of the initial control state; a null argument is replaced by a default
        /// PrintOptions.
        /// </summary>
        private readonly PrintOptions _opt;
        private readonly string _printerName;
        /// <summary>
        /// Stays false until the constructor finishes, so handlers fired while the lists are filled
        /// do not clear the template selection.
        /// </summary>
        private bool _ready;
        /// <summary>
        /// Set while ApplyToControls writes a template into the controls, so the resulting change
        /// events are not treated as user edits.
        /// </summary>
        private bool _applying;
        /// <summary>
        /// Set around programmatic changes to TemplateBox so OnTemplateSelected does not apply or
        /// clear a template in response.
        /// </summary>
        private bool _suppressTemplateEvent;

        /// <summary>
        /// Index-aligned with PaperKinds: PaperBox position i shows PaperNames[i] and maps to
        /// PaperKinds[i], and index 0 (A4) is the fallback for an unknown paper.
        /// </summary>
        internal static readonly string[] PaperNames = { "A4", "A3", "A5", "B5", "Letter", "Legal" };
        internal static readonly PaperKind[] PaperKinds =
            { PaperKind.A4, PaperKind.A3, PaperKind.A5, PaperKind.B5, PaperKind.Letter, PaperKind.Legal };
        /// <summary>
        /// PagesBox positions map to these values, so position 3 means 6 pages per sheet.
        /// </summary>
        internal static readonly int[] PagesValues = { 1, 2, 4, 6, 9, 16 };

        /// <summary>加载/应用的模板名；用户手改参数后清除（null）。</summary>
        public string? AppliedTemplateName { get; private set; }

        public PrintSettingsPanel(PrintOptions options, string printerName)
        {
            // The named controls only exist after InitializeComponent, so every use of them comes
            // after this call.
            InitializeComponent();
            _opt = options ?? new PrintOptions();
            _printerName = printerName;

            foreach (var n in PaperNames) PaperBox.Items.Add(n);
            foreach (var n in PagesValues)
                PagesBox.Items.Add(n == 1 ? L("s.PsPagesOne") : L("s.PsPagesN").Replace("{0}", n.ToString()));
            InitParityScaleAndSourceCombos();
            LoadState();
            UpdatePreview();
            RefreshTemplateList(null);
            // Shows the summary of the options as passed in, not of the controls, so it does not
            // change after later edits.
            EffectiveText.Text = L("s.PsEffective") + _opt.Summary();
            _ready = true;
        }

        /// <summary>
        /// Item order here is the index contract used by LoadState, ApplyToControls, FillInto and
        /// EffectiveScaleText: parity All/Odd/Even is 0–2, scale Fit/None/Shrink/Stretch/Custom is
        /// 0–4, and paper source 0 means automatic.
        /// </summary>
        private void InitParityScaleAndSourceCombos()
        {
            ParityBox.Items.Add(L("s.PsParityAll"));
            ParityBox.Items.Add(L("s.PsParityOdd"));
            ParityBox.Items.Add(L("s.PsParityEven"));
            ScaleModeBox.Items.Add(L("s.PsScaleFit"));
            ScaleModeBox.Items.Add(L("s.PsScaleNone"));
            ScaleModeBox.Items.Add(L("s.PsScaleShrink"));
            ScaleModeBox.Items.Add(L("s.PsScaleStretch"));
            ScaleModeBox.Items.Add(L("s.PsScaleCustom"));
            PaperSourceBox.Items.Add(L("s.PsPaperSourceAuto"));
            foreach (var name in PaperSourceNames(_printerName))
                PaperSourceBox.Items.Add(name);
        }

        // ---- 纸张来源枚举缓存 ----
        // PrinterSettings.PaperSources 会走打印机驱动路径，开销较大；
        // 对同一打印机只枚举一次，打印机不变直接用缓存。
        private static string? _psPrinter;
        /// <summary>
        /// Single-entry cache shared by all panels: asking for another printer replaces it, so
        /// calls for "P1", "P1", "P2", "P1" enumerate three times.
        /// </summary>
        private static List<string>? _psCache;
        /// <summary>枚举实际执行次数（仅供测试观察缓存命中）。</summary>
        internal static int PaperSourceEnumCalls;

        /// <summary>
        /// Returns the source names the driver reports for the printer, or an empty list if the
        /// name is blank or enumeration throws; the empty result is cached too.
        /// </summary>
        internal static List<string> PaperSourceNames(string printerName)
        {
            // A null name is cached under the empty string, so null and "" share one entry.
            var key = printerName ?? "";
            // Ordinal comparison, so printer names differing only by case are cached separately.
            if (_psCache != null && string.Equals(_psPrinter, key, StringComparison.Ordinal))
                return _psCache;
            // Counts only real enumerations, never cache hits.
            PaperSourceEnumCalls++;
            var names = new List<string>();
            try
            {
                if (!string.IsNullOrWhiteSpace(printerName))
                {
                    var pd = new PrinterSettings { PrinterName = printerName };
                    foreach (PaperSource src in pd.PaperSources)
                        names.Add(src.SourceName);
                }
            }
            catch { }
            _psPrinter = key;
            _psCache = names;
            return names;
        }

        private void LoadState()
        {
            SimplexRb.IsChecked = _opt.Duplex == DuplexMode.Simplex;
            LongEdgeRb.IsChecked = _opt.Duplex == DuplexMode.LongEdge;
            ShortEdgeRb.IsChecked = _opt.Duplex == DuplexMode.ShortEdge;
            ColorRb.IsChecked = _opt.Color == ColorMode.Color;
            BlackWhiteRb.IsChecked = _opt.Color == ColorMode.Mono;
            AutoOrientRb.IsChecked = _opt.Orientation == OrientationMode.Auto;
            PortraitRb.IsChecked = _opt.Orientation == OrientationMode.Portrait;
            LandscapeRb.IsChecked = _opt.Orientation == OrientationMode.Landscape;
            // A paper kind missing from PaperKinds selects index 0, so the panel then shows and
            // later saves A4.
            int pi = Array.IndexOf(PaperKinds, _opt.Paper);
            PaperBox.SelectedIndex = pi >= 0 ? pi : 0;
            int pp = Array.IndexOf(PagesValues, _opt.PagesPerSheet);
            PagesBox.SelectedIndex = pp >= 0 ? pp : 0;

            // Casts the enum straight to a combo index, so the PageParity values must line up with
            // the All/Odd/Even items added in InitParityScaleAndSourceCombos.
            ParityBox.SelectedIndex = (int)_opt.PageParity;
            ScaleModeBox.SelectedIndex = (int)_opt.EffectiveScale;
            // The percent box is editable only in Custom mode, matching OnScaleModeChanged.
            ScaleBox.IsEnabled = _opt.EffectiveScale == ScaleMode.Custom;
            ScaleBox.Value = _opt.ScalePercent;

            BookletBox.IsChecked = _opt.Booklet;
            // Booklet mode disables parity and pages-per-sheet, the same rule OnBookletChanged and
            // ApplyToControls apply.
            ParityBox.IsEnabled = !_opt.Booklet;
            PagesBox.IsEnabled = !_opt.Booklet;

            SelectPaperSource(_opt.PaperSourceName);
        }

        /// <summary>
        /// Selects the named paper source, choosing automatic (index 0) for a blank name.
        /// </summary>
        private void SelectPaperSource(string? sourceName)
        {
            if (string.IsNullOrWhiteSpace(sourceName)) { PaperSourceBox.SelectedIndex = 0; return; }
            int idx = PaperSourceBox.Items.IndexOf(sourceName);
            // A name the current printer does not report is appended rather than dropped, so a
            // saved source survives a printer change and FillInto returns it again.
            if (idx < 0) { PaperSourceBox.Items.Add(sourceName); idx = PaperSourceBox.Items.IndexOf(sourceName); }
            PaperSourceBox.SelectedIndex = idx;
        }

        /// <summary>
        /// LongEdge is checked before ShortEdge, and anything else, including no button checked,
        /// counts as Simplex.
        /// </summary>
        private DuplexMode Duplex => LongEdgeRb.IsChecked == true ? DuplexMode.LongEdge
            : ShortEdgeRb.IsChecked == true ? DuplexMode.ShortEdge : DuplexMode.Simplex;

        private ColorMode Color => BlackWhiteRb.IsChecked == true ? ColorMode.Mono : ColorMode.Color;

        /// <summary>
        /// Nothing checked falls through to Auto.
        /// </summary>
        private OrientationMode Orientation => LandscapeRb.IsChecked == true ? OrientationMode.Landscape
            : PortraitRb.IsChecked == true ? OrientationMode.Portrait : OrientationMode.Auto;
        /// <summary>
        /// With no paper selected, index 0 is used so the PaperNames and PaperKinds lookups stay in
        /// range.
        /// </summary>
        private int PaperIndex => PaperBox.SelectedIndex >= 0 ? PaperBox.SelectedIndex : 0;

        // 每页版数：下拉框序号映射 1/2/4/6/9/16
        private int PagesPerSheet
        {
            get
            {
                int idx = PagesBox.SelectedIndex;
                // Any out-of-range position, including -1 for no selection, reads as 1 page per
                // sheet.
                return (idx >= 0 && idx < PagesValues.Length) ? PagesValues[idx] : 1;
            }
        }

        // 缩放：NumberBox 取值范围 1~400
        private int ScalePercent
        {
            get
            {
                double? v = ScaleBox.Value;
                // An empty number box counts as 100 percent.
                if (!v.HasValue) return 100;
                // Rounds, then clamps to 1–400: 450.6 gives 400 and 0.4 rounds to 0, giving 1.
                return Math.Max(1, Math.Min(400, (int)Math.Round(v.Value)));
            }
        }

        private string DuplexText() => Duplex == DuplexMode.LongEdge ? "双面-长边"
            : Duplex == DuplexMode.ShortEdge ? "双面-短边" : "单面";

        private string ColorText() => Color == ColorMode.Mono ? "黑白" : "彩色";

        private string OrientationText() => Orientation == OrientationMode.Portrait ? "纵向"
            : Orientation == OrientationMode.Landscape ? "横向" : "自动";

        /// <summary>
        /// Rebuilds the preview and the summary text from the current controls; it is called after
        /// every change and after a template is applied.
        /// </summary>
        public void UpdatePreview()
        {
            var booklet = BookletBox.IsChecked == true;
            // Booklet overrides the pages-per-sheet choice with 2 in the preview; FillInto still
            // stores the PagesBox value.
            var pagesPerSheet = booklet ? 2 : PagesPerSheet;
            var scale = EffectiveScaleText();
            Preview.Update(Duplex, Orientation, Color, PaperNames[PaperIndex], PaperKinds[PaperIndex],
                scale, pagesPerSheet);

            var modeText = booklet ? "小册子" : "";
            var parityText = ParityBox.SelectedIndex == 1 ? "仅奇数页" : ParityBox.SelectedIndex == 2 ? "仅偶数页" : "";

            // For example, portrait, mono, long-edge duplex, A4, fit and 4 pages per sheet gives
            // "示意 · 纵向 · 黑白 · 双面-长边 · A4 · 缩放到合适页面 · 每页4版"; a pages count of 1 and empty mode or
            // parity texts add no segment.
            SummaryText.Text = "示意 · " + OrientationText() + " · " + ColorText() + " · " + DuplexText()
                               + " · " + PaperNames[PaperIndex]
                               + " · " + scale
                               + (pagesPerSheet > 1 ? " · 每页" + pagesPerSheet + "版" : "")
                               + (!string.IsNullOrEmpty(modeText) ? " · " + modeText : "")
                               + (!string.IsNullOrEmpty(parityText) ? " · " + parityText : "");
        }

        private string EffectiveScaleText()
        {
            // Index 0 and -1 (no selection) both fall to the default fit text; index 4 shows the
            // clamped ScalePercent, such as "150%".
            int si = ScaleModeBox.SelectedIndex;
            return si switch
            {
                1 => "不缩放",
                2 => "缩小适配",
                3 => "拉伸适配",
                4 => ScalePercent + "%",
                _ => "缩放到合适页面"
            };
        }

        /// <summary>
        /// Shared handler for the radio buttons; unlike the scale and booklet handlers it has no
        /// _ready guard of its own, so it can refresh the preview during construction.
        /// </summary>
        private void OnAnyChecked(object sender, RoutedEventArgs e)
        {
            MarkManualEdit();
            UpdatePreview();
        }

        private void OnAnyChanged(object sender, SelectionChangedEventArgs e)
        {
            MarkManualEdit();
            UpdatePreview();
        }

        private void OnScaleTextChanged(object sender, TextChangedEventArgs e)
        {
            // Setting ScaleBox.Value in LoadState or ApplyToControls raises this event, so both
            // flags are checked before treating it as an edit.
            if (!_ready || _applying) return;
            MarkManualEdit();
            UpdatePreview();
        }

        private void OnScaleModeChanged(object sender, SelectionChangedEventArgs e)
        {
            // The null check covers events raised while InitializeComponent is still building the
            // controls.
            if (!_ready || ScaleModeBox == null) return;
            ScaleBox.IsEnabled = ScaleModeBox.SelectedIndex == 4;
            MarkManualEdit();
            UpdatePreview();
        }

        private void OnBookletChanged(object sender, RoutedEventArgs e)
        {
            if (!_ready || BookletBox == null) return;
            bool booklet = BookletBox.IsChecked == true;
            PagesBox.IsEnabled = !booklet;
            // Keeps the rule that booklet mode disables parity and pages-per-sheet.
            ParityBox.IsEnabled = !booklet;
            MarkManualEdit();
            UpdatePreview();
        }

        /// <summary>用户手改任何参数 → 清除当前模板选中（按方案：模板仅点击应用生效）。</summary>
        private void MarkManualEdit()
        {
            // Ignores changes made during construction or while a template is being applied, which
            // would otherwise clear the template they come from.
            if (!_ready || _applying || TemplateBox == null) return;
            if (TemplateBox.SelectedIndex < 0) return;
            AppliedTemplateName = null;
            // Goes through SetTemplateSelection so the selection change does not re-enter
            // OnTemplateSelected.
            SetTemplateSelection(-1);
        }

        // ================================================================
        // 打印模板
        // ================================================================
        private List<KeyValuePair<string, PrintOptions>> _templates = new();

        /// <summary>
        /// Reloads the template list from SqliteStore, repopulates TemplateBox and reselects
        /// keepSelected if present, else the applied template, else nothing.
        /// </summary>
        private void RefreshTemplateList(string? keepSelected)
        {
            try
            {
                _templates = SqliteStore.LoadTemplates()
                    .Select(t => new KeyValuePair<string, PrintOptions>(t.Name, t.Opt)).ToList();
            }
            catch { _templates = new(); }
            // Clearing and refilling the items changes the selection, which must not apply or
            // clear a template.
            _suppressTemplateEvent = true;
            try
            {
                TemplateBox.Items.Clear();
                foreach (var t in _templates) TemplateBox.Items.Add(t.Key);
                // If keepSelected is given but no longer exists, the applied template name is
                // tried next.
                int keep = keepSelected == null ? -1 : IndexOfTemplate(keepSelected);
                TemplateBox.SelectedIndex = keep >= 0 ? keep
                    : AppliedTemplateName == null ? -1 : IndexOfTemplate(AppliedTemplateName);
            }
            finally { _suppressTemplateEvent = false; }
            UpdateTemplateHint();
        }

        private int IndexOfTemplate(string name)
        {
            for (int i = 0; i < _templates.Count; i++)
            {
                // Ordinal match, so template names are case-sensitive and the first duplicate
                // wins.
                if (string.Equals(_templates[i].Key, name, StringComparison.Ordinal)) return i;
            }
            return -1;
        }

        /// <summary>程序化 SelectedIndex（不触发空态提示/加载）。</summary>
        private void SetTemplateSelection(int index)
        {
            _suppressTemplateEvent = true;
            try { TemplateBox.SelectedIndex = index; }
            finally { _suppressTemplateEvent = false; }
            UpdateTemplateHint();
        }

        private void UpdateTemplateHint()
        {
            if (TemplateHint == null || TemplateBox == null) return;
            // The hint is shown only while no template is selected.
            TemplateHint.Visibility = TemplateBox.SelectedIndex >= 0 ? Visibility.Collapsed : Visibility.Visible;
        }

        /// <summary>选择并立即应用模板到当前参数（不关闭窗口）。</summary>
        private void OnTemplateSelected(object sender, SelectionChangedEventArgs e)
        {
            // Runs before the guards, so the hint also follows programmatic selection changes.
            UpdateTemplateHint();
            if (_suppressTemplateEvent || _applying) return;
            if (TemplateBox.SelectedItem is not string name || string.IsNullOrEmpty(name))
            {
                AppliedTemplateName = null;
                return;
            }
            // A name not in the list yields the default pair, whose Value is null, and ends up on
            // the same path as a template with no stored options.
            var it = _templates.FirstOrDefault(x => x.Key == name);
            if (it.Value == null)
            {
                MessageBox.Show(Window.GetWindow(this),
                    L("s.MsgEmptyTemplate"), L("s.Hint"),
                    MessageBoxButton.OK, MessageBoxImage.Information);
                AppliedTemplateName = null;
                SetTemplateSelection(-1);
                return;
            }
            // Applied before AppliedTemplateName is set; ApplyToControls sets _applying so the
            // change events it raises do not clear the name.
            ApplyToControls(it.Value);
            AppliedTemplateName = name;
            // The logged summary is read back from the controls after applying, so it reflects any
            // fallback such as an unknown paper becoming A4.
            FileLogger.Write(L("s.TemplateApplied") + name + "（" + Collect().Summary() + "）");
        }

        /// <summary>
        /// Copies a template into the controls with the same index rules as LoadState, then
        /// refreshes the preview once at the end.
        /// </summary>
        private void ApplyToControls(PrintOptions src)
        {
            _applying = true;
            try
            {
                SimplexRb.IsChecked = src.Duplex == DuplexMode.Simplex;
                LongEdgeRb.IsChecked = src.Duplex == DuplexMode.LongEdge;
                ShortEdgeRb.IsChecked = src.Duplex == DuplexMode.ShortEdge;
                ColorRb.IsChecked = src.Color == ColorMode.Color;
                BlackWhiteRb.IsChecked = src.Color == ColorMode.Mono;
                AutoOrientRb.IsChecked = src.Orientation == OrientationMode.Auto;
                PortraitRb.IsChecked = src.Orientation == OrientationMode.Portrait;
                LandscapeRb.IsChecked = src.Orientation == OrientationMode.Landscape;
                int pi = Array.IndexOf(PaperKinds, src.Paper);
                PaperBox.SelectedIndex = pi >= 0 ? pi : 0;
                int pp = Array.IndexOf(PagesValues, src.PagesPerSheet);
                PagesBox.SelectedIndex = pp >= 0 ? pp : 0;
                ParityBox.SelectedIndex = (int)src.PageParity;
                SelectPaperSource(src.PaperSourceName);
                // Relies on the ScaleMode values matching the Fit/None/Shrink/Stretch/Custom item
                // order.
                ScaleModeBox.SelectedIndex = (int)src.EffectiveScale;
                ScaleBox.IsEnabled = src.EffectiveScale == ScaleMode.Custom;
                // Clamped to 1–400 here as well, so an out-of-range stored percent never reaches
                // the box.
                ScaleBox.Value = Math.Max(1, Math.Min(400, src.ScalePercent));
                BookletBox.IsChecked = src.Booklet;
                ParityBox.IsEnabled = PagesBox.IsEnabled = !src.Booklet;
            }
            finally { _applying = false; }
            UpdatePreview();
        }

        private void OnSaveTemplate(object sender, RoutedEventArgs e)
        {
            // The current template name is offered as the default, so confirming it unchanged
            // saves under that name.
            var name = InputDialog.Ask(Window.GetWindow(this),
                L("s.SaveTemplate"), L("s.TemplatePrompt"), TemplateBox.SelectedItem as string);
            // A blank or cancelled entry saves nothing.
            if (string.IsNullOrWhiteSpace(name)) return;
            name = name.Trim();
            // Saves what the controls currently show, not the options the panel was opened with.
            SqliteStore.SaveTemplate(name, Collect());
            AppliedTemplateName = name;
            // Selects the saved template under the suppression flag, so it is not re-applied.
            RefreshTemplateList(name);
            FileLogger.Write(L("s.TemplateSaved") + name);
        }

        private void OnRestoreTemplates(object sender, RoutedEventArgs e)
            => ShowRestoreNote(PressRestoreTemplates());

        /// <summary>内置模板恢复（可由界面按钮或 UIA 调用，便于自动化验证恢复流程）。</summary>
        internal int PressRestoreTemplates()
        {
            // The count returned by Seed is what the log and the restore note report.
            int added = BuiltinTemplates.Seed();
            // Keeps the applied template selected after reloading, if it still exists.
            RefreshTemplateList(AppliedTemplateName);
            FileLogger.Write(L("s.TplRestoreBuiltin") + "：" + added);
            return added;
        }

        internal string ShowRestoreNote(int added)
        {
            // Substitutes the count for "{0}" in the localised message and returns the text
            // whether or not the note control exists.
            var msg = L("s.TplRestoredFmt").Replace("{0}", added.ToString());
            if (TplNoteText != null)
            {
                TplNoteText.Text = msg;
                TplNoteText.Visibility = Visibility.Visible;
            }
            return msg;
        }

        // ---- 测试/自动化观测（验证恢复流程） ----
        internal List<string> TemplateNamesForTest => _templates.Select(t => t.Key).ToList();
        internal string? RestoreNoteForTest => TplNoteText?.Text;
        internal bool RestoreNoteShownForTest => TplNoteText != null && TplNoteText.Visibility == Visibility.Visible;

        private void OnDeleteTemplate(object sender, RoutedEventArgs e)
        {
            if (TemplateBox.SelectedItem is not string name || string.IsNullOrEmpty(name))
            {
                MessageBox.Show(Window.GetWindow(this),
                    L("s.MsgNoTemplate"), L("s.Hint"),
                    MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            // Deletes the selected template by name; the controls keep their current values.
            SqliteStore.DeleteTemplate(name);
            AppliedTemplateName = null;
            RefreshTemplateList(null);
            FileLogger.Write(L("s.TemplateDeleted") + name);
        }

        // ================================================================
        // 应用
        // ================================================================
        private PrintOptions Collect()
        {
            var o = new PrintOptions();
            FillInto(o);
            return o;
        }

        /// <summary>
        /// Writes every setting into an existing object, so ApplyTo can update the caller's options
        /// in place.
        /// </summary>
        private void FillInto(PrintOptions dst)
        {
            dst.Duplex = Duplex;
            dst.Color = Color;
            dst.Orientation = Orientation;
            dst.Paper = PaperKinds[PaperIndex];
            dst.PaperDisplayName = PaperNames[PaperIndex];
            // Maps combo positions back to ScaleMode; -1 or 0 give Fit.
            var scale = ScaleModeBox.SelectedIndex switch
            {
                1 => ScaleMode.None,
                2 => ScaleMode.Shrink,
                3 => ScaleMode.Stretch,
                4 => ScaleMode.Custom,
                _ => ScaleMode.Fit
            };
            dst.Scale = scale;
            // FitToPage is true only in Fit mode.
            dst.FitToPage = scale == ScaleMode.Fit;
            // Stored in every mode, not only Custom.
            dst.ScalePercent = ScalePercent;
            dst.PagesPerSheet = PagesPerSheet;
            dst.PageParity = ParityBox.SelectedIndex switch
            {
                1 => PageParityMode.Odd,
                2 => PageParityMode.Even,
                _ => PageParityMode.All
            };
            // Automatic (index 0) and no selection both store null rather than a name.
            dst.PaperSourceName = PaperSourceBox.SelectedIndex > 0 ? PaperSourceBox.SelectedItem as string : null;
            dst.Booklet = BookletBox.IsChecked == true;
        }

        public void ApplyTo(PrintOptions dst) => FillInto(dst);

        /// <summary>
        /// Looks up a localised string in application resources; a missing resource, no application
        /// or an exception returns the key itself.
        /// </summary>
        private static string L(string key)
        {
            try { return Application.Current?.TryFindResource(key) as string ?? key; }
            catch { return key; }
        }

        private void OnCancel(object sender, RoutedEventArgs e) => CancelRequested?.Invoke();
        private void OnOk(object sender, RoutedEventArgs e) => ConfirmRequested?.Invoke();

        /// <summary>
        /// Finds the dialog host named "RootContentDialog" in the main window; no main window, a
        /// missing element or an exception give null.
        /// </summary>
        internal static Wpf.Ui.Controls.ContentDialogHost? ResolveHost()
        {
            try
            {
                var win = Application.Current?.MainWindow;
                return win?.FindName("RootContentDialog") as Wpf.Ui.Controls.ContentDialogHost;
            }
            catch { return null; }
        }

        /// <summary>在主窗口的 ContentDialogHost 中以对话框显示打印设置。</summary>
        public static async System.Threading.Tasks.Task<(bool ok, string? applied)>
            ShowAsync(PrintOptions options, string printerName)
        {
            var host = ResolveHost();
            // The panel is built before the host check, so the paper-source cache can be filled
            // even when no dialog is shown.
            var panel = new PrintSettingsPanel(options, printerName);
            // With no host, returns not-confirmed and leaves the options untouched.
            if (host == null) return (false, null);
            panel.Height = 580;
            var dialog = new Wpf.Ui.Controls.ContentDialog(host)
            {
                Title = L("s.PrintSetup"),
                Content = panel,
                DialogWidth = 1020,
                DialogHeight = 690,
                DialogMargin = new Thickness(0),
                IsFooterVisible = false
            };
            // The panel's own buttons close the dialog, since its footer is hidden.
            panel.ConfirmRequested += () => dialog.Hide(Wpf.Ui.Controls.ContentDialogResult.Primary);
            panel.CancelRequested += () => dialog.Hide(Wpf.Ui.Controls.ContentDialogResult.None);
            var r = await dialog.ShowAsync();
            // Only a confirm writes the controls back into the caller's options; cancel leaves
            // them unchanged.
            if (r == Wpf.Ui.Controls.ContentDialogResult.Primary)
            {
                panel.ApplyTo(options);
                // The applied template name is null if the user edited any setting after choosing
                // a template.
                return (true, panel.AppliedTemplateName);
            }
            return (false, null);
        }

        /// <summary>测试用：当前面板采集出的打印选项 + 最后应用的模板名。</summary>
        internal PrintOptions CollectedForTest => Collect();
        internal string? AppliedTemplateForTest => AppliedTemplateName;
    }
}
