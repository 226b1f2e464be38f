/*
 * Draws the minimize glyph as one horizontal line, inset by the margin ratio on both sides and
 * placed one line width above centre.
 */
using System.Drawing;
using System.Windows.Controls;
using System.Windows.Forms;
using static 界面库.控件;


namespace 界面库
{
	class MinimizeButton : 窗口控制按钮
	{
		public override void 本控件最后绘图(Graphics 绘图器, Rectangle rect)
		{
			float paddingX = rect.Left +  rect.Width * 边距比;
			float paddingY = rect.Top + rect.Height /2 - 线条宽度;
			float width = rect.Right - rect.Width * 边距比;

			using (Pen p = new Pen(字体颜色, 线条宽度))
			{
				绘图器.DrawLine(p, paddingX, paddingY, width, paddingY);	
			}
		}
	}
}
