// Stand-in for the WPF-UI package (not served here).
namespace Wpf.Ui.Appearance
{
    /// <summary>Light or dark application theme.</summary>
    public enum ApplicationTheme
    {
        Dark,
        Light
    }
}
