/*
 * Base for title-bar buttons: a 20x20 right-arranged cell whose automatic width and height both
 * equal the scaled font's line height.
 */
using System.Drawing;
using System.Windows.Controls;
using System.Windows.Forms;
using static 界面库.控件;

namespace 界面库
{
	public class 窗口控制按钮 : 文本框
	{
		public 窗口控制按钮()
		{
			缺省区 = new Rectangle(0, 0, 20, 20);
			布局方式 = 区域布局方式.右排列;
		}
		public int 线条宽度 = 1;
		public Padding Padding = new Padding(4);
		public const float 边距比 = 0.2f;


		public override int 计算自动宽度()
		{
			return 字体.Height;
		}
		public override int 计算自动高度()
		{
			return 字体.Height;
		}
	}
}
