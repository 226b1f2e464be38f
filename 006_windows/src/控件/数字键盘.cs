/*
 * An on-screen calculator-style keypad that reports each pressed key as a char through the 按键事件
 * delegate. The constructor places fixed 47×47 keys on a 50-pixel grid: digits in three columns,
 * four operator keys to their right, and a confirm key spanning the bottom-right 2×2 cells. Key
 * classes find the keypad through Parent, so they must be added directly to a 数字键盘.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

using renvonix;

namespace 控件
{
    public class 数字键盘 : 控件
    {
        public 数字键盘()
        {
            TabStop = false;
            BackColor = 主题.底色;
            // Each 50-pixel cell leaves 3 pixels as the gap between keys.
            int 间距 = 50;
            int 行高 = 间距;
            int 按钮缩进 = 间距 - 3;
            int 按钮高度 = 行高 - 3;
            Controls.Add(new 数字按键 { Text = "7", Bounds = new Rectangle(0, 0, 按钮缩进, 按钮高度) });
            Controls.Add(new 数字按键 { Text = "8", Bounds = new Rectangle(间距, 0, 按钮缩进, 按钮高度) });
            Controls.Add(new 数字按键 { Text = "9", Bounds = new Rectangle(间距 * 2, 0, 按钮缩进, 按钮高度) });
            Controls.Add(new 数字按键 { Text = "4", Bounds = new Rectangle(0, 行高, 按钮缩进, 按钮高度) });
            Controls.Add(new 数字按键 { Text = "5", Bounds = new Rectangle(间距, 行高, 按钮缩进, 按钮高度) });
            Controls.Add(new 数字按键 { Text = "6", Bounds = new Rectangle(间距 * 2, 行高, 按钮缩进, 按钮高度) });
            Controls.Add(new 数字按键 { Text = "1", Bounds = new Rectangle(0, 行高 * 2, 按钮缩进, 按钮高度) });
            Controls.Add(new 数字按键 { Text = "2", Bounds = new Rectangle(间距, 行高 * 2, 按钮缩进, 按钮高度) });
            Controls.Add(new 数字按键 { Text = "3", Bounds = new Rectangle(间距 * 2, 行高 * 2, 按钮缩进, 按钮高度) });
            // Column 1 of the bottom row stays empty; 0 and the point take columns 0 and 2.
            Controls.Add(new 数字按键 { Text = "0", Bounds = new Rectangle(0, 行高 * 3, 按钮缩进, 按钮高度) });
            Controls.Add(new 数字按键 { Text = ".", AccessibleName = "点", Bounds = new Rectangle(间距 * 2, 行高 * 3, 按钮缩进, 按钮高度) });
            Controls.Add(new 数字按键 { Text = "＋", Bounds = new Rectangle(间距 * 3, 0, 按钮缩进, 按钮高度) });
            Controls.Add(new 数字按键 { Text = "－", Bounds = new Rectangle(间距 * 4, 0, 按钮缩进, 按钮高度) });
            Controls.Add(new 数字按键 { Text = "×", Bounds = new Rectangle(间距 * 3, 行高, 按钮缩进, 按钮高度) });
            Controls.Add(new 数字按键 { Text = "÷", Bounds = new Rectangle(间距 * 4, 行高, 按钮缩进, 按钮高度) });
            // Spans two cells each way, 50 + 47 = 97 pixels wide and high, which keeps the same
            // 3-pixel gap on its outer edges.
            Controls.Add(new 确认按键 { Bounds = new Rectangle(间距 * 3, 行高 * 2, 间距 + 按钮缩进, 行高 + 按钮高度) });
            // Five columns by four rows gives 250×200, which is also fixed as the minimum size.
            Width = 间距 * 5;
            Height = 行高 * 4;
            MinimumSize = new Size(Width, Height);

        }
        /// <summary>
        /// Receives '0'–'9', '.', '+', '-', '×', '÷', or '\r' for confirm; when it is null, presses
        /// are ignored.
        /// </summary>
        public Action<char> 按键事件;

        class 按键 : 按钮
        {
            public 按键()
            {
                // AutoSize off keeps the Bounds that the keypad assigns.
                AutoSize = false;
                TabStop = false;
            }
        }

        class 数字按键 : 按键
        {
            protected override void OnClick(EventArgs e)
            {
                // The key's char is the first character of its text; full-width plus and minus
                // become ASCII, while × and ÷ are passed on unchanged.
                var 字符 = Text[0];
                if (字符 == '＋') 字符 = '+';
                else if (字符 == '－') 字符 = '-';
                (Parent as 数字键盘).按键事件?.Invoke(字符);
                base.OnClick(e);
            }
        }

        class 确认按键 : Button
        {
            public 确认按键()
            {
                AutoSize = false;
                ForeColor = Color.White;
                BackColor = Color.FromArgb(111, 200, 156);
                Name = "确认";
                AccessibleName = "确认";
            }
            /// <summary>
            /// Created only in OnSizeChanged, so OnPaint relies on the size having been set, as the
            /// keypad's Bounds assignment does.
            /// </summary>
            Font EFont;


            protected override void OnPaint(PaintEventArgs e)
            {
                base.OnPaint(e);
                var NSize = e.Graphics.MeasureString(Name, Font);
                var ESize = e.Graphics.MeasureString("[Enter]", EFont);
                // Centres the name and [Enter] vertically as one stacked block, then centres each
                // line horizontally.
                var T = (Height - (NSize.Height + ESize.Height)) / 2;
                var L2 = (Width - NSize.Width) / 2;
                e.Graphics.DrawString(Name, Font, new SolidBrush(ForeColor), L2, T);
                e.Graphics.DrawString("[Enter]", EFont, new SolidBrush(ForeColor), (Width - ESize.Width) / 2, T + NSize.Height);
            }

            protected override void OnSizeChanged(EventArgs e)
            {
                // Font sizes follow the key width: at 97 pixels the name uses 24.25 points and
                // [Enter] about 16.17.
                var FS = Width / 4f;
                Font = new Font(Font.FontFamily, FS);
                EFont = new Font(Font.FontFamily, FS / 1.5f);
                base.OnSizeChanged(e);
            }
            /// <summary>
            /// Confirm sends a carriage return, so listeners can treat it like Enter.
            /// </summary>
            protected override void OnClick(EventArgs e)
            {
                (Parent as 数字键盘).按键事件?.Invoke('\r');
                base.OnClick(e);
            }
        }
    }
}
