/*
 * Captures the primary screen into a new Bitmap of its full bounds by copying from screen origin
 * (0,0) to bitmap origin. The caller receives the Bitmap and is responsible for disposing it.
 */
using System.Drawing;
using System.Windows.Forms;

namespace 界面库
{
    class 图像
    {

        /// <summary>
        /// 复制主屏幕的内容，生成图像
        /// </summary>
        public static Bitmap 截图屏幕()
        {
            Bitmap pImage = new Bitmap(System.Windows.Forms.Screen.PrimaryScreen.Bounds.Width, System.Windows.Forms.Screen.PrimaryScreen.Bounds.Height);
            using (Graphics g = Graphics.FromImage(pImage))
            {
                g.CopyFromScreen(
                    new Point(0, 0),
                    new Point(0, 0),
                    System.Windows.Forms.Screen.PrimaryScreen.Bounds.Size);
            }
            return pImage;
        }
    }
}
