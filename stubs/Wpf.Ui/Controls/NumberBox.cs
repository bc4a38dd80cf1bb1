// Stand-in for the WPF-UI package: a TextBox whose Value is its text read as a
// number (null when the text is not one).
using System.Globalization;
using System.Windows.Controls;

namespace Wpf.Ui.Controls
{
    public class NumberBox : TextBox
    {
        public double? Value
        {
            get => double.TryParse(Text, NumberStyles.Float, CultureInfo.CurrentCulture, out double v) ? v : null;
            set => Text = value?.ToString(CultureInfo.CurrentCulture) ?? "";
        }
    }
}
