/*
 * Draws the maximize glyph of a title-bar button in the text colour: one inset square, or two
 * offset squares while IsMaximized is set. Invalidate asks the parent to repaint the button's
 * laid-out area.
 */
using System.Drawing;
using System.Windows.Controls;
using System.Windows.Forms;
using static 界面库.控件;

namespace 界面库
{
	class MaximizeButton : 窗口控制按钮
	{

		public bool IsMaximized { get; set; }



		public override void 本控件最后绘图(Graphics 绘图器, Rectangle rect)
		{
			// Each side is inset by the margin ratio plus the line width: a 20x20 rect at the
			// origin gives origin (5,5) and a 10x10 square.
			float paddingX = rect.X + rect.Width * 边距比+ 线条宽度;
			float paddingY = rect.Y + rect.Height * 边距比+ 线条宽度;
			float width = rect.Width - (线条宽度 + rect.Width * 边距比) * 2;
			float height = rect.Height - (线条宽度 + rect.Height * 边距比) * 2;

			using (Pen p = new Pen(字体颜色, 线条宽度))
			{
				if (IsMaximized)
				{
					// 最大化状态：显示两个重叠窗口
					// 计算切角大小
					float cornerSize = width * 0.3f;
					// A width of 10 gives an offset of 3, and both squares shrink to 7x7; the
					// offset never drops below 2.
					if (cornerSize < 2f) cornerSize = 2f;

					// 调整窗口大小为切角减少
					width -= cornerSize;
					height -= cornerSize;
					// 绘制后面的窗口（完整矩形）
					绘图器.DrawRectangle(p, paddingX, paddingY + cornerSize, width, height);

					// 绘制前面的窗口（切角矩形）
					绘图器.DrawRectangle(p, paddingX + cornerSize, paddingY, width, height);
					using (Pen p1 = new Pen(背景色, 线条宽度))
					{
						绘图器.DrawRectangle(p1, paddingX + cornerSize, paddingY + cornerSize + 线条宽度, width - cornerSize - 线条宽度, height - cornerSize - 线条宽度);
					}
				}
				else
				{
					绘图器.DrawRectangle(p, paddingX, paddingY, width, height);
				}
			}
		}

		

		internal void Invalidate()
		{
			刷新显示区();
		}
	}
}
