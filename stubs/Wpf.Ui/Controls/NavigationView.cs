// Stand-in for the WPF-UI package: a left pane listing MenuItems at the top and
// PaneFooter plus FooterMenuItems at the bottom, with the view's Content beside it. A click on a
// NavigationViewItem makes it the SelectedItem and raises SelectionChanged. The back button and
// pane toggle are never drawn.
using System.Collections;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;

namespace Wpf.Ui.Controls
{
    public class NavigationView : ContentControl
    {
        public static readonly DependencyProperty OpenPaneLengthProperty =
            DependencyProperty.Register(nameof(OpenPaneLength), typeof(double), typeof(NavigationView), new PropertyMetadata(320.0));
        private static readonly DependencyProperty PaneProperty =
            DependencyProperty.Register("Pane", typeof(object), typeof(NavigationView));

        private readonly ItemsControl _menu = new ItemsControl();
        private readonly ItemsControl _footerMenu = new ItemsControl();
        private readonly ContentControl _paneFooter = new ContentControl();
        private readonly DockPanel _pane = new DockPanel { Margin = new Thickness(4) };

        private static readonly ControlTemplate _template;

        static NavigationView()
        {
            var pane = Templates.Presenter(PaneProperty).Bind(FrameworkElement.WidthProperty, OpenPaneLengthProperty);
            pane.SetValue(DockPanel.DockProperty, Dock.Left);
            _template = Templates.Of(typeof(NavigationView),
                Templates.Element(typeof(DockPanel), pane, Templates.Presenter(ContentProperty)));
        }

        public NavigationView()
        {
            Template = _template;
            DockPanel.SetDock(_footerMenu, Dock.Bottom);
            DockPanel.SetDock(_paneFooter, Dock.Bottom);
            _pane.Children.Add(_footerMenu);
            _pane.Children.Add(_paneFooter);
            _pane.Children.Add(_menu);
            AddLogicalChild(_pane);
            SetValue(PaneProperty, _pane);
            AddHandler(ButtonBase.ClickEvent, new RoutedEventHandler(OnItemClick));
        }

        /// <summary>The pane is listed beside Content, so inherited values (the window's text brush)
        /// reach the items.</summary>
        protected override IEnumerator LogicalChildren
        {
            get
            {
                var list = new ArrayList { _pane };
                var rest = base.LogicalChildren;
                while (rest != null && rest.MoveNext()) list.Add(rest.Current);
                return list.GetEnumerator();
            }
        }

        public IList MenuItems => _menu.Items;
        public IList FooterMenuItems => _footerMenu.Items;

        public object PaneFooter
        {
            get => _paneFooter.Content;
            set => _paneFooter.Content = value;
        }

        public double OpenPaneLength
        {
            get => (double)GetValue(OpenPaneLengthProperty);
            set => SetValue(OpenPaneLengthProperty, value);
        }

        public NavigationViewBackButtonVisible IsBackButtonVisible { get; set; }
        public bool IsPaneToggleVisible { get; set; }

        public object SelectedItem { get; private set; }

        public event TypedEventHandler<NavigationView, RoutedEventArgs> SelectionChanged;

        private void OnItemClick(object sender, RoutedEventArgs e)
        {
            if (e.OriginalSource is not NavigationViewItem item || item == SelectedItem) return;
            // Only SelectedItem changes here. The clicked item's IsActive is not set and the
            // previous item's is not cleared, unlike WPF-UI, whose navigation activates the new
            // item and deactivates the old one.
            SelectedItem = item;
            SelectionChanged?.Invoke(this, new RoutedEventArgs());
        }
    }
}
