// Stand-in for the WPF-UI package: the place a ContentDialog shows itself in
// (the dialog becomes its Content while it is open).
using System.Windows.Controls;

namespace Wpf.Ui.Controls
{
    public class ContentDialogHost : ContentControl
    {
    }
}
