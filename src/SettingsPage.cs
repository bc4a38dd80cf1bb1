/*
 * A settings panel that fills its controls from SettingsService in the constructor and then writes
 * each user change back through the matching SettingsService setter. The _loading flag stays true
 * until every control has been filled, so change handlers raised by those first assignments
 * persist nothing. The printer drop-down syncs both ways: a user pick calls SetLastPrinter, and
 * the LastPrinterChanged event pushes outside changes back into the box, with _printerSyncing
 * stopping the echo. Theme cards are rebuilt after each successful apply so the highlighted border
 * follows the applied theme.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;

namespace BatchPrintCN;

public partial class SettingsPage : System.Windows.Controls.UserControl
{
    /// <summary>
    /// True while code, not the user, is changing PrinterBox2; OnPrinterChanged ignores selections
    /// made in that window so a programmatic selection is not saved as a user choice.
    /// </summary>
    private bool _printerSyncing;
    /// <summary>
    /// Starts true so handlers raised by the constructor's initial assignments return early;
    /// cleared only as the constructor's last step.
    /// </summary>
    private bool _loading = true;

    public SettingsPage()
    {
        InitializeComponent();

        // Runs while _loading is still true; it persists its own selection directly and subscribes
        // to LastPrinterChanged.
        InitPrinterBox();
        // Index 1 is English and index 0 is every other language; Language already resolves to the
        // OS culture when nothing was saved.
        LangBox.SelectedIndex = SettingsService.Language == AppLanguage.EnUS ? 1 : 0;
        BuildThemeCards();

        CloseBox.SelectedIndex = CloseIndexOf(SettingsService.CloseBehavior);
        ReportEnableBox.IsChecked = SettingsService.PrintReport;
        AutoStartBox.IsChecked = SettingsService.AutoStart;
        _loading = false;
    }

    /// <summary>重建配色卡：点击切配色、选中卡高亮。</summary>
    internal void BuildThemeCards()
    {
        if (ThemeCardHost is null) return;
        ThemeCardHost.Children.Clear();
        // Prefers the theme actually applied and falls back to the saved name when none has been
        // applied yet; cards are matched by name equality.
        string cur = ThemeService.Current is not null ? ThemeService.Current.Name : SettingsService.ThemeName;
        foreach (ThemeService.ThemeDef d in ThemeService.All())
        {
            ThemeCardHost.Children.Add(BuildThemeCard(d, d.Name == cur));
        }
    }

    private Button BuildThemeCard(ThemeService.ThemeDef d, bool selected)
    {
        // Height NaN lets the card grow to fit the swatch and label; resources are fetched with
        // TryFindResource, so a missing key yields null instead of an exception.
        var btn = new Button { Width = 96, Margin = new Thickness(0, 0, 6, 6), Padding = new Thickness(6),
            Style = (Style)Application.Current.TryFindResource("BtnOutline"), HorizontalContentAlignment = HorizontalAlignment.Stretch, Height = double.NaN };
        var sp = new StackPanel();
        // Three rectangles share one Grid cell: the window colour fills it, the card colour is
        // inset with a 10px left margin, and a 12px accent strip is pinned right, previewing the
        // theme without applying it.
        var swatch = new Grid { Height = 40 };
        swatch.Children.Add(new Rectangle { Fill = BrushOf(d, "bg.window"), RadiusX = 4, RadiusY = 4 });
        swatch.Children.Add(new Rectangle { Fill = BrushOf(d, "bg.card"), Margin = new Thickness(10, 4, 4, 4), RadiusX = 3, RadiusY = 3 });
        swatch.Children.Add(new Rectangle { Fill = BrushOf(d, "accent"), Width = 12, Margin = new Thickness(0, 4, 4, 4), HorizontalAlignment = HorizontalAlignment.Right, RadiusX = 3, RadiusY = 3 });
        sp.Children.Add(swatch);
        sp.Children.Add(new TextBlock { Text = d.Name, FontSize = 11, Foreground = (Brush)Application.Current.TryFindResource("TextSecondaryBrush"), TextTrimming = TextTrimming.CharacterEllipsis, TextAlignment = TextAlignment.Center, Margin = new Thickness(0, 4, 0, 0) });
        btn.Content = sp;
        btn.BorderBrush = selected ? (Brush)Application.Current.TryFindResource("AccentBrush") : (Brush)Application.Current.TryFindResource("BorderBrush");
        btn.BorderThickness = new Thickness(selected ? 2 : 1);
        // The ThemeDef travels in Tag so one shared click handler knows which theme was clicked.
        btn.Tag = d;
        btn.Click += OnThemeCardClick;
        return btn;
    }

    private static Brush BrushOf(ThemeService.ThemeDef d, string token)
    {
        // A missing token passes null to ToColor, and a null colour becomes Transparent, so a
        // theme with incomplete tokens still draws a card. Freezing makes the brush immutable.
        var c = ThemeService.ToColor(d.Tokens.TryGetValue(token, out string? v) ? v : null);
        if (c is null) return System.Windows.Media.Brushes.Transparent;
        var b = new SolidColorBrush(c.Value); b.Freeze(); return b;
    }

    private void OnThemeCardClick(object sender, System.Windows.RoutedEventArgs e)
    {
        if (sender is not Button b || b.Tag is not ThemeService.ThemeDef d) return;
        // Only a successful apply saves the name and rebuilds the cards; on failure the saved name
        // and the highlighted card stay as they were and a note is shown.
        if (ThemeService.Apply(d) == ThemeService.ApplyResult.Ok)
        {
            SettingsService.SetThemeName(d.Name);
            // An empty note clears any earlier failure message.
            ShowThemeNote("");
            BuildThemeCards();
        }
        else ShowThemeNote(L("s.ThemeApplyFailed"));
    }

    private void OnMoreThemes(object sender, System.Windows.RoutedEventArgs e)
        => ToastAlert.ShowInfo(L("s.ThemeStoreComing"), Window.GetWindow(this));

    private void ShowThemeNote(string text)
    {
        if (ThemeNoteText is null) return;
        ThemeNoteText.Text = text ?? "";
    }

    private static string L(string key)
    {
        // Falls back to the key itself when the resource is missing, is not a string, or the
        // lookup throws, so the UI shows the key rather than blank text.
        try { return (System.Windows.Application.Current?.TryFindResource(key)) as string ?? key; }
        catch { return key; }
    }

    /// <summary>CloseBox 索引 ↔ CloseBehavior 的双向映射：
    /// 0=每次询问 Ask，1=最小化到托盘 Minimize，2=退出 Exit。</summary>
    internal static int CloseIndexOf(CloseBehavior b)
    {
        // Any value other than Exit or Minimize maps to 0, so CloseBehaviorAt(CloseIndexOf(b))
        // returns b for all three known values.
        switch (b)
        {
            case CloseBehavior.Exit:     return 2;
            case CloseBehavior.Minimize: return 1;
            default:                     return 0;
        }
    }

    internal static CloseBehavior CloseBehaviorAt(int index)
    {
        // An out-of-range index, such as -1 when nothing is selected, maps to Ask.
        switch (index)
        {
            case 2:  return CloseBehavior.Exit;
            case 1:  return CloseBehavior.Minimize;
            default: return CloseBehavior.Ask;
        }
    }

    private void OnCloseBehaviorChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_loading || CloseBox is null) return;
        SettingsService.SetCloseBehavior(CloseBehaviorAt(CloseBox.SelectedIndex));
    }

    /// <summary>
    /// With _loading false, setting the index raises OnCloseBehaviorChanged, which calls
    /// SetCloseBehavior with the value just read; that setter returns early without saving.
    /// </summary>
    internal void RefreshCloseBox() => CloseBox.SelectedIndex = CloseIndexOf(SettingsService.CloseBehavior);

    /// <summary>设置打印机下拉与「管理本机打印机」按钮的可用状态（打印进行中由调用方禁用）。</summary>
    internal void SetPrintBusy(bool enabled)
    {
        if (PrinterBox2 is not null) PrinterBox2.IsEnabled = enabled;
        if (BtnOpenPrinterProps is not null) BtnOpenPrinterProps.IsEnabled = enabled;
    }

    /// <summary>载入已安装打印机：优先选上次使用的（SettingsService.LastPrinter），否则选第一台。
    /// 若选中项与 LastPrinter 不一致，回写一次确保持久化一致（冷启动自动选中的场景）。</summary>
    private void InitPrinterBox()
    {
        // Set before Items.Clear because clearing and selecting both raise SelectionChanged.
        _printerSyncing = true;
        try
        {
            PrinterBox2.Items.Clear();
            // InstalledPrinters is a non-generic collection of printer names, hence the Cast.
            foreach (string p in System.Drawing.Printing.PrinterSettings.InstalledPrinters.Cast<string>())
                PrinterBox2.Items.Add(p);
            string? last = SettingsService.LastPrinter;
            // Example: saved "Office A" still installed → it is selected; removed → the first
            // printer is selected and saved instead; no printers at all → nothing is selected and
            // LastPrinter is left unchanged.
            if (!string.IsNullOrEmpty(last) && PrinterBox2.Items.Contains(last)) PrinterBox2.SelectedItem = last;
            else if (PrinterBox2.Items.Count > 0) PrinterBox2.SelectedIndex = 0;
            // When this differs from the stored name, SetLastPrinter raises LastPrinterChanged;
            // OnLastPrinterChanged then finds the box already matching and returns.
            if (PrinterBox2.SelectedItem is string cur) SettingsService.SetLastPrinter(cur); // 持久化一致
        }
        finally { _printerSyncing = false; }
        // A subscription is added each time this method runs.
        SettingsService.LastPrinterChanged += OnLastPrinterChanged;
    }

    private void OnPrinterChanged(object sender, SelectionChangedEventArgs e)
    {
        // Only user selections after construction reach SetLastPrinter.
        if (_loading || _printerSyncing || PrinterBox2 is null) return;
        if (PrinterBox2.SelectedItem is string p) SettingsService.SetLastPrinter(p);
    }

    /// <summary>即使 _loading（页面刚载入）也允许同步选中项；但避免自我回环（SetLastPrinter 触发本身）。</summary>
    private void OnLastPrinterChanged()
    {
        if (PrinterBox2 is null) return;
        string? lp = SettingsService.LastPrinter;
        // Returns when the box already shows the stored name, which ends the round trip started by
        // this page's own SetLastPrinter call.
        if (string.Equals(lp, PrinterBox2.SelectedItem as string, StringComparison.Ordinal)) return;
        // If the stored name is in the list only the selection moves; if it is null or absent the
        // list is rebuilt from installed printers, which may select the first printer and save it.
        // The finally block also runs after the early return.
        _printerSyncing = true;
        try
        {
            // 当前选中项在 Items 中——只刷新选中，不动 Items 集合
            if (lp is not null && PrinterBox2.Items.Contains(lp)) { PrinterBox2.SelectedItem = lp; return; }
            // 不在列表中 → 整体重建列表
            InitPrinterBox();
        }
        finally { _printerSyncing = false; }
    }

    private void OnOpenPrinterProps(object sender, System.Windows.RoutedEventArgs e)
    {
        // No selection becomes an empty name, which shows a hint instead of launching.
        string name = (PrinterBox2.SelectedItem as string ?? "").Trim();
        if (name.Length == 0)
        {
            System.Windows.MessageBox.Show(L("s.MsgSelectPrinter"), L("s.Hint"), System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information);
            return;
        }
        try
        {
            // Runs the Windows printer UI entry point through rundll32, passing the printer name
            // as its own argument after /n.
            Process.Start(new ProcessStartInfo("rundll32.exe")
            {
                UseShellExecute = true,
                ArgumentList = { "printui.dll,PrintUIEntry", "/e", "/n", name },
            });
        }
        catch (System.Exception ex)
        {
            // A launch failure shows the localized prefix followed by the exception message.
            System.Windows.MessageBox.Show(L("s.MsgPrinterSetupError") + ex.Message, L("s.Error"), System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
        }
    }

    private void OnLangChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_loading) return;
        // Any index other than 1 becomes 0, and the cast treats that index as the AppLanguage
        // value.
        int idx = LangBox.SelectedIndex == 1 ? 1 : 0;
        // ApplyLanguage has completed before SetLanguage saves and raises LanguageChanged.
        App.ApplyLanguage((AppLanguage)idx);
        SettingsService.SetLanguage((AppLanguage)idx);
    }

    private void OnReportChecked(object sender, System.Windows.RoutedEventArgs e)
    {
        if (_loading) return;
        // IsChecked is nullable; only true counts as enabled.
        SettingsService.SetPrintReport(ReportEnableBox.IsChecked == true);
    }

    /// <summary>UI 只管持久化"意图"，注册表写入统一交给 AutoStart.Apply；写入失败只记日志，下次启动再对齐。</summary>
    private void OnAutoStartChanged(object sender, System.Windows.RoutedEventArgs e)
    {
        if (_loading) return;
        bool on = AutoStartBox.IsChecked == true;
        // The intent is saved before applying it, so the toggle and the stored value keep the
        // user's choice even when Apply fails; the failure is only logged.
        SettingsService.SetAutoStart(on);
        if (!AutoStart.Apply(on))
        {
            FileLogger.Write($"设置：开机自启动写入失败（意图已记为{(on ? "开" : "关")}，下次启动再对齐）");
        }
    }

    /// <summary>
    /// Test hooks expose the toggle without going through the UI.
    /// </summary>
    internal Wpf.Ui.Controls.ToggleSwitch AutoStartBoxForTest => AutoStartBox;

    /// <summary>测试用：当前开关值（= 持久化意图）。</summary>
    internal bool AutoStartShownForTest => AutoStartBox?.IsChecked == true;

    internal void SetAutoStartForTest(bool on)
    {
        if (AutoStartBox is not null) AutoStartBox.IsChecked = on;
    }
}
