// Stand-in for the WPF-UI package: an expandable card, here WPF's Expander.
using System.Windows.Controls;

namespace Wpf.Ui.Controls
{
    public class CardExpander : Expander
    {
    }
}
