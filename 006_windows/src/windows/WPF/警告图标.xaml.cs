/*
 * WPF user control code-behind; the constructor just loads the XAML markup through
 * InitializeComponent.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;

namespace windows.WPF
{
    public partial class 警告图标 : UserControl
    {
        public 警告图标()
        {
            this.InitializeComponent();
        }
    }
}
