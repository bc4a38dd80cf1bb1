// Stand-in for the WPF-UI package: the enum values this program uses.
namespace Wpf.Ui.Controls
{
    public enum WindowBackdropType
    {
        None
    }

    public enum ControlAppearance
    {
        Info,
        Success,
        Danger
    }

    public enum SymbolRegular
    {
        CheckmarkCircle20,
        ErrorCircle20,
        Info20
    }

    public enum ContentDialogResult
    {
        None,
        Primary
    }

    public enum NavigationViewBackButtonVisible
    {
        Collapsed
    }

    /// <summary>Event handler with a typed sender.</summary>
    public delegate void TypedEventHandler<in TSender, in TArgs>(TSender sender, TArgs args);
}
