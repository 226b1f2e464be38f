/*
 * Resolves WPF FontFamily objects from .ttf files in the Fonts folder under the application's base
 * directory. The HelveticaLTStd_BoldCondFont property caches the result of ResourceToWCFFontFamily
 * on first access. That method falls back to Arial instead of returning null, so later reads reuse
 * the cached family.
 */
using System;
using System.IO;
using System.Linq;
using System.Resources;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Forms;
using System.Windows.Media;
using Brushes = System.Windows.Media.Brushes;
using FontFamily = System.Windows.Media.FontFamily;

namespace windows.WPF
{
    //G 资源
    internal class 资源
    {
        //G 变量
        private static FontFamily HelveticaLTStd_BoldCondFontFamily;

        //GS 方法-公开
        public static FontFamily HelveticaLTStd_BoldCondFont => HelveticaLTStd_BoldCondFontFamily ??= ResourceToWCFFontFamily();

        /// <summary>
        /// Returns the first family in Fonts\&lt;名称&gt;.ttf. Returns null when the file is absent,
        /// holds no family, or reading it throws.
        /// </summary>
        public static FontFamily LoadAndUseFont(string 名称)
        {
            try
            {
                var fontPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Fonts\\" + 名称 + ".ttf");
                if (File.Exists(fontPath))
                {
                    var fontCollection = Fonts.GetFontFamilies(fontPath);
                    return fontCollection.FirstOrDefault();
                }
            }
            catch (Exception)
            {
            }

            return null;
        }

        public static FontFamily ResourceToWCFFontFamily()
        {
            try
            {
                string Dir = AppDomain.CurrentDomain.BaseDirectory;
                Dir = Path.Combine(Dir, $"Fonts\\HelveticaLTStd-BoldCond-Lite.ttf");
                var uri = new Uri(Dir, UriKind.Absolute);
                // The fragment after # picks the family name inside the font file. The Arial
                // fallback below applies only if building the URI or the family throws.
                var local = new FontFamily(uri, "./#Helvetica LT Std Bold Condensed");
                return local;
            }
            catch
            { }

            return new FontFamily("Arial");
        }
    }
}
