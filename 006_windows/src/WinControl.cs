/*
 * Extension helpers for WinForms. Two of them attach a handler to a control and its whole subtree,
 * including children added later. One tests whether the cursor is over a control's client area.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

public static class WinControl {
    // 递归地为控件及其子控件绑定点击事件
    public static void 绑定点击事件(this Control control, EventHandler 事件) {
        control.Click += 事件;

        // 绑定新添加的子控件的点击事件(事件之后可能添加控件)
        control.ControlAdded += (c, e) => 绑定点击事件(e.Control, 事件);

        // 递归绑定已有子控件的点击事件
        foreach (Control childControl in control.Controls) {
            绑定点击事件(childControl, 事件);
        }
    }
    // 递归地为控件及其子控件绑定鼠标按下事件
    public static void 绑定鼠标按下事件(this Control control, MouseEventHandler 事件) {
        control.MouseDown += 事件;

        // 绑定新添加的子控件的鼠标按下事件(事件之后可能添加控件)
        control.ControlAdded += (c, e) => 绑定鼠标按下事件(e.Control, 事件);

        // 递归绑定已有子控件的鼠标按下事件
        foreach (Control childControl in control.Controls) {
                绑定鼠标按下事件(childControl, 事件);
            }
        }
        public static bool IsMouseInsideControlthis(this Control control) {
            // Cursor.Position is in screen coordinates; PointToClient converts it so it can be
            // compared with ClientRectangle.
            Point mousePosition = control.PointToClient(Cursor.Position);
            return control.ClientRectangle.Contains(mousePosition);
        }
}
