/*
 * Builds a small modal window in code with a prompt, a single-line text box and OK/Cancel buttons,
 * coloured from the application's theme resources when they exist. Ask sets the owner, shows the
 * window modally and returns the typed text on OK, or null on any other close.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Application = System.Windows.Application;
using Brush = System.Windows.Media.Brush;
using Brushes = System.Windows.Media.Brushes;
using Button = System.Windows.Controls.Button;
using HorizontalAlignment = System.Windows.HorizontalAlignment;
using Orientation = System.Windows.Controls.Orientation;
using TextBox = System.Windows.Controls.TextBox;

namespace BatchPrintCN
{
	/// <summary>
	/// 轻量单行输入对话框（替代 VB InputBox，固定角落弹窗那种观感不能接受）。
	/// 用法：string v = InputDialog.Ask(owner, "标题", "提示文字", "默认值")，返回 null 表示取消。
	/// </summary>
	public class InputDialog : Window
	{
		private readonly TextBox _box;

		public InputDialog(string title, string prompt, string defaultValue = "")
		{
			// 窗口外壳走主题底色（下拉菜单/弹窗要跟随暗色，别残留白底）
			var appRes = Application.Current;
			// Missing theme brushes fall back to black text on a white background.
			var textBrush = (Brush?)appRes.TryFindResource("TextPrimaryBrush") ?? Brushes.Black;
			var bgBrush = (Brush?)appRes.TryFindResource("WindowBgBrush") ?? Brushes.White;

			Title = title;
			Width = 420;
			Height = 180;
			WindowStartupLocation = WindowStartupLocation.CenterOwner;
			ResizeMode = ResizeMode.NoResize;
			ShowInTaskbar = false;
			Background = bgBrush;

			var grid = new Grid { Margin = new Thickness(16) };
			grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
			grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
			grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

			var prompt_block = new TextBlock { Text = prompt, Foreground = textBrush, Margin = new Thickness(0, 0, 0, 10) };

			_box = new TextBox { Text = defaultValue, Margin = new Thickness(0, 0, 0, 14) };

			var btnStack = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right };
			// IsDefault and IsCancel bind Enter to OK and Esc to Cancel; the Click handlers set
			// DialogResult, which closes the modal window.
			var ok = new Button { Content = "确定", Width = 84, Height = 30, Margin = new Thickness(0, 0, 8, 0), IsDefault = true };
			var cancel = new Button { Content = "取消", Width = 84, Height = 30, IsCancel = true };
			// A missing style resource gives null, which leaves the button with its default look.
			ok.Style = (Style?)appRes.TryFindResource("BtnPrimary");
			cancel.Style = (Style?)appRes.TryFindResource("BtnOutline");
			ok.Click += (_, _) => DialogResult = true;
			cancel.Click += (_, _) => DialogResult = false;
			btnStack.Children.Add(ok);
			btnStack.Children.Add(cancel);

			grid.Children.Add(prompt_block);
			Grid.SetRow(grid.Children[grid.Children.Count - 1], 0);
			grid.Children.Add(_box);
			Grid.SetRow(_box, 1);
			// Row is an attached property, so setting it before the panel is added to the grid is
			// fine.
			Grid.SetRow(btnStack, 2);
			grid.Children.Add(btnStack);

			Content = grid;

			// Focus and select-all run after loading so that typing replaces the default text
			// straight away.
			Loaded += (_, _) =>
			{
				_box.Focus();
				_box.SelectAll();
			};
		}

		public string Text => _box.Text;

		/// <summary>弹出对话框，返回输入文本；用户取消则返回 null。</summary>
		public static string? Ask(Window owner, string title, string prompt, string defaultValue = "")
		{
			var dlg = new InputDialog(title, prompt, defaultValue) { Owner = owner };
			// Closing by the title bar leaves DialogResult unset, so ShowDialog is not true and
			// null is returned, just as for Cancel.
			return dlg.ShowDialog() == true ? dlg.Text : null;
		}
	}
}
