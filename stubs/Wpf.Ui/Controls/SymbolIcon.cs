// Stand-in for the WPF-UI package: shows a plain Unicode sign for its Symbol
// instead of the library's icon font.
using System.Windows;
using System.Windows.Controls;

namespace Wpf.Ui.Controls
{
    public class SymbolIcon : TextBlock
    {
        public static readonly DependencyProperty SymbolProperty =
            DependencyProperty.Register(nameof(Symbol), typeof(SymbolRegular), typeof(SymbolIcon),
                new PropertyMetadata(SymbolRegular.Info20, (d, e) => ((SymbolIcon)d).Text = Glyph((SymbolRegular)e.NewValue)));

        public SymbolIcon()
        {
            Text = Glyph(Symbol);
            VerticalAlignment = VerticalAlignment.Center;
        }

        public SymbolRegular Symbol
        {
            get => (SymbolRegular)GetValue(SymbolProperty);
            set => SetValue(SymbolProperty, value);
        }

        /// <summary>
        /// Unlike WPF-UI's per-symbol icon-font glyphs, any unlisted symbol here shows the same
        /// info sign.
        /// </summary>
        private static string Glyph(SymbolRegular s) => s switch
        {
            SymbolRegular.CheckmarkCircle20 => "\u2714",
            SymbolRegular.ErrorCircle20 => "\u2716",
            _ => "\u2139"
        };
    }
}
