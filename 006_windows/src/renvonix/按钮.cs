using System.Drawing;
using System.Windows.Forms;

namespace renvonix
{
    /// <summary>
    /// 跟随主题字体的按钮：字体大小缩放度为 0 时使用主题字号。
    /// </summary>
    public class 按钮 : Button
    {
        private float 缩放度;
        private FontStyle 样式;

        public 按钮()
        {
            // Runs in the constructor, so a new button takes the theme font at its own size before
            // either property is set.
            更新字体();
        }

        public float 字体大小缩放度
        {
            get => 缩放度;
            set { 缩放度 = value; 更新字体(); }
        }

        public FontStyle 字体样式
        {
            get => 样式;
            set { 样式 = value; 更新字体(); }
        }

        private void 更新字体()
        {
            Font 基准 = 主题.字体 ?? Font;
            // A scale of 0 means 1; a scale of 2 turns a 9 pt theme font into 18 pt. Each change
            // replaces Font with a new instance.
            Font = new Font(基准.FontFamily, 基准.Size * (缩放度 == 0 ? 1 : 缩放度), 样式);
        }
    }

    /// <summary>
    /// HSL 颜色，亮度取值 0..1。
    /// </summary>
    public class HSLColor
    {
        private readonly double 色相;
        private readonly double 饱和度;
        private double 亮度;

        public HSLColor(Color 颜色)
        {
            // GetHue gives degrees 0..360. It is scaled to 0..1 so 分量 can shift it by thirds.
            色相 = 颜色.GetHue() / 360.0;
            饱和度 = 颜色.GetSaturation();
            亮度 = 颜色.GetBrightness();
        }

        public double Lightness
        {
            get => 亮度;
            set => 亮度 = value < 0 ? 0 : value > 1 ? 1 : value;
        }

        public Color Color
        {
            get
            {
                // Zero saturation is grey. At lightness 0.5, 127.5 rounds to 128 on all three
                // channels.
                if (饱和度 == 0)
                {
                    int 灰 = (int)System.Math.Round(亮度 * 255);
                    return Color.FromArgb(灰, 灰, 灰);
                }
                double q = 亮度 < 0.5 ? 亮度 * (1 + 饱和度) : 亮度 + 饱和度 - 亮度 * 饱和度;
                double p = 2 * 亮度 - q;
                return Color.FromArgb(分量(p, q, 色相 + 1 / 3.0), 分量(p, q, 色相), 分量(p, q, 色相 - 1 / 3.0));
            }
        }

        private static int 分量(double p, double q, double t)
        {
            // Hue ±1/3 stays within -1/3..4/3, so a single wrap brings t into 0..1.
            if (t < 0) t += 1;
            if (t > 1) t -= 1;
            double v = t < 1 / 6.0 ? p + (q - p) * 6 * t : t < 0.5 ? q : t < 2 / 3.0 ? p + (q - p) * (2 / 3.0 - t) * 6 : p;
            return (int)System.Math.Round(v * 255);
        }
    }
}

namespace renvonix.控件
{
    /// <summary>
    /// 按内容自动伸缩的流式排列容器。
    /// </summary>
    public class 自动排列容器 : FlowLayoutPanel
    {
        public 自动排列容器()
        {
            AutoSize = true;
            AutoSizeMode = AutoSizeMode.GrowAndShrink;
        }
    }
}
