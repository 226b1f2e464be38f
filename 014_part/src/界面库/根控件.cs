/*
 * Connects a root 控件 to a 自绘窗口: drawing uses the window's g, refresh requests invalidate that
 * rectangle on the window, and size and scale come from 缺省的大小 and 默认缩放.
 */
using System.Drawing;

namespace 界面库
{
    public class 根控件 : 控件
    {
        private 自绘窗口 窗口;
        public 根控件(自绘窗口 自绘窗口)
        {
            this.窗口 = 自绘窗口;
        }

        public override float 缩放 => 默认缩放;

        public override Graphics CreateGraphics()
        {
            return this.窗口.g;
        }

        public override void 刷新显示区(Rectangle rc)
        {
            this.窗口.Invalidate(rc);
        }

        public override int Get宽度()
        {
            return this.缺省的大小.Width;
        }

        public override int Get高度()
        {
            return this.缺省的大小.Height;
        }

       
    }
}
