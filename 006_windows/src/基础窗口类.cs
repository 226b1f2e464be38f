using System;
using System.Windows.Forms;

/// <summary>
/// 所有窗口的基类：记录当前打开的对话框，并提供控件的水平居中。
/// </summary>
public class 基础窗口类 : Form
{
    /// <summary>
    /// 当前以对话框方式打开、尚未关闭的窗口；其它窗口被激活时把焦点交还给它。
    /// </summary>
    public static 基础窗口类 活动窗口;

    /// <summary>
    /// True while the last modal form shown here has not yet been closed or disposed.
    /// </summary>
    public static bool isDialog => 活动窗口 != null && !活动窗口.IsDisposed;

    protected override void OnShown(EventArgs e)
    {
        // Only forms opened with ShowDialog register here. A nested dialog replaces the outer one,
        // and closing it clears the field instead of restoring the outer dialog.
        if (Modal) 活动窗口 = this;
        base.OnShown(e);
    }

    protected override void OnFormClosed(FormClosedEventArgs e)
    {
        if (活动窗口 == this) 活动窗口 = null;
        base.OnFormClosed(e);
    }

    public void 水平居中控件(Control 控件)
    {
        // This uses integer division. Example: a client width of 300 and a control width of 101
        // give Left 99.
        控件.Left = (ClientSize.Width - 控件.Width) / 2;
    }
}

/// <summary>
/// 无系统标题栏的窗口，标题栏和边框由派生类自己绘制。
/// </summary>
public class 去标题栏窗口类 : 窗口类
{
    public 去标题栏窗口类()
    {
        FormBorderStyle = FormBorderStyle.None;
    }

    /// <summary>
    /// 由派生类在构造末尾调用：整个窗口由程序自己双缓冲绘制。
    /// </summary>
    protected void 设置自绘窗口样式()
    {
        SetStyle(ControlStyles.UserPaint |
                 ControlStyles.AllPaintingInWmPaint |
                 ControlStyles.OptimizedDoubleBuffer |
                 ControlStyles.ResizeRedraw, true);
        UpdateStyles();
    }
}

/// <summary>
/// 高度随子控件自动增减的面板。
/// </summary>
public class 自动高度面板 : Panel
{
    protected override void OnLayout(LayoutEventArgs levent)
    {
        base.OnLayout(levent);
        int 底 = 0;
        foreach (Control 子 in Controls)
            if (子.Visible && 子.Bottom + 子.Margin.Bottom > 底) 底 = 子.Bottom + 子.Margin.Bottom;
        // With no visible children, the height is just Padding.Bottom.
        Height = 底 + Padding.Bottom;
    }
}

/// <summary>
/// 小票打印机。
/// </summary>
public static class ReceiptPrinter
{
    /// <summary>
    /// 终端的小票打印机就是系统默认打印机。
    /// </summary>
    public static System.Drawing.Printing.PrintDocument 取打印机()
    {
        return new System.Drawing.Printing.PrintDocument { DocumentName = "小票" };
    }
}
