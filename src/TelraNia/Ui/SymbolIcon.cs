/*
 * Turns icon names into one-string glyphs and makes them usable from XAML. SymbolGlyph holds a
 * fixed table from names to code points, turns a hit into a string, and caches that string by code
 * point. SymbolIcon stores a Symbol name and, whenever it changes, writes the looked-up text into
 * its read-only Glyph property for a template to display. SymbolIconExtension lets markup create a
 * SymbolIcon inline from a name and an optional font size.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;

namespace TelraNia.Ui
{
    public static class SymbolGlyph
    {
        /// <summary>
        /// Lookup is ordinal, so names are case-sensitive: "add24" does not match "Add24". A few
        /// values lie above 0xFFFF and need a surrogate pair in Text.
        /// </summary>
        private static readonly Dictionary<string, int> Map = new Dictionary<string, int>(StringComparer.Ordinal)
        {
            ["Add24"] = 0xF10A,
            ["AlignBottom24"] = 0xE020,
            ["AlignCenterHorizontal24"] = 0xE026,
            ["AlignCenterVertical24"] = 0xE02C,
            ["AlignLeft24"] = 0xE034,
            ["AlignRight24"] = 0xE03A,
            ["AlignTop24"] = 0xE04B,
            ["ArrowDownload24"] = 0xF151,
            ["ArrowExpand24"] = 0xF154,
            ["ArrowImport24"] = 0xF15A,
            ["ArrowRedo24"] = 0xF16F,
            ["ArrowRotateClockwise24"] = 0xF186,
            ["ArrowRotateCounterclockwise24"] = 0xF188,
            ["ArrowSwap24"] = 0xF18E,
            ["ArrowTrendingLines24"] = 0xE11D,
            ["ArrowUndo24"] = 0xF19A,
            ["Bookmark24"] = 0xF1F6,
            ["BookmarkOff24"] = 0xF1F8,
            ["Checkmark24"] = 0xF295,
            ["ChevronDown12"] = 0xF2A1,
            ["Circle24"] = 0xF2BC,
            ["ClipboardPaste24"] = 0xF2D6,
            ["Color24"] = 0xF2F6,
            ["Comment24"] = 0xF300,
            ["Copy24"] = 0xF32C,
            ["Cursor24"] = 0xE444,
            ["Delete24"] = 0xF34D,
            ["Dismiss24"] = 0xF36A,
            ["Document24"] = 0xF379,
            ["DocumentAdd24"] = 0xE4DC,
            ["DocumentArrowDown24"] = 0xF0527,
            ["DocumentMultiple24"] = 0xE521,
            ["DocumentOnePage24"] = 0xF39A,
            ["DocumentText24"] = 0xE558,
            ["Eraser24"] = 0xE5E5,
            ["ErrorCircle24"] = 0xF3F2,
            ["Eye24"] = 0xE5F3,
            ["EyeOff24"] = 0xE5F6,
            ["Folder24"] = 0xF419,
            ["FolderOpen24"] = 0xF42F,
            ["Gauge24"] = 0xF4C8,
            ["Globe24"] = 0xF45B,
            ["Grid24"] = 0xF463,
            ["Hexagon24"] = 0xF02D9,
            ["Image24"] = 0xF489,
            ["ImageAdd24"] = 0xF48C,
            ["Info24"] = 0xF4A4,
            ["InkStroke24"] = 0xE739,
            ["Layer24"] = 0xF4CC,
            ["Lightbulb24"] = 0xF4D7,
            ["Line24"] = 0xE766,
            ["LineStyle24"] = 0xE76F,
            ["Oval24"] = 0xE8A3,
            ["PaintBrush24"] = 0xF593,
            ["Print24"] = 0xF62B,
            ["QuestionCircle24"] = 0xF63E,
            ["RectangleLandscape24"] = 0xEA0A,
            ["Resize24"] = 0xEA13,
            ["Ruler24"] = 0xF67D,
            ["Save24"] = 0xF680,
            ["ScaleFit24"] = 0xF68A,
            ["Search24"] = 0xF690,
            ["ShieldCheckmark24"] = 0xEAC9,
            ["Signature24"] = 0xF6DD,
            ["Square24"] = 0xEB76,
            ["Stamp24"] = 0xF27F,
            ["Subtract24"] = 0xEBD1,
            ["Table24"] = 0xF75E,
            ["Target24"] = 0xF782,
            ["Warning24"] = 0xF86A,
            ["ZoomIn24"] = 0xF8C5,
            ["ZoomOut24"] = 0xF8C7,
        };

        private static readonly Dictionary<int, string> GlyphCache = new Dictionary<int, string>();
        public static bool Exists(string name) => name != null && Map.ContainsKey(name);
        /// <summary>
        /// Returns -1 for a null, empty or unknown name. Text relies on that sentinel.
        /// </summary>
        public static int CodePoint(string name)
        {
            if (string.IsNullOrEmpty(name)) return -1;
            return Map.TryGetValue(name, out int cp) ? cp : -1;
        }
        /// <summary>
        /// An unknown name yields an empty string, never null.
        /// </summary>
        public static string Text(string name)
        {
            int cp = CodePoint(name);
            if (cp < 0) return "";
            // The lock is released before the string is built. Two threads that both miss will
            // each build it, and the second write replaces an equal string.
            lock (GlyphCache)
            {
                if (GlyphCache.TryGetValue(cp, out string cached))
                    return cached;
            }
            // Code points up to 0xFFFF fit in one char. Larger ones, such as 0xF02D9 for
            // Hexagon24, become a two-char surrogate pair through ConvertFromUtf32.
            string text = cp > 0xFFFF ? char.ConvertFromUtf32(cp) : ((char)cp).ToString();
            lock (GlyphCache) GlyphCache[cp] = text;
            return text;
        }
        public static IEnumerable<string> Names => Map.Keys;
    }

    /// <summary>
    /// Lets XAML give the name as element content, as in
    /// &lt;SymbolIcon&gt;Save24&lt;/SymbolIcon&gt;, which sets Symbol.
    /// </summary>
    [ContentProperty(nameof(Symbol))]
    public class SymbolIcon : Control
    {
        /// <summary>
        /// The change callback runs Sync, so Glyph updates only when Symbol actually changes. An
        /// icon whose Symbol stays at the "" default never runs Sync, and its Glyph keeps its own
        /// "" default.
        /// </summary>
        public static readonly DependencyProperty SymbolProperty =
            DependencyProperty.Register(nameof(Symbol), typeof(string), typeof(SymbolIcon),
                new PropertyMetadata("", (d, _) => ((SymbolIcon)d).Sync()));

        /// <summary>
        /// Registered read-only, so only this class, which holds the key, can set Glyph. Other code
        /// reads it through GlyphProperty.
        /// </summary>
        private static readonly DependencyPropertyKey GlyphPropertyKey =
            DependencyProperty.RegisterReadOnly(nameof(Glyph), typeof(string), typeof(SymbolIcon), new PropertyMetadata(""));

        public static readonly DependencyProperty GlyphProperty = GlyphPropertyKey.DependencyProperty;

        public string Symbol
        {
            get => (string)GetValue(SymbolProperty);
            set => SetValue(SymbolProperty, value);
        }

        public string Glyph => (string)GetValue(GlyphPropertyKey.DependencyProperty);

        public SymbolIcon() { Focusable = false; }

        private void Sync() => SetValue(GlyphPropertyKey, SymbolGlyph.Text(Symbol));
    }

    [MarkupExtensionReturnType(typeof(SymbolIcon))]
    public class SymbolIconExtension : MarkupExtension
    {
        public SymbolIconExtension() { }
        public SymbolIconExtension(string symbol) { Symbol = symbol; }

        [ConstructorArgument("symbol")]
        public string Symbol { get; set; }
        public double FontSize { get; set; }

        /// <summary>
        /// Builds a new SymbolIcon each time the markup is evaluated. A null Symbol becomes "", and
        /// FontSize is copied only when it is positive, so the unset value 0 leaves the icon's
        /// inherited font size alone.
        /// </summary>
        public override object ProvideValue(IServiceProvider serviceProvider)
        {
            var icon = new SymbolIcon { Symbol = Symbol ?? "" };
            if (FontSize > 0) icon.FontSize = FontSize;
            return icon;
        }
    }
}
