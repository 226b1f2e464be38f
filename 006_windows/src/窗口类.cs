/*
 * A Windows Forms base window sets up one owner-drawn tooltip for its controls and loads the
 * program icon once from the entry assembly. It also lets plain panels, picture boxes and 无边标签
 * drag or maximize the window, and runs deferred work when the message loop goes idle. Controls
 * that have tooltip text get hover handlers that start a per-control timer and show the tip under
 * the control; those handlers and timers are removed when the control or the window is disposed. A
 * static queue replaces a queued action that has the same method and target, and runs one action
 * per Application.Idle event. PropertyGridCn uses that queue to widen its name column to fit
 * property names, and reaches into non-public PropertyGrid members through reflection.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using Application = System.Windows.Forms.Application;
using Control = System.Windows.Forms.Control;
using Point = System.Drawing.Point;
using PropertyGrid = System.Windows.Forms.PropertyGrid;
using Rectangle = System.Drawing.Rectangle;

public class 窗口类 : 基础窗口类
{
    /// <summary>
    /// Shared by every control on this window; it is disposed only in 释放提示资源.
    /// </summary>
    public ToolTip toolTip;
    /// <summary>
    /// One static queue for all windows, so a resize in any window competes with every other queued
    /// action; Add, RemoveAt and FindIndex lock on the list itself.
    /// </summary>
    private static System.Collections.Generic.List<System.Action> 空闲时事情s = new List<Action>();
    /// <summary>
    /// 软件图标
    /// </summary>
    public static Icon 软件图标;
    /// <summary>
    /// Runs once per application domain, so a single Idle subscription drains the queue for all
    /// windows.
    /// </summary>
    static 窗口类()
    {
        Application.Idle += 空闲;
    }
    public 窗口类() : base()
    {
        this.SuspendLayout();
        this.toolTip = new System.Windows.Forms.ToolTip(new System.ComponentModel.Container());
        // HandleDestroyed also fires when a handle is recreated, so both events go to a handler
        // that does nothing until disposal has actually begun.
        this.HandleDestroyed += 释放提示资源;
        this.Disposed += 释放提示资源;
        // Binds any control whose tip pops up through the normal path, which covers controls given
        // tooltip text after OnShown.
        this.toolTip.Popup += 绑定弹出提示生命周期;
        this.toolTip.InitialDelay = 500;
        this.toolTip.BackColor = System.Drawing.Color.LightYellow;
        this.toolTip.ForeColor = System.Drawing.Color.CadetBlue;
        // OwnerDraw must be on for the Draw handler below to run; the text colour comes from that
        // handler, not from ForeColor.
        this.toolTip.OwnerDraw = true;
        this.toolTip.Active = true;
        this.toolTip.SetToolTip(this, "可调节窗口大小");
        // The tip font is 80% of the form font, for example 10pt gives 8pt; the Draw and Popup
        // handlers capture this variable, so reassigning it on FontChanged updates both.
        var toolTipFont = new Font(this.Font.FontFamily, this.Font.Size * 0.8f);
        this.FontChanged += (o, e) =>
        {
            toolTipFont = new Font(this.Font.FontFamily, this.Font.Size * 0.8f);
        };
        this.toolTip.Draw += (o, e) =>
        {
            e.DrawBackground();
            e.DrawBorder();
            // Text is drawn 2 px in from the top-left corner, inside the border.
            e.Graphics.DrawString(
                e.ToolTipText,
                toolTipFont,
                Brushes.Black,
                new PointF(2, 2));
        };

        this.toolTip.Popup += (sender, e) =>
        {
            // Measured with the same font the Draw handler uses, so the popup fits the drawn text;
            // the extra 6 px of height covers the 2 px offset and the border, for example 80x15
            // becomes 80x21.
            var 量 = TextRenderer.MeasureText(
                                this.toolTip.GetToolTip(e.AssociatedControl),
                                toolTipFont);
            量.Height += 6;
            e.ToolTipSize = Size.Ceiling(量);
        };

        // Any failure while loading the icon is swallowed and the window keeps its default icon; a
        // null result is retried by the next window constructed.
        try
        {
            if (软件图标 == null)
            {
                string path = Assembly.GetEntryAssembly().Location;
                软件图标 = GetHighResolutionIcon(path);
            }

            if (软件图标 != null)
                this.Icon = 软件图标;
        }
        catch
        {
        }

        // Setting the theme font raises FontChanged, which rebuilds the tooltip font to match.
        this.Font = renvonix.主题.字体;

        this.ResumeLayout();
    }
    /// <summary>
    /// Extracts only the icon at index 0 of the file and wraps its large handle; returns null when
    /// the file yields no large icon.
    /// </summary>
    public static System.Drawing.Icon GetHighResolutionIcon(string filePath)
    {
        IntPtr[] largeIcons = new IntPtr[1];
        IntPtr[] smallIcons = new IntPtr[1];

        // 提取图标资源
        ExtractIconEx(filePath, 0, largeIcons, smallIcons, 1);

        // 使用返回的 HICON 生成 Icon
        if (largeIcons[0] != IntPtr.Zero)
        {
            System.Drawing.Icon hic = System.Drawing.Icon.FromHandle(largeIcons[0]);
            return hic;
        }

        return null;
    }

    [DllImport("shell32.dll", CharSet = CharSet.Auto)]
    private static extern IntPtr ExtractIcon(IntPtr hInst, string lpszExeFileName, uint nIconIndex);

    [DllImport("shell32.dll", CharSet = CharSet.Auto)]
    private static extern uint ExtractIconEx(string lpszFile, int nIconIndex, IntPtr[] phiconLarge, IntPtr[] phiconSmall, uint nIcons);

    /// <summary>
    /// Tooltip binding walks the whole control tree, but drag and double-click handlers go only on
    /// direct children of the form; both happen before Shown subscribers run.
    /// </summary>
    protected override void OnShown(EventArgs e)
    {
        绑定可靠提示(this);
        foreach (Control c in this.Controls)
        {
            绑定窗口控制功能(c);
        }

        base.OnShown(e);
    }
    /// <summary>
    /// Only controls with tooltip text at this moment are bound, and HashSet.Add returning false
    /// keeps repeat calls (OnShown, then each Popup) from subscribing twice. Recursion continues
    /// even under bound controls, so children added later are picked up.
    /// </summary>
    private void 绑定可靠提示(System.Windows.Forms.Control control)
    {
        if (this.提示资源已释放 ||
            this.IsDisposed ||
            this.Disposing ||
            control == null ||
            control.IsDisposed ||
            control.Disposing)
            return;
        if (!string.IsNullOrEmpty(this.toolTip.GetToolTip(control)) &&
            this.已绑定提示控件.Add(control))
        {
            control.MouseEnter += this.显示可靠提示;
            control.MouseLeave += this.隐藏可靠提示;
            control.Disposed += this.解绑可靠提示;
        }

        foreach (System.Windows.Forms.Control child in control.Controls)
        {
            绑定可靠提示(child);
        }
    }
    /// <summary>
    /// Each control gets one timer, created on first hover and reused; Stop then Start restarts the
    /// countdown if the mouse re-enters. The interval has a 100 ms floor: InitialDelay 500 gives
    /// 500, InitialDelay 0 gives 100.
    /// </summary>
    private void 显示可靠提示(object sender, System.EventArgs e)
    {
        var control = sender as System.Windows.Forms.Control;
        if (this.提示资源已释放 ||
            this.IsDisposed ||
            this.Disposing ||
            control == null ||
            control.IsDisposed ||
            control.Disposing ||
            !control.Visible ||
            !control.Enabled)
            return;

        if (!this.提示延时器.TryGetValue(control, out var 延时器))
        {
            延时器 = new System.Windows.Forms.Timer();
            // The tick handler does not stop the timer itself; 弹出可靠提示 stops it, so each hover
            // shows the tip at most once.
            延时器.Tick += (o, args) => this.弹出可靠提示(control);
            this.提示延时器[control] = 延时器;
        }

        延时器.Stop();
        延时器.Interval = System.Math.Max(100, this.toolTip.InitialDelay);
        延时器.Start();
    }
    /// <summary>
    /// The timer is stopped before the control is rechecked, so a control that became hidden or
    /// disabled during the delay does not keep ticking. The tip is shown at the control's bottom
    /// centre for AutoPopDelay; a 120x30 control gives (60, 30).
    /// </summary>
    private void 弹出可靠提示(System.Windows.Forms.Control control)
    {
        if (this.提示资源已释放 || this.IsDisposed || this.Disposing || control == null)
            return;
        if (this.提示延时器.TryGetValue(control, out var 延时器))
            延时器.Stop();
        if (control.IsDisposed ||
            control.Disposing ||
            !control.IsHandleCreated ||
            !control.Visible ||
            !control.Enabled)
            return;

        var 文本 = this.toolTip.GetToolTip(control);
        if (string.IsNullOrEmpty(文本))
            return;

        this.toolTip.Show(
            文本,
            control,
            control.Width / 2,
            control.Height,
            this.toolTip.AutoPopDelay);
    }
    /// <summary>
    /// Stopping the pending timer keeps a tip from appearing after the mouse has left; Hide needs a
    /// live handle.
    /// </summary>
    private void 隐藏可靠提示(object sender, System.EventArgs e)
    {
        var control = sender as System.Windows.Forms.Control;
        if (this.提示资源已释放 || this.IsDisposed || this.Disposing || control == null)
            return;

        if (this.提示延时器.TryGetValue(control, out var 延时器))
            延时器.Stop();
        if (control.IsDisposed || control.Disposing || !control.IsHandleCreated)
            return;
        this.toolTip.Hide(control);
    }
    /// <summary>
    /// Runs when a bound control is disposed: its timer is disposed, its handlers and set entry are
    /// removed, and any tip still open is hidden through the form.
    /// </summary>
    private void 解绑可靠提示(object sender, System.EventArgs e)
    {
        var control = sender as System.Windows.Forms.Control;
        if (control == null)
            return;

        if (this.提示延时器.TryGetValue(control, out var 延时器))
        {
            延时器.Dispose();
            this.提示延时器.Remove(control);
        }
        control.MouseEnter -= this.显示可靠提示;
        control.MouseLeave -= this.隐藏可靠提示;
        control.Disposed -= this.解绑可靠提示;
        this.已绑定提示控件.Remove(control);
        if (!this.提示资源已释放 && !this.IsDisposed && !this.Disposing && this.IsHandleCreated)
            this.toolTip.Hide(this);
    }
    /// <summary>
    /// The controls currently carrying tooltip handlers, used for de-duplication and bulk
    /// unsubscribe at teardown.
    /// </summary>
    private readonly System.Collections.Generic.HashSet<System.Windows.Forms.Control> 已绑定提示控件 = new System.Collections.Generic.HashSet<System.Windows.Forms.Control>();
    /// <summary>
    /// One hover timer per control, keyed by the control.
    /// </summary>
    private readonly System.Collections.Generic.Dictionary<System.Windows.Forms.Control, System.Windows.Forms.Timer> 提示延时器 = new System.Collections.Generic.Dictionary<System.Windows.Forms.Control, System.Windows.Forms.Timer>();
    /// <summary>
    /// Set once at teardown; every tooltip handler checks it so nothing touches the disposed
    /// tooltip or timers afterwards.
    /// </summary>
    private bool 提示资源已释放;
    /// <summary>
    /// 设置默认字体大小,排除按钮
    /// </summary>
    /// <param name="control"></param>
    public static void 设置默认字体(System.Windows.Forms.Control control, Font font, Font 粗体)
    {
        // A control is treated as still on the default font only when its size equals the theme
        // font size; bold controls get 粗体 and the rest get font. The root is always checked, but
        // any 按钮 child is skipped together with its whole subtree.
        if (renvonix.主题.字体.Size == control.Font.Size)
        {
            if (control.Font.Style == FontStyle.Bold)
                control.Font = 粗体;
            else
                control.Font = font;
        }
        foreach (Control c in control.Controls)
        {
            if (c is renvonix.按钮)
            {
                continue;
            }

            设置默认字体(c, font, 粗体);
        }
    }
    /// <summary>
    /// 窗口可拖动
    /// </summary>
    /// <param name="control"></param>
    public void 绑定窗口控制功能(Control control)
    {
        // UserControl and 自动高度面板 are rejected first, so they get no handlers even if they derive
        // from Panel.
        if (control is System.Windows.Forms.UserControl || control is 自动高度面板)
            return;
        if ((control is Panel || control is PictureBox || control is 无边标签))
        {
            control.MouseDown += OnMouseDown;
            control.DoubleClick += 窗口被双击;
        }
    }
    public const int WM_SYSCOMMAND = 0x0112;
    public const int SC_MOVE = 0xF010;
    /// <summary>
    /// SC_MOVE + HTCAPTION makes the system start a move as if the title bar had been grabbed.
    /// </summary>
    private const int HTCAPTION = 0x0002;
    [DllImport("user32.dll")]
    public static extern bool ReleaseCapture();
    [DllImport("user32.dll")]
    public static extern bool SendMessage(IntPtr hwnd, int wMsg, int wParam, int lParam);
    /// <summary>
    /// Only a single left press starts the drag. Capture is released first so the system move loop
    /// gets the mouse, and the message goes to the top-level window's handle. Errors, such as a
    /// control with no top-level parent, are swallowed.
    /// </summary>
    private static void OnMouseDown(object o, MouseEventArgs e)
    {
        try
        {
            var control = o as Control;

            if (e.Clicks == 1)
            {
                if (e.Button == MouseButtons.Left)
                {
                    ReleaseCapture();
                    SendMessage(control.TopLevelControl.Handle,
                        WM_SYSCOMMAND,
                        SC_MOVE + HTCAPTION, 0);
                }
            }
        }
        catch (Exception)
        {
        }
    }
    /// <summary>
    /// Toggles between Normal and Maximized; a minimized window or a top-level control that is not
    /// a Form is left unchanged.
    /// </summary>
    private static void 窗口被双击(object o, EventArgs e)
    {
        var control = o as Control;
        if (control.TopLevelControl is Form form)
        {
            if (form.WindowState == FormWindowState.Normal)
            {
                form.WindowState = FormWindowState.Maximized;
            }
            else if (form.WindowState == FormWindowState.Maximized)
            {
                form.WindowState = FormWindowState.Normal;
            }
        }
    }
    /// <summary>
    /// 当界面空闲时候执行指定事情
    /// </summary>
    /// <param name="a"></param>
    /// <returns></returns>
    public static bool 添加空闲执行(System.Action a)
    {
        // Adds a one-shot Idle handler that unsubscribes itself in finally, so it runs on the next
        // idle even if the action throws. The variable starts as null so the lambda can refer to
        // itself. Unlike the queue, every action added here runs on the same idle event, and the
        // method always returns true.
        EventHandler handler = null;
        handler = (sender, e) =>
        {
            try
            {
                a();
            }
            catch (Exception)
            {

            }
            finally
            {
                Application.Idle -= handler;
            }
        };
        Application.Idle += handler;
        return true;
    }

    public static bool 添加唯一空闲执行(System.Action a)
    {
        // A null action returns false. An action with the same method and target as a queued one
        // replaces it in place and returns false, so repeated resize events from one
        // PropertyGridCn leave a single entry; otherwise the action is appended and true is
        // returned.
        if (a == null)
            return false;
        if (空闲时事情s.Count > 0)
        {
            int i;
            lock (空闲时事情s)
            {
                i = 空闲时事情s.FindIndex(A => A.Method == a.Method && A.Target == a.Target);
            }
            if (i >= 0)
            {
                空闲时事情s[i] = a;
                return false;
            }
        }
        lock (空闲时事情s)
        {
            空闲时事情s.Add(a);
        }
        return true;
    }
    /// <summary>
    /// Each idle event runs at most one queued action, in the order they were added. The static
    /// constructor hooks it to Application.Idle.
    /// </summary>
    public static void 空闲(object sender, EventArgs e)
    {
        // An empty queue returns at once; the head is removed before it runs, so an action that
        // throws is not retried and an action can re-queue itself. Null entries are dropped, and
        // exceptions are swallowed.
        try
        {
            if (空闲时事情s.Count == 0)
                return;


            Action a = 空闲时事情s[0];
            lock (空闲时事情s)
            {
                空闲时事情s.RemoveAt(0);
            }
            if (a == null)
                return;
            a.Invoke();
        }
        catch (Exception)
        {

        }
    }
    /// <summary>
    /// Hides the base Icon to add DesignOnly(true); get and set pass straight through.
    /// </summary>
    [DesignOnly(true)]
    public new Icon Icon
    {
        get
        {
            return base.Icon;
        }
        set
        {
            base.Icon = value;
        }
    }

    /// <summary>
    /// When isDialog is set and 活动窗口 has no DialogResult yet, activating this window moves focus to
    /// 活动窗口.
    /// </summary>
    protected override void OnActivated(EventArgs e)
    {
        base.OnActivated(e);
        IsActive = true;
        if (isDialog && 活动窗口.DialogResult == DialogResult.None)
        {
            活动窗口.Focus();
        }
    }
    /// <summary>
    /// Tries the left side of the reference window, then the right, above and below, and otherwise
    /// falls back to screen centre. Left and right placements also stretch to the reference
    /// window's height when it is taller; above and below only move. For example, working area left
    /// 0, reference Left 500 and width 400 gives x = 100 minus the default left margin.
    /// StartPosition only affects a window not yet shown.
    /// </summary>
    public void 把窗口移到相对窗口空白的地方(Form 相对窗口)
    {
        if (相对窗口.WindowState == FormWindowState.Normal)
        {
            Rectangle 工作区 = Screen.GetWorkingArea(相对窗口);

            var 左边宽度 = 相对窗口.Left - 工作区.Left;
            var 右边宽度 = 工作区.Right - 相对窗口.Right;
            var 窗口宽 = this.Width;
            var 窗口高 = this.Height;
            if (左边宽度 >= 窗口宽)
            {
                if (相对窗口.Height > 窗口高)
                    窗口高 = 相对窗口.Height;//调整高度
                this.SetBounds(相对窗口.Left - 窗口宽 - DefaultMargin.Left, 相对窗口.Top, 窗口宽, 窗口高);
            }
            else if (右边宽度 >= 窗口宽)
            {
                if (相对窗口.Height > 窗口高)
                    窗口高 = 相对窗口.Height;//调整高度
                this.SetBounds(相对窗口.Right, 相对窗口.Top, 窗口宽, 窗口高);
            }
            else
            {
                var 上边宽度 = 相对窗口.Top - 工作区.Top;
                var 下边宽度 = 工作区.Bottom - 相对窗口.Bottom;
                if (上边宽度 >= 窗口高)
                {
                    this.Location = new Point(相对窗口.Left, 相对窗口.Top - 窗口高);
                }
                else if (下边宽度 >= 窗口高)
                {
                    this.Location = new Point(相对窗口.Left, 相对窗口.Bottom);
                }
                else
                {
                    this.StartPosition = FormStartPosition.CenterScreen;
                }
            }
        }
        else
        {
            this.StartPosition = FormStartPosition.CenterScreen;
        }
    }
    /// <summary>
    /// IsActive is cleared here and set in OnActivated, so it follows the window's activation.
    /// </summary>
    protected override void OnDeactivate(EventArgs e)
    {
        base.OnDeactivate(e);
        IsActive = false;
    }
    /// <summary>
    /// Popup handler that binds the popping control and its children to the hover timer handlers.
    /// </summary>
    private void 绑定弹出提示生命周期(object sender, System.Windows.Forms.PopupEventArgs e)
    {
        this.绑定可靠提示(e.AssociatedControl);
    }
    /// <summary>
    /// Does nothing unless disposal has started, and the flag makes it run once. Timers are
    /// disposed and handlers removed before the tooltip itself is disposed.
    /// </summary>
    private void 释放提示资源(object sender, System.EventArgs e)
    {
        if (this.提示资源已释放 || !this.Disposing && !this.IsDisposed)
            return;
        this.提示资源已释放 = true;

        foreach (var 延时器 in this.提示延时器.Values)
            延时器.Dispose();
        this.提示延时器.Clear();
        foreach (var control in this.已绑定提示控件)
        {
            control.MouseEnter -= this.显示可靠提示;
            control.MouseLeave -= this.隐藏可靠提示;
            control.Disposed -= this.解绑可靠提示;
        }
        this.已绑定提示控件.Clear();
        this.toolTip?.Dispose();
    }
    public bool IsActive;
}
/// <summary>
/// PropertyGrid with reflection helpers, resets to default values, and a name column sized from the
/// selected object's property names.
/// </summary>
public class PropertyGridCn : PropertyGrid
{
    public PropertyGridCn()
    {
    }

    /// <summary>
    /// Looks up the base class's private provider field by name and sets its public Editable
    /// property to true; if the field is not found, nothing happens.
    /// </summary>
    public void SetInternalFieldEditable()
    {
        Type type = typeof(PropertyGrid);

        // 获取 propertyGridServiceProvider 字段
        FieldInfo providerField = type.GetField("propertyGridServiceProvider", BindingFlags.NonPublic | BindingFlags.Instance);
        if (providerField != null)
        {
            object provider = providerField.GetValue(this);

            // 获取 Editable 属性
            Type providerType = provider.GetType();
            PropertyInfo editableProperty = providerType.GetProperty("Editable", BindingFlags.Public | BindingFlags.Instance);
            if (editableProperty != null)
            {
                editableProperty.SetValue(provider, true, null);
            }
        }
    }
    /// <summary>
    /// Calls the non-public MoveSplitterTo on the private grid view; x is the name column width in
    /// pixels.
    /// </summary>
    private void MoveSplitterTo(int x)
    {
        // 获取 PropertyGrid 的 gridView 字段
        FieldInfo gridViewField = typeof(PropertyGrid).GetField("gridView", BindingFlags.NonPublic | BindingFlags.Instance);
        var gridView = gridViewField.GetValue(this);
        // 获取 PropertyGridView 的 MoveSplitterTo 方法
        MethodInfo moveSplitterTo = gridViewField.FieldType.GetMethod("MoveSplitterTo", BindingFlags.NonPublic | BindingFlags.Instance);
        moveSplitterTo.Invoke(gridView, new object[] { x });
    }
    /// <summary>
    /// 修改属性里面BrowsableAttribute特性的值
    /// </summary>
    /// <param name="obj"></param>
    /// <param name="propertyName"></param>
    /// <param name="visible"></param>
    public static void SetPropertyVisibility(object obj, string propertyName, bool visible)
    {
        // 获得要修饰的类类型
        Type targetType = typeof(BrowsableAttribute);
        // 获得要修饰类型的属性的attribute集合
        PropertyDescriptorCollection properties = TypeDescriptor.GetProperties(obj);
        AttributeCollection collection = properties[propertyName].Attributes;
        // 获得字段集合
        FieldInfo finfo = targetType.GetField("browsable",
            BindingFlags.Instance | BindingFlags.NonPublic);
        // When the property has no explicit BrowsableAttribute, the collection's indexer returns a
        // default instance, so the early return below leaves such properties unchanged.
        Attribute attr = collection[targetType];
        // 共享的静态实例不能修改
        if (ReferenceEquals(attr, BrowsableAttribute.Default) ||
            ReferenceEquals(attr, BrowsableAttribute.Yes) ||
            ReferenceEquals(attr, BrowsableAttribute.No))
            return;
        // 设置此属性
        finfo.SetValue(attr, visible);
    }
    /// <summary>
    /// Queued rather than run now, so a burst of resizes produces one splitter update once the
    /// window is idle.
    /// </summary>
    protected override void OnClientSizeChanged(EventArgs e)
    {
        窗口类.添加唯一空闲执行(splitter);
        base.OnClientSizeChanged(e);
    }
    protected override void OnSelectedObjectsChanged(EventArgs e)
    {
        窗口类.添加唯一空闲执行(splitter);
        base.OnSelectedObjectsChanged(e);
    }
    /// <summary>
    /// The name column starts at 100 px and grows to the widest property name measured in the grid
    /// font times 1.18, for example 150 becomes 177. Properties whose first BrowsableAttribute is
    /// false are skipped, and property names are measured, not display names.
    /// </summary>
    void splitter()
    {
        if (this.SelectedObject != null)
        {
            var 列宽 = 100f;
            var 属性s = this.SelectedObject.GetType().GetProperties();
            foreach (var 属性 in 属性s)
            {
                var attrs = 属性.GetCustomAttributes(typeof(BrowsableAttribute), true);
                if (attrs.Length > 0)
                    if (!(attrs[0] as BrowsableAttribute).Browsable)
                    {
                        continue;
                    }
                var 大小 = TextRenderer.MeasureText(
                    属性.Name,
                    Font);
                大小.Width = (int)(大小.Width * 1.18f);
                if (大小.Width > 列宽)
                    列宽 = 大小.Width;
            }
            MoveSplitterTo((int)列宽);
        }
    }
    /// <summary>
    /// Only properties carrying a DefaultValueAttribute are reset; all others keep their values.
    /// </summary>
    public void 重置当前属性()
    {
        // 获取当前对象的类型
        PropertyDescriptorCollection properties = TypeDescriptor.GetProperties(SelectedObject);

        // 遍历当前对象的所有属性,并重置可写属性
        foreach (PropertyDescriptor prop in properties)
        {
            DefaultValueAttribute t = prop.Attributes[typeof(DefaultValueAttribute)] as DefaultValueAttribute;

            if (t != null)
            {
                prop.SetValue(SelectedObject, t.Value);
            }
        }

        // 刷新属性网格视图
        this.Refresh();
    }

    /// <summary>
    /// 重置选中属性
    /// </summary>
    public void ResetSelectedProperties()
    {
        // A category resets each of its direct child items, and a property resets itself; any
        // other item type resets nothing but the grid still refreshes.
        GridItem selectedGridItem = this.SelectedGridItem;

        if (selectedGridItem != null)
        {
            // 重置选中属性的值
            if (selectedGridItem.GridItemType == GridItemType.Category)
            {
                // 如果选中的是属性类别,则重置该类别下的所有属性
                foreach (GridItem item in selectedGridItem.GridItems)
                {
                    ResetProperty(item);
                }
            }
            else if (selectedGridItem.GridItemType == GridItemType.Property)
            {
                // 如果选中的是单个属性,则重置该属性的值
                ResetProperty(selectedGridItem);
            }

            // 刷新属性网格
            this.Refresh();
        }
    }

    /// <summary>
    /// 重置属性值
    /// </summary>
    /// <param name="gridItem"></param>
    private void ResetProperty(GridItem gridItem)
    {
        // Items without a descriptor are skipped. Without a DefaultValueAttribute the type default
        // is used: a value type gets its zero value (int gives 0, bool gives false) and a
        // reference type gets null. The value is written to SelectedObject.
        if (gridItem.PropertyDescriptor != null)
        {
            PropertyDescriptor property = gridItem.PropertyDescriptor;
            DefaultValueAttribute defaultValueAttribute = property.Attributes[typeof(DefaultValueAttribute)] as DefaultValueAttribute;

            if (defaultValueAttribute != null)
            {
                property.SetValue(SelectedObject, defaultValueAttribute.Value);
            }
            else
            {
                Type propertyType = property.PropertyType;
                object defaultValue = propertyType.IsValueType ? Activator.CreateInstance(propertyType) : null;
                property.SetValue(SelectedObject, defaultValue);
            }
        }
    }
}
/// <summary>
/// 从下往上的跑马灯
/// </summary>
[ToolboxItem(false)]
public class 数值向上跑马灯 : 无边标签
{
    /// <summary>
    /// AutoSize lets the label resize to fit each new value.
    /// </summary>
    public 数值向上跑马灯()
    {
        this.AutoSize = true;
    }

    /// <summary>
    /// 文本位置
    /// </summary>
    public ContentAlignment 文本对齐方式
    {
        // Passes straight through to the label's TextAlign.
        get => TextAlign;
        set => TextAlign = value;
    }
}
