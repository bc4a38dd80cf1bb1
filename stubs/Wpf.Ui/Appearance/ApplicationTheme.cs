// Stand-in for the WPF-UI package.
namespace Wpf.Ui.Appearance
{
    /// <summary>Light or dark application theme.</summary>
    public enum ApplicationTheme
    {
        Dark,
        Light
    }
}
