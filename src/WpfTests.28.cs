/*
 * Helpers for a WPF self-inspection class: rounding to whole pixels, naming an element by its Name
 * or else its type name, matching gripper types by class name, and listing loaded assemblies as
 * text ordered by type count.
 */
using System;
using System.Linq;
using System.Text.Json;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Data;
using System.Printing;
using System.Windows.Threading;
using Keyboard = System.Windows.Input.Keyboard;
using Key = System.Windows.Input.Key;
using System.Text;
using ThemeService = Wpf.Ui.Appearance.ApplicationThemeManager;
using Wpf.Ui.Controls;
using Image = System.Windows.Controls.Image;
using MouseButtonEventArgs = System.Windows.Input.MouseButtonEventArgs;
using MouseButtonState = System.Windows.Input.MouseButtonState;
using CheckBox = System.Windows.Controls.CheckBox;
using OpenFileDialog = Microsoft.Win32.OpenFileDialog;
using PrintDialog = System.Windows.Controls.PrintDialog;
using Color = System.Windows.Media.Color;
using Button = System.Windows.Controls.Button;
namespace BatchPrintCN
{
    /// <summary>枚举 WPF 窗口的所有可视控件 + 操作指引, 输出纯文本 (界面自省, 回归测试用)。</summary>
    public static partial class WpfTests
    {
        /// <summary>
        /// Math.Round defaults to banker's rounding, so 2.5 gives 2 and 3.5 gives 4.
        /// </summary>
        static int px(double v) => (int)Math.Round(v);

        /// <summary>
        /// An unnamed Button yields "Button".
        /// </summary>
        static string DepName(DependencyObject o)
            => o is FrameworkElement fe && fe.Name.Length > 0 ? fe.Name : o.GetType().Name;

        /// <summary>
        /// Only the simple type name is compared, so namespace is ignored.
        /// </summary>
        static bool DraggableGripper(DependencyObject d)
            => d.GetType().Name is "Thumb" or "DataGridColumnHeaderHook" or "DataGridRowHeadersPresenter";


        public static string DumpAssemblyList()
        {
            var sb = new System.Text.StringBuilder();
            foreach (var a in AppDomain.CurrentDomain.GetAssemblies()
                .OrderByDescending(a => { try { return a.GetTypes().Length; } catch { return 0; } }))
            {
                // Split(',')[0] keeps just the simple name from the full display name.
                try { sb.AppendLine((a.FullName ?? "").Split(',')[0] + " types=" + a.GetTypes().Length); }
                catch { sb.AppendLine((a.FullName ?? "").Split(',')[0] + " types=?"); }
            }
            return sb.ToString();
        }
    }
}
