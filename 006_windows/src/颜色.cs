/*
 * Color extensions: a luminance test for light colors, bitwise and channel-wise inversions, and a
 * per-channel closeness check. Two private helpers shift all channels up or down by the same
 * amount.
 */
using System;
using System.Drawing.Drawing2D;
using System.Drawing;
using System.Windows.Forms;

public static class 颜色 {
    public static bool is浅色(this Color B) {
        // Rec. 601 luma weights: pure red gives 0.299, so it counts as dark, while mid-gray
        // (128,128,128) gives about 0.502, so it counts as light.
        var num = (0.299 * B.R + 0.587 * B.G + 0.114 * B.B) / 255.0;
        return num > 0.5;
    }
    /// <summary>
    /// Raises every channel equally until the largest reaches 255, e.g. (100,50,20) becomes
    /// (255,205,175); the result is opaque.
    /// </summary>
    static Color toMax(Color color) {
        int max = color.B;
        if (color.R > color.B) max = color.R;
        if (color.G > max) max = color.G;
        max = 255 - max;
        return Color.FromArgb(color.R + max, color.G + max, color.B + max);
    }
    /// <summary>
    /// Subtracts the smallest channel from all three, e.g. (100,50,20) becomes (80,30,0); alpha is
    /// reset to opaque.
    /// </summary>
    static Color toMin(Color color){
        int min = color.B;
        if (color.R < color.B) min = color.R;
        if (color.G < min) min = color.G;
        return Color.FromArgb(color.R - min, color.G - min, color.B - min);
    }
    /// <summary>
    /// Flips the RGB bits and keeps alpha; e.g. opaque white gives opaque black.
    /// </summary>
    public static Color 反色(this Color color) {
        int colorNum = color.ToArgb() ^ 0x00ffffff;
        return Color.FromArgb(colorNum);
    }
    /// <summary>
    /// Same RGB result as 反色, but FromArgb(r,g,b) makes the result fully opaque instead of keeping
    /// alpha.
    /// </summary>
    public static Color 互补色(this Color color){
        int r = 255 - color.R;
        int g = 255 - color.G;
        int b = 255 - color.B;
        return Color.FromArgb(r,g,b);
    }
    /// <summary>
    /// Uses the sum of absolute channel differences and ignores alpha: (10,20,30) versus (40,50,60)
    /// totals 90, above the default 80, so they are not close.
    /// </summary>
    public static bool AreColorsClose(Color color1, Color color2, int threshold = 80) { // threshold是差值容限，值越小要求越严格
      int diffR = Math.Abs(color1.R - color2.R);
      int diffG = Math.Abs(color1.G - color2.G);
      int diffB = Math.Abs(color1.B - color2.B);

      // 计算差值总和
      int totalDiff = diffR + diffG + diffB;

      return totalDiff <= threshold;
    }

}
