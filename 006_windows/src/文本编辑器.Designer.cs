using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Printing;
using System.Runtime.InteropServices;
using System.Windows.Forms;

public partial class 文本编辑器 {
    public 富文本编辑框 编辑框;
    public renvonix.控件.自动排列容器 工具条;
    private renvonix.按钮 按钮撤回;
    private renvonix.按钮 按钮重做;

    private System.ComponentModel.IContainer components = null;

    protected override void Dispose(bool disposing) {
        if (disposing && (components != null)) {
            components.Dispose();
        }
        base.Dispose(disposing);
    }

    private void InitializeComponent() {
        this.编辑框 = new 富文本编辑框();
        this.工具条 = new renvonix.控件.自动排列容器();
        this.按钮撤回 = new renvonix.按钮();
        this.按钮重做 = new renvonix.按钮();
        this.工具条.SuspendLayout();
        this.SuspendLayout();
        // 
        // 编辑框
        // 
        this.编辑框.BackColor = System.Drawing.Color.White;
        this.编辑框.Dock = System.Windows.Forms.DockStyle.Fill;
        this.编辑框.Location = new System.Drawing.Point(0, 0);
        this.编辑框.Margin = new System.Windows.Forms.Padding(5);
        this.编辑框.Name = "编辑框";
        this.编辑框.Size = new System.Drawing.Size(641, 561);
        this.编辑框.TabIndex = 0;
        // 
        // 工具条
        // 
        this.工具条.AutoSize = true;
        this.工具条.Controls.Add(this.按钮撤回);
        this.工具条.Controls.Add(this.按钮重做);
        this.工具条.Dock = System.Windows.Forms.DockStyle.Bottom;
        this.工具条.Font = new System.Drawing.Font("宋体", 15F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(134)));
        this.工具条.Location = new System.Drawing.Point(0, 561);
        this.工具条.Margin = new System.Windows.Forms.Padding(5);
        this.工具条.Name = "自动排列容器1";
        this.工具条.Size = new System.Drawing.Size(641, 43);
        this.工具条.TabIndex = 1;
        // 
        // 按钮撤回
        // 
        this.按钮撤回.AutoSize = true;
        this.按钮撤回.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
        this.按钮撤回.ForeColor = System.Drawing.Color.Black;
        this.按钮撤回.Location = new System.Drawing.Point(5, 5);
        this.按钮撤回.Margin = new System.Windows.Forms.Padding(5);
        this.按钮撤回.MinimumSize = new System.Drawing.Size(50, 33);
        this.按钮撤回.Name = "按钮撤回";
        this.按钮撤回.Size = new System.Drawing.Size(59, 33);
        this.按钮撤回.TabIndex = 0;
        this.按钮撤回.Text = "撤回";
        this.按钮撤回.UseVisualStyleBackColor = true;
        this.按钮撤回.字体大小缩放度 = 0F;
        this.按钮撤回.字体样式 = System.Drawing.FontStyle.Regular;
        this.按钮撤回.Click += new System.EventHandler(this.按钮撤回_Click);
        // 
        // 按钮重做
        // 
        this.按钮重做.AutoSize = true;
        this.按钮重做.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
        this.按钮重做.ForeColor = System.Drawing.Color.Black;
        this.按钮重做.Location = new System.Drawing.Point(74, 5);
        this.按钮重做.Margin = new System.Windows.Forms.Padding(5);
        this.按钮重做.MinimumSize = new System.Drawing.Size(50, 33);
        this.按钮重做.Name = "按钮重做";
        this.按钮重做.Size = new System.Drawing.Size(59, 33);
        this.按钮重做.TabIndex = 0;
        this.按钮重做.Text = "重做";
        this.按钮重做.UseVisualStyleBackColor = true;
        this.按钮重做.字体大小缩放度 = 0F;
        this.按钮重做.字体样式 = System.Drawing.FontStyle.Regular;
        this.按钮重做.Click += new System.EventHandler(this.按钮重做_Click);
        // 
        // 文本编辑器
        // 
        this.AutoScaleDimensions = new System.Drawing.SizeF(10F, 20F);
        this.Controls.Add(this.编辑框);
        this.Controls.Add(this.工具条);
        this.Font = new System.Drawing.Font("宋体", 15F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(134)));
        this.Margin = new System.Windows.Forms.Padding(5);
        this.Name = "文本编辑器";
        this.Size = new System.Drawing.Size(641, 604);
        this.Load += new System.EventHandler(this.文本编辑器_Load);
        this.工具条.ResumeLayout(false);
        this.工具条.PerformLayout();
        this.ResumeLayout(false);
        this.PerformLayout();
    }

    public class 富文本编辑框 : RichTextBox {
        [DllImport("user32.dll")]
        public static extern int GetScrollPos(IntPtr hWnd, int nBar);
        [DllImport("user32.dll")]
        public static extern int SetScrollPos(IntPtr hWnd, int nBar, int nPos, bool bRedraw);
        [DllImport("user32.dll")]
        public static extern int SendMessage(IntPtr hWnd, uint Msg, IntPtr wParam, IntPtr lParam);
        const int SB_VERT = 1;
        const uint WM_VSCROLL = 0x115;
        const uint SB_THUMBPOSITION = 4;
        public void 打印内容() {
            PrintDocument printDoc = ReceiptPrinter.取打印机();
            printDoc.PrintPage += (sender, e) => e.Graphics.DrawString(Text, Font, Brushes.Black, printDoc.DefaultPageSettings.Bounds);
            printDoc.Print();
        }
        public 富文本编辑框() {
            DetectUrls = true;
        }
        protected override void OnLinkClicked(LinkClickedEventArgs e) {
            try {
                System.Diagnostics.Process.Start(e.LinkText);
            } catch (Exception) { }
            base.OnLinkClicked(e);
        }
        public SizeF 根据文本内容调整控件的尺寸() {
            using (var g = CreateGraphics()) {
                var size = (SizeF)TextRenderer.MeasureText(Text, Font);
                Width = (int)Math.Ceiling(size.Width) + 30 + Margin.Horizontal + Padding.Horizontal;
                Height = (int)Math.Ceiling(size.Height) + Font.Height / 2 + Margin.Vertical + Padding.Vertical;
                return size;
            }
        }

        public void 输入(string 文本) {
            if (文本 == null) Clear();
            else 追加文本并保持状态(文本);
        }
        public void 撤销() => Undo();
        public void 重做() => Redo();

        public void 追加文本并保持状态(string 文本) {
            var 如果在最后 = GetPositionFromCharIndex(TextLength).Y <= ClientSize.Height;
            var pos = SelectionStart;
            var len = SelectionLength;
            int nCurrentPos = GetScrollPos(this.Handle, SB_VERT);
            AppendText(文本);
            if (TextLength > 102400) Text = Text.Substring(10240);
            if (如果在最后) {
                SelectionStart = TextLength;
                ScrollToCaret();
            } else {
                SelectionStart = pos;
                SelectionLength = len;
                SetScrollPos(this.Handle, SB_VERT, nCurrentPos, true);
                SendMessage(this.Handle, WM_VSCROLL, new IntPtr((SB_THUMBPOSITION) + 0x10000 * nCurrentPos), IntPtr.Zero);
            }
        }

        public void 设置文本(string 文本) {
            Clear();
            if (文本 != null) AppendText(文本);
        }

    }
    public class My编辑框 : Control {
        [DllImport("User32.dll")]
        static extern bool CreateCaret(IntPtr hWnd, int hBitmap, int nWidth, int nHeight);
        [DllImport("User32.dll")]
        private static extern bool SetCaretPos(int x, int y);
        [DllImport("User32.dll")]
        static extern bool DestroyCaret();
        [DllImport("User32.dll")]
        static extern bool ShowCaret(IntPtr hWnd);
        [DllImport("User32.dll")]
        static extern bool HideCaret(IntPtr hWnd);
        public class 记录 {
            public int start;
            public int len;
            public int end => start + len;
            public string 文本;
        }
        Point 字符坐标;//光标的坐标
        int 目标字符坐标x;//尽可能靠近的目标字符坐标x
        List<记录> 记录s;
        List<记录> 被撤销 = new List<记录>();
        string[] 文本行s = { "" };
        public My编辑框() {
            记录s = new List<记录>();
            BackColor = Color.White;
        }
        protected override void OnClick(EventArgs e) {
            Select();
            base.OnClick(e);
        }
        protected override void OnGotFocus(EventArgs e) {
            CreateCaret(Handle, 0, 1, FontHeight + 1);
            ShowCaret(Handle);
            base.OnGotFocus(e);
        }
        protected override void OnMouseClick(MouseEventArgs e) {
            base.OnMouseClick(e);
        }
        void 刷新光标() {
            var 光标坐标 = Get字符坐标();
            SetCaretPos(光标坐标.X, 光标坐标.Y);
        }
        protected override void OnKeyPress(KeyPressEventArgs e) => base.OnKeyPress(e);
        protected override void OnKeyDown(KeyEventArgs e) => base.OnKeyDown(e);
        protected override void WndProc(ref Message m) {
            if (m.Msg == 0x102) 输入((char)(int)m.WParam);
            else if (m.Msg == 0x101) 控制((char)(int)m.WParam);
            base.WndProc(ref m);
        }

        int SStart;
        int Start {
            set {
                SStart = value;
                字符坐标 = Get字符坐标(SStart);
                目标字符坐标x = 100000;
                var checkText = 文本行s[字符坐标.Y].Substring(0, 字符坐标.X);
                目标字符坐标x = Get目标字符坐标x(checkText, false) + 1;
                刷新光标();
            }
            get => SStart;
        }
        int SLen;
        private void 控制(char 字符) {
            if (字符 == '\t') 输入(字符);
            else if (字符 == 8/*退格键*/) {
                if (SLen != 0) {
                    Add();
                } else {
                    if (Start == 0) return;
                    var _d = Add();
                    _d.start--;
                    _d.len++;
                    从头刷新();
                    Start = _d.start;
                }
            } else if (字符 == '#'/*[end]*/) Start = Text.Length;
            else if (字符 == '$'/*[home]*/) Start = 0;
            else if (字符 == '%'/*[Left]*/) {
                if (SLen != 0) SLen = 0;
                else if (Start != 0) Start -= 1;
            } else if (字符 == '&'/*[up]*/) {
                if (字符坐标.Y == 0) return;
                int 目标行号 = 字符坐标.Y - 1;
                int df = -(文本行s[目标行号].Length + 1);
                跳目标行号(目标行号, df);
            } else if (字符 == '('/*Down*/) {
                if (字符坐标.Y >= 文本行s.Length - 1) return;
                int 目标行号 = 字符坐标.Y + 1;
                int df = 文本行s[字符坐标.Y].Length + 1;
                跳目标行号(目标行号, df);
            } else if (字符 == '\''/*Right*/) {
                if (SLen != 0) SLen = 0;
                else if (Start < Text.Length) Start += 1;
            }
        }
        private void 跳目标行号(int 目标行号, int 行长度) {
            SStart = SStart + 行长度 - 字符坐标.X;
            字符坐标.X = Get目标字符坐标x(文本行s[目标行号], true);
            SStart += 字符坐标.X;
            字符坐标.Y = 目标行号;
            刷新光标();
        }
        int Get目标字符坐标x(string 行, bool 返回字符位置 = true) {
            int lineDisplayWidth = 0;
            int i = 0;
            for (; i < 行.Length; i++) {
                char c = 行[i];
                if (c == '\t') {
                    lineDisplayWidth += 8;
                    lineDisplayWidth -= lineDisplayWidth % 8;
                } else if ((c & 0x7fff) > 0x00FF) {
                    lineDisplayWidth += 2;
                } else {
                    lineDisplayWidth++;
                }
                if (lineDisplayWidth >= 目标字符坐标x) {
                    break;
                }
            }
            if (返回字符位置) return i;
            else return lineDisplayWidth;
        }
        Point Get字符坐标(int i) {
            var 字符数量 = 0;
            字符坐标.Y = 0;
            for (; 字符坐标.Y < 文本行s.Length; 字符坐标.Y++) {
                var 行 = 文本行s[字符坐标.Y];
                字符数量 += 行.Length + 1;
                if (i < 字符数量) {
                    字符数量 -= 行.Length + 1;
                    break;
                }
            }
            字符坐标.X = i - 字符数量;//光标坐标
            return 字符坐标;
        }
        Point Get字符坐标() {
            var 光标坐标 = new Point() { X = 1, Y = -2 };//光标偏移量
            if (字符坐标.X != 0) {
                var 文本 = 文本行s[字符坐标.Y].Substring(0, 字符坐标.X);
                var size = (Size)TextRenderer.MeasureText(文本, Font, new Size(), TextFormatFlags.NoPadding | TextFormatFlags.ExpandTabs);
                光标坐标.X = (int)Math.Round(size.Width - Font.Size * 0.5);
            }
            光标坐标.Y += 字符坐标.Y * FontHeight;
            return 光标坐标;
        }
        private void 输入(char 字符) {
            if (字符 == 8) return;
            输入(字符.ToString());
        }
        protected override void OnClientSizeChanged(EventArgs e) {
            Refresh();
            base.OnClientSizeChanged(e);
        }
        protected override void OnPaint(PaintEventArgs e) {
            for (int i = 0; i < 文本行s.Length; i++) {
                var v = 文本行s[i];
                e.Graphics.DrawString(v, Font, Brushes.Black, 0f, i * FontHeight);
            }
            base.OnPaint(e);
        }

        private 记录 Add() {
            var _d = new 记录() { start = Start, len = SLen };
            记录s.Add(_d);
            被撤销.Clear();
            return _d;
        }
        public override string Text { get => base.Text; set { 选择(0, base.Text.Length); 输入(value ?? ""); SLen = 0; } }
        public void 输入(string 文本) {
            var _d = Add();
            _d.文本 = 文本.Replace("\r\n", "\r");
            从头刷新();
            Start = _d.@start + _d.文本.Length;
        }
        void 选择(int start, int len) {
            Start = start;
            SLen = len;
        }
        public void 撤销() {
            var _i = 记录s.Count - 1;
            if (_i < 0) return;
            被撤销.Insert(0, 记录s[_i]);
            记录s.RemoveAt(_i);
            从头刷新();
            Start = 被撤销[0].start;
        }
        public void 重做() {
            if (被撤销.Count == 0) return;//反重做就无了
                                         //重做可能前面删过，位置就改了。
            记录s.Add(被撤销[0]);
            从头刷新();
            Start = 被撤销[0].start;
            被撤销.RemoveAt(0);
        }
        void 从头刷新() {
            var str = "";//可能会发生意外  记录
            foreach (var v in 记录s) {
                var str1 = str.Substring(0, v.start);
                var localEnd = v.start + v.len;
                var str2 = str.Substring(localEnd, str.Length - localEnd);
                str = str1 + v.文本 + str2;
            }
            base.Text = str;
            文本行s = str.Split('\r');
            Refresh();
        }
    }
}
