/*
 * Lays out a string as individual rotated TextBlocks around a circle centered in the Canvas. Every
 * dependency property change, plus Loaded and SizeChanged, calls Redraw, which discards all
 * children and rebuilds them, so children added from outside do not survive. Redraw measures each
 * glyph with FormattedText, turns the total arc length into an angle, centers that span either at
 * the top or at CenterAngleDeg, then places glyphs along the span and turns each one tangent to
 * the circle. Text reads left to right in both the top and the bottom placement.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace WPF控件库
{
    /// <summary>
    /// 顶弧/底弧文字控件，支持字体族、字号、字体样式（字重）和字距
    /// </summary>
    public class BottomArcTextControl : Canvas
    {
        public BottomArcTextControl()
        {
            // Before the first layout pass ActualWidth and ActualHeight are 0, so these handlers
            // let Redraw run again once real sizes exist.
            this.SizeChanged += (_, __) => Redraw();
            this.Loaded += (_, __) => Redraw();
        }

        public static readonly DependencyProperty TextProperty =
                    DependencyProperty.Register(nameof(Text), typeof(string), typeof(BottomArcTextControl),
                        new FrameworkPropertyMetadata(string.Empty, FrameworkPropertyMetadataOptions.AffectsRender, OnVisualChanged));

        public string Text
        {
            get => (string)GetValue(TextProperty);
            set => SetValue(TextProperty, value);
        }

        public static readonly DependencyProperty LetterSpacingProperty =
            DependencyProperty.Register(nameof(LetterSpacing), typeof(double), typeof(BottomArcTextControl),
                new FrameworkPropertyMetadata(6.0, FrameworkPropertyMetadataOptions.AffectsRender, OnVisualChanged));

        public double LetterSpacing
        {
            get => (double)GetValue(LetterSpacingProperty);
            set => SetValue(LetterSpacingProperty, value);
        }

        public static readonly DependencyProperty CenterAngleDegProperty =
            DependencyProperty.Register(nameof(CenterAngleDeg), typeof(double), typeof(BottomArcTextControl),
                new FrameworkPropertyMetadata(90.0, FrameworkPropertyMetadataOptions.AffectsRender, OnVisualChanged));
        public double CenterAngleDeg
        {
            get => (double)GetValue(CenterAngleDegProperty);
            set => SetValue(CenterAngleDegProperty, value);
        }

        public static readonly DependencyProperty RadiusPaddingProperty =
            DependencyProperty.Register(nameof(RadiusPadding), typeof(double), typeof(BottomArcTextControl),
                new FrameworkPropertyMetadata(2.0, FrameworkPropertyMetadataOptions.AffectsRender, OnVisualChanged));
        public double RadiusPadding
        {
            get => (double)GetValue(RadiusPaddingProperty);
            set => SetValue(RadiusPaddingProperty, value);
        }

        public static readonly DependencyProperty ForegroundProperty =
            DependencyProperty.Register(nameof(Foreground), typeof(Brush), typeof(BottomArcTextControl),
                new FrameworkPropertyMetadata(Brushes.Black, FrameworkPropertyMetadataOptions.AffectsRender, OnVisualChanged));

        public Brush Foreground
        {
            get => (Brush)GetValue(ForegroundProperty);
            set => SetValue(ForegroundProperty, value);
        }

        public static readonly DependencyProperty FontFamilyProperty =
            DependencyProperty.Register(nameof(FontFamily), typeof(FontFamily), typeof(BottomArcTextControl),
                new FrameworkPropertyMetadata(new FontFamily("Microsoft YaHei"), FrameworkPropertyMetadataOptions.AffectsRender, OnVisualChanged));

        public FontFamily FontFamily
        {
            get => (FontFamily)GetValue(FontFamilyProperty);
            set => SetValue(FontFamilyProperty, value);
        }

        public static readonly DependencyProperty FontSizeProperty =
            DependencyProperty.Register(nameof(FontSize), typeof(double), typeof(BottomArcTextControl),
                new FrameworkPropertyMetadata(16.0, FrameworkPropertyMetadataOptions.AffectsRender, OnVisualChanged));

        public double FontSize
        {
            get => (double)GetValue(FontSizeProperty);
            set => SetValue(FontSizeProperty, value);
        }

        public static readonly DependencyProperty FontStyleProperty =
            DependencyProperty.Register(nameof(FontStyle), typeof(FontStyle), typeof(BottomArcTextControl),
                new FrameworkPropertyMetadata(FontStyles.Normal, FrameworkPropertyMetadataOptions.AffectsRender, OnVisualChanged));

        public FontStyle FontStyle
        {
            get => (FontStyle)GetValue(FontStyleProperty);
            set => SetValue(FontStyleProperty, value);
        }

        public static readonly DependencyProperty FontWeightProperty =
            DependencyProperty.Register(nameof(FontWeight), typeof(FontWeight), typeof(BottomArcTextControl),
                new FrameworkPropertyMetadata(FontWeights.Normal, FrameworkPropertyMetadataOptions.AffectsRender, OnVisualChanged));

        public FontWeight FontWeight
        {
            get => (FontWeight)GetValue(FontWeightProperty);
            set => SetValue(FontWeightProperty, value);
        }

        public static readonly DependencyProperty FontStretchProperty =
            DependencyProperty.Register(nameof(FontStretch), typeof(FontStretch), typeof(BottomArcTextControl),
                new FrameworkPropertyMetadata(FontStretches.Normal, FrameworkPropertyMetadataOptions.AffectsRender, OnVisualChanged));

        public FontStretch FontStretch
        {
            get => (FontStretch)GetValue(FontStretchProperty);
            set => SetValue(FontStretchProperty, value);
        }

        /// <summary>
        /// Shared by the text, font, spacing, angle, padding and brush properties; any of them
        /// triggers a full rebuild.
        /// </summary>
        private static void OnVisualChanged(DependencyObject d, DependencyPropertyChangedEventArgs e) => ((BottomArcTextControl)d).Redraw();

        /// <summary>
        /// Registered with plain PropertyMetadata but still redraws through its own callback.
        /// </summary>
        public static readonly DependencyProperty IsTopCenteredProperty =
            DependencyProperty.Register(nameof(IsTopCentered), typeof(bool), typeof(BottomArcTextControl),
                new PropertyMetadata(false, (d, e) => ((BottomArcTextControl)d).Redraw()));

        public bool IsTopCentered
        {
            get => (bool)GetValue(IsTopCenteredProperty);
            set => SetValue(IsTopCenteredProperty, value);
        }

        // 最终生成的是沿控件中心布局的弧形文字。
        public void Redraw()
        {
            this.Children.Clear();
            if (string.IsNullOrEmpty(Text)) return;

            char[] chars = Text.ToCharArray();
            // Falls back to the explicit Width/Height when not yet laid out; an unset Width is NaN
            // and ends the drawing below.
            double w = this.ActualWidth > 0 ? this.ActualWidth : this.Width;
            double h = this.ActualHeight > 0 ? this.ActualHeight : this.Height;
            if (double.IsNaN(w) || double.IsNaN(h) || w <= 0 || h <= 0) return;

            double cx = w / 2.0, cy = h / 2.0;
            // Example: a 200x200 control with the default padding 2 and size 16 gives r = 100 - 2
            // - 4 = 94; a control too small for the font ends with r <= 0 and draws nothing.
            double r = Math.Min(w, h) / 2.0 - RadiusPadding - FontSize * 0.25;
            if (r <= 0) return;

            var typeface = new Typeface(FontFamily, FontStyle, FontWeight, FontStretch);

            double[] widths = new double[chars.Length];
            double total = 0;
            // Reversing before measuring keeps widths aligned with the reversed array; combined
            // with the backwards placement loop it makes top text read left to right.
            if (IsTopCentered) chars = chars.Reverse().ToArray();
            for (int i = 0; i < chars.Length; i++)
            {
                var ft = new FormattedText(chars[i].ToString(),
                    System.Globalization.CultureInfo.CurrentUICulture, FlowDirection.LeftToRight,
                    typeface, FontSize, Foreground);
                widths[i] = ft.WidthIncludingTrailingWhitespace;
                total += widths[i];
                // Spacing goes only between glyphs: 3 glyphs of width 10 with spacing 6 give total
                // = 30 + 12 = 42.
                if (i != chars.Length - 1) total += LetterSpacing;
            }

            // Arc length divided by radius gives radians; with total 42 and r 94 the text spans
            // about 0.447 rad, roughly 25.6 degrees.
            double totalAngle = total / r;

            // 控件中心角是 Canvas 局部坐标系中的数学角度。
            double startAngle;
            if (IsTopCentered)  // 以 -90° 为顶部中心，减去总弧度的一半作为起点。
            {
                startAngle = -Math.PI / 2 - totalAngle / 2.0;
            }
            else    // 角度 0 在右侧，正数沿顺时针方向（90° 为底部）。
            {
                startAngle = CenterAngleDeg * Math.PI / 180.0 - totalAngle / 2.0;
            }

            // 文字按字号稍微内移。
            double yOffset = FontSize * 0.18;
            // Glyph centers sit on the smaller radius adjR while the angular step still uses r, so
            // the text is pulled slightly inward; Max keeps the radius from going negative for
            // large fonts.
            double adjR = Math.Max(0, r - yOffset);
            double accum = 0;
            // Walks from the last array index to the first, so the last element lands at
            // startAngle; since angles grow clockwise, on the bottom arc that puts it on the right
            // and the first character on the left.
            for (int i = chars.Length - 1; i >= 0; i--)
            {
                // Skipping the spacing for the last-placed index matches how total was summed, so
                // the last glyph ends exactly at startAngle + totalAngle.
                double charAdvance = widths[i] + (i == 0 ? 0 : LetterSpacing);
                double posInArc = accum + widths[i] / 2.0;
                // posInArc is the arc length to the middle of this glyph, so each glyph is
                // centered on its own slice of the span.
                double theta = startAngle + (posInArc / r);

                // canvas坐标系从左上向右下、正方向为正
                double x = cx + adjR * Math.Cos(theta);
                // canvas y 轴向下，正角度沿顺时针方向
                double y = cy + adjR * Math.Sin(theta);

                var tb = new TextBlock
                {
                    Text = chars[i].ToString(),
                    Foreground = Foreground,
                    FontFamily = FontFamily,
                    FontSize = FontSize,
                    FontStyle = FontStyle,
                    FontWeight = FontWeight,
                    FontStretch = FontStretch
                };

                // The TextBlock is not in the visual tree yet, so Measure with unbounded size is
                // what fills DesiredSize for centering it on (x, y).
                tb.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
                Size tbSize = tb.DesiredSize;

                SetLeft(tb, x - tbSize.Width / 2.0);
                SetTop(tb, y - tbSize.Height / 2.0);

                // Adding or subtracting 90 degrees turns the glyph tangent to the circle; at the
                // top center theta is -90 and at the bottom center with the default CenterAngleDeg
                // 90 it is 90, both giving 0, an upright glyph.
                double angleDeg = theta * 180.0 / Math.PI;
                if (IsTopCentered)
                    angleDeg += 90; // 切线方向（逆时针 +90° 顶部朝外）
                else
                    angleDeg -= 90; // 切线方向（顺时针 -90° 底部朝外）

                // Rotation pivots on the glyph's own center, which Left/Top already placed on the
                // circle, so rotating does not move it off the arc.
                tb.RenderTransform = new RotateTransform(angleDeg, tbSize.Width / 2.0, tbSize.Height / 2.0);
                this.Children.Add(tb);

                accum += charAdvance;
            }
        }

    }
}
