// Stand-in for the WPF-UI package (not served here): the place a ContentDialog shows itself in
// (the dialog becomes its Content while it is open).
using System.Windows.Controls;

namespace Wpf.Ui.Controls
{
    public class ContentDialogHost : ContentControl
    {
    }
}
