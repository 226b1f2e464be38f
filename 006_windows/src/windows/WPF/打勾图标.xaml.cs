/*
 * Code-behind for a check-mark icon user control defined in XAML; it only loads the markup.
 */
using System.Windows.Controls;

namespace windows.WPF
{
    /// <summary>
    /// 打勾图标.xaml 的交互逻辑
    /// </summary>
    public partial class 打勾图标 : UserControl
    {
        public 打勾图标()
        {
            InitializeComponent();
        }
    }
}
