using System.Windows.Forms;
using renvonix;
using renvonix.控件;

namespace 控件
{
    public class 控件列表 :自动排列容器
    {
        public 控件列表() { }

        protected override void OnLayout(LayoutEventArgs levent)
        {
            base.OnLayout(levent);
            布局();
        }

        /// <summary>The list's auto size follows the stack that 布局 makes, not one flow row.</summary>
        public override System.Drawing.Size GetPreferredSize(System.Drawing.Size proposedSize)
        {
            int 宽 = 0, 高 = this.Padding.Vertical;
            foreach (Control 个 in this.Controls)
            {
                宽 = System.Math.Max(宽, 个.Width);
                高 += 个.Height + 个.Margin.Vertical;
            }
            return new System.Drawing.Size(宽 + this.Padding.Horizontal, 高);
        }

        private void 布局()
        {
            var 左 = this.Padding.Left;
            var 顶 = this.Padding.Top;
            // The cast to 控件 throws if any child of another type has been added.
            foreach (控件 个 in this.Controls)
            {
                // Children are stacked from the padded corner downwards, one under another.
                个.SetBounds(左, 顶, 0, 0, BoundsSpecified.Location);
                顶 += 个.Height + 个.Margin.Vertical;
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
