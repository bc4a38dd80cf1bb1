// Stand-in for the WPF-UI package: a bar that shows its Title.
using System.Windows;
using System.Windows.Controls;

namespace Wpf.Ui.Controls
{
    public class TitleBar : Control
    {
        public static readonly DependencyProperty TitleProperty =
            DependencyProperty.Register(nameof(Title), typeof(string), typeof(TitleBar), new PropertyMetadata(""));

        private static readonly ControlTemplate _template;

        static TitleBar()
        {
            // Only the title text is drawn, without WPF-UI's window buttons or drag-to-move.
            _template = Templates.Of(typeof(TitleBar),
                Templates.Element(typeof(TextBlock))
                    .Bind(TextBlock.TextProperty, TitleProperty)
                    .Set(FrameworkElement.MarginProperty, new Thickness(12, 8, 12, 8)));
        }

        public TitleBar()
        {
            Template = _template;
        }

        public string Title
        {
            get => (string)GetValue(TitleProperty);
            set => SetValue(TitleProperty, value);
        }
    }
}
