/*
 * A form deriving from 窗口 that only runs its designer layout.
 */
using System.Windows.Forms;

namespace 界面库
{
    public partial class Form1 : 窗口
    {
        public Form1()
        {
            InitializeComponent();
        }
    }
}
