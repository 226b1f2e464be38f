/*
 * Icon control that draws its image in one of four modes, with fit as the default. Its automatic
 * width returns its height, and the constructor turns on 宽度自动, so the icon lays out as a square
 * cell as tall as its height.
 */
using System;
using System.Drawing;


namespace 界面库
{
    public class 图标 : 控件
    {

        public enum 显示方式 { 适应, 拉伸, 填充, 居中 }
        public 显示方式 当前显示方式 { get; set; } = 显示方式.适应;

        public System.Drawing.Image 图像 { get; set; }
        public 图标(System.Drawing.Bitmap 图)
        {
            this.图像 = 图;
            宽度自动 = true;
        }
        /// <summary>
        /// For left, right or fill layouts Get高度 reads the laid-out area, so the width then follows
        /// the height the parent gave.
        /// </summary>
        public override int 计算自动宽度()
        {
            return Get高度();
        }

        public override void 本控件最后绘图(System.Drawing.Graphics 绘图器, System.Drawing.Rectangle rect)
        {
            if (图像 == null) return;
            switch (当前显示方式)
            {
                case 显示方式.拉伸:
                    // 直接绘制到整个矩形区域
                    绘图器.DrawImage(图像, rect);
                    break;

                case 显示方式.填充:
                    // 保持宽高比，填满整个矩形（可能会裁剪）
                    float fillScale = Math.Max((float)rect.Width / 图像.Width,
                                             (float)rect.Height / 图像.Height);
                    // Max takes the larger ratio so both sides cover the rect: a 200x100 image in
                    // 50x50 scales by 0.5 to 100x50 at x offset -25, spilling past the left and
                    // right edges.
                    int fillWidth = (int)(图像.Width * fillScale);
                    int fillHeight = (int)(图像.Height * fillScale);

                    Rectangle fillRect = new Rectangle(
                        rect.X + (rect.Width - fillWidth) / 2,
                        rect.Y + (rect.Height - fillHeight) / 2,
                        fillWidth,
                        fillHeight);

                    绘图器.DrawImage(图像, fillRect);
                    break;

                case 显示方式.适应:
                    // 保持宽高比，完整显示在矩形内
                    float fitScale = Math.Min((float)rect.Width / 图像.Width,
                                            (float)rect.Height / 图像.Height);
                    // Min keeps the whole image inside; the same 200x100 image in 50x50 becomes
                    // 50x25, centred 12 pixels down.
                    int fitWidth = (int)(图像.Width * fitScale);
                    int fitHeight = (int)(图像.Height * fitScale);

                    Rectangle fitRect = new Rectangle(
                        rect.X + (rect.Width - fitWidth) / 2,
                        rect.Y + (rect.Height - fitHeight) / 2,
                        fitWidth,
                        fitHeight);

                    绘图器.DrawImage(图像, fitRect);
                    break;

                case 显示方式.居中:
                    // 仅居中显示，不缩放
                    Rectangle centerRect = new Rectangle(
                        rect.X + (rect.Width - 图像.Width) / 2,
                        rect.Y + (rect.Height - 图像.Height) / 2,
                        图像.Width,
                        图像.Height);

                    // The image keeps its pixel size, so one larger than rect gets negative
                    // offsets and reaches past both edges.
                    绘图器.DrawImage(图像, centerRect);
                    break;
            }
        }
    }
}
