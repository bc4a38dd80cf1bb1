// Stand-in for the WPF-UI package: a plain WPF Window that takes the theme's
// background and text brushes. The system title bar stays; ExtendsContentIntoTitleBar is only kept.
using System.Windows;

namespace Wpf.Ui.Controls
{
    public class FluentWindow : Window
    {
        public FluentWindow()
        {
            SetResourceReference(BackgroundProperty, "ApplicationBackgroundBrush");
            SetResourceReference(ForegroundProperty, "TextFillColorPrimaryBrush");
        }

        public bool ExtendsContentIntoTitleBar { get; set; }
    }
}
