using System.Drawing;
using System.Windows.Forms;


namespace 界面库
{
	class 置顶按钮 : 窗口控制按钮
	{
		public override void 本控件最后绘图(Graphics 绘图器, Rectangle rect)
		{
			// The pen is created, but nothing is drawn with it.
			using (Pen p = new Pen(字体颜色, 线条宽度))
			{
			}
		}
	}
}
