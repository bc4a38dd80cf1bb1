// Stand-in for the WPF-UI package: a clickable navigation entry showing its
// Icon and Content; IsActive highlights it.
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;

namespace Wpf.Ui.Controls
{
    public class NavigationViewItem : ButtonBase
    {
        public static readonly DependencyProperty IsActiveProperty =
            DependencyProperty.Register(nameof(IsActive), typeof(bool), typeof(NavigationViewItem), new PropertyMetadata(false));
        /// <summary>
        /// Icon takes any object here; WPF-UI types it as IconElement.
        /// </summary>
        public static readonly DependencyProperty IconProperty =
            DependencyProperty.Register(nameof(Icon), typeof(object), typeof(NavigationViewItem));

        private static readonly ControlTemplate _template;

        static NavigationViewItem()
        {
            var panel = Templates.Element(typeof(StackPanel),
                Templates.Presenter(IconProperty).Set(FrameworkElement.MarginProperty, new Thickness(0, 0, 8, 0)),
                Templates.Presenter(ContentProperty));
            panel.SetValue(StackPanel.OrientationProperty, Orientation.Horizontal);
            var border = Templates.Element(typeof(Border), panel)
                .Bind(Border.BackgroundProperty, BackgroundProperty)
                .Bind(Border.PaddingProperty, PaddingProperty)
                .Set(Border.CornerRadiusProperty, new CornerRadius(4));
            var template = new ControlTemplate(typeof(NavigationViewItem)) { VisualTree = border };
            var active = new Trigger { Property = IsActiveProperty, Value = true };
            active.Setters.Add(new Setter(BackgroundProperty, new DynamicResourceExtension("ControlFillColorDefaultBrush")));
            active.Setters.Add(new Setter(FontWeightProperty, FontWeights.SemiBold));
            template.Triggers.Add(active);
            _template = template;
            BackgroundProperty.OverrideMetadata(typeof(NavigationViewItem), new FrameworkPropertyMetadata(System.Windows.Media.Brushes.Transparent));
            PaddingProperty.OverrideMetadata(typeof(NavigationViewItem), new FrameworkPropertyMetadata(new Thickness(12, 8, 12, 8)));
        }

        public NavigationViewItem()
        {
            Template = _template;
        }

        public bool IsActive
        {
            get => (bool)GetValue(IsActiveProperty);
            set => SetValue(IsActiveProperty, value);
        }

        public object Icon
        {
            get => GetValue(IconProperty);
            set => SetValue(IconProperty, value);
        }
    }
}
