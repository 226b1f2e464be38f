/*
 * Shows a decimal amount as large red inline text: the whole part, then a smaller point and
 * fraction digits when the fraction is nonzero, then the unit 元; zero is shown as a question mark.
 * Each change to the Amount dependency property rebuilds the inlines through OnAmountChanged, and
 * OnInitialized draws the default zero, which raises no change callback.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace windows.WPF
{
    public class AmountTextBlock : System.Windows.Controls.TextBlock
    {
        public static readonly DependencyProperty AmountProperty =
            DependencyProperty.Register("Amount", typeof(decimal), typeof(AmountTextBlock),
                new PropertyMetadata(decimal.Zero, OnAmountChanged));

        public decimal Amount
        {
            get => (decimal)GetValue(AmountProperty);
            set => SetValue(AmountProperty, value);
        }

        private static void OnAmountChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var c = (AmountTextBlock)d;
            c.UpdateAmountDisplay();
        }

        protected override void OnInitialized(EventArgs e)
        {
            base.OnInitialized(e);

            // The default value zero never fires OnAmountChanged, so the placeholder has to be
            // drawn here; a nonzero value set in markup was already drawn by the callback.
            if (Amount == 0)
                this.UpdateAmountDisplay();
        }

        private void UpdateAmountDisplay()
        {
            decimal amount = Amount;

            int integerPart = (int)amount;
            // The fraction is truncated to two digits, not rounded: 12.345 gives 12 and 34, and
            // 12.5 gives 12 and 50, which TrimEnd turns into "5".
            int decimalPart = (int)((amount - integerPart) * 100);
            
            Inlines.Clear();

            Inlines.Add(new TextBlock { FontSize = 120, Text = amount==0 ? "?" : integerPart.ToString(), FontWeight = FontWeights.Black });

            if (decimalPart!=0)
            {
                Inlines.Add(new TextBlock { FontSize = 80, Text = ".", Margin = new Thickness(0, -1, 0, 0), });
                Inlines.Add(new TextBlock { FontSize = 65, Text = decimalPart.ToString("00").TrimEnd('0'), Margin = new Thickness(0, -1, 0, 0) });
            }

            // The unit's top offset depends on whether fraction digits are shown.
            Inlines.Add(new TextBlock { FontSize = 40, Text = "元", Margin = new Thickness(0, decimalPart!=0 ? -3.5: -6, 20, 0) });
            this.Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(0xd0, 0x00, 0x00));
        }
    }
}
