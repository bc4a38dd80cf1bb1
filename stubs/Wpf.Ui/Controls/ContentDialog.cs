// Stand-in for the WPF-UI package: a dialog drawn over its ContentDialogHost,
// with Title above Content on a dimmed overlay. ShowAsync completes with the result given to Hide,
// or None when its window goes away. The stand-in draws no footer buttons.
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;

namespace Wpf.Ui.Controls
{
    public class ContentDialog : ContentControl
    {
        public static readonly DependencyProperty TitleProperty =
            DependencyProperty.Register(nameof(Title), typeof(object), typeof(ContentDialog));
        public static readonly DependencyProperty DialogWidthProperty =
            DependencyProperty.Register(nameof(DialogWidth), typeof(double), typeof(ContentDialog), new PropertyMetadata(double.NaN));
        public static readonly DependencyProperty DialogHeightProperty =
            DependencyProperty.Register(nameof(DialogHeight), typeof(double), typeof(ContentDialog), new PropertyMetadata(double.NaN));
        public static readonly DependencyProperty DialogMarginProperty =
            DependencyProperty.Register(nameof(DialogMargin), typeof(Thickness), typeof(ContentDialog));

        private readonly ContentDialogHost _host;
        private TaskCompletionSource<ContentDialogResult> _shown;

        private static readonly ControlTemplate _template;

        static ContentDialog()
        {
            var title = Templates.Presenter(TitleProperty)
                .Set(TextElement.FontSizeProperty, 18.0)
                .Set(FrameworkElement.MarginProperty, new Thickness(0, 0, 0, 12));
            title.SetValue(DockPanel.DockProperty, Dock.Top);
            var box = Templates.Element(typeof(Border), Templates.Element(typeof(DockPanel), title, Templates.Presenter(ContentProperty)))
                .Bind(FrameworkElement.WidthProperty, DialogWidthProperty)
                .Bind(FrameworkElement.HeightProperty, DialogHeightProperty)
                .Bind(FrameworkElement.MarginProperty, DialogMarginProperty)
                .Set(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Center)
                .Set(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center)
                .Set(Border.PaddingProperty, new Thickness(20))
                .Set(Border.BorderThicknessProperty, new Thickness(1))
                .Set(Border.CornerRadiusProperty, new CornerRadius(8));
            box.SetResourceReference(Border.BackgroundProperty, "ApplicationBackgroundBrush");
            box.SetResourceReference(Border.BorderBrushProperty, "ControlElevationBorderBrush");
            var dim = new SolidColorBrush(Color.FromArgb(0x80, 0, 0, 0));
            dim.Freeze();
            var overlay = Templates.Element(typeof(Grid), box).Set(Panel.BackgroundProperty, dim);
            _template = Templates.Of(typeof(ContentDialog), overlay);
        }

        public ContentDialog(ContentDialogHost host)
        {
            Template = _template;
            _host = host;
            SetResourceReference(ForegroundProperty, "TextFillColorPrimaryBrush");
            Unloaded += (s, e) => _shown?.TrySetResult(ContentDialogResult.None);
        }

        public object Title
        {
            get => GetValue(TitleProperty);
            set => SetValue(TitleProperty, value);
        }

        public double DialogWidth
        {
            get => (double)GetValue(DialogWidthProperty);
            set => SetValue(DialogWidthProperty, value);
        }

        public double DialogHeight
        {
            get => (double)GetValue(DialogHeightProperty);
            set => SetValue(DialogHeightProperty, value);
        }

        public Thickness DialogMargin
        {
            get => (Thickness)GetValue(DialogMarginProperty);
            set => SetValue(DialogMarginProperty, value);
        }

        /// <summary>
        /// Only stored: with no footer drawn it changes nothing, unlike WPF-UI, where it shows or
        /// hides the button row.
        /// </summary>
        public bool IsFooterVisible { get; set; }

        /// <summary>Shows the dialog in its host; completes when it is hidden or closed.</summary>
        public Task<ContentDialogResult> ShowAsync()
        {
            // Takes no CancellationToken, unlike WPF-UI's ShowAsync; only Hide or unloading ends
            // the wait.
            _shown = new TaskCompletionSource<ContentDialogResult>(TaskCreationOptions.RunContinuationsAsynchronously);
            _host.Content = this;
            return _shown.Task;
        }

        public void Hide(ContentDialogResult result)
        {
            _shown?.TrySetResult(result);
            if (_host.Content == this) _host.Content = null;
        }
    }
}
