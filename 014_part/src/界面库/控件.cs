/*
 * Base class of a control tree in which each control has a parent and an ordered child list, lays
 * itself out lazily inside the parent, and draws itself before its children. Layout is read
 * through 占有区域: the first child starts from the parent's full area, and each later child takes its
 * slice from the free area its previous sibling left, so the order of 添加控件 decides placement. Font
 * and scale are inherited up the parent chain, invalidation travels upward and resets siblings,
 * and mouse hits are found by descending through children in local coordinates.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Windows.Forms;

namespace 界面库
{
    public class 控件
    {
        /// <summary>
        /// Area in the parent's coordinates chosen by the last layout; it is current only while 已布局
        /// is true.
        /// </summary>
        Rectangle 控件区域缓存;

        /// <summary>
        /// Font set on this control, unscaled; null means inherit from the parent.
        /// </summary>
        private Font 自定义字体;
        /// <summary>
        /// Scaled copy built by the 字体 getter and dropped by 清除缓存.
        /// </summary>
        private Font 缓存字体;

        /// <summary>
        /// 表示用于调试的控件名称。在设计控件时，请使用该属性进行标记。
        /// </summary>
        public string Name;
        //基本属性
        public void 清空() => 子控件s.Clear();

        /// <summary>
        /// Free space passed from one sibling to the next: 下区域 is what remains below docked strips
        /// and arranged rows, and 上区域 is the current row used by 左排列 and 右排列.
        /// </summary>
        class 可布局区域 { public Rectangle 上区域, 下区域; }
        /// <summary>
        /// Free area left after this control took its share; the next sibling reads it as its
        /// starting point.
        /// </summary>
        private 可布局区域 剩余可布局区域;
        /// <summary>
        /// Set at the start of 布局, so a read of 占有区域 during that same layout returns the old cache
        /// instead of recursing.
        /// </summary>
        private bool 已布局;

        #region 区域管理

        public class 边距
        {
            float 上, 下, 左, 右;
        }
        /// <summary>
        /// 控件内边距
        /// </summary>
        public 边距 内边距;
        /// <summary>
        /// 控件外边距
        /// </summary>
        public 边距 外边距;

        /// <summary>
        /// 控件在布局时占据的区域。该属性表示一个非常灵活的区域，可以动态地改变。当控件被应用时才视为确定。
        /// </summary>
        public Size 缺省的大小;

        /// <summary>
        /// 控件在布局时的位置。未确定布局时，该属性表示标准位置。
        /// </summary>
        private Point 缺省的位置;
        /// <summary>
        /// 控件宽度是否需要会调整到需要的范围。
        /// </summary>
        public bool 宽度自动;
        /// <summary>
        /// 控件高度是否会调整到需要的范围。
        /// </summary>
        public bool 高度自动;

        /// <summary>
        /// 表示一个控件需要申请的显示区域。该布局框架以分区布局为基础，通过停靠和排列控件的方式实现自动布局，以避免控件位置重叠。
        /// </summary>
        public enum 区域布局方式
        {
            /// <summary>
            /// 无布局方案。控件位置由用户指定，可能会与当前程序的其它控件区域重叠。
            /// </summary>
            无 = 0,
            /// <summary>
            /// 上停靠  在窗口上方留出一块区域，并填入控件。该控件高度使用用户指定的值，宽度与显示区派给的值一致。
            /// </summary>
            上停靠,
            /// <summary>
            /// 下停靠
            /// </summary>
            下停靠,
            /// <summary>
            /// 左停靠
            /// </summary>
            左停靠,
            /// <summary>
            /// 右停靠
            /// </summary>
            右停靠,
            /// <summary>
            /// 铺满  使控件占用整个剩余显示区域，并失去控件区继续进行自动布局的功能
            /// </summary>
            铺满,

            /// <summary>
            /// 将控件尝试左排列
            /// </summary>
            左排列,
            /// <summary>
            /// 将控件尝试右排列
            /// </summary>
            右排列,
            /// <summary>
            /// 将控件尝试上排列
            /// </summary>
            上排列,
            /// <summary>
            /// 将控件尝试下排列
            /// </summary>
            下排列,

            /// <summary>
            /// None of these has its own case in 布局, so they fall to its default and use the
            /// position given in 缺省区.
            /// </summary>
            右上角, 左上角, 右下角, 左下角, 居中, 水平居中, 垂直居中
        }
        /// <summary>
        /// 控件的布局方式
        /// </summary>
        public 区域布局方式 布局方式;
        /// <summary>
        /// 当需要相对其它控件布局时，可以使用该方式指定相对控件
        /// </summary>
        public 控件 相对的控件;

        /// <summary>
        /// 清空控件占用区域缓存。
        /// </summary>
        public void 清除缓存()
        {
            // Clears layout up the chain, then the scaled font, then recurses so every descendant
            // rebuilds its font at the new scale.
            清除显示区缓存();
            //清除缓存字体
            缓存字体 = null;
            foreach (var item in 子控件s)
                item.清除缓存();
        }
        /// <summary>
        /// 清除控件布局缓存。
        /// </summary>
        public void 清除显示区缓存()
        {
            // Invalidation goes upward, so any change makes every ancestor lay itself out again on
            // its next read of 占有区域. Siblings are laid out in turn from one shared free area, so
            // all of them are laid out again as well.
            父控件?.清除显示区缓存();
            // Children of this control are not reset here; 清除缓存 reaches them through its own
            // recursion.
            已布局 = false;
            if (父控件 != null) foreach (var item in 父控件.子控件s) item.已布局 = false;
        }

        /// <summary>
        /// 从占用区域开始刷新整个显示块
        /// </summary>
        public void 刷新显示区()
        {
            // The area passed up is already in the parent's coordinates.
            父控件?.刷新显示区(占有区域);
        }
        /// <summary>
        /// 刷新指定显示区块
        /// </summary>
        /// <param name="显示区域"></param>
        public virtual void 刷新显示区(Rectangle 显示区域)
        {
            // Each level shifts the area by its own offset into its parent's coordinates. The
            // chain ends at a control with no parent unless an override stops it first.
            显示区域.X += 占有区域.X;
            显示区域.Y += 占有区域.Y;

		    父控件?.刷新显示区(显示区域);
        } 
        #endregion

        #region 样式

        /// <summary>
        /// 背景色
        /// </summary>
        public Color 背景色 { get; set; }
        /// <summary>
        /// 边框颜色
        /// </summary>
        public Color 边框颜色 { get; set; }
        /// <summary>
        /// 字体
        /// </summary>
        public Font 字体
        {
            get
            {
                if (缓存字体 == null)
                {
                    // Built once from the own or inherited font with its size multiplied by 缩放; a
                    // 10pt base at scale 1.5 gives 15pt.
                    Font 字体 = GetFont();
                    缓存字体 = new Font(字体.FontFamily, 字体.Size * 缩放, 字体.Style);
                }
                return 缓存字体;
            }
            set 
            { 
                // Setting a font clears the cached scaled fonts and layout, like a new scale does.
                自定义字体 = value; 
                清除缓存();
            }
        }

        private Font GetFont()
        {
            if (自定义字体 != null) return 自定义字体;
            // Walks up the parents until one has its own font.
            return 父控件.GetFont();
        }

        #endregion
        #region 布局
        /// <summary>
        /// 获取控件在显示时使用的区域。该属性与 Control.DisplayRect 意思相反，具有重要的布局意义。
        /// <para>在布局前、后有不同含义。在布局前的值仅表示一个设计器值，真正的值要根据实际布局计算出来。</para>
        /// </summary>
        public Rectangle 占有区域
        {
            get {
                // The first read after any invalidation runs 布局, which may first lay out earlier
                // siblings.
                if (!已布局) 布局();
                return 控件区域缓存;
            }
        }
        void 布局()
        {
            已布局 = true;
            // A control without a parent keeps whatever area was last cached.
            if (父控件 == null) return;
            //计算该控件是否分配了一个新的区域
            可布局区域 lastRect;
            int index = 父控件.子控件s.IndexOf(this);

            // The first child starts from the parent's whole size at the origin, because child
            // areas are relative to the parent.
            if (index == 0) lastRect = new 可布局区域 { 下区域 = new Rectangle(0, 0, 父控件.Get宽度(), 父控件.Get高度()) };
            else
            {
                // Reading the previous sibling's area lays it out first, so the area it leaves is
                // there even when this control is read before it.
                var 上一个 = 父控件.子控件s[index - 1];
                _ = 上一个.占有区域;
                // The previous sibling's leftover object is taken by reference and changed below,
                // so the whole sibling chain shares and mutates one instance.
                lastRect = 上一个.剩余可布局区域;
            }
            // A previous sibling still in its own layout has no free area yet. The flag is reset
            // so the next read lays this control out again.
            if (lastRect == null) { 已布局 = false; return; }

            // In docked and fill modes one of these reads 占有区域. Because 已布局 is already set, that
            // read returns the previous cache, and the docking case overwrites that side anyway.
            int width = Get宽度();
            int height = Get高度();

            switch (布局方式)
            {
                case 区域布局方式.上停靠:
                    // Top dock takes the free area's full width and its own height from the top,
                    // then moves the free top edge down. For example, free (0,0,800,600) with
                    // height 30 gives (0,0,800,30) and leaves (0,30,800,570).
                    if (lastRect.下区域.Height >= 0)
                    {
                        //缓存可显示的区域
                        控件区域缓存 = lastRect.下区域;
                        //缓存可显示的区域
                        控件区域缓存.Height = height;
                        //扣除其它区域
                        lastRect.下区域.Y += height;
                        lastRect.下区域.Height -= height;
                    }
                    break;
                case 区域布局方式.下停靠:
                    // Bottom dock places itself only when the remaining height fits; otherwise
                    // both the cache and the free area stay as they were. Free (0,30,800,570) with
                    // height 20 gives Y 580 and leaves a height of 550.
                    if (lastRect.下区域.Height >= height)
                    {
                        //缓存可显示的区域
                        控件区域缓存 = lastRect.下区域;
                        控件区域缓存.Y = lastRect.下区域.Bottom - height;
                        //缓存可显示的区域
                        控件区域缓存.Height = height;
                        //扣除其它区域
                        lastRect.下区域.Height -= height;
                    }
                    break;
                case 区域布局方式.左停靠:
                    // Left dock takes the free area's full height and its own width from the left,
                    // then moves the free left edge right.
                    if (lastRect.下区域.Width >= 0)
                    {
                        //缓存可显示的区域
                        控件区域缓存 = lastRect.下区域;
                        //缓存可显示的区域
                        控件区域缓存.Width = width;
                        //扣除其它区域
                        lastRect.下区域.X += width;
                        lastRect.下区域.Width -= width;
                    }
                    break;
                case 区域布局方式.右停靠:
                    // Right dock places itself against the free right edge only when the width
                    // fits, then narrows the free area.
                    if (lastRect.下区域.Width >= width)
                    {
                        //缓存可显示的区域
                        控件区域缓存 = lastRect.下区域;
                        控件区域缓存.X = lastRect.下区域.Right - width;
                        //缓存可显示的区域
                        控件区域缓存.Width = width;
                        //扣除其它区域
                        lastRect.下区域.Width -= width;
                    }
                    break;
                case 区域布局方式.铺满:
                    //缓存可显示的区域
                    控件区域缓存 = lastRect.下区域;
                    // The free area keeps its position but becomes 0x0, so any sibling after a
                    // fill control receives a zero-size area.
                    lastRect.下区域.Height = 0;
                    lastRect.下区域.Width = 0;
                    break;
                case 区域布局方式.左排列:
                case 区域布局方式.右排列:
                    // Arranged controls share a row held in 上区域. When the row lacks width, a new
                    // row of this control's height is cut from the top of 下区域. When the row is too
                    // short, the row and 下区域's top grow by the difference. For example, 20x20
                    // buttons in an 800-wide area first create the row (0,0,800,20) and move 下区域
                    // down to y 20.
                    if (lastRect.上区域.Width < width)
                    {
                        var newRect = new Rectangle(lastRect.下区域.X, lastRect.下区域.Y, lastRect.下区域.Width, height);
                        lastRect.上区域 = newRect;
                        lastRect.下区域.Y += height;
                        lastRect.下区域.Height -= height;
                    }
                    else if (lastRect.上区域.Height < height)
                    {
                        int 差 = height - lastRect.上区域.Height;
                        lastRect.上区域.Height = height;
                        lastRect.下区域.Y += 差;
                        lastRect.下区域.Height -= 差;
                    }
                    if (布局方式 == 区域布局方式.左排列)
                    {
                        //缓存可显示的区域
                        控件区域缓存 = new Rectangle(lastRect.上区域.X, lastRect.上区域.Y, width, height);
                        // Left arrangement packs from the row's left edge and moves that edge
                        // right.
                        lastRect.上区域.X += width;
                    }
                    else
                    {
                        //缓存可显示的区域
                        控件区域缓存 = new Rectangle(lastRect.上区域.Right - width, lastRect.上区域.Y, width, height);
                    }
                    // Right arrangement places at the row's right edge, and this narrowing steps
                    // later ones leftward: three 20-wide controls in the row (0,0,800,20) land at
                    // x 780, 760 and 740.
                    lastRect.上区域.Width -= width;
                    break;
                default:
                    // 无 and the modes without their own case keep the position the user gave.
                    控件区域缓存 = new Rectangle(缺省的位置, new Size(width, height));
                    break;
            }

            // Stored so the next sibling's layout can continue from it.
            剩余可布局区域 = lastRect;
        }
        /// <summary>
        /// 根据实际情况计算控件定义的缺省区域，若之前设置为0则使用父控件的缺省区域。
        /// </summary>
        public Rectangle 缺省区
        {
            get => new Rectangle(缺省的位置, 缺省的大小); set
            {
                // Setting the area clears cached fonts down the subtree and layout up the chain.
                缺省的大小 = value.Size;
                缺省的位置 = value.Location;
                清除缓存();
            }
        }
        class 控件位置信息
        {
            RectangleF rect;
            float 缩放;
        }
        private 可布局区域 计算可布局区域()
        {
            var r = new 可布局区域();
            r.上区域 = new Rectangle(0, 0, 父控件.Get宽度(), 父控件.Get高度());
            int index = 子控件s.IndexOf(this);
            if (index == 0) return r;

            for (int i = 0; i < index; i++)
            {
                Rectangle 占有区域 = 子控件s[i].占有区域;
            }
            return r;
        }

        /// <summary>
        /// 计算左停靠控件的高度，并在出现跳跃的情况下取较大的值（将多个控件看作一组）
        /// </summary>
        /// <param name="可布局区域"></param>
        /// <returns></returns>
        private int 计算左停靠高度(Region 可布局区域)
        {
            // Scans the region's bounding rows at x = 0 and returns the longest run of consecutive
            // rows inside it. Visible rows 0–9 and 20–49 give max(10, 30) = 30.
            RectangleF rect = 可布局区域.GetBounds(CreateGraphics());
            if (rect.IsEmpty) return 0;

            int maxHeight = 0;
            int currentHeight = 0;
            bool inRegion = false;

            for (int y = (int)rect.Top; y <= rect.Bottom; y++)
            {
                bool isVisible = 可布局区域.IsVisible(0, y);
                if (isVisible)
                {
                    if (!inRegion)
                    {
                        inRegion = true;
                        currentHeight = 1;
                    }
                    else
                    {
                        currentHeight++;
                    }
                }
                else
                {
                    if (inRegion)
                    {
                        maxHeight = Math.Max(maxHeight, currentHeight);
                        inRegion = false;
                    }
                }
            }
            // A run that reaches the bottom row is closed here.
            if (inRegion)
            {
                maxHeight = Math.Max(maxHeight, currentHeight);
            }

            return maxHeight;
        }
        private Rectangle 计算控件区域()
        {
            //计算上一个控件
            Rectangle lastRect = new Rectangle();
            // When 相对的控件 is set, the position is taken relative to its laid-out area; otherwise
            // that area is empty at the origin.
            if (相对的控件 != null)
                lastRect = 相对的控件.占有区域;
            Rectangle rect = new Rectangle();

            rect.X = 缺省区.X;
            rect.Y = 缺省区.Y;
            rect.Width = Get宽度();
            rect.Height = Get高度();

            switch (布局方式)
            {
                case 区域布局方式.无:
                    break;
                case 区域布局方式.铺满:
                    int top = lastRect.Bottom;
                    rect = new Rectangle(top, 0, 父控件.Get宽度(), 父控件.Get高度() - top);
                    break;
                case 区域布局方式.右上角:
                    rect = new Rectangle(0, 0, Get宽度(), Get高度());

                    break;
                case 区域布局方式.左上角:
                    break;
                case 区域布局方式.右下角:
                    break;
                case 区域布局方式.左下角:
                    break;
                case 区域布局方式.居中:
                    break;
                case 区域布局方式.上停靠:
                case 区域布局方式.上排列:
                    rect = new Rectangle(0, lastRect.Bottom, 父控件.Get宽度(), Get高度());

                    break;
                case 区域布局方式.下停靠:
                    break;
                case 区域布局方式.左排列:
                    rect = new Rectangle(lastRect.Right, 0, Get宽度(), Get高度());
                    break;
                case 区域布局方式.左停靠:
                    //占不了下个控件的位置
                    var 可布局区域 = 计算可布局区域();
                    rect = new Rectangle(lastRect.Right, 0, Get宽度(), Get高度());
                    break;
                case 区域布局方式.右停靠:
                case 区域布局方式.右排列:
                    // Right modes sit just left of the reference control, or against the parent's
                    // right edge when there is none, with full parent height. They return after a
                    // (-1,+1) shift and so skip the shift below.
                    if (lastRect != new Rectangle()) rect = new Rectangle(lastRect.X - Get宽度(), 0, Get宽度(), 父控件.Get高度());
                    else rect = new Rectangle(父控件.Get宽度() - Get宽度(), 0, Get宽度(), 父控件.Get高度());
                    rect.Offset(-1, 1);
                    return rect;
                case 区域布局方式.水平居中:
                    break;
                case 区域布局方式.垂直居中:
                    break;
                default:
                    break;
            }
            // Every mode that reaches this line ends shifted one pixel right and down.
            rect.X++; rect.Y++;
            return rect;
        }
        #endregion

        /// <summary>
        /// 表示该任一控件当前是否可点击。
        /// </summary>
        public bool 可点击 => this.点击 != null;

        /// <summary>
        /// 获取该控件的父容器。任何控件都必须有一个父容器，否则不生效。
        /// </summary>
        public 控件 父控件 { get; private set; }

        /// <summary>
        /// 相对缩放值，缺省时为0，表示使用父容器缩放值。当该值与 父控件.相对缩放 相同时，表示等于父容器缩放值。
        /// <para>注意，当本属性会改变控件大小。</para>
        /// </summary>
        public virtual float 缩放
        {
            get {
                // 0 means inherit the parent's scale unchanged; any other value multiplies it, so
                // 1.5 under a parent at 2 gives 3.
                if (默认缩放 == 0) return 父控件.缩放;
                return 父控件.缩放 * 默认缩放;
            }
            set {
                // Only a real change clears caches, which rebuilds fonts and layout for the
                // subtree.
                if (默认缩放 != value)
                {
                    默认缩放 = value;
                    清除缓存();
                }
            }
        }
        /// <summary>
        /// Relative factor; the default 0 means inherit the parent's scale.
        /// </summary>
        internal float 默认缩放;

        /// <summary>
        /// 当生成布局算法，获取的当前控件大小。控件使用该尺寸进行绘图，若要改变该尺寸，应该修改缩放值或者Width值，而不是直接修改Size。
        /// 当控件存在自动布局算法时，该算法负责调整区域与控件的大小。
        /// <para>当控件本身具有非名义大小时，可以非常方便地表示一个控件。</para>
        /// </summary>
        public Size Size => new Size(Get宽度(), Get高度());


        /// <summary>
        /// Order matters: layout passes free space from each child to the next, and drawing follows
        /// this order, so later children paint over earlier ones.
        /// </summary>
        private List<控件> 子控件s = new List<控件>();

        //基本方法

        /// <summary>
        /// 执行绘图行为
        /// </summary>
        /// <param name="绘图器"></param>
        /// <param name="rect"></param>
        public void 绘图(Graphics 绘图器, Rectangle rect)
        {
            // 保存原始裁剪区域
            RectangleF 原始裁剪 = 绘图器.ClipBounds;

            // 绘制背景
            if (背景色 != default(Color))
            {
                using (SolidBrush 背景画笔 = new SolidBrush(背景色))
                {
                    绘图器.FillRectangle(背景画笔, rect);
                }
            }

            // 绘制边框

            if (边框颜色 != default(Color))
                绘图器.DrawRectangle(new Pen(边框颜色), rect);

            // The control's own content is drawn before its children, so children paint over it.
            本控件最后绘图(绘图器, rect);

            // 绘制子控件
            foreach (var child in 子控件s)
            {
                // Child areas are relative to this control, so they are offset by rect's origin
                // before drawing.
                Rectangle childRect = child.占有区域;
                childRect.X += rect.X;
                childRect.Y += rect.Y;

                // 检查子控件是否在可见区域内
                RectangleF 剪接额 = 原始裁剪;
                // A child outside the current clip is skipped. Otherwise the clip is widened by
                // one pixel right and down, because DrawRectangle's right and bottom edges fall on
                // Right and Bottom and would be cut off.
                剪接额.Intersect(childRect);

                if (!剪接额.IsEmpty)
                {
                    // 微扩大剪裁区域
                    剪接额.Height = 剪接额.Height + 1;
                    剪接额.Width++;


                    // 裁剪绘图区域
                    绘图器.SetClip(剪接额);

                    // 调用子控件绘制
                    child.绘图(绘图器, childRect);
                }
            }
            // 恢复原始裁剪区域
            绘图器.SetClip(原始裁剪);

        }
        /// <summary>
        /// 取得该控件宽度。请不要直接修改Width，而是最好通过覆盖或设计布局样式来修改。
        /// </summary>
        /// <returns></returns>
        public virtual int Get宽度()
        {
            // Top, bottom and fill docking take the width from the laid-out area, that is, from
            // the parent's free space. Other modes use the automatic width or the designed width
            // times scale, so 100 at scale 1.5 gives 150.
            switch (布局方式)
            {
                case 区域布局方式.上停靠:
                case 区域布局方式.下停靠:
                case 区域布局方式.铺满:
                    return 占有区域.Width;
                default:
                    break;

            }
            if (宽度自动) return 计算自动宽度();
            return (int)(缺省的大小.Width * 缩放);

        }
        /// <summary>
        /// 取得该控件高度。请不要直接修改Height，而是最好通过覆盖或设计布局样式来修改。
        /// </summary>
        /// <returns></returns>
        public virtual int Get高度()
        {
            // Left, right and fill docking take the height from the laid-out area. Other modes use
            // the automatic height or the designed height times scale.
            switch (布局方式)
            {
                case 区域布局方式.左停靠:
                case 区域布局方式.右停靠:
                case 区域布局方式.铺满:

                    return 占有区域.Height;
                default:
                    break;
            }
            if (高度自动) return 计算自动高度();
            return (int)(缺省的大小.Height * 缩放);
        }
        public int Y
        {
            get
            {
                // Only fill and top or bottom docking report a laid-out position; every other mode
                // reports the designed Y.
                switch (布局方式)
                {
                    case 区域布局方式.铺满:
                        return 0;
                    case 区域布局方式.上停靠:
                    case 区域布局方式.下停靠:
                        return 占有区域.Y;
                    default:
                        return 缺省的位置.Y;
                }
            }
        }
        public int X
        {
            get
            {
                // 左排列 reports its laid-out X, but 右排列 and the remaining modes report the designed
                // X.
                switch (布局方式)
                {
                    case 区域布局方式.铺满:
                        return 0;
                    case 区域布局方式.左停靠:
                    case 区域布局方式.右停靠:
                    case 区域布局方式.左排列:
                        return 占有区域.X;
                    default:
                        return 缺省的位置.X;
                }
            }
        }

        /// <summary>
        /// 子类需要重写本方法来加入绘图算法。
        /// </summary>
        /// <param name="绘图器"></param>
        /// <param name="rect"></param>
        public virtual void 本控件最后绘图(Graphics 绘图器, Rectangle rect) { }
        /// <summary>
        /// 获取该容器自动申请的高度。
        /// <para>该方法的计算结果由布局方案决定，请提前确认布局方案是否正确，若没有子类控件，则返回0。</para>
        /// </summary>
        /// <returns></returns>
        public virtual int 计算自动高度()
        {
            // Merges each child's vertical span and returns the covered extent. Side-docked and
            // fill children are skipped, since their height comes from this control. Children at Y
            // 0 with height 30 and at Y 30 with height 20 give 50.
            if (子控件s.Count == 0) return 0;
            int maxY = 0;

            // 先计算总高度确定布局基准点
            int minY = int.MaxValue;
            foreach (var child in 子控件s)
            {
                switch (child.布局方式)
                {
                    case 区域布局方式.左停靠:
                    case 区域布局方式.右停靠:
                    case 区域布局方式.铺满:
                        continue;
                }
                并入(ref minY, ref maxY, child.Y, child.Get高度());
            }

            // Returns the span of the merged intervals, or 0 if every child is skipped.
            return minY == int.MaxValue ? 0 : maxY - minY;
        }

        /// <summary>
        /// 获取该容器自动申请的宽度。
        /// <para>该方法的计算结果由布局方案决定，请提前确认布局方案是否正确，若没有子类控件，则返回0。</para>
        /// </summary>
        /// <returns></returns>
        public virtual int 计算自动宽度()
        {
            // The same merge runs horizontally, skipping top-docked, bottom-docked and fill
            // children, since their width comes from this control.
            if (子控件s.Count == 0) return 0;
            int maxX = 0;

            // 先计算总宽度确定布局基准点
            int minX = int.MaxValue;
            foreach (var child in 子控件s)
            {
                switch (child.布局方式)
                {
                    case 区域布局方式.上停靠:
                    case 区域布局方式.下停靠:
                    case 区域布局方式.铺满:
                        continue;
                }
                并入(ref minX, ref maxX, child.X, child.Get宽度());
            }

            return minX == int.MaxValue ? 0 : maxX - minX;
        }
        /// <summary>
        /// Widens the running interval to cover 起始..起始+长度, and any gap is counted too: 0–10
        /// followed by 20–30 yields 0–30.
        /// </summary>
        private static void 并入(ref int minY, ref int maxY, int 起始, int 长度)
        {
            int 终止 = 起始 + 长度;

            if (起始 >= maxY)
            {
                // 新区间完全在右侧
                maxY = 终止;
                if (起始 < minY) minY = 起始; // 保持左端点
            }
            else if (终止 <= minY)
            {
                // 新区间完全在左侧
                minY = 起始;
            }
            else
            {
                // 新区间与当前区间有重叠
                if (起始 < minY) minY = 起始;
                if (终止 > maxY) maxY = 终止;
            }
        }

        /// <summary>
        /// 点击事件句柄。缺省的点击事件，可通过代码快速添加。
        /// </summary>
        public event EventHandler 点击;
        /// <summary>
        /// 放开鼠标左键事件句柄。缺省的绑定鼠标左键事件，可通过代码快速添加。
        /// </summary>
        public event EventHandler 放开鼠标左键;

        /// <summary>
        /// 子类需要重写该方法来加入用户默认鼠标单击算法。
        /// </summary>
        /// <param name="e"></param>
        /// <returns></returns>
        public virtual bool 处理被鼠标单击(MouseEventArgs e)
        {
            // Returns true only when a 点击 handler is attached and has been invoked; false tells
            // the caller that nothing handled the click.
            if (点击 != null)
            {
                点击?.Invoke(this, e);
                return true;
            }
            return false;
        }
        internal 控件 坐标所在控件(MouseEventArgs e)
        {
            控件 r = null;
            // Every child is tested and the last hit wins, so among overlapping children the one
            // drawn on top is returned. The result is null when no child contains the point; this
            // control itself is never returned.
            foreach (var item in 子控件s)
            {
                // A child's area is relative to this control, so the location is shifted into the
                // child's coordinates before testing one level deeper.
                if (item.占有区域.Contains(e.Location))
                {
                    r = item.坐标所在控件(new MouseEventArgs(e.Button, e.Clicks, e.X - item.占有区域.X, e.Y - item.占有区域.Y, e.Delta));
                    // A hit child with no deeper hit is itself the answer.
                    if (r == null) r = item;
                }
            }
            return r;
        }
        internal bool? 鼠标单击(MouseEventArgs e, RectangleF 父区)
        {
            // 先检查子控件
            var r = 坐标所在控件(e)?.处理被鼠标单击(e);
            return r;
        }
        /// <summary>
        /// 添加一个子控件，并设置其父控件。
        /// </summary>
        /// <param name="控件"></param>
        public void 添加控件(控件 控件)
        {
            // The parent is set first so the child's inherited font and scale resolve. Then layout
            // is invalidated for this control, its ancestors and its siblings, and this control's
            // area is repainted.
            控件.父控件 = this;
            子控件s.Add(控件);
            清除显示区缓存();
            刷新显示区();
        }

        public virtual Graphics CreateGraphics()
        {
            // Delegated up the chain, so a control without a parent must override this to supply a
            // Graphics.
            return 父控件.CreateGraphics();
        }
    }
}
