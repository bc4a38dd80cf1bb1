/*
 * Builds, entirely in code, a modal editor for one watch rule: the constructor copies the rule's
 * fields into text boxes, check boxes and combo boxes, and nothing is written back until OK.
 * PressOk calls TryCommit, which validates the folder (against the other rules) and the time
 * window, then writes every control's value into the same WatchRule object the caller passed in.
 * Only after that does it set DialogResult, which Edit returns as true. Cancel, Esc or a failed
 * check leave the rule object untouched. The internal hooks let tests drive the controls and read
 * back the state without a user.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace BatchPrintCN;

/// <summary>
/// A folder watcher rule's editor. It collects — never saves: the caller keeps any edit
/// in memory and writes the whole list back itself, so Cancel really cancels.
/// The window is built in code rather than XAML.
/// </summary>
public sealed class WatchRuleWindow : Window
{
    /// <summary>
    /// Edited in place: TryCommit assigns into this instance, so on OK the caller's own object
    /// already holds the new values.
    /// </summary>
    private readonly WatchRule _rule;
    private readonly TextBox _name;
    private readonly TextBox _folder;
    private readonly TextBox _types;
    private readonly TextBox _start;
    private readonly TextBox _end;
    private readonly CheckBox _sub;
    private readonly CheckBox _allDay;
    private readonly CheckBox _keep;
    private readonly CheckBox _move;
    private readonly ComboBox _printer;
    private readonly ComboBox _template;
    private readonly TextBlock _error;
    /// <summary>
    /// Set only after a successful commit in PressOk and read only by the test hook.
    /// </summary>
    private bool _saved;
    /// <summary>
    /// Handed to WatchRules.CheckFolder together with this rule's Id; the comparison itself is
    /// decided there.
    /// </summary>
    private readonly IList<WatchRule> _others;

    /// <summary>Set by a test to answer the folder picker without opening a dialog. Null
    /// opens the real OpenFolderDialog.</summary>
    internal static Func<string?>? BrowseOverride;

    /// <summary>The combobox item-text template from the application resources, or null
    /// when it cannot be found.</summary>
    private static DataTemplate? ComboText
    {
        // FindResource throws when the key is missing, so any failure yields null and the combo
        // boxes fall back to their default item display.
        get { try { return System.Windows.Application.Current is null ? null : (DataTemplate)System.Windows.Application.Current.FindResource("ComboTextTemplate"); } catch { return null; } }
    }

    internal WatchRuleWindow(WatchRule rule, IList<WatchRule> others, bool isNew)
    {
        // With a null rule a blank one is edited instead, which the caller can only reach through
        // RuleForTest.
        _rule = rule ?? WatchRule.New("");

        var app = System.Windows.Application.Current;
        // TryFindResource gives null for a missing key, so each brush falls back to a fixed colour
        // and the dialog still builds without the app's resource dictionary.
        Brush text = (Brush?)app?.TryFindResource("TextPrimaryBrush")
            ?? System.Windows.Media.Brushes.Black;
        Brush sec = (Brush?)app?.TryFindResource("TextSecondaryBrush")
            ?? System.Windows.Media.Brushes.Gray;
        Brush dlgBg = (Brush?)app?.TryFindResource("WindowBgBrush")
            ?? System.Windows.Media.Brushes.White;
        Brush warn = (Brush?)app?.TryFindResource("StatusFailTextBrush")
            ?? System.Windows.Media.Brushes.Firebrick;

        Title = L(isNew ? "s.WatchDlgNew" : "s.WatchDlgEdit");
        Width = 620;
        // The width is fixed at 620 while the height follows the content, so added rows grow the
        // window downward.
        SizeToContent = SizeToContent.Height;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        ResizeMode = ResizeMode.NoResize;
        ShowInTaskbar = false;
        Background = dlgBg;

        var sp = new StackPanel { Margin = new Thickness(18) };

        // ----- one grid of label / field pairs -----
        var grid = new Grid();
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(150) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        // Row cursor: AddLabel uses r without moving it and the following AddField uses r++, so a
        // label and its field share a row before the cursor advances.
        int r = 0;

        AddLabel(grid, r, L("s.WatchDlgName"), sec);
        _name = new TextBox
        {
            Text = _rule.Name ?? "",
            Height = 30,
            VerticalContentAlignment = VerticalAlignment.Center,
            FontSize = 13
        };
        AddField(grid, r++, _name);

        // Folder: a textbox and its Browse button on one line.
        AddLabel(grid, r, L("s.WatchDlgFolder"), sec);
        var folderLine = new Grid();
        folderLine.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        folderLine.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        _folder = new TextBox { Text = _rule.Folder ?? "", Height = 30, VerticalContentAlignment = VerticalAlignment.Center, FontSize = 13 };
        Grid.SetColumn(_folder, 0);
        folderLine.Children.Add(_folder);
        var browse = new Button
        {
            Content = L("s.WatchDlgBrowse"),
            Height = 30,
            Padding = new Thickness(10, 0, 10, 0),
            Margin = new Thickness(6, 0, 0, 0),
            FontSize = 12,
            Style = (Style?)app?.TryFindResource("BtnOutline")
        };
        browse.Click += (s, e) => PressBrowse();
        Grid.SetColumn(browse, 1);
        folderLine.Children.Add(browse);
        AddField(grid, r++, folderLine);

        // Placed in the field column with no label, so it sits under the folder line.
        _sub = new CheckBox { Content = L("s.WatchSub"), IsChecked = _rule.IncludeSubfolders, Margin = new Thickness(0, 8, 0, 0), FontSize = 12, Foreground = text };
        AddField(grid, r++, _sub);

        AddLabel(grid, r, L("s.WatchDlgTypes"), sec);
        _types = new TextBox { Text = _rule.Types ?? "", Height = 30, VerticalContentAlignment = VerticalAlignment.Center, FontSize = 13 };
        AddField(grid, r++, _types);
        // Hint rows take a full row of their own with an empty label column.
        AddField(grid, r++, Hint(L("s.WatchDlgTypesHint")));

        AddLabel(grid, r, L("s.WatchDlgWindow"), sec);
        _allDay = new CheckBox { Content = L("s.WatchDlgAllDay"), IsChecked = _rule.AllDay, FontSize = 12, VerticalContentAlignment = VerticalAlignment.Center, Foreground = text };
        _allDay.Checked += (s, e) => SetTimeEnabled(false);
        _allDay.Unchecked += (s, e) => SetTimeEnabled(true);

        var timeLine = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
        timeLine.Children.Add(_allDay);
        // A blank stored time shows 08:00 or 18:00; these are the same defaults TryCommit keeps
        // for an all-day rule.
        _start = new TextBox { Text = string.IsNullOrWhiteSpace(_rule.StartTime) ? "08:00" : _rule.StartTime!, Width = 74, Height = 30, Margin = new Thickness(12, 0, 0, 0), TextAlignment = System.Windows.TextAlignment.Center, VerticalContentAlignment = VerticalAlignment.Center, FontSize = 13 };
        _end = new TextBox { Text = string.IsNullOrWhiteSpace(_rule.EndTime) ? "18:00" : _rule.EndTime!, Width = 74, Height = 30, Margin = new Thickness(6, 0, 0, 0), TextAlignment = System.Windows.TextAlignment.Center, VerticalContentAlignment = VerticalAlignment.Center, FontSize = 13 };
        timeLine.Children.Add(Labeled(L("s.WatchDlgFrom"), _start, sec));
        timeLine.Children.Add(Labeled(L("s.WatchDlgTo"), _end, sec));
        AddField(grid, r++, timeLine);
        AddField(grid, r++, Hint(L("s.WatchDlgTimeHint")));
        SetTimeEnabled(!_rule.AllDay);

        AddLabel(grid, r, L("s.WatchDlgPrinter"), sec);
        _printer = new ComboBox { Height = 30, VerticalContentAlignment = VerticalAlignment.Center, FontSize = 13, ItemTemplate = ComboText };
        // Index 0 is always this placeholder and installed printers follow from index 1; TryCommit
        // turns index 0 into an empty Printer.
        _printer.Items.Add(L("s.WatchPrinterFollow"));
        foreach (var name in InstalledPrinters()) _printer.Items.Add(name);
        // A saved printer that isn't installed is appended and selected rather than dropped; for
        // example, a stored "X" missing from the list becomes the last item and stays chosen.
        _printer.SelectedIndex = string.IsNullOrWhiteSpace(_rule.Printer) ? 0
            : EnsureItem(_printer, _rule.Printer!);
        AddField(grid, r++, _printer);

        AddLabel(grid, r, L("s.WatchDlgTemplate"), sec);
        _template = new ComboBox { Height = 30, VerticalContentAlignment = VerticalAlignment.Center, FontSize = 13, ItemTemplate = ComboText };
        _template.Items.Add(L("s.WatchTplNone"));
        foreach (var t in TemplateNames()) _template.Items.Add(t);
        _template.SelectedIndex = string.IsNullOrWhiteSpace(_rule.TemplateName) ? 0
            : EnsureItem(_template, _rule.TemplateName!);
        AddField(grid, r++, _template);

        AddLabel(grid, r, L("s.WatchDlgAction"), sec);
        var after = new StackPanel();
        // Only _move's state is saved, so if both boxes end up unchecked the rule is saved as
        // keep.
        _keep = new CheckBox { Content = L("s.WatchKeep"), IsChecked = !_rule.MoveAfterPrint, FontSize = 12, Foreground = text };
        _move = new CheckBox { Content = L("s.WatchDlgMoveLabel"), IsChecked = _rule.MoveAfterPrint, FontSize = 12, Margin = new Thickness(0, 4, 0, 0), Foreground = text };
        // Checking either box clears the other; only Checked events are handled.
        _keep.Checked += (s, e) => { if (_keep.IsChecked == true) _move.IsChecked = false; else if (_move.IsChecked != true) _keep.IsChecked = true; };
        _move.Checked += (s, e) => { if (_move.IsChecked == true) _keep.IsChecked = false; else if (_keep.IsChecked != true) _keep.IsChecked = true; };
        after.Children.Add(_keep);
        after.Children.Add(_move);
        AddField(grid, r++, after);
        AddField(grid, r++, Hint(L("s.WatchDlgActionHint")));

        sp.Children.Add(grid);

        // The error line (red, wraps). Hidden until Save fails validation.
        _error = new TextBlock { Foreground = warn, FontSize = 12, Margin = new Thickness(0, 10, 0, 0), TextWrapping = TextWrapping.Wrap, Visibility = Visibility.Collapsed };
        sp.Children.Add(_error);

        // Buttons right-aligned; Esc closes.
        var buttons = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, HorizontalAlignment = System.Windows.HorizontalAlignment.Right, Margin = new Thickness(0, 14, 0, 0) };
        // IsDefault makes Enter press OK, and the IsCancel button below is pressed by Esc.
        var ok = new Button
        {
            Content = L("s.Ok"),
            Width = 96,
            Height = 30,
            Margin = new Thickness(0, 0, 8, 0),
            Style = (Style?)app?.TryFindResource("BtnPrimary"),
            IsDefault = true
        };
        var cancel = new Button
        {
            Content = L("s.Cancel"),
            Width = 84,
            Height = 30,
            Style = (Style?)app?.TryFindResource("BtnOutline"),
            IsCancel = true
        };
        ok.Click += (s, e) => PressOk();
        cancel.Click += (s, e) =>
        {
            // DialogResult cannot be set when the window was not shown modally; then only Close works.
            try { DialogResult = false; }
            catch { try { Close(); } catch { } }
        };
        buttons.Children.Add(ok);
        buttons.Children.Add(cancel);
        sp.Children.Add(buttons);

        Content = sp;
        // Focus starts on the folder box once the window has loaded.
        Loaded += (s, e) => _folder.Focus();
        _others = others ?? new List<WatchRule>();
    }

    // ----- local label/field helpers -----

    private static void AddLabel(Grid g, int row, string text, Brush sec)
    {
        // Column 0 only; the row definition itself is created by the AddField call for the same
        // row.
        var tb = new TextBlock { Text = text, FontSize = 12, Foreground = sec, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 10, 6), TextWrapping = TextWrapping.Wrap };
        Grid.SetRow(tb, row);
        Grid.SetColumn(tb, 0);
        g.Children.Add(tb);
    }

    private static void AddField(Grid g, int row, UIElement e)
    {
        // Adds at most one row per call, so rows must be used in order with no gaps; a jump of two
        // would leave the element on a row that doesn't exist.
        if (g.RowDefinitions.Count <= row)
            g.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        Grid.SetRow(e, row);
        Grid.SetColumn(e, 1);
        g.Children.Add(e);
    }

    private static TextBlock Hint(string text) => new()
    {
        Text = text,
        FontSize = 11,
        Foreground = System.Windows.Media.Brushes.Gray,
        Margin = new Thickness(0, 4, 0, 8),
        TextWrapping = TextWrapping.Wrap
    };

    /// <summary>A small "from"/"to" caption placed beside a time box.</summary>
    private static StackPanel Labeled(string label, TextBox box, Brush sec)
    {
        var sp = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, Margin = new Thickness(10, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center };
        sp.Children.Add(new TextBlock { Text = label, FontSize = 12, Foreground = sec, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 4, 0) });
        sp.Children.Add(box);
        return sp;
    }

    /// <summary>
    /// The null checks cover calls made before the time boxes are created.
    /// </summary>
    private void SetTimeEnabled(bool on)
    {
        if (_start != null) _start.IsEnabled = on;
        if (_end != null) _end.IsEnabled = on;
    }

    /// <summary>The installed printers, enumerated once at construction.</summary>
    private static List<string> InstalledPrinters()
    {
        var list = new List<string>();
        // Any exception ends enumeration quietly and returns whatever names were collected,
        // possibly none.
        try { foreach (string n in System.Drawing.Printing.PrinterSettings.InstalledPrinters) list.Add(n); }
        catch { }
        return list;
    }

    private static List<string> TemplateNames()
    {
        var list = new List<string>();
        try
        {
            // Only the first tuple element is used; blank names are skipped and a load failure
            // gives a partial or empty list.
            foreach (var (name, _) in SqliteStore.LoadTemplates())
                if (!string.IsNullOrWhiteSpace(name)) list.Add(name);
        }
        catch { }
        return list;
    }

    /// <summary>
    /// String equality is by value and case-sensitive, so "Report" and "report" become separate
    /// items; the return value is the item's index for SelectedIndex.
    /// </summary>
    private static int EnsureItem(ComboBox box, string value)
    {
        if (string.IsNullOrWhiteSpace(value)) return 0;
        if (!box.Items.Contains(value)) box.Items.Add(value);
        return box.Items.IndexOf(value);
    }

    internal ComboBox PrinterBoxForTest => _printer;
    internal ComboBox TemplateBoxForTest => _template;

    /// <summary>Validates the form and fills _rule from it; false (with the red line
    /// shown) on a bad folder or time. No file touch is done here — the caller saves.</summary>
    internal bool TryCommit()
    {
        // Clears a message from an earlier attempt so that only the current failure shows.
        _error.Visibility = Visibility.Collapsed;

        string folder = (_folder.Text ?? "").Trim();
        // Each folder problem maps to its own localized message through ProblemKey.
        WatchRules.FolderProblem problem = WatchRules.CheckFolder(folder, _others, _rule.Id);
        if (problem != WatchRules.FolderProblem.None)
        {
            ShowError(L(WatchRules.ProblemKey(problem)));
            return false;
        }

        bool allDay = _allDay.IsChecked == true;
        string start = (_start.Text ?? "").Trim();
        string end = (_end.Text ?? "").Trim();
        // Times are checked only when the rule isn't all-day, so invalid text in disabled boxes
        // doesn't block saving.
        if (!allDay && (!WatchRules.IsValidTime(start) || !WatchRules.IsValidTime(end)))
        {
            ShowError(L("s.WatchDlgBadTime"));
            return false;
        }

        // Every assignment comes after both checks, so a rejected Save leaves _rule exactly as it
        // was.
        _rule.Name = (_name.Text ?? "").Trim();
        _rule.Folder = folder;
        _rule.IncludeSubfolders = _sub.IsChecked == true;
        _rule.Types = (_types.Text ?? "").Trim();
        _rule.AllDay = allDay;
        // For an all-day rule the typed times are discarded and the stored ones are kept; a null
        // stored start becomes 08:00, while a stored "07:30" stays 07:30 even if the box reads
        // "09:00".
        _rule.StartTime = allDay ? (_rule.StartTime ?? "08:00") : start;
        _rule.EndTime = allDay ? (_rule.EndTime ?? "18:00") : end;
        // The placeholder at index 0, or a non-string item, saves as an empty string.
        _rule.Printer = _printer.SelectedIndex > 0 ? _printer.SelectedItem as string ?? "" : "";
        _rule.TemplateName = _template.SelectedIndex > 0 ? _template.SelectedItem as string ?? "" : "";
        _rule.MoveAfterPrint = _move.IsChecked == true;
        return true;
    }

    internal void PressOk()
    {
        // On failure the window stays open with the error line showing.
        if (!TryCommit()) return;
        _saved = true;
        // Setting DialogResult closes a modal window; in a window that isn't modal it throws, and
        // Close is used instead.
        try { DialogResult = true; }
        catch { try { Close(); } catch { } }
    }

    private void PressBrowse()
    {
        string? folder = null;
        // The test answer replaces the dialog entirely; null or blank from it is treated like a
        // cancelled pick.
        if (BrowseOverride != null) folder = BrowseOverride();
        else
        {
            try
            {
                var dlg = new Microsoft.Win32.OpenFolderDialog { Title = L("s.WatchDlgBrowse") };
                if (dlg.ShowDialog(this) == true) folder = dlg.FolderName;
            }
            catch (Exception ex) { ShowError(ex.Message); return; }
        }
        // A cancelled or empty pick leaves the folder box, the name and the error line as they
        // were.
        if (string.IsNullOrWhiteSpace(folder)) return;
        _folder.Text = folder;
        // A name the user already typed is never overwritten.
        if (string.IsNullOrWhiteSpace(_name.Text)) _name.Text = PathName(folder);
        _error.Visibility = Visibility.Collapsed;
    }

    private static string PathName(string folder)
    {
        // Trailing separators are trimmed first because GetFileName returns "" for a path ending
        // in one; for example, "C:\Scans\" gives "Scans".
        try { return System.IO.Path.GetFileName(folder.TrimEnd('\\', '/')); }
        catch { return ""; }
    }

    private void ShowError(string message)
    {
        // The guard covers calls made before the error line exists.
        if (_error == null) return;
        _error.Text = message;
        _error.Visibility = Visibility.Visible;
    }

    /// <summary>
    /// All text in the dialog comes from WatchRules.L by resource key.
    /// </summary>
    private static string L(string key) => WatchRules.L(key);

    // ---------- TEST HOOKS ----------
    internal bool SavedForTest => _saved;
    /// <summary>
    /// Returns null while the error line is hidden, so stale text from an earlier failure isn't
    /// reported.
    /// </summary>
    internal string? ErrorForTest => _error != null && _error.Visibility == Visibility.Visible ? _error.Text : null;
    internal WatchRule RuleForTest => _rule;
    internal void SetFolderForTest(string folder) { if (_folder != null) _folder.Text = folder; }
    internal void SetTypesForTest(string types) { if (_types != null) _types.Text = types; }
    /// <summary>
    /// Calls SetTimeEnabled directly as well as through the check box events, so the boxes match
    /// even when IsChecked doesn't change.
    /// </summary>
    internal void SetAllDayForTest(bool on) { if (_allDay != null) _allDay.IsChecked = on; SetTimeEnabled(!on); }
    internal void SetTimeForTest(string start, string end) { if (_start != null) _start.Text = start; if (_end != null) _end.Text = end; }
    internal void SetPrinterForTest(string printer)
    {
        if (_printer != null)
        {
            // When the value isn't among the items, nothing is selected and the index is put back
            // to the placeholder; null selects the placeholder text directly.
            _printer.SelectedItem = printer ?? L("s.WatchPrinterFollow");
            if (_printer.SelectedIndex < 0) _printer.SelectedIndex = 0;
        }
    }
    internal void SetTemplateForTest(string template)
    {
        if (_template != null)
        {
            _template.SelectedItem = template ?? L("s.WatchTplNone");
            if (_template.SelectedIndex < 0) _template.SelectedIndex = 0;
        }
    }
    internal void SetMoveForTest(bool on)
    {
        if (_move != null)
        {
            _move.IsChecked = on;
            // Sets both boxes so the pair stays consistent without relying on the Checked
            // handlers.
            if (_keep != null) _keep.IsChecked = !on;
        }
    }
    internal string? PrinterTextForTest => _printer != null ? _printer.SelectedItem as string : null;
    internal string? TemplateTextForTest => _template != null ? _template.SelectedItem as string : null;

    /// <summary>Opens the dialog modally. others is the whole list (duplicate-folder
    /// check); isNew only picks the Add/Edit title. True = applied — the caller writes
    /// the list back.</summary>
    public static bool Edit(Window? owner, WatchRule rule, IList<WatchRule> others, bool isNew)
    {
        var dlg = new WatchRuleWindow(rule, others, isNew);
        // Owner assignment can throw; the dialog then opens without an owner.
        if (owner != null) try { dlg.Owner = owner; }
            catch { /* show ownerless */ }
        // ShowDialog returns a nullable bool, and only an explicit true from PressOk counts;
        // closing with the title bar button or Cancel gives false.
        return dlg.ShowDialog() == true;
    }
}
