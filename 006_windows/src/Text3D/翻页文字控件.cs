using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace Text3D
{
	/// <summary>
	/// 翻页的那一片：显示 CustomTextControl 的上半或下半部分，按 RotationAngle（度）绕中线翻转。
	/// </summary>
	public class 翻页文字控件 : Border
	{
		private readonly ScaleTransform 翻转 = new ScaleTransform();
		private bool 上半部分 = true;
		private double 角度;

		public 翻页文字控件()
		{
			Child = TextBlock;
			RenderTransform = 翻转;
			RenderTransformOrigin = new Point(0.5, 0.5);
			SizeChanged += (s, e) => 更新();
		}

		/// <summary>显示的文字控件。</summary>
		public CustomTextControl TextBlock { get; } = new CustomTextControl();

		public string Text
		{
			get { return TextBlock.Text; }
			set { TextBlock.Text = value; }
		}

		/// <summary>为真时显示上半部分，否则显示下半部分。</summary>
		public bool 显示上半部分
		{
			get { return 上半部分; }
			set { 上半部分 = value; 更新(); }
		}

		/// <summary>翻转角度（度）；0 为平放，±90 为侧立看不见。</summary>
		public double RotationAngle
		{
			get { return 角度; }
			set { 角度 = value; 更新(); }
		}

		private void 更新()
		{
			// Seen edge-on the leaf shrinks toward the middle line, by the cosine of the angle.
			翻转.ScaleY = Math.Abs(Math.Cos(角度 * Math.PI / 180));
			double 缝隙 = CustomTextControl.缝隙比 * ActualHeight, 半高 = ActualHeight / 2 - 缝隙;
			Clip = new RectangleGeometry(上半部分 ? new Rect(0, 0, ActualWidth, 半高) : new Rect(0, ActualHeight / 2 + 缝隙, ActualWidth, 半高));
		}
	}
}
