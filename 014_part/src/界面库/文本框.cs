/*
 * Text control that sizes itself automatically by measuring its string with TextRenderer and draws
 * it in 字体颜色 with the chosen alignment. Each automatic size is the larger of the text extent and
 * the children's extent from the base class.
 */
using System.Drawing;
using System.Windows.Forms;

namespace 界面库
{
	public class 文本框 : 控件
	{
        private const TextFormatFlags textFormatFlags = TextFormatFlags.NoPrefix
                | TextFormatFlags.PreserveGraphicsClipping | TextFormatFlags.PreserveGraphicsTranslateTransform
                | TextFormatFlags.NoPadding;

        public Color 字体颜色 { get; set; } = Color.Black;
		public TextFormatFlags 文本对齐方式 = TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter;
		public 文本框()
		{
			高度自动 = true;
			宽度自动 = true;
		}
		public void 设置文本(string 文本)
		{
			// Assigning 文本 directly skips this invalidation, so a changed string keeps its old
			// size until something else clears the layout.
			this.文本 = 文本;
			清除显示区缓存();
			刷新显示区();
		}
		public string 文本{ get; set; }

		public override int 计算自动宽度()
		{
			int r = base.计算自动宽度();
			if (文本 != null)
			{

                // Measured with the scaled font, so the width grows with 缩放.
                var width = TextRenderer.MeasureText(CreateGraphics(), 文本, 字体, proposedSize, textFormatFlags).Width;
                if (width > r) return width;

			}
			return r;
		}
		public override int 计算自动高度()
		{
			int r = base.计算自动高度();
			if (文本 != null)
			{
				var height = TextRenderer.MeasureText(CreateGraphics(), 文本, 字体, proposedSize, textFormatFlags).Height;
				if (height > r) return height;
			}
			return r;
		}

		/// <summary>
		/// A very large proposed size keeps the measured extent from being limited by any box.
		/// </summary>
		private static Size proposedSize = new Size(32767, 32767);

		public override void 本控件最后绘图(Graphics 绘图器, Rectangle rect)
		{
			if (文本 == null) return;
			绘图器.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAlias;
			using (SolidBrush b = new SolidBrush(字体颜色))
			{
				// The flags combine the chosen alignment with no prefix processing, no padding and
				// respect for the current clip and translation.
				TextRenderer.DrawText(绘图器, 文本, 字体, rect, 字体颜色, 文本对齐方式 | textFormatFlags);
			}
		}
	}
}
