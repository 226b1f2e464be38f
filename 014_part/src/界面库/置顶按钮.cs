using System.Drawing;
using System.Windows.Forms;


namespace 界面库
{
	class 置顶按钮 : 窗口控制按钮
	{
		public override void 本控件最后绘图(Graphics 绘图器, Rectangle rect)
		{
			// A pin: a cap, a base line across it and the needle below.
			float 左 = rect.X + rect.Width * 边距比, 右 = rect.Right - rect.Width * 边距比;
			float 顶 = rect.Y + rect.Height * 边距比, 底 = rect.Bottom - rect.Height * 边距比;
			float 宽 = 右 - 左, 帽底 = 顶 + (底 - 顶) * 0.5f;
			using (Pen p = new Pen(字体颜色, 线条宽度))
			{
				绘图器.DrawRectangle(p, 左 + 宽 / 4, 顶, 宽 / 2, 帽底 - 顶);
				绘图器.DrawLine(p, 左, 帽底, 右, 帽底);
				绘图器.DrawLine(p, 左 + 宽 / 2, 帽底, 左 + 宽 / 2, 底);
			}
		}
	}
}
