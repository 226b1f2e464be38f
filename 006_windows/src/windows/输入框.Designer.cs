namespace windows
{
    partial class 输入框
    {
        private System.ComponentModel.IContainer components = null;

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this.编辑框 = new System.Windows.Forms.TextBox();
            this.输入内容提示标签 = new System.Windows.Forms.Label();
            this.按钮 = new renvonix.按钮();
            this.SuspendLayout();
            // 
            // 编辑框
            // 
            this.编辑框.Location = new System.Drawing.Point(57, 128);
            this.编辑框.Margin = new System.Windows.Forms.Padding(3, 30, 3, 3);
            this.编辑框.Name = "编辑框";
            this.编辑框.Size = new System.Drawing.Size(274, 44);
            this.编辑框.TabIndex = 0;
            this.编辑框.TextAlign = System.Windows.Forms.HorizontalAlignment.Center;
            // 
            // 输入内容提示标签
            // 
            this.输入内容提示标签.Dock = System.Windows.Forms.DockStyle.Top;
            this.输入内容提示标签.Location = new System.Drawing.Point(0, 0);
            this.输入内容提示标签.Name = "输入内容提示标签";
            this.输入内容提示标签.Size = new System.Drawing.Size(414, 103);
            this.输入内容提示标签.TabIndex = 0;
            this.输入内容提示标签.Text = "请输入:";
            this.输入内容提示标签.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
            // 
            // 按钮
            // 
            this.按钮.AutoSize = true;
            this.按钮.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
            this.按钮.DialogResult = System.Windows.Forms.DialogResult.OK;
            this.按钮.ForeColor = System.Drawing.Color.Black;
            this.按钮.Location = new System.Drawing.Point(138, 201);
            this.按钮.MinimumSize = new System.Drawing.Size(30, 20);
            this.按钮.Name = "按钮";
            this.按钮.Size = new System.Drawing.Size(91, 43);
            this.按钮.TabIndex = 2;
            this.按钮.Text = "确认";
            this.按钮.UseVisualStyleBackColor = true;
            this.按钮.字体大小缩放度 = 0F;
            this.按钮.字体样式 = System.Drawing.FontStyle.Regular;
            this.按钮.Click += new System.EventHandler(this.按钮1_Click);
            // 
            // 输入框
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(16F, 33F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(414, 300);
            this.Controls.Add(this.按钮);
            this.Controls.Add(this.编辑框);
            this.Controls.Add(this.输入内容提示标签);
            this.Font = new System.Drawing.Font("宋体", 16.2F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(134)));
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedToolWindow;
            this.Margin = new System.Windows.Forms.Padding(5);
            this.Name = "输入框";
            this.Text = "输入框";
            this.Load += new System.EventHandler(this.输入框_Load);
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        public System.Windows.Forms.TextBox 编辑框;
        public System.Windows.Forms.Label 输入内容提示标签;
        public renvonix.按钮 按钮;
    }
}
