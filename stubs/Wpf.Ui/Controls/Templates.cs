// Stand-in for the WPF-UI package: small helpers that build the stand-in
// controls' templates in code.
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;

namespace Wpf.Ui.Controls
{
    internal static class Templates
    {
        internal static ControlTemplate Of(Type target, FrameworkElementFactory root)
        {
            var t = new ControlTemplate(target) { VisualTree = root };
            t.Seal();
            return t;
        }

        internal static FrameworkElementFactory Element(Type type, params FrameworkElementFactory[] children)
        {
            var f = new FrameworkElementFactory(type);
            foreach (var c in children) f.AppendChild(c);
            return f;
        }

        /// <summary>Binds a property of a template part to a property of the templated control.</summary>
        internal static FrameworkElementFactory Bind(this FrameworkElementFactory f, DependencyProperty target, DependencyProperty source)
        {
            f.SetBinding(target, new Binding { Path = new PropertyPath(source), RelativeSource = RelativeSource.TemplatedParent });
            return f;
        }

        internal static FrameworkElementFactory Set(this FrameworkElementFactory f, DependencyProperty target, object value)
        {
            f.SetValue(target, value);
            return f;
        }

        /// <summary>A ContentPresenter showing the given property of the templated control.</summary>
        internal static FrameworkElementFactory Presenter(DependencyProperty source)
            => Element(typeof(ContentPresenter)).Bind(ContentPresenter.ContentProperty, source);
    }
}
