/*
 * A TextBlock that reads 第, then the 几 value in a large run, then 笔. The middle run is kept in a
 * field, so a change to 几 rewrites only that run's text instead of rebuilding the inlines.
 */
using System.Windows;
using System.Windows.Documents;

namespace windows.WPF
{
    public class 今日第几笔Block : System.Windows.Controls.TextBlock
    {
        public static readonly DependencyProperty 几Property =
            DependencyProperty.Register(nameof(几), typeof(string), typeof(今日第几笔Block),
                new PropertyMetadata(string.Empty, On几Changed));

        private Run 几Run;

        public string 几
        {
            get => (string)GetValue(几Property);
            set => SetValue(几Property, value);
        }

        public 今日第几笔Block()
        {
            // The inlines are built in the constructor, so 几Run exists before any property change
            // reaches On几Changed.
            Update几Display();
        }

        private static void On几Changed(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            今日第几笔Block 我 = (今日第几笔Block)d;
            我.几Run.Text = 我.几;
        }

        private void Update几Display()
        {
            Inlines.Clear();
            Inlines.Add(new Run { Text = "第" });
            Inlines.Add(this.几Run = new Run { Text = 几 , FontStretch= FontStretches.UltraExpanded, FontSize= 45 });
            Inlines.Add(new Run { Text = "笔" });
        }
    }
}
