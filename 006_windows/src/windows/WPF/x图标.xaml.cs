/*
 * Code-behind for an icon user control defined in XAML; it only loads the markup.
 */
using System.Windows.Controls;

namespace windows.WPF
{
    /// <summary>
    /// x图标.xaml 的交互逻辑
    /// </summary>
    public partial class x图标 : UserControl
    {
        public x图标()
        {
            InitializeComponent();
        }
    }
}
