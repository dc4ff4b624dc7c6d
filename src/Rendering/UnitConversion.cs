/*
 * Maps DXF unit codes to millimetres per unit through one lookup table, treating unitless and
 * unrecognised codes as millimetres for lengths.
 */
namespace Rendering
{
    /// <summary>DXF 图纸单位（$INSUNITS）：认得的单位码与每单位的毫米数。</summary>
    internal static class UnitConversion
    {
        /// <summary>毫米 = 4；不认识的单位码按毫米处理。</summary>
        public const int Millimeters = 4;

        // Index = $INSUNITS code 1..20; 0 (unitless) has no length of its own.
        private static readonly double[] MmPerUnit =
        {
            0, 25.4, 304.8, 1609344.0, 1.0, 10.0, 1000.0, 1000000.0, 0.0000254, 0.0254,
            914.4, 0.0000001, 0.000001, 0.001, 100.0, 10000.0, 100000.0, 1.0e12,
            1.495978707e14, 9.4607304725808e18, 3.0856775814913673e19
        };

        /// <summary>单位码是否在 DXF 定义的 1..20 之内（0 = 无单位，不算认得）。</summary>
        public static bool IsKnownUnit(int units)
        {
            // The table has 21 entries, so the known codes are 1 through 20; 0 and negative codes
            // fail.
            return units >= 1 && units < MmPerUnit.Length;
        }

        /// <summary>写出前规整单位码：0（无单位）和认得的原样保留，其余按毫米。</summary>
        public static int NormalizeUnits(int units)
        {
            if (units == 0 || IsKnownUnit(units)) return units;
            return Millimeters;
        }

        /// <summary>一个图纸单位合多少毫米；无单位与不认识的单位按 1（毫米）。</summary>
        public static double ToMillimeters(int units)
        {
            // For example, code 1 gives 25.4, so 10 drawing units are 254 mm; code 0 or 25 gives
            // 1.0.
            return IsKnownUnit(units) ? MmPerUnit[units] : 1.0;
        }
    }
}
