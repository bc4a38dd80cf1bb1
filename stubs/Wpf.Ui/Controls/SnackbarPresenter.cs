// Stand-in for the WPF-UI package: the place a Snackbar shows itself in (the
// snackbar becomes its Content while it is shown; later ones wait in turn).
using System.Collections.Generic;
using System.Windows.Controls;

namespace Wpf.Ui.Controls
{
    public class SnackbarPresenter : ContentPresenter
    {
        internal Queue<Snackbar> Waiting { get; } = new Queue<Snackbar>();
    }
}
