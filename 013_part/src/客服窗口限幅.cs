/*
 * Centres a support window on the primary screen's working area at up to 540 by 700 pixels, with a
 * minimum size of up to 360 by 420, and shrinks both to fit smaller areas.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace 浏览器组件
{
    internal static class 客服窗口限幅
    {
        internal static Rectangle 读取工作区()
        {
            try
            {
                if (Screen.PrimaryScreen != null) return Screen.PrimaryScreen.WorkingArea;
            }
            catch { }
            // Used when no primary screen can be read: a 540 by 700 area at the origin.
            return new Rectangle(0, 0, 540, 700);
        }

        internal static 客服外边界 计算(Rectangle 工作区)
        {
            int 工作宽 = Math.Max(0, 工作区.Width);
            int 工作高 = Math.Max(0, 工作区.Height);
            // An empty work area falls back to the default size at its origin. Otherwise, for
            // example, a 1920 by 1040 area at (0,0) gives X = 690 and Y = 170.
            if (工作宽 < 1 || 工作高 < 1)
            {
                return new 客服外边界 { X = 工作区.X, Y = 工作区.Y, 宽 = 540, 高 = 700,
                    最小宽 = 360, 最小高 = 420 };
            }
            int 宽 = Math.Min(540, 工作宽);
            int 高 = Math.Min(700, 工作高);
            return new 客服外边界
            {
                X = 工作区.X + (工作宽 - 宽) / 2,
                Y = 工作区.Y + (工作高 - 高) / 2,
                宽 = 宽,
                高 = 高,
                最小宽 = Math.Min(360, 宽),
                最小高 = Math.Min(420, 高)
            };
        }

        internal static void 应用到(Form 窗, Rectangle 工作区)
        {
            if (窗 == null || 窗.IsDisposed) return;
            客服外边界 边界 = 计算(工作区);
            // 二次应用必须把最大值归零，否则新工作区的最小值会被旧上限截成 0 × 0。
            窗.MaximumSize = Size.Empty;
            窗.StartPosition = FormStartPosition.Manual;
            窗.MinimumSize = new Size(边界.最小宽, 边界.最小高);
            窗.Bounds = new Rectangle(边界.X, 边界.Y, 边界.宽, 边界.高);
        }
    }
}
