using System.Windows.Forms;
using renvonix;
using renvonix.控件;

namespace 控件
{
    public class 控件列表 :自动排列容器
    {
        public 控件列表() { }

        private void 布局()
        {
            var 左 = this.Padding.Left;
            var 顶 = this.Padding.Top;
            // The cast to 控件 throws if any child of another type has been added.
            foreach (控件 个 in this.Controls)
            {
                // Only the location is set, and every child goes to the same padded corner.
                // Nothing advances 左 or 顶.
                个.SetBounds(左, 顶, 0, 0, BoundsSpecified.Location);

            }
        }
    }

    class 字段
    {
        /// <summary>
        /// Both fields are private and never assigned here.
        /// </summary>
        string 名称;
        object 值;
    }
}
