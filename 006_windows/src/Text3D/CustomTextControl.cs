/*
 * A rounded Border that shows one centered TextBlock: the constructor sets a dark opaque
 * background, 14-unit side padding, font, size 78 and slightly translucent white text, and Text
 * reads and writes the inner TextBlock directly; 设置配色 later swaps all three brushes.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace Text3D
{
	/// <summary>
	/// WPF文本显示控件
	/// </summary>
	public class CustomTextControl : System.Windows.Controls.Border
	{
		/// <summary>
		/// 文本块
		/// </summary>
		private TextBlock textBlock = new();
		/// <summary>
		/// 缝隙比
		/// </summary>
		public const double 缝隙比 = 0.005;

		/// <summary>
		/// 构造函数
		/// </summary>
		public CustomTextControl()
		{
			CornerRadius = new CornerRadius(8);
			Padding = new Thickness(14, 0, 14, 0);
			Background = new SolidColorBrush(Color.FromArgb(255, 51, 51, 51));
			textBlock.Name = "TextBlock";
			// Writes straight to the TextBlock field, so setting Text before Child is assigned
			// works.
			Text = "33";
			textBlock.FontFamily = windows.WPF.资源.HelveticaLTStd_BoldCondFont;
			textBlock.FontSize = 78;
			textBlock.Foreground = new SolidColorBrush(Color.FromArgb(225, 255, 255, 255));

			textBlock.Margin = new Thickness(0);
			textBlock.Padding = new Thickness(0);
			textBlock.HorizontalAlignment = HorizontalAlignment.Center;
			textBlock.VerticalAlignment = VerticalAlignment.Center;
			TextOptions.SetTextFormattingMode(textBlock, TextFormattingMode.Ideal);

			Child = textBlock;

		}
		/// <summary>
		/// 显示文本
		/// </summary>
		[System.Windows.Localizability(System.Windows.LocalizationCategory.Text)]
		public string Text
		{
			get { return textBlock.Text; }
			set { textBlock.Text = value; }
		}
		/// <summary>
		/// 设置配色
		/// </summary>
		/// <param name="文字"></param>
		/// <param name="底色"></param>
		/// <param name="边框"></param>
		internal void 设置配色(System.Windows.Media.Brush 文字, System.Windows.Media.Brush 底色, System.Windows.Media.Brush 边框)
		{
			textBlock.Foreground = 文字;
			Background = 底色;
			BorderBrush = 边框;
			// The constructor leaves BorderThickness at its default, so the border brush only
			// shows once this method has run.
			BorderThickness = new Thickness(0.5);
		}
	}
}
