// Stand-in for the WPF-UI package: swaps the stand-in theme dictionary
// (Themes/Light.xaml or Themes/Dark.xaml of this assembly) in the application's resources.
using System.Windows;
using Wpf.Ui.Controls;

namespace Wpf.Ui.Appearance
{
    public static class ApplicationThemeManager
    {
        private const string ThemeFolder = "/Wpf.Ui;component/Themes/";

        /// <summary>Puts the theme's dictionary in place of the current one (or adds it first).
        /// The stand-in draws no backdrop and keeps the accent as it is.</summary>
        public static void Apply(ApplicationTheme theme, WindowBackdropType backgroundEffect, bool updateAccent)
        {
            var merged = Application.Current?.Resources.MergedDictionaries;
            if (merged == null) return;
            var uri = new Uri("pack://application:,,," + ThemeFolder + (theme == ApplicationTheme.Dark ? "Dark.xaml" : "Light.xaml"), UriKind.Absolute);
            var dict = new ResourceDictionary { Source = uri };
            int idx = IndexOfTheme(merged);
            if (idx >= 0) { merged.RemoveAt(idx); merged.Insert(idx, dict); }
            else merged.Insert(0, dict);
        }

        /// <summary>The theme whose dictionary is in the application's resources (Light if none).</summary>
        public static ApplicationTheme GetAppTheme()
        {
            var merged = Application.Current?.Resources.MergedDictionaries;
            int idx = merged == null ? -1 : IndexOfTheme(merged);
            return idx >= 0 && merged[idx].Source.OriginalString.EndsWith("Dark.xaml", StringComparison.OrdinalIgnoreCase)
                ? ApplicationTheme.Dark : ApplicationTheme.Light;
        }

        private static int IndexOfTheme(System.Collections.ObjectModel.Collection<ResourceDictionary> merged)
        {
            for (int i = 0; i < merged.Count; i++)
                if (merged[i].Source != null && merged[i].Source.OriginalString.Contains(ThemeFolder, StringComparison.OrdinalIgnoreCase))
                    return i;
            return -1;
        }
    }
}
