/*
 * Holds the app's fixed colours as RGB values, plus one frozen SolidColorBrush per colour. The
 * brushes are built once by static initialisers from those colours. WithAlpha returns translucent
 * variants without touching the shared values.
 */
using System.Windows.Media;

namespace TelraNia.Widgets
{
    /// <summary>
    /// The app palette for windows and dialogs built in code: colours and frozen brushes of them
    /// (frozen brushes can be shared across threads).
    /// </summary>
    public static class ThemeBrushes
    {
        public static readonly Color Accent = Color.FromRgb(0x2F, 0x6F, 0xDB);
        public static readonly Color AccentHover = Color.FromRgb(0x1F, 0x56, 0xB3);
        public static readonly Color AccentSoft = Color.FromRgb(0xE8, 0xF0, 0xFC);
        public static readonly Color AccentSoft2 = Color.FromRgb(0xC9, 0xDA, 0xF6);
        public static readonly Color Amber = Color.FromRgb(0xB4, 0x6A, 0x00);
        public static readonly Color Border = Color.FromRgb(0xDA, 0xDD, 0xE3);
        public static readonly Color BorderStrong = Color.FromRgb(0xB8, 0xBD, 0xC7);
        public static readonly Color Success = Color.FromRgb(0x2E, 0x7D, 0x4F);
        public static readonly Color Danger = Color.FromRgb(0xC6, 0x28, 0x28);
        public static readonly Color Surface = Color.FromRgb(0xFF, 0xFF, 0xFF);
        public static readonly Color SurfaceAlt = Color.FromRgb(0xF5, 0xF6, 0xF8);
        public static readonly Color Text = Color.FromRgb(0x1F, 0x23, 0x28);
        public static readonly Color TextMid = Color.FromRgb(0x3D, 0x44, 0x4D);
        public static readonly Color TextSub = Color.FromRgb(0x5E, 0x66, 0x72);
        public static readonly Color TextFaint = Color.FromRgb(0x8A, 0x8F, 0x98);

        /// <summary>
        /// These brush fields must stay below the colour fields. Static initialisers run in textual
        /// order, so a brush declared above its colour would be built from default(Color), which is
        /// fully transparent black.
        /// </summary>
        public static readonly SolidColorBrush BrushAccent = Frozen(Accent);
        public static readonly SolidColorBrush BrushAccentHover = Frozen(AccentHover);
        public static readonly SolidColorBrush BrushAccentSoft = Frozen(AccentSoft);
        public static readonly SolidColorBrush BrushAccentSoft2 = Frozen(AccentSoft2);
        public static readonly SolidColorBrush BrushAmber = Frozen(Amber);
        public static readonly SolidColorBrush BrushBorder = Frozen(Border);
        public static readonly SolidColorBrush BrushBorderStrong = Frozen(BorderStrong);
        public static readonly SolidColorBrush BrushSuccess = Frozen(Success);
        public static readonly SolidColorBrush BrushDanger = Frozen(Danger);
        public static readonly SolidColorBrush BrushSurface = Frozen(Surface);
        public static readonly SolidColorBrush BrushSurfaceAlt = Frozen(SurfaceAlt);
        public static readonly SolidColorBrush BrushText = Frozen(Text);
        public static readonly SolidColorBrush BrushTextMid = Frozen(TextMid);
        public static readonly SolidColorBrush BrushTextSub = Frozen(TextSub);
        public static readonly SolidColorBrush BrushTextFaint = Frozen(TextFaint);

        /// <summary>The colour <paramref name="c"/> with alpha <paramref name="a"/>.</summary>
        public static Color WithAlpha(byte a, Color c)
        {
            // Keeps c's red, green and blue and replaces only alpha. For example, WithAlpha(0x80,
            // Accent) gives Accent at about half opacity. Color is a struct, so the shared field
            // is unchanged.
            return Color.FromArgb(a, c.R, c.G, c.B);
        }

        /// <summary>
        /// Freezing makes the brush read-only, and changing a frozen brush's Color throws. Code
        /// that needs a modified brush must create its own rather than edit one of these fields.
        /// </summary>
        private static SolidColorBrush Frozen(Color c)
        {
            var b = new SolidColorBrush(c);
            b.Freeze();
            return b;
        }
    }
}
