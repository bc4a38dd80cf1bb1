// Stand-in for the WPF-UI package (not served here): the place a Snackbar shows itself in (the
// snackbar becomes its Content while it is shown).
using System.Windows.Controls;

namespace Wpf.Ui.Controls
{
    public class SnackbarPresenter : ContentPresenter
    {
    }
}
