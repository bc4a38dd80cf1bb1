using System.Drawing.Printing;
using System.Globalization;
using System.Windows;
using System.Windows.Media;

namespace BatchPrintCN
{
    /// <summary>
    /// 打印设置弹窗右侧的纸张示意：纸张比例与方向、每页版数的格子、黑白/彩色、
    /// 双面时在背后再叠一张，底部写纸张名与缩放。只是示意，不读文件内容。
    /// </summary>
    public class PaperPreviewWpf : FrameworkElement
    {
        private DuplexMode _duplex = DuplexMode.Simplex;
        private OrientationMode _orientation = OrientationMode.Auto;
        private ColorMode _color = ColorMode.Color;
        private string _paperName = "A4";
        private PaperKind _paper = PaperKind.A4;
        private string _scaleText = "";
        private int _pagesPerSheet = 1;

        public PaperPreviewWpf()
        {
            SnapsToDevicePixels = true;
        }

        public void Update(DuplexMode duplex, OrientationMode orientation, ColorMode color,
                           string paperName, PaperKind paper, string scaleText, int pagesPerSheet)
        {
            _duplex = duplex;
            _orientation = orientation;
            _color = color;
            _paperName = paperName;
            _paper = paper;
            _scaleText = scaleText;
            _pagesPerSheet = pagesPerSheet;
            InvalidateVisual();
        }

        // 纸张宽高（毫米，竖放）
        private static Size PaperMm(PaperKind kind)
        {
            switch (kind)
            {
                case PaperKind.A3: return new Size(297, 420);
                case PaperKind.A5: return new Size(148, 210);
                case PaperKind.B5: return new Size(182, 257);
                case PaperKind.Letter: return new Size(215.9, 279.4);
                case PaperKind.Legal: return new Size(215.9, 355.6);
                default: return new Size(210, 297);
            }
        }

        // 每页版数 → 列×行（竖放纸上）
        private static (int cols, int rows) Cells(int n)
        {
            switch (n)
            {
                case 2: return (1, 2);
                case 4: return (2, 2);
                case 6: return (2, 3);
                case 9: return (3, 3);
                case 16: return (4, 4);
                default: return (1, 1);
            }
        }

        protected override void OnRender(DrawingContext dc)
        {
            double w = ActualWidth, h = ActualHeight;
            if (w <= 0 || h <= 0) return;
            var text = Brush("TextPrimaryBrush", Brushes.Black);
            var sec = Brush("TextSecondaryBrush", Brushes.Gray);
            var accent = _color == ColorMode.Mono ? Brushes.DimGray : Brush("AccentBrush", Brushes.SteelBlue);

            var mm = PaperMm(_paper);
            // 与出纸同一口径：自动方向时 2/6 版把竖页拼到横纸上
            bool landscape = _orientation == OrientationMode.Landscape
                || _orientation == OrientationMode.Auto && (_pagesPerSheet == 2 || _pagesPerSheet == 6);
            if (landscape) mm = new Size(mm.Height, mm.Width);

            // The sheet fits the box above a two-line caption, leaving room for the back sheet.
            double captionHeight = 40, pad = 16, back = _duplex == DuplexMode.Simplex ? 0 : 14;
            double availW = w - 2 * pad - back, availH = h - captionHeight - 2 * pad - back;
            if (availW <= 10 || availH <= 10) return;
            double k = Math.Min(availW / mm.Width, availH / mm.Height);
            double sw = mm.Width * k, sh = mm.Height * k;
            double x = (w - sw - back) / 2 + back, y = pad + (availH - sh) / 2 + back;

            var edge = new Pen(sec, 1);
            if (back > 0)
            {
                // 双面：背面那张错开一点，长边/短边翻转写在底部说明里
                var backRect = new Rect(x - back, y - back, sw, sh);
                dc.DrawRectangle(new SolidColorBrush(Color.FromRgb(0xE8, 0xE8, 0xE8)), edge, backRect);
            }
            var sheet = new Rect(x, y, sw, sh);
            dc.DrawRectangle(Brushes.White, edge, sheet);

            // 版面格子：横放时列行对调
            var (cols, rows) = Cells(_pagesPerSheet);
            if (landscape) (cols, rows) = (rows, cols);
            double margin = Math.Max(4, sw * 0.05);
            double cw = (sw - 2 * margin) / cols, ch = (sh - 2 * margin) / rows;
            var line = new Pen(accent, Math.Max(1, Math.Min(cw, ch) / 30));
            var cellPen = new Pen(new SolidColorBrush(Color.FromRgb(0xC8, 0xC8, 0xC8)), 1);
            for (int r = 0; r < rows; r++)
            {
                for (int c = 0; c < cols; c++)
                {
                    var cell = new Rect(x + margin + c * cw, y + margin + r * ch, cw, ch);
                    if (cols * rows > 1) dc.DrawRectangle(null, cellPen, cell);
                    cell.Inflate(-cw * 0.1, -ch * 0.1);
                    if (cell.Width <= 2 || cell.Height <= 2) continue;
                    // 标题块 + 几行正文
                    dc.DrawRectangle(accent, null, new Rect(cell.X, cell.Y, cell.Width * 0.6, Math.Max(2, cell.Height * 0.08)));
                    int lines = 5;
                    for (int i = 1; i <= lines; i++)
                    {
                        double ly = cell.Y + cell.Height * (0.12 + i * 0.14);
                        double lw = i == lines ? cell.Width * 0.5 : cell.Width;
                        dc.DrawLine(line, new Point(cell.X, ly), new Point(cell.X + lw, ly));
                    }
                }
            }

            // 底部说明：纸张 · 缩放 · 双面方式
            string duplex = _duplex == DuplexMode.LongEdge ? "双面-长边" : _duplex == DuplexMode.ShortEdge ? "双面-短边" : "单面";
            string paperLine = _paperName + (landscape ? " 横向" : " 纵向") + " · " + duplex;
            DrawCentered(dc, paperLine, text, 13, w, h - captionHeight + 2);
            DrawCentered(dc, _scaleText + (_pagesPerSheet > 1 ? " · 每页" + _pagesPerSheet + "版" : ""), sec, 12, w, h - captionHeight + 20);
        }

        private void DrawCentered(DrawingContext dc, string s, Brush brush, double size, double w, double y)
        {
            if (string.IsNullOrEmpty(s)) return;
            var ft = new FormattedText(s, CultureInfo.CurrentUICulture, FlowDirection.LeftToRight,
                new Typeface("Microsoft YaHei UI"), size, brush, VisualTreeHelper.GetDpi(this).PixelsPerDip);
            dc.DrawText(ft, new Point(Math.Max(0, (w - ft.Width) / 2), y));
        }

        private Brush Brush(string key, Brush fallback) => TryFindResource(key) as Brush ?? fallback;
    }
}
