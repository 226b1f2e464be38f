using System;
using System.Drawing;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Xunit;

/// <summary>
/// Tests in the same xUnit collection run one after another. These tests share the static theme and
/// the clipboard.
/// </summary>
[Collection("界面")]
public class 窗口Tests
{
    [Fact]
    public void 窗口类_主题字体提示与空闲队列()
    {
        界面.运行(() =>
        {
            using (var 窗口 = new 窗口类())
            {
                Assert.Same(renvonix.主题.字体, 窗口.Font);
                Assert.Equal("可调节窗口大小", 窗口.toolTip.GetToolTip(窗口));
                var 标签 = new 无边标签 { Text = "abc", Font = new Font(窗口.Font.FontFamily, 20) };
                窗口.Controls.Add(标签);
                // Changing the default font leaves alone a child whose font was set explicitly, so
                // the label stays at 20.
                窗口类.设置默认字体(窗口, new Font(窗口.Font.FontFamily, 30), new Font(窗口.Font.FontFamily, 30, FontStyle.Bold));
                Assert.Equal(30, 窗口.Font.Size);
                Assert.Equal(20, 标签.Font.Size);
                int 次数 = 0;
                Action 事情 = () => 次数++;
                // The same delegate is rejected the second time. Idle work only runs inside a
                // message loop, so it runs once there.
                Assert.True(窗口类.添加唯一空闲执行(事情));
                Assert.False(窗口类.添加唯一空闲执行(事情));
                界面.运行消息循环(窗口);
                Assert.Equal(1, 次数);
            }
        });
    }

    [Fact]
    public void 重绘标题栏窗口_无边框按钮与置顶()
    {
        界面.运行(() =>
        {
            var 原字体 = renvonix.主题.字体;
            // As the host program does, the theme font is set before the window opens.
            renvonix.主题.字体 = new Font(原字体.FontFamily, 12);
            using (var 窗口 = new 重绘标题栏窗口类 { Size = new Size(400, 300) })
            try
            {
                窗口.Show();
                // Pumping messages lets the window lay out before sizes are checked.
                界面.处理消息();
                Assert.Equal(窗口.置顶按钮.Width, 窗口.置顶按钮.Height);
                Assert.Equal(FormBorderStyle.None, 窗口.FormBorderStyle);
                Assert.Equal(4, 窗口.窗口控制条.Controls.Count);
                Assert.Equal(窗口.ClientSize.Width - 窗口.Padding.Right, 窗口.窗口控制条.Right);
                窗口.置顶按钮.PerformClick();
                Assert.True(窗口.TopMost);
                Assert.True(窗口.置顶按钮.isTop);
                窗口.置顶按钮.PerformClick();
                Assert.False(窗口.TopMost);
            }
            finally { renvonix.主题.字体 = 原字体; }
        });
    }

    [Fact]
    public void 输入框_纯数字输入与小键盘()
    {
        界面.运行(() =>
        {
            using (var 框 = new windows.输入框("金额"))
            {
                框.启用纯数字输入(3);
                框.Show();
                界面.处理消息();
                Assert.Equal("金额:", 框.输入内容提示标签.Text);
                var 键盘 = 框.Controls.OfType<控件.纯数字键盘>().Single();
                Button 键(string t) => 键盘.Controls.OfType<Button>().Single(b => b.Text == t);
                // With 启用纯数字输入(3), the fourth key is ignored and only "123" remains.
                foreach (var t in new[] { "1", "2", "3", "4" }) 键(t).PerformClick();
                Assert.Equal("123", 框.编辑框.Text);
                键("退格").PerformClick();
                Assert.Equal("12", 框.编辑框.Text);
                // The OK button sits 25 px below the keypad and is centred horizontally.
                Assert.Equal(键盘.Bottom + 25, 框.按钮.Top);
                Assert.Equal((框.ClientSize.Width - 框.按钮.Width) / 2, 框.按钮.Left);
                框.按钮.PerformClick();
                Assert.Equal(DialogResult.OK, 框.DialogResult);
            }
        });
    }

    [Fact]
    public void 数字键盘_按键布局不移动键盘()
    {
        界面.运行(() =>
        {
            var 键盘 = new 控件.数字键盘 { Location = new Point(7, 9) };
            Assert.Equal(new Point(7, 9), 键盘.Location);
            char 收到 = ' ';
            键盘.按键事件 = c => 收到 = c;
            var 八 = 键盘.Controls.Cast<Control>().Single(c => c.Text == "8");
            // Key 8 is second in the top row: x 50, 47 px square.
            Assert.Equal(new Rectangle(50, 0, 47, 47), 八.Bounds);
            ((Button)键盘.Controls.Cast<Control>().Single(c => c.Text == "＋")).PerformClick();
            Assert.Equal('+', 收到);
            ((Button)键盘.Controls.Cast<Control>().Single(c => c.Name == "确认")).PerformClick();
            Assert.Equal('\r', 收到);
        });
    }

    [Fact]
    public void 文本编辑器_后台线程追加与撤销()
    {
        界面.运行(() =>
        {
            using (var 窗口 = new Form())
            {
                var 编辑器 = new 文本编辑器 { Dock = DockStyle.Fill };
                窗口.Controls.Add(编辑器);
                窗口.Show();
                界面.处理消息();
                var 线程 = new Thread(() => 编辑器.AppendText("来自后台"));
                线程.Start();
                while (线程.IsAlive) 界面.处理消息(1);
                Assert.Equal("来自后台", 编辑器.编辑框.Text);
                Assert.Equal(2, 编辑器.工具条.Controls.Count);
                Assert.True(编辑器.工具条.AutoSize);
            }
        });
    }

    [Fact]
    public void 小控件_分隔符跟随主控件与控件列表排列()
    {
        界面.运行(() =>
        {
            using (var 窗口 = new 窗口类())
            {
                var 容器 = new FlowLayoutPanel { Size = new Size(300, 100) };
                var 分隔符 = new 分隔符标签();
                var 主控件 = new Button { Height = 40 };
                容器.Controls.Add(分隔符);
                容器.Controls.Add(主控件);
                窗口.Controls.Add(容器);
                var 列表 = new 控件.控件列表 { Padding = new Padding(2) };
                var 甲 = new 控件.控件 { Height = 10 };
                var 乙 = new 控件.控件 { Height = 10 };
                var 丙 = new 控件.控件 { Height = 10 };
                列表.Controls.Add(甲);
                列表.Controls.Add(乙);
                列表.Controls.Add(丙);
                窗口.Controls.Add(列表);
                窗口.Shown += (o, e) => 主控件.Height = 40;
                界面.运行消息循环(窗口);
                Assert.Equal(40, 分隔符.Height);
                // After layout, a height change on the main control must reach the separator at
                // once, without another message loop.
                主控件.Height = 50;
                Assert.Equal(50, 分隔符.Height);
                // With list padding 2, the first item starts at (2, 2). Each following item starts
                // below the previous one plus its vertical margin.
                Assert.Equal(new Point(2, 2), 甲.Location);
                Assert.Equal(甲.Bottom + 甲.Margin.Vertical, 乙.Top);
                Assert.True(列表.Height >= 丙.Bottom + 2, 列表.Height + " < " + 丙.Bottom);
                var 标签 = new 无边标签 { Text = "123" };
                Assert.True(标签.Width > 0);
            }
        });
    }

    [Fact]
    public void 剪贴板复制_文本与重试()
    {
        界面.运行(() =>
        {
            renvonix.剪贴板复制.设置文本("收款100元");
            Assert.Equal("收款100元", Clipboard.GetText());
        });
        // The test thread is not STA, so the clipboard call must throw.
        Assert.Throws<ThreadStateException>(() => renvonix.剪贴板复制.设置文本("x"));
        int 次数 = 0;
        // The first two calls fail with a code that is retried, and the third succeeds. The delay
        // delegate completes at once, so no real time passes.
        renvonix.剪贴板复制.执行Async(() => { if (++次数 < 3) throw new System.Runtime.InteropServices.ExternalException("busy", -2147221040); }, ms => System.Threading.Tasks.Task.CompletedTask).Wait();
        Assert.Equal(3, 次数);
        // Code 5 is not retried. The single failure surfaces, wrapped in AggregateException by
        // Wait.
        var 错误 = Assert.Throws<AggregateException>(() => renvonix.剪贴板复制.执行Async(() => throw new System.Runtime.InteropServices.ExternalException("x", 5), ms => System.Threading.Tasks.Task.CompletedTask).Wait());
        Assert.IsType<System.Runtime.InteropServices.ExternalException>(错误.InnerException);
    }
}

public class 主题与颜色Tests
{
    [Fact]
    public void 颜色_反色互补色与亮度()
    {
        Assert.Equal(Color.FromArgb(255, 0, 0, 0).ToArgb(), Color.White.反色().ToArgb());
        // Inverting keeps alpha and takes 255 minus each channel: (10, 200, 255) becomes (245, 55,
        // 0).
        Assert.Equal(Color.FromArgb(128, 245, 55, 0).ToArgb(), Color.FromArgb(128, 10, 200, 255).反色().ToArgb());
        Assert.Equal(Color.FromArgb(245, 55, 0).ToArgb(), Color.FromArgb(10, 200, 255).互补色().ToArgb());
        Assert.True(Color.White.is浅色());
        Assert.False(颜色.AreColorsClose(Color.Black, Color.FromArgb(30, 30, 30)));
    }

    [Fact]
    public void 主题_彩色背景派生选择与边框色()
    {
        var 原 = renvonix.主题.默认背景色;
        try
        {
            renvonix.主题.默认背景色 = Color.FromArgb(40, 80, 160);
            // A mid-dark blue background gives a white font colour.
            Assert.Equal(Color.White.ToArgb(), renvonix.主题.字体颜色.ToArgb());
            Assert.True(renvonix.主题.选择背景色.GetBrightness() > Color.FromArgb(40, 80, 160).GetBrightness());
            Assert.True(renvonix.主题.边框颜色.GetBrightness() < renvonix.主题.选择背景色.GetBrightness());
            renvonix.主题.默认背景色 = Color.Black;
            // Setting pure black is stored as (20, 22, 27), not as black.
            Assert.Equal(Color.FromArgb(20, 22, 27).ToArgb(), renvonix.主题.默认背景色.ToArgb());
        }
        finally { renvonix.主题.默认背景色 = 原; }
    }
}
