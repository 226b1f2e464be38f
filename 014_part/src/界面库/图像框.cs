/*
 * Draws a bitmap scaled uniformly to fit inside the rectangle and centred there; nothing is drawn
 * while 图像 is null.
 */
using System;
using System.Drawing;
using System.Linq;


namespace 界面库
{
    public class 图像框 : 控件
    {
        public System.Drawing.Image 图像 { get; set; }
        public 图像框(System.Drawing.Bitmap 图)
        {
            this.图像 = 图;
        }

        public override void 本控件最后绘图(System.Drawing.Graphics 绘图器, System.Drawing.Rectangle rect)
        {
            if (图像 == null) return;
            // 计算保持比例的缩放比例
            float scale = Math.Min((float)rect.Width / 图像.Width, (float)rect.Height / 图像.Height);
            // A 200x100 image in a 50x50 rect scales by min(0.25, 0.5) = 0.25 to 50x25, drawn 12
            // pixels down.
            int newWidth = (int)(图像.Width * scale);
            int newHeight = (int)(图像.Height * scale);

            // 计算居中位置
            Rectangle destRect = new Rectangle(
                rect.X + (rect.Width - newWidth) / 2,
                rect.Y + (rect.Height - newHeight) / 2,
                newWidth,
                newHeight);

            // 在矩形区域内绘制图片
            绘图器.DrawImage(图像, destRect);
        }
    }
}
