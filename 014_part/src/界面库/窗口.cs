using System;
using System.Windows.Forms;

namespace 界面库
{
    /// <summary>
    /// 带标题栏按钮（最大化、最小化、置顶）的自绘窗口，鼠标单击交给根控件分发。
    /// </summary>
    public class 窗口 : 自绘窗口
    {
        internal MaximizeButton 最大化按钮 = new MaximizeButton();
        internal MinimizeButton 最小化按钮 = new MinimizeButton();
        internal 置顶按钮 置顶 = new 置顶按钮();

        public 窗口() : base()
        {
            // Any state other than Maximized, including Minimized, switches to Maximized. Only
            // Maximized goes back to Normal.
            最大化按钮.点击 += (s, e) => WindowState = WindowState == FormWindowState.Maximized ? FormWindowState.Normal : FormWindowState.Maximized;
            最小化按钮.点击 += (s, e) => WindowState = FormWindowState.Minimized;
            置顶.点击 += (s, e) => TopMost = !TopMost;
            // This keeps the maximize button's icon in step with WindowState, even when the state
            // changes by means other than the button.
            Resize += (s, e) =>
            {
                最大化按钮.IsMaximized = WindowState == FormWindowState.Maximized;
                最大化按钮.Invalidate();
            };
            // 右排列：先加入的在最右边。
            标题栏.添加控件(最大化按钮);
            标题栏.添加控件(最小化按钮);
            标题栏.添加控件(置顶);
        }

        protected override void OnMouseClick(MouseEventArgs e)
        {
            // 根控件的子控件区域相对于根控件的缺省区。
            var 区 = root控件.缺省区;
            root控件.鼠标单击(new MouseEventArgs(e.Button, e.Clicks, e.X - 区.X, e.Y - 区.Y, e.Delta), 区);
            base.OnMouseClick(e);
        }
    }
}
