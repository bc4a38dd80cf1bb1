// Stand-in for the WPF-UI package: a message bar with Icon and Content, coloured
// by Appearance, shown in its SnackbarPresenter for Timeout and then removed (or at once by its
// close button when IsCloseButtonEnabled); a bar shown while another is up waits its turn.
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Threading;

namespace Wpf.Ui.Controls
{
    public class Snackbar : ContentControl
    {
        public static readonly DependencyProperty IconProperty =
            DependencyProperty.Register(nameof(Icon), typeof(object), typeof(Snackbar));
        public static readonly DependencyProperty IsCloseButtonEnabledProperty =
            DependencyProperty.Register(nameof(IsCloseButtonEnabled), typeof(bool), typeof(Snackbar), new PropertyMetadata(false));

        private readonly SnackbarPresenter _presenter;
        private DispatcherTimer _timer;

        private static readonly ControlTemplate _template;

        static Snackbar()
        {
            var icon = Templates.Presenter(IconProperty)
                .Set(FrameworkElement.MarginProperty, new Thickness(0, 0, 10, 0))
                .Set(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
            icon.SetValue(DockPanel.DockProperty, Dock.Left);
            var close = Templates.Element(typeof(Button))
                .Set(ContentControl.ContentProperty, "\u2715")
                .Set(FrameworkElement.MarginProperty, new Thickness(10, 0, 0, 0))
                .Set(Control.PaddingProperty, new Thickness(6, 0, 6, 0));
            close.Name = "PART_Close";
            close.SetValue(DockPanel.DockProperty, Dock.Right);
            close.SetBinding(VisibilityProperty, new Binding { Path = new PropertyPath(IsCloseButtonEnabledProperty), RelativeSource = RelativeSource.TemplatedParent, Converter = new BooleanToVisibilityConverter() });
            var text = Templates.Presenter(ContentProperty).Set(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
            var bar = Templates.Element(typeof(Border), Templates.Element(typeof(DockPanel), icon, close, text))
                .Bind(Border.BackgroundProperty, BackgroundProperty)
                .Set(TextElement.ForegroundProperty, Brushes.Black)
                .Set(Border.PaddingProperty, new Thickness(14, 10, 14, 10))
                .Set(FrameworkElement.MarginProperty, new Thickness(16))
                .Set(FrameworkElement.MaxWidthProperty, 640.0)
                .Set(Border.CornerRadiusProperty, new CornerRadius(6));
            _template = Templates.Of(typeof(Snackbar), bar);
        }

        public Snackbar(SnackbarPresenter presenter)
        {
            Template = _template;
            _presenter = presenter;
        }

        public ControlAppearance Appearance { get; set; }

        public object Icon
        {
            get => GetValue(IconProperty);
            set => SetValue(IconProperty, value);
        }

        public TimeSpan Timeout { get; set; } = TimeSpan.FromSeconds(2);

        public bool IsCloseButtonEnabled
        {
            get => (bool)GetValue(IsCloseButtonEnabledProperty);
            set => SetValue(IsCloseButtonEnabledProperty, value);
        }

        /// <summary>Shows the bar in its presenter until Timeout ends; while another bar is up, after it.</summary>
        public void Show()
        {
            if (_presenter.Content is Snackbar other && other != this) { _presenter.Waiting.Enqueue(this); return; }
            // Only Success and Danger get their own colour; every other appearance shares the
            // light blue. The colours are fixed rather than taken from theme resources as in
            // WPF-UI.
            Background = new SolidColorBrush(Appearance switch
            {
                ControlAppearance.Success => Color.FromRgb(0xDF, 0xF6, 0xDD),
                ControlAppearance.Danger => Color.FromRgb(0xFD, 0xE7, 0xE9),
                _ => Color.FromRgb(0xE5, 0xF1, 0xFB)
            });
            _presenter.Content = this;
            _timer = new DispatcherTimer { Interval = Timeout };
            _timer.Tick += (s, e) => Remove();
            _timer.Start();
        }

        public override void OnApplyTemplate()
        {
            base.OnApplyTemplate();
            if (GetTemplateChild("PART_Close") is Button close) close.Click += (s, e) => Remove();
        }

        private void Remove()
        {
            _timer?.Stop();
            if (_presenter.Content != this) return;
            _presenter.Content = null;
            if (_presenter.Waiting.Count > 0) _presenter.Waiting.Dequeue().Show();
        }
    }
}
