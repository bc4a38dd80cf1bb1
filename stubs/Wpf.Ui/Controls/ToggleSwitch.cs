// Stand-in for the WPF-UI package: an on/off switch, here WPF's ToggleButton.
using System.Windows;
using System.Windows.Controls.Primitives;

namespace Wpf.Ui.Controls
{
    public class ToggleSwitch : ToggleButton
    {
        static ToggleSwitch()
        {
            HorizontalAlignmentProperty.OverrideMetadata(typeof(ToggleSwitch), new FrameworkPropertyMetadata(HorizontalAlignment.Left));
        }
    }
}
