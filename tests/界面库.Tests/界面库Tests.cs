using System;
using System.Drawing;
using System.Windows.Forms;
using 界面库;
using Xunit;

public class 界面库Tests
{
    sealed class 测试窗口 : Form1
    {
        public void 滚轮(int 量) => OnMouseWheel(new MouseEventArgs(MouseButtons.None, 0, 10, 10, 量));
        public void 单击(Point 点) => OnMouseClick(new MouseEventArgs(MouseButtons.Left, 1, 点.X, 点.Y, 0));
    }

    static Point 屏上位置(界面库.控件 目标)
    {
        // 占有区域相对于父控件，逐级加上父控件的位置，最后加上根控件在窗口中的位置。
        var 区 = 目标.占有区域;
        int x = 区.X + 区.Width / 2, y = 区.Y + 区.Height / 2;
        for (var 父 = 目标.父控件; 父.父控件 != null; 父 = 父.父控件) { x += 父.占有区域.X; y += 父.占有区域.Y; }
        return new Point(x, y);
    }

    [Fact]
    public void 主窗口_无边框标题与标题栏按钮()
    {
        界面.运行(() =>
        {
            using (var 窗口 = new 测试窗口())
            {
                Assert.Equal(FormBorderStyle.None, 窗口.FormBorderStyle);
                Assert.Equal("Form1", 窗口.标题栏.文本);
                窗口.Text = "收款";
                Assert.Equal("收款", 窗口.标题栏.文本);
                窗口.Show();
                界面.处理消息();
                var 根 = 窗口.root控件.缺省区;
                var 置顶位置 = 屏上位置(窗口.置顶);
                窗口.单击(new Point(置顶位置.X + 根.X, 置顶位置.Y + 根.Y));
                Assert.True(窗口.TopMost);
                var 最小化位置 = 屏上位置(窗口.最小化按钮);
                int 最小化 = 0;
                窗口.最小化按钮.点击 += (s, e) => 最小化++;
                窗口.单击(new Point(最小化位置.X + 根.X, 最小化位置.Y + 根.Y));
                Assert.Equal(1, 最小化);
                float 缩放 = 窗口.root控件.缩放;
                窗口.滚轮(-3000 * 10);
                Assert.Equal(0.35f, 窗口.root控件.缩放, 3);
            }
        });
    }

    [Fact]
    public void 控件_停靠布局与嵌套点击()
    {
        界面.运行(() =>
        {
            using (var 窗口 = new 自绘窗口 { ClientSize = new Size(400, 300), Text = "标题" })
            {
                var 根 = 窗口.root控件;
                int 点击 = 0;
                var 容器 = new 容器 { 布局方式 = 界面库.控件.区域布局方式.铺满 };
                var 左按钮 = new 按钮 { 布局方式 = 界面库.控件.区域布局方式.左排列, 缺省区 = new Rectangle(0, 0, 60, 30), 宽度自动 = false, 高度自动 = false };
                var 按钮 = new 按钮 { 布局方式 = 界面库.控件.区域布局方式.左排列, 缺省区 = new Rectangle(0, 0, 60, 30), 宽度自动 = false, 高度自动 = false };
                // The usual order: the container is attached first and filled afterwards.
                根.添加控件(容器);
                容器.添加控件(左按钮);
                容器.添加控件(按钮);
                左按钮.点击 += (s, e) => 点击 += 100;
                按钮.点击 += (s, e) => 点击++;
                // 绘图按子控件次序完成布局，和程序在单击前总会先绘制一样。
                using (var 画布 = new Bitmap(400, 300))
                using (var g = Graphics.FromImage(画布))
                    根.绘图(g, 根.缺省区);
                var 标题区 = 窗口.标题栏.占有区域;
                Assert.Equal(0, 标题区.Y);
                Assert.Equal(根.Get宽度(), 标题区.Width);
                Assert.Equal(标题区.Bottom, 容器.占有区域.Y);
                var 中心 = 屏上位置(按钮);
                Assert.True(根.鼠标单击(new MouseEventArgs(MouseButtons.Left, 1, 中心.X, 中心.Y, 0), 根.缺省区) ?? false);
                Assert.Equal(1, 点击);
                Assert.True(按钮.占有区域.X > 0 && 容器.占有区域.Y > 0);
                Assert.True(根.鼠标单击(new MouseEventArgs(MouseButtons.Left, 1, 5, 标题区.Bottom + 5, 0), 根.缺省区) ?? false);
                Assert.Equal(101, 点击);
                按钮.设置文本("确定");
                Assert.Equal("确定", 按钮.文本);
                // A title re-measured to two lines moves the docked container below it.
                窗口.标题栏.设置文本("标题\n第二行");
                Assert.True(窗口.标题栏.占有区域.Height > 标题区.Height);
                Assert.Equal(窗口.标题栏.占有区域.Bottom, 容器.占有区域.Y);
            }
        });
    }

    [Fact]
    public void 控件_布局方式与自动尺寸()
    {
        界面.运行(() =>
        {
            using (var 窗口 = new 自绘窗口 { ClientSize = new Size(400, 300) })
            {
                界面库.控件 块(界面库.控件.区域布局方式 方式, int 宽, int 高, 界面库.控件 父)
                {
                    var 新 = new 容器 { 布局方式 = 方式, 缺省区 = new Rectangle(0, 0, 宽, 高) };
                    父.添加控件(新);
                    return 新;
                }
                var 根 = 窗口.root控件;
                float 缩放 = 根.缩放;
                // 无: the control keeps the position the user gave.
                var 自由 = new 容器 { 缺省区 = new Rectangle(50, 60, 200, 200) };
                根.添加控件(自由);
                Assert.Equal(new Rectangle(50, 60, 自由.Get宽度(), 自由.Get高度()), 自由.占有区域);
                // A taller control joining a row pushes the free area below it down.
                块(界面库.控件.区域布局方式.左排列, 60, 30, 自由);
                var 高块 = 块(界面库.控件.区域布局方式.左排列, 60, 40, 自由);
                var 下方 = 块(界面库.控件.区域布局方式.上停靠, 60, 20, 自由);
                Assert.Equal(高块.占有区域.Bottom, 下方.占有区域.Y);
                // An auto-height container sums its top-docked children and is 0 with only left-docked ones.
                var 自动 = 块(界面库.控件.区域布局方式.无, 100, 0, 根);
                自动.高度自动 = true;
                块(界面库.控件.区域布局方式.上停靠, 0, 20, 自动);
                块(界面库.控件.区域布局方式.上停靠, 0, 30, 自动);
                Assert.Equal((int)(20 * 缩放) + (int)(30 * 缩放), 自动.Get高度());
                var 左停 = 块(界面库.控件.区域布局方式.无, 100, 0, 根);
                左停.高度自动 = true;
                块(界面库.控件.区域布局方式.左停靠, 20, 0, 左停);
                Assert.Equal(0, 左停.Get高度());
                // A new font is used after the old scaled one was cached.
                var 字号 = 窗口.标题栏.字体.Size;
                窗口.标题栏.字体 = new Font(Control.DefaultFont.FontFamily, 40f);
                Assert.NotEqual(字号, 窗口.标题栏.字体.Size);
            }
        });
    }

    [Fact]
    public void 图标_填充裁剪与适应留边()
    {
        using (var 图 = new Bitmap(20, 10))
        using (var 画布 = new Bitmap(40, 40))
        using (var g = Graphics.FromImage(画布))
        {
            using (var 图g = Graphics.FromImage(图)) 图g.Clear(Color.Red);
            var 图标控件 = new 图标(图) { 当前显示方式 = 图标.显示方式.填充 };
            g.Clear(Color.White);
            图标控件.本控件最后绘图(g, new Rectangle(0, 0, 40, 40));
            Assert.Equal(Color.Red.ToArgb(), 画布.GetPixel(20, 2).ToArgb());
            图标控件.当前显示方式 = 图标.显示方式.适应;
            g.Clear(Color.White);
            图标控件.本控件最后绘图(g, new Rectangle(0, 0, 40, 40));
            Assert.Equal(Color.White.ToArgb(), 画布.GetPixel(20, 2).ToArgb());
            Assert.Equal(Color.Red.ToArgb(), 画布.GetPixel(20, 20).ToArgb());
            var 框 = new 图像框(图);
            g.Clear(Color.White);
            框.本控件最后绘图(g, new Rectangle(0, 0, 40, 40));
            Assert.Equal(Color.White.ToArgb(), 画布.GetPixel(20, 2).ToArgb());
        }
    }

    [Fact]
    public void 绘图_子控件后恢复裁剪()
    {
        界面.运行(() =>
        {
            using (var 窗口 = new 自绘窗口 { ClientSize = new Size(200, 100) })
            using (var 画布 = new Bitmap(200, 100))
            using (var g = Graphics.FromImage(画布))
            {
                var 裁剪 = g.ClipBounds;
                窗口.root控件.绘图(g, 窗口.root控件.缺省区);
                Assert.Equal(裁剪, g.ClipBounds);
            }
        });
    }

    [Fact]
    public void 截图屏幕_得到主屏大小的图像()
    {
        using (var 图 = 图像.截图屏幕())
            Assert.Equal(Screen.PrimaryScreen.Bounds.Size, 图.Size);
    }
}
