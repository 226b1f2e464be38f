/*
 * An empty Control subclass, hidden from the designer toolbox, that serves as 数字键盘's base.
 */
using System.ComponentModel;
using System.Windows.Forms;
using renvonix;

namespace 控件
{
    [ToolboxItem(false)]
    public class 控件:Control
    {

    }
}
