/*
 * A prompt dialog that shows the given text above a text box and closes with DialogResult.OK on
 * Enter or on a button click. 启用纯数字输入 switches it to digits-only entry, with an optional maximum
 * length and an on-screen number pad that edits the text box through callbacks. The layout for
 * that mode is applied when the mode is enabled and again on Load.
 */
using System;
using System.Windows.Forms;
using System.Windows;
using 控件;

namespace windows
{

    public partial class 输入框 : 基础窗口类
    {
        private 纯数字键盘 数字键盘;
        private bool 纯数字输入;

        public 输入框(string 提示语)
        {
            TopMost = true;
            InitializeComponent();
            输入内容提示标签.Text = 提示语+":";
            按钮.SizeChanged+= (sender, e) => 水平居中控件( 按钮);
        }

        public void 启用纯数字输入(int 最大长度 = 0, bool 显示鼠标键盘 =true)
        {

            纯数字输入 = true;
            编辑框.ImeMode = ImeMode.Disable;
            if (最大长度 > 0)
                编辑框.MaxLength =最大长度;
            // Removing the handler before adding it keeps repeated calls from attaching it twice.
            编辑框.KeyPress -= 编辑框_纯数字KeyPress;
            编辑框.KeyPress += 编辑框_纯数字KeyPress;

            if (!显示鼠标键盘)
                return;
            
            // The number pad is created once, and later calls reuse it.
            if (数字键盘 == null) 
            {
                数字键盘 = new 纯数字键盘();
                数字键盘.追加文本 = text =>
                {
                    // A maximum of 0 means no limit. The TextBox enforces MaxLength only on typed
                    // input, so text added by the pad is checked here.
                    if ((编辑框.MaxLength <= 0) || (编辑框.Text.Length < 编辑框.MaxLength))
                        编辑框.Text += text;
                };
                数字键盘.清空 = () => 编辑框.Text = "";
                数字键盘.退格 = () =>
                {
                    if (编辑框.Text.Length > 0)
                        编辑框.Text = 编辑框.Text.Substring(0, 编辑框.Text.Length - 1);
                };

                this.Controls.Add(数字键盘);

            }

            布局纯数字输入();
        }

        private void 输入框_Load(object sender, EventArgs e)
        {
            编辑框.KeyDown += 编辑框_KeyDown;
            if (纯数字输入)
                布局纯数字输入();
        }

        private void 布局纯数字输入()
        {
            编辑框.Left = (ClientSize.Width - 编辑框.Width) / 2;
            if (数字键盘 != null)
            {
                // Centres the pad using a width of 180, makes the form 520 high and puts the
                // button 25 below the pad.
                数字键盘.Location = new System.Drawing.Point((ClientSize.Width - 180) / 2, 220);
                ClientSize = new System.Drawing.Size(ClientSize.Width, 520);
                按钮.Top = 数字键盘.Bottom + 25;
            }
            水平居中控件(按钮);
        }

        private void 编辑框_纯数字KeyPress(object sender, KeyPressEventArgs e)
        {
            // Control characters such as Backspace pass through; any other character that is not a
            // digit is swallowed.
            if (e.KeyChar < ' ')
                return;
            e.Handled = e.KeyChar < '0' || e.KeyChar > '9';
        }

        private void 编辑框_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.KeyCode == Keys.Return)
                OK();
        }

        private void OK()
        {
            this.DialogResult = DialogResult.OK;
            Close();
        }
        

        private void 按钮1_Click(object sender, EventArgs e)
        {
            OK();
        }


    }
}
