/*
 * Borderless form that hosts a 根控件 tree and paints it itself. The constructor sets the root's
 * scale from the screen DPI and its font, then adds a top-docked title bar that follows the form's
 * Text. Size changes feed the inset client rectangle into the root's 缺省区, painting draws the root
 * into that rectangle, and the mouse wheel changes the root scale.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace 界面库
{
    public class 自绘窗口 : 去标题栏窗口类
    {
        public 根控件 root控件;
        public Graphics g;
        public 文本框 标题栏;

        protected override void Dispose(bool disposing)
        {
            g?.Dispose();
            g = null;
            base.Dispose(disposing);
        }
        public 自绘窗口() : base()
        {
            root控件 = new 根控件(this) { 边框颜色 = Color.Green };
            g = this.CreateGraphics();
            // 96 DPI gives a scale of 1; 144 DPI gives 1.5.
            root控件.缩放 = g.DpiX / 96;
            //根本属性
            this.AutoScaleMode = AutoScaleMode.None;
            this.Padding = new Padding(0);
            //设置字体


            root控件.字体 = new Font(Control.DefaultFont.FontFamily, 25f / root控件.缩放);
            标题栏 = new 文本框
            {
                文本 = this.Text,
                边框颜色 = Color.Black,
                高度自动 = true,
                布局方式 = 控件.区域布局方式.上停靠,
                缺省区 = new Rectangle(0, 0, 100, 25)
            };
            // Keeps the title bar text in step with the form's Text; 设置文本 also invalidates layout
            // and repaints.
            this.TextChanged += (s, e) => 标题栏.设置文本(this.Text);
            标题栏.背景色 = Color.FromArgb(200, 196, 184);
            root控件.添加控件(标题栏);

            设置自绘窗口样式();
        }


        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);
        }
        protected override void OnSizeChanged(EventArgs e)
        {
            var rect = this.ClientRectangle;
            // Insets by 1 at top and left and by 3 overall, so an 800x600 client area becomes
            // (1,1,797,597).
            rect.X++; rect.Y++; rect.Width -= 3; rect.Height -= 3;
            root控件.缺省区 = rect;

            base.OnSizeChanged(e);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            // The root is drawn into its 缺省区, the inset rectangle set in OnSizeChanged.
            var g = e.Graphics;

            //绘制根容器
            root控件.绘图(g, root控件.缺省区);

            base.OnPaint(e);
        }

        protected override void OnMouseWheel(MouseEventArgs e)
        {
            //滚轮改变字体大小
            root控件.缩放 += e.Delta / 3000.0f;
            // One wheel notch of 120 changes the scale by 0.04; once it falls to 0.3 or below it
            // is reset to 0.35.
            if (root控件.缩放 <= 0.3f) root控件.缩放 = 0.35f;
            Invalidate();
            base.OnMouseWheel(e);
        }
    }
}
