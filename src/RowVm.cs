using System.ComponentModel;
using System.IO;
using System.Windows;

namespace BatchPrintCN;

/// <summary>
/// 文件列表的一行：勾选、份数、页码范围、单独设置、页数与状态。
/// 页数列和范围提示都出自同一次 RangeVerdict.Build，与引擎同口径。
/// </summary>
public sealed class RowVm : INotifyPropertyChanged
{
    private bool _checked = true;          // 新加进来的文件默认勾上
    private string _copies = "1";
    private string _rangeText = "";
    private PerFileOverride _override;

    public event PropertyChangedEventHandler PropertyChanged;

    public RowVm(PrintJob job)
    {
        Job = job;
        Name = Path.GetFileName(job.FilePath);
        PageTotal = CountPages(job);
        Recompute();
    }

    public PrintJob Job { get; }
    public string Name { get; }

    /// <summary>Notifies only when the value really changes.</summary>
    public bool Checked
    {
        get => _checked;
        set { if (_checked == value) return; _checked = value; Raise(nameof(Checked)); }
    }

    /// <summary>Kept as typed; MainWindow.MergeOverrides turns it into a number.</summary>
    public string Copies
    {
        get => _copies;
        set { if (_copies == value) return; _copies = value; Raise(nameof(Copies)); }
    }

    public string RangeText
    {
        get => _rangeText;
        set
        {
            if (_rangeText == value) return;
            _rangeText = value;
            Raise(nameof(RangeText));
            // Every edit refreshes the page column and the hint at once.
            Recompute();
        }
    }

    /// <summary>本行单独设置；null＝全部跟随全局。</summary>
    public PerFileOverride Override
    {
        get => _override;
        set { _override = value; NotifyOverrideChanged(); }
    }

    public bool IsCustom => _override != null && _override.HasAny;

    /// <summary>Call after changing the fields of Override in place.</summary>
    public void NotifyOverrideChanged()
    {
        Raise(nameof(Override));
        Raise(nameof(IsCustom));
    }

    /// <summary>文档总页数；0＝还不知道（Office 文件转换前）。</summary>
    public int PageTotal { get; private set; }

    public RangeMark RangeState { get; private set; }
    public bool IsRangeInvalid => RangeState == RangeMark.Invalid;
    public string PagesText { get; private set; } = "";
    public string RangeHint { get; private set; } = "";

    public string Status { get; private set; } = "";
    public RowStatusKind StatusKind { get; private set; } = RowStatusKind.Plain;

    public void SetStatus(string text, bool isError, RowStatusKind kind)
    {
        Status = text;
        StatusKind = kind;
        Raise(nameof(Status));
        Raise(nameof(StatusKind));
    }

    /// <summary>打印回报的页数（Office 文件转换后才知道）。</summary>
    public void SetTotalPages(int pages)
    {
        if (pages <= 0 || pages == PageTotal) return;
        PageTotal = pages;
        Recompute();
    }

    public void RefreshTextsForLanguage() => Recompute();

    private void Recompute()
    {
        var v = RangeVerdict.Build(_rangeText, PageTotal);
        string list = RangeVerdict.PageList(v.Pages, L("s.ListSep"), 8);
        string total = PageTotal.ToString();
        string pages, hint;
        switch (v.Mark)
        {
            case RangeMark.Ok:
            case RangeMark.Partial:
                // Three-digit totals take the short form so the text fits the narrow column.
                pages = Fmt(PageTotal >= 100 ? "s.RangeCountShortFmt" : "s.RangeCountFmt", v.Pages.Count.ToString(), total);
                hint = v.Mark == RangeMark.Ok
                    ? Fmt("s.RangeTipOkFmt", list, v.Pages.Count.ToString(), total)
                    : Fmt("s.RangeTipPartialFmt", v.Pages.Count.ToString(), list, v.Ignored.ToString());
                break;
            case RangeMark.Invalid:
                pages = L("s.RangeBadShort");
                hint = Fmt("s.RangeTipBadFmt", total);
                break;
            case RangeMark.OfficeUnknown:
                // Total not known yet: nothing to weigh an empty range against.
                pages = "—";
                hint = string.IsNullOrWhiteSpace(_rangeText) ? L("s.RangeHint") : Fmt("s.RangeTipUnknownOkFmt", list);
                break;
            default:
                pages = total + " 页";
                hint = Fmt("s.RangeTipEmptyFmt", total);
                break;
        }
        if (RangeVerdict.UsesFullWidth(_rangeText)) hint += "\n" + L("s.RangeTipFullWidth");
        RangeState = v.Mark;
        PagesText = pages;
        RangeHint = hint;
        Raise(nameof(RangeState));
        Raise(nameof(IsRangeInvalid));
        Raise(nameof(PagesText));
        Raise(nameof(RangeHint));
    }

    private static int CountPages(PrintJob job)
    {
        // PDFs are counted at once; Office files stay unknown until printing reports the count.
        if (job.Kind == DocKind.Image) return 1;
        if (job.Kind != DocKind.Pdf) return 0;
        try
        {
            using var doc = PdfiumFile.Open(job.FilePath);
            return doc.PageCount;
        }
        catch { return 0; }
    }

    private void Raise(string name) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));

    private static string Fmt(string key, params string[] args)
    {
        string s = L(key);
        for (int i = 0; i < args.Length; i++) s = s.Replace("{" + i + "}", args[i]);
        return s;
    }

    private static string L(string key)
    {
        try { return (Application.Current?.TryFindResource(key) as string) ?? key; }
        catch { return key; }
    }
}
