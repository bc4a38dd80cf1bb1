// Stand-in for the WPF-UI package: a bordered card with its Header on the left
// and its Content on the right.
using System.Windows;
using System.Windows.Controls;

namespace Wpf.Ui.Controls
{
    public class CardControl : ContentControl
    {
        public static readonly DependencyProperty HeaderProperty =
            DependencyProperty.Register(nameof(Header), typeof(object), typeof(CardControl));

        private static readonly ControlTemplate _template;

        static CardControl()
        {
            var content = Templates.Presenter(ContentProperty).Set(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
            content.SetValue(DockPanel.DockProperty, Dock.Right);
            var border = Templates.Element(typeof(Border),
                    Templates.Element(typeof(DockPanel), content, Templates.Presenter(HeaderProperty).Set(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center)))
                .Set(Border.PaddingProperty, new Thickness(16, 12, 16, 12))
                .Set(Border.BorderThicknessProperty, new Thickness(1))
                .Set(Border.CornerRadiusProperty, new CornerRadius(6));
            border.SetResourceReference(Border.BackgroundProperty, "CardBackgroundFillColorDefaultBrush");
            border.SetResourceReference(Border.BorderBrushProperty, "ControlElevationBorderBrush");
            _template = Templates.Of(typeof(CardControl), border);
        }

        public CardControl()
        {
            // Set as a local value, so a Style setter for Template is ignored, unlike WPF-UI,
            // where the look comes from a default style that can be replaced.
            Template = _template;
        }

        public object Header
        {
            get => GetValue(HeaderProperty);
            set => SetValue(HeaderProperty, value);
        }
    }
}
