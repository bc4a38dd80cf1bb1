// Stand-in for the WPF-UI package: maps the library's XAML namespace to the
// stand-in's control namespace.
using System.Windows.Markup;

[assembly: XmlnsDefinition("http://schemas.lepo.co/wpfui/2022/xaml", "Wpf.Ui.Controls")]
