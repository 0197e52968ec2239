/*
 * Builds frozen brushes for the three folder colour schemes from the Colors table, indexed by
 * style row and part column. A style outside 0 to 2 falls back to row 0, both in Style, which
 * reads Cfg.FolderStyle, and in Make.
 */
using System.Windows.Media;

namespace MeldeZa.Wpf
{
    // 文件夹图标配色：设置里的「文件夹图标」三种样式（0 黄、1 蓝、2 灰），各有主体、翻盖和两条装饰色
    internal static class FolderIcons
    {
        private static readonly string[,] Colors =
        {
            { "#F5C542", "#E0A91E", "#FFF3C4", "#E8B52E" },
            { "#5B9BF5", "#3B7DDD", "#DCE9FD", "#4A8BEA" },
            { "#A3ADBA", "#7F8A99", "#EEF1F5", "#939DAA" },
        };

        public static int Style { get { int s = Cfg.FolderStyle; return s < 0 || s > 2 ? 0 : s; } }

        public static Brush Main(int style) { return Make(style, 0); }
        public static Brush Flap(int style) { return Make(style, 1); }
        public static Brush Fill1(int style) { return Make(style, 2); }
        public static Brush Fill2(int style) { return Make(style, 3); }

        private static Brush Make(int style, int part)
        {
            var b = new SolidColorBrush((Color)ColorConverter.ConvertFromString(Colors[style < 0 || style > 2 ? 0 : style, part]));
            // Freezing makes the brush read-only and usable from any thread.
            b.Freeze();
            return b;
        }
    }
}
