using System.Globalization;

namespace Licensing
{
    /// <summary>
    /// Numbers shown in and read from text boxes, always with the invariant culture (a dot as the
    /// decimal mark), so a setting typed on one machine reads the same on another.
    /// </summary>
    public static class NumberText
    {
        public static string FormatInvariant(double value, string format)
        {
            return value.ToString(format, CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Reads a number (surrounding spaces allowed). Fails on empty text, anything that is not
        /// a number, and on NaN or infinity.
        /// </summary>
        public static bool TryParseFinite(string text, out double value)
        {
            value = 0;
            if (string.IsNullOrWhiteSpace(text)) return false;
            double v;
            if (!double.TryParse(text.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out v)) return false;
            if (double.IsNaN(v) || double.IsInfinity(v)) return false;
            value = v;
            return true;
        }
    }
}
