/*
 * Provides Windows Forms helpers and owner-drawn controls that share one set of TextRenderer
 * flags, so text is measured and drawn the same way. 控件类 checks whether a control overlaps its
 * top-level window and measures the blank rows below a font's glyphs; 无边标签 uses that measurement
 * to shrink and shift its text. 分割线 and 分隔符标签 listen for ControlAdded on their parent, pick a
 * sibling as the main control and copy its visibility, and the label also copies its height.
 * 重绘标题栏窗口类 builds a right-to-left strip of painted close, maximize, minimize and pin buttons and
 * moves it to the top-right corner on every layout pass.
 */
using System;
using System.CodeDom.Compiler;
using System.ComponentModel;
using System.Drawing;
using System.Runtime.CompilerServices;
using System.Windows.Forms;

public static class 控件类
{
    /// <summary>
    /// NoPadding drops the side padding TextRenderer adds by default, and passing the same flags to
    /// both MeasureText and DrawText keeps measured sizes equal to what is drawn.
    /// </summary>
    public const TextFormatFlags textFormatFlags = TextFormatFlags.PreserveGraphicsClipping | TextFormatFlags.NoPadding;
    /// <summary>
    /// Returns false when the control has no handle, has no top-level control, the top-level
    /// control is hidden, or the two client rectangles do not overlap in screen coordinates. Only
    /// the top-level client area is tested; other windows covering the control are not considered.
    /// </summary>
    public static bool 是否在可视区域内(this Control 控件)
    {
        // The null check must come first, because IsHandleCreated would otherwise fail with a less
        // specific exception.
        if (控件 == null)
            throw new ArgumentNullException("控件");

        // 如果控件尚未创建句柄，直接返回false  
        if (!控件.IsHandleCreated) return false;

        // 获取控件在屏幕坐标中的矩形  
        var 窗体矩形 = 控件.RectangleToScreen(控件.ClientRectangle);

        // 找到控件所属的顶层窗体（可能就是控件自身）  
        var 工作控件 = 控件.TopLevelControl;
        // Any exception thrown by the screen conversion of the top-level control is swallowed and
        // ends in the false result at the end.
        try
        {
            // 如果找不到顶层窗体或者顶层窗体本身不可见也返回false  
            if (工作控件 == null) return false;
            if (!工作控件.Visible) return false;

            // 获取最外层窗体的屏幕坐标范围  
            var 窗口矩形 = 工作控件.RectangleToScreen(工作控件.ClientRectangle);

            // 检查控件矩形是否与顶层窗体矩形相交  
            if (!窗口矩形.IntersectsWith(窗体矩形)) return false;
            // IntersectsWith uses strict comparisons, so rectangles that only share an edge, or a
            // client area of zero width or height, count as not intersecting.
            return true;
        }
        catch (Exception)
        {
        }
        return false;
    }
    /// <summary>
    /// 测量指定字体底部的空白尺寸，用于调整容器字体组件布局时精准定位文本。
    /// </summary>
    public static int 计算字体底部空白(Font 字体, String Text = "_")
    {
        // The square bitmap is as tall as the font, and new pixels are fully transparent, so any
        // pixel with non-zero alpha was inked by the text; red only needs to be opaque.
        using (Bitmap 位图 = new Bitmap(字体.Height, 字体.Height))
        {
            using (Graphics 图形 = Graphics.FromImage(位图))
            { // 绘制需要测量的字符  
                // The measured width selects the column to scan, and the measured height sets
                // where the upward scan starts.
                Size 字符宽度尺寸 = TextRenderer.MeasureText(图形, Text, 字体, Size.Empty, textFormatFlags);
                TextRenderer.DrawText(图形, Text, 字体, Point.Empty, Color.Red, textFormatFlags);

                int x = 字符宽度尺寸.Width / 2; //选择中间宽度 避免计入药丸形状的圆角        

                // Clamping keeps the scan rows inside the bitmap, whose height is the font height.
                if (字符宽度尺寸.Height > 字体.Height) 字符宽度尺寸.Height = 字体.Height;

                // 从下往上逐行扫描图片  
                for (int y = 字符宽度尺寸.Height - 1; y >= 0; y--)
                {
                    // Scans upward from the last text row; for a height of 20 whose lowest inked
                    // pixel is at y = 16 the result is 20 - 16 - 2 = 2. Ink in the very last row
                    // gives -1.
                    Color color = 位图.GetPixel(x, y);

                    // 检查该象素点的透明度是否不为完全透明  
                    if (color.A != 0)
                    {
                        // 返回最后一行不为完全透明的行数  
                        return 字符宽度尺寸.Height - y - 1 - 1;
                    }
                }

                // 如果底部没有任何非透明行，则返回0  
                return 0;
            }
        }
    }
}

/// <summary>
/// Swallows any exception from the base PictureBox painting, so a failed image draw leaves the
/// control unpainted instead of raising the error.
/// </summary>
public class 图片框 : PictureBox
{
    protected override void OnPaint(PaintEventArgs pe)
    {
        try
        {
            base.OnPaint(pe);
        }
        catch (Exception) { }
    }
}

/*FlatStyle.Flat 属性的 Label 控件在设置了 Padding 后，默认会优先处理 TextAlign 属性。
由于 TextAlign 设置了右下角，因此控件会尝试靠近控件的右下角进行对齐，
这可能导致部分文本被裁剪或不显示。Padding 只是调整文本与控件边框之间的间距，
但不会改变 TextAlign 的行为。*/
public class 无边标签 : Label
{
    /// <summary>
    /// Measured by 更新尺寸 and reduced there by both blank heights for bottom-aligned text; OnPaint
    /// uses it to place the text.
    /// </summary>
    Size 文本尺寸;

    /// <summary>
    /// Set only when TextAlign is a bottom alignment; otherwise both keep their last value, which
    /// is zero until then.
    /// </summary>
    int 顶部空白高度;
    int 底部空白高度;

    public 无边标签()
    {
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        // Shrinks the client rectangle by Padding on each side to get the area the text is placed
        // in.
        Rectangle 有效矩形 = ClientRectangle;
        有效矩形 = new Rectangle(
            有效矩形.Left + Padding.Left,
            有效矩形.Top + Padding.Top,
            有效矩形.Width - Padding.Horizontal,
            有效矩形.Height - Padding.Vertical);

        // By default the text is left-aligned and centred vertically: a content height of 30 and a
        // text height of 20 give Y = top + 5.
        Point textPoint = new Point(有效矩形.Left, 有效矩形.Top + (有效矩形.Height - 文本尺寸.Height) / 2);
        //文本垂直居中
        if (TextAlign == ContentAlignment.BottomLeft || TextAlign == ContentAlignment.BottomCenter || TextAlign == ContentAlignment.BottomRight)
        {
            // Bottom alignments keep the left X but put the text's bottom edge on the content
            // bottom.
            textPoint.Y = 有效矩形.Bottom - 文本尺寸.Height;
        }
        //	水平居中
        else if (TextAlign == ContentAlignment.MiddleCenter)
        {
            // Only MiddleCenter is centred horizontally; Top*, MiddleRight and the other remaining
            // alignments start at the left edge.
            textPoint.X = 有效矩形.Left + (有效矩形.Width - 文本尺寸.Width) / 2;
            textPoint.Y = 有效矩形.Top + (有效矩形.Height - 文本尺寸.Height) / 2;
        }

        // Moves the text up by the trimmed top blank. For example, a height of 24 with a bottom
        // blank of 5 and a top blank of 4 shrinks to 15, and the glyphs are drawn 4 px higher so
        // the blank below falls outside the label.
        textPoint.Y -= 顶部空白高度;
        TextRenderer.DrawText(e.Graphics, this.Text, this.Font, textPoint, this.ForeColor, 控件类.textFormatFlags);
    }

    /// <summary>
    /// 针对中文字体去除文本底部空白
    /// </summary>
    public bool 无下沉文字 { get; set; } = false;
    /// <summary>
    /// 移除字体中下沉部分的高度
    /// </summary>
    void 更新尺寸()
    {
        // Sets the label's Size directly from the measured text, so Padding is not added to the
        // size.
        using (var g = CreateGraphics())
        {
            文本尺寸 = TextRenderer.MeasureText(g, Text, Font, default, 控件类.textFormatFlags);
        }

        try
        {
            //如果是对齐到底部的文本
            if ((int)TextAlign >= 256)
            {
                // 无下沉文字 picks "0", which has no descender, so the measured blank also covers the
                // descender space and more is trimmed; "g" reaches lower, so less is trimmed.
                // Changing the flag only takes effect on the next text or font change.
                底部空白高度 = 控件类.计算字体底部空白(Font, 无下沉文字 ? "0" : "g");
                // The top trim is 80% of the bottom trim, truncated: a bottom blank of 5 gives 4.
                顶部空白高度 = (Int32)(底部空白高度 * 0.8);
                文本尺寸.Height -= 底部空白高度 + 顶部空白高度;

            }
        }
        catch (Exception) { }

        // Assigned even when the blank measurement threw, in which case the height is the
        // untrimmed measurement or a partly trimmed one.
        Size = 文本尺寸;
    }

    protected override void OnTextChanged(EventArgs e)
    {
        base.OnTextChanged(e);
        // Runs after the base handler, so the new Text or Font is already in place when it is
        // measured.
        更新尺寸();
    }

    protected override void OnFontChanged(EventArgs e)
    {
        base.OnFontChanged(e);
        更新尺寸();
    }
}


/// <summary>
/// 浮动元素上的钉子
/// </summary>
public class 分割线 : Panel
{
    /// <summary>
    /// 父控件 remembers the parent this line subscribed to, so the handler can be removed when the
    /// parent changes; 主控件 is the control whose visibility is mirrored.
    /// </summary>
    Control? 父控件;
    Control? 主控件;
    /// <summary>
    /// 代表父控件的上边框元素
    /// </summary>
    public 分割线()
    {
        Height = 1;
        BackColor = Color.FromArgb(232, 232, 232);



    }

    /// <summary>
    /// The old parent is unsubscribed before the new one is subscribed, so only one parent's
    /// ControlAdded reaches the handler.
    /// </summary>
    protected override void OnParentChanged(EventArgs e)
    {
        if (父控件 != null)
            父控件.ControlAdded -= Parent_ControlChanged;
        父控件 = Parent;
        if (Parent != null)
            Parent.ControlAdded += Parent_ControlChanged;
        base.OnParentChanged(e);
    }
    protected override void OnParentBackColorChanged(EventArgs e)
    {
        // The colour follows the brightness of the theme base colour, not the parent's colour:
        // above 0.5 it gets the light grey, otherwise the dark grey.
        float 底色亮度 = renvonix.主题.底色.GetBrightness();
        if (底色亮度 > 0.5)
            BackColor = Color.FromArgb(232, 232, 232);
        else
            BackColor = Color.FromArgb(80, 92, 92);
        base.OnParentBackColorChanged(e);
    }
    public virtual Control? Get主控件()
    {
        // Probes the parent at X = half this line's width from the parent's left edge and Y = 8 px
        // below this line's bottom, skipping transparent children. Parent must be set, which holds
        // when this is called from the parent's ControlAdded.
        return Parent.GetChildAtPoint(new Point(Width / 2, Bottom + 8), GetChildAtPointSkip.Transparent);
    }
    /// <summary>
    /// Runs on every addition to the parent. When the same main control is found it returns;
    /// otherwise it unhooks the old control and hooks the new one. If nothing is found, 主控件 becomes
    /// null and Visible is left as it is.
    /// </summary>
    void Parent_ControlChanged(object? sender, ControlEventArgs e)
    {
        var 新主控件 = Get主控件();

        if (主控件 != null)
        {
            if (ReferenceEquals(新主控件, 主控件)) return;
            主控件.VisibleChanged -= 主控件_VisibleChanged;
        }

        主控件 = 新主控件;

        if (新主控件 == null) return;
        // Copies the visibility once immediately, because VisibleChanged only reports later
        // changes.
        Visible = 主控件.Visible;

        主控件.VisibleChanged += 主控件_VisibleChanged;
    }
    void 主控件_VisibleChanged(Object? sender, EventArgs e)
    {
        Visible = 主控件!.Visible;
    }
}
/// <summary>
/// 浮动元素上的钉子
/// </summary>
public class 竖分割线 : 分隔符标签
{
    /// <summary>
    /// A one-pixel-wide bar with AutoSize off, painted by the code itself.
    /// </summary>
    public 竖分割线()
    {
        AutoSize = false;
        Width = 1;
        ForeColor = Color.FromArgb(232, 232, 232);

        SetStyle(
            ControlStyles.AllPaintingInWmPaint |
            ControlStyles.OptimizedDoubleBuffer |
            ControlStyles.UserPaint |
            ControlStyles.ResizeRedraw |
            ControlStyles.SupportsTransparentBackColor, true);
    }
    protected override void OnPaddingChanged(EventArgs e)
    {
        base.OnPaddingChanged(e);
    }
    protected override void OnPaint(PaintEventArgs e)
    {
        // Draws from 15% of the height for 75% of the height: a height of 40 fills y 6 to 36.
        e.Graphics.FillRectangle(new SolidBrush(ForeColor), 0, Height * 0.15f, 1, Height * 0.75f);

    }
    /// <summary>
    /// Does not call the base handler, so 分隔符标签 never sets Width to FontHeight here and the width
    /// stays 1.
    /// </summary>
    protected override void OnFontChanged(EventArgs e)
    {

    }
}
/// <summary>
/// 浮动元素上的钉子
/// </summary>
public class 分隔符标签 : Label
{
    /// <summary>
    /// The main control is the next child in the parent's control order; its height, visibility and
    /// vertical margins are copied.
    /// </summary>
    Control? 主控件;
    Control? 父控件;
    protected override void OnParentChanged(EventArgs e)
    {
        if (父控件 != null)
            父控件.ControlAdded -= Parent_ControlChanged;
        父控件 = Parent;
        if (Parent != null)
            Parent.ControlAdded += Parent_ControlChanged;
        base.OnParentChanged(e);
    }
    public virtual Control? Get主控件()
    {
        // A label at index 2 of 4 follows the child at index 3; a label at the last index has no
        // main control.
        int index = Parent.Controls.GetChildIndex(this) + 1;
        if (index == Parent.Controls.Count) return null;
        return Parent.Controls[index];
    }
    void Parent_ControlChanged(object? sender, ControlEventArgs e)
    {
        // The update is deferred to idle time, so a burst of ControlAdded events runs 跟随主控件
        // once, after the parent's child list has settled.
        if (!窗口类.添加唯一空闲执行(跟随主控件))
        {

        }
    }

    /// <summary>
    /// Unlike 分割线, it returns early when no main control is found and keeps following the old one.
    /// </summary>
    private void 跟随主控件()
    {
        var 新主控件 = Get主控件();
        if (新主控件 == null) return;

        if (主控件 != null)
        {
            if (ReferenceEquals(新主控件, 主控件)) return;
            主控件.SizeChanged -= 主控件_SizeChanged;
            主控件.VisibleChanged -= 主控件_VisibleChanged;
        }
        主控件 = 新主控件;
        Height = 主控件.Height;
        Visible = 主控件.Visible;
        // Horizontal margins are zero and vertical margins are copied, so in a flow layout the
        // label lines up with its main control.
        this.Margin = new System.Windows.Forms.Padding(0, 主控件.Margin.Top, 0, 主控件.Margin.Bottom);
        主控件.SizeChanged += 主控件_SizeChanged;
        主控件.VisibleChanged += 主控件_VisibleChanged;
    }

    void 主控件_VisibleChanged(Object? sender, EventArgs e)
    {
        Visible = 主控件!.Visible;
    }
    void 主控件_SizeChanged(Object? sender, EventArgs e)
    {
        Height = 主控件!.Height;
    }

    public 分隔符标签()
    {
        TextAlign = ContentAlignment.MiddleCenter; // 针对向右下方裁剪的情况优化
        Padding = new Padding(); //使用结构体的方式重置，可以避免在状态栏裁剪带来的蓝色线条
    }

    protected override void OnFontChanged(EventArgs e)
    {
        // Sets the width to the font height, giving a slot about as wide as one line is tall.
        Width = FontHeight;
        base.OnFontChanged(e);
    }
}



/// <summary>
/// 表示带有自定义标题栏和窗口控制按钮的窗体类。
/// </summary>
public class 重绘标题栏窗口类 : 去标题栏窗口类
{
    /// <summary>
    /// 窗口控制条面板。
    /// </summary>
    public FlowLayoutPanel 窗口控制条;

    /// <summary>
    /// 最大化窗口按钮。
    /// </summary>
    public MaximizeButton maximizeButton;

    /// <summary>
    /// 定义线条的宽度。
    /// </summary>
    private const int 线条宽度 = 1;

    /// <summary>
    /// 窗口置顶按钮。
    /// </summary>
    public 置顶按钮类型 置顶按钮;
    /// <summary>
    /// 初始化 <see cref="重绘标题栏窗口类"/> 类的新实例。
    /// </summary>
    public 重绘标题栏窗口类()
    {
        Padding = new Padding(6) { Top = 12 };
        // MaximizeBox and MinimizeBox are read once here, so the buttons exist only if those
        // properties were true when the form was constructed.
        初始化窗口控制条();
    }

    /// <summary>
    /// 初始化窗口控制条及其按钮。
    /// </summary>
    void 初始化窗口控制条()
    {
        // 创建并设置窗口控制条面板。
        窗口控制条 = new FlowLayoutPanel
        {
            AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink,
            FlowDirection = FlowDirection.RightToLeft,
        };

        // 创建并添加关闭按钮。
        Button closeButton = new CloseButton
        {
            Text = "关闭"
        };
        toolTip.SetToolTip(closeButton, "关闭窗口(Esc)");
        closeButton.Click += (sender, e) => Close();

        // With RightToLeft flow, the first button added sits rightmost: close, then maximize,
        // minimize and pin to its left.
        窗口控制条.Controls.Add(closeButton);

        // 如果启用了最大化按钮，则创建并添加最大化按钮。
        if (MaximizeBox)
        {
            // 创建最大化按钮。
            maximizeButton = new MaximizeButton
            {
                Text = "最大化窗口"
            };
            toolTip.SetToolTip(maximizeButton, maximizeButton.Text);
            // Keeps the icon in step when the window state changes by other means; a minimized
            // state leaves the flag unchanged.
            Resize += (o, e) =>
            {
                if (WindowState == FormWindowState.Maximized)
                {
                    maximizeButton.IsMaximized = true;
                }
                else if (WindowState == FormWindowState.Normal)
                {
                    maximizeButton.IsMaximized = false;
                }

                maximizeButton.Invalidate();
            };
            maximizeButton.Click += (sender, e) =>
            {
                // Any state other than Normal, in practice Maximized, is restored to Normal.
                if (WindowState == FormWindowState.Normal)
                {
                    WindowState = FormWindowState.Maximized;
                    maximizeButton.IsMaximized = true;
                }
                else
                {
                    WindowState = FormWindowState.Normal;
                    maximizeButton.IsMaximized = false;
                }

                maximizeButton.Invalidate();
            };

            窗口控制条.Controls.Add(maximizeButton);
        }

        // 如果启用了最小化按钮，则创建并添加最小化按钮。
        if (MinimizeBox)
        {
            Button minButton = new MinimizeButton
            {
                Text = "最小化窗口"
            };
            toolTip.SetToolTip(minButton, minButton.Text);

            minButton.Click += (sender, e) => WindowState = FormWindowState.Minimized;

            窗口控制条.Controls.Add(minButton);
        }

        // 创建并添加置顶按钮。
        this.置顶按钮 = new 置顶按钮类型
        {
            Text = "置顶窗口"
        };
        toolTip.SetToolTip(置顶按钮, 置顶按钮.Text);

        // Toggles isTop and assigns the same value to TopMost in one chained assignment.
        置顶按钮.Click += (sender, e) => TopMost = 置顶按钮.isTop = !置顶按钮.isTop;

        窗口控制条.Controls.Add(置顶按钮);

        // 将窗口控制条添加到窗体的控件集合中。
        Controls.Add(窗口控制条);

        // 注册窗体尺寸变化事件。
        Layout += CustomForm_Resize;
        // Repositions on the form's layout and when the strip resizes, for example after a font
        // change enlarges the buttons. With a client width of 800, a strip width of 120 and a
        // right padding of 6, X = 674 and Y = 1.
        窗口控制条.SizeChanged += CustomForm_Resize;
    }

    /// <summary>
    /// 处理自定义窗体尺寸变化事件。
    /// </summary>
    void CustomForm_Resize(object? sender, EventArgs e)
    {
        // 当窗体尺寸变化时，将标题栏放置于窗体顶部右侧。
        PlaceTitleBarToTopRight();
    }

    /// <summary>
    /// 将窗口控制条放置于窗体右上角。
    /// </summary>
    void PlaceTitleBarToTopRight()
    {
        // 计算窗口控制条左侧的x坐标值。
        int x = ClientSize.Width - 窗口控制条.Width - Padding.Right;

        // 设置窗体顶部y坐标为1像素。
        int y = 线条宽度;

        // 设置窗口控制条的位置。
        窗口控制条.Location = new Point(x, y);

        // 将窗口控制条提到前面。
        窗口控制条.BringToFront();
    }


    /// <summary>
    /// 自定义窗口控制按钮的基类，实现按钮样式和行为的统一处理。
    /// </summary>
    public class 窗口控制按钮 : Button
    {
        /// <summary>
        /// 表示鼠标是否悬停在按钮上。
        /// </summary>
        public bool isMouse;

        /// <summary>
        /// 窗口控制按钮构造函数。
        /// </summary>
        public 窗口控制按钮()
        {
            // 设置按钮的外观样式为扁平化，并排除边距设置。
            Margin = new Padding();
            // Zero margins let the buttons touch; hovering uses the theme selection colour, and
            // leaving resets to the top-level control's BackColor.
            FlatStyle = FlatStyle.Flat;
            FlatAppearance.MouseOverBackColor = renvonix.主题.选择背景色;
            TabStop = false;
            MouseEnter += (object sender, EventArgs e) => BackColor = renvonix.主题.选择背景色;
            MouseLeave += (object sender, EventArgs e) => BackColor = TopLevelControl.BackColor;
        }
        /// <summary>
        /// 初始化自定义绘制样式，以支持透明背景和改善绘制性能。
        /// </summary>
        void 设置自绘样式()
        {
            SetStyle(ControlStyles.UserPaint |
                    ControlStyles.ResizeRedraw |
                    ControlStyles.SupportsTransparentBackColor |
                    ControlStyles.AllPaintingInWmPaint, true);
        }
        /// <summary>
        /// 重写父容器颜色变化处理方法，保持按钮背景色与父级同步。
        /// </summary>
        protected override void OnParentBackColorChanged(EventArgs e)
        {
            // Keeps the button's background matched to the title strip it sits in.
            BackColor = Parent.BackColor;
            base.OnParentBackColorChanged(e);
        }

        /// <summary>
        /// 重写字体改变处理方法，调整按钮尺寸和内边距以适配新字体。
        /// </summary>
        protected override void OnFontChanged(EventArgs e)
        {
            // A font height of 16 gives Padding 8 (16 / 1.95 truncated) and a 25 px square button,
            // leaving a glyph box from 9 to 16.
            Padding = new Padding((int)(Font.Height / 1.95));
            Height = Width = (int)(Font.Height * 1.6);
            base.OnFontChanged(e);
        }

        /// <summary>
        /// 重写鼠标离开处理方法，更新状态并恢复默认前景色。
        /// </summary>
        protected override void OnMouseLeave(EventArgs e)
        {
            // Every glyph is drawn with ForeColor, so hovering turns the icon red and leaving
            // restores the parent's foreground colour.
            isMouse = false;
            ForeColor = Parent.ForeColor;
            base.OnMouseLeave(e);
        }

        /// <summary>
        /// 重写鼠标进入处理方法，更新状态并设置特定颜色。
        /// </summary>
        protected override void OnMouseEnter(EventArgs e)
        {
            isMouse = true;
            ForeColor = Color.Red;
            base.OnMouseEnter(e);
        }
    }
    /// <summary>
    /// 关闭按钮类，负责绘制关闭图标，并提供自定义绘制逻辑。
    /// </summary>
    class CloseButton : 窗口控制按钮
    {
        /// <summary>
        /// 重写OnPaint方法，实现自定义关闭按钮的绘制逻辑。
        /// 绘制一个X形状的关闭图标，并设置平滑模式以获得更好的显示效果。
        /// </summary>
        protected override void OnPaint(PaintEventArgs pevent)
        {
            // 绘制背景
            OnPaintBackground(pevent);

            // Insets one pixel inside Padding and draws the two diagonals of that box to form the
            // X.
            int left = Padding.Left + 1;
            int top = Padding.Top + 1;
            int right = Width - Padding.Right - 1;
            int bottom = Height - Padding.Bottom - 1;
            //左上到右下的线
            using (var pen = new Pen(ForeColor, 1.51f))
            {
                Graphics g = pevent.Graphics;
                g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias; // 需要加平滑模式,不然图标会难看
                g.DrawLine(pen, left, top, right, bottom);
                //右上到左下的线
                g.DrawLine(pen, right, top, left, bottom);
            }
        }
    }
    /// <summary>
    /// 表示自定义置顶按钮的类型。
    /// </summary>
    public class 置顶按钮类型 : 窗口控制按钮
    {
        #region 属性
        /// <summary>
        /// Attributes let designers and data binding treat isTop as a bindable setting that
        /// defaults to false.
        /// </summary>
        [Bindable(true)]
        [SettingsBindable(true)]
        [DefaultValue(false)]
        [RefreshPropertiesAttribute(RefreshProperties.All)]
        public bool isTop { get; set; } = false;


        #endregion
        /// <summary>
        /// 处理绘制自定义置顶按钮的事件。
        /// </summary>
        protected override void OnPaint(PaintEventArgs pevent)
        {
            OnPaintBackground(pevent);
            // While pinned, the whole clip area is filled with the theme border colour to mark the
            // active state.
            if (isTop)
            {
                pevent.Graphics.FillRectangle(new SolidBrush(renvonix.主题.边框颜色), pevent.Graphics.ClipBounds);
            }
            // 宽度 scales the pin shape to the button width: 25 px gives about 1.67.
            float 宽度 = Width / 15f;
            float left = Padding.Left + 1 + 宽度 + 1;
            float top = Padding.Top / 1.2f + 1;
            float right = Width - Padding.Right - 宽度 - 1;
            float bottom = Height - Padding.Bottom - 1;

            using (var pen = new Pen(ForeColor, 1))
            {
                Graphics g = pevent.Graphics;
                g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias; // 启用抗锯齿模式，以获得更平滑的绘图效果

                g.DrawLine(pen, left, top, right, top);
                float xz = Height / 2.5f;
                // Width / 50 is integer division done before the float conversion, so on buttons
                // narrower than 50 px w is 0 and the pin's upper sides are vertical.
                float w = Width / 50;
                g.DrawLine(pen, left, top, left + w, xz);
                g.DrawLine(pen, right, top, right - w, xz);
                float ftop = top + 宽度 * 4.5f;
                left = left - 宽度;
                right = right + 宽度;
                // Widens left and right by 宽度 so the lower sides flare out to the base line at
                // ftop; the needle then runs from the base's midpoint to just below the glyph box.
                g.DrawLine(pen, left + 宽度 + w, xz, left, ftop);
                g.DrawLine(pen, right - 宽度 - w, xz, right, ftop);
                g.DrawLine(pen, left, ftop, right, ftop);
                float fx = left + (right - left) / 2;
                g.DrawLine(pen, fx, ftop, fx, bottom + 宽度);
            }
        }

    }
    /// <summary>
    /// 表示窗口的“最大化”按钮（或“还原”按钮当窗口最大化时）
    /// </summary>
    public class MaximizeButton : 窗口控制按钮
    {
        /// <summary>
        /// 获取或设置一个值，指示窗口是否已最大化。
        /// </summary>
        /// <remarks>
        /// 当设置为 <c>true</c> 时，表示窗口已最大化，按钮应显示“还原”功能；
        /// 当设置为 <c>false</c> 时，表示窗口未最大化，按钮显示“最大化”功能。
        /// </remarks>
        public bool IsMaximized { get; set; }

        /// <summary>
        /// 重写OnPaint方法来绘制最大化按钮的图标。
        /// 根据按钮的状态（正常或已最大化）绘制不同的图标。
        /// </summary>
        /// <param name="pevent">绘制事件参数，包含绘图对象和需要绘制的矩形区域。</param>
        protected override void OnPaint(PaintEventArgs pevent)
        {
            OnPaintBackground(pevent); // 调用基类方法绘制背景
            var g = pevent.Graphics;

            int left = Padding.Left + 1;
            int top = Padding.Top + 1;
            int right = Width - Padding.Right - 1;
            int bottom = Height - Padding.Bottom - 1;

            int width = right - left;
            int height = bottom - top;


            using (var pen = new Pen(ForeColor, 1))
            {
                if (IsMaximized)
                {
                    // 绘制还原图标：两个正方形层叠，中间留空
                    int offset = (int)(width * 0.3); // 调整这个比例来改变偏移量和中间空白的大小
                    // Offset is 30% of the glyph width but at least 2: a width of 7 gives 2,
                    // leaving two 5 px squares.
                    if (offset < 2) offset = 2; //偏移量不能小于2像素 避免显示太丑

                    width -= offset;
                    height -= offset;

                    //左下方的正方形
                    g.DrawRectangle(pen, left, top + offset,
                                      width, height);

                    //右上方的正方形
                    g.DrawRectangle(pen, left + offset, top,
                                      width, height);

                    //内层的正方形
                    using (var pen2 = new Pen(BackColor, 1))
                    {
                        // Redraws in the background colour the edges of the upper-right square
                        // that fall inside the lower-left square, so the lower-left square appears
                        // in front.
                        g.DrawRectangle(pen2, left + offset, top + offset + 1,
                                        width - offset - 1, height - offset - 1);
                    }

                }
                else
                {
                    // In the normal state the icon is one square filling the glyph box.
                    pevent.Graphics.DrawRectangle(pen, left, top,
                        right - left,
                        bottom - top);
                }
            }
        }
    }
    /// <summary>
    /// 表示窗口的“最小化”按钮。
    /// </summary>
    class MinimizeButton : 窗口控制按钮
    {
        /// <summary>
        /// 重写OnPaint方法来绘制最小化按钮的图标。
        /// </summary>
        /// <param name="pevent">绘制事件参数，包含绘图对象和需要绘制的矩形区域。</param>
        protected override void OnPaint(PaintEventArgs pevent)
        {
            OnPaintBackground(pevent); // 调用基类方法绘制背景
            int left = Padding.Left + 1;
            // The line sits at half the full button height, so top and bottom Padding do not
            // affect its position.
            int y = Height / 2;
            int right = Width - Padding.Right - 1;
            using (var pen = new Pen(ForeColor, 1))
            {
                pevent.Graphics.DrawLine(pen, left, y, right, y);
            }
        }
    }
}
