/*
 * A flow-laid keypad of 1–9, 清空, 0 and 退格 that passes presses to the 追加文本, 清空 and 退格 delegates;
 * keys whose delegate is unset do nothing.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

using renvonix;

namespace 控件
{
    public class 纯数字键盘 : FlowLayoutPanel
    {
        public Action<string> 追加文本;
        public Action 清空;
        public Action 退格;

        public 纯数字键盘()
        {
            AutoSize = false;
            // Each key takes 54×44 including margins, so three fit across the 180 width and four
            // rows fit within 190.
            Size = new Size(180, 190);
            Margin = new Padding(0);

            // 小键面板：1..9、清空、0、退格。
            for (int 数字 = 1; 数字 <= 9; 数字++)
            {
                // Copied on each iteration because the lambda would otherwise capture the shared
                // loop variable and see 10.
                var 文本 = 数字.ToString();
                添加按键(数字.ToString(), () => 追加文本?.Invoke(文本));
            }
            添加按键("清空", () => 清空?.Invoke());
            添加按键("0", () => 追加文本?.Invoke("0"));
            添加按键("退格", () => 退格?.Invoke());
        }

        private void 添加按键(string 文本, Action 点击动作)
        {
            var 按键 = new Button { Text = 文本, Size = new Size(50, 40), Margin = new Padding(2), TabStop = false };
            按键.Click += (s, e) => 点击动作?.Invoke();
            Controls.Add(按键);
        }
    }
}
