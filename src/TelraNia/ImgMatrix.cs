/*
 * Holds an affine map from normalized image coordinates to user units; its inverse carries
 * user-space points back into the image. IsInvertible gates that inverse: TryToUnit refuses when
 * it is false, and EraseRaster checks it before mapping outlines.
 */
using System;
using System.Windows;

namespace TelraNia
{
    /// <summary>
    /// 图像归一化坐标 (u,v) → 用户单位的仿射矩阵:
    /// x = ScaleX·u + ShearX·v + OffsetX,y = ShearY·u + ScaleY·v + OffsetY。
    /// </summary>
    public struct ImgMatrix
    {
        public double ScaleX, ShearY, ShearX, ScaleY, OffsetX, OffsetY;

        public static ImgMatrix Identity { get { return new ImgMatrix { ScaleX = 1, ScaleY = 1 }; } }

        /// <summary>2×2 的行列式(ScaleX*ScaleY − ShearY*ShearX)。</summary>
        public double Det { get { return ScaleX * ScaleY - ShearY * ShearX; } }

        private static bool Finite(double v) { return !double.IsNaN(v) && !double.IsInfinity(v); }

        /// <summary>
        /// 矩阵系数都得是有限数,且行列式的绝对值相对两项乘积绝对值之和不能太小。
        /// </summary>
        public bool IsInvertible
        {
            get
            {
                if (!(Finite(ScaleX) && Finite(ShearY) && Finite(ShearX) && Finite(ScaleY) && Finite(OffsetX) && Finite(OffsetY)))
                    return false;

                // 两项乘积绝对值之和
                double bound = Math.Abs(ScaleX * ScaleY) + Math.Abs(ShearY * ShearX);
                // A zero bound means both products vanish, as in the default all-zero struct, so
                // it is rejected outright.
                if (!(bound > 0.0)) return false;

                // Relative threshold: ScaleX=ScaleY=1 with no shear gives bound 1 and det 1,
                // accepted; ScaleX=2, ScaleY=1, ShearX=2, ShearY=1 gives det 0, rejected.
                return Math.Abs(Det) > bound * 1e-6;
            }
        }

        /// <summary>图像归一化坐标 (u,v) → 用户单位。</summary>
        public Point ToUser(double u, double v)
        {
            return new Point(ScaleX * u + ShearX * v + OffsetX, ShearY * u + ScaleY * v + OffsetY);
        }

        /// <summary>
        /// 用户单位 → 图像归一化坐标 (u,v);矩阵不可逆或结果不是有限数时回 false。
        /// </summary>
        public bool TryToUnit(double ux, double uy, out double u, out double v)
        {
            u = v = 0;
            if (!IsInvertible) return false;
            double det = Det;
            double x = ux - OffsetX, y = uy - OffsetY;
            // Solves the 2×2 system by the adjugate over det after removing the offset; example
            // ScaleX=2, ScaleY=4, no shear or offset: (1,2) gives u=0.5, v=0.5.
            u = (x * ScaleY - y * ShearX) / det;
            v = (y * ScaleX - x * ShearY) / det;
            return Finite(u) && Finite(v);
        }

        /// <summary>
        /// Arguments map in order to ScaleX, ShearY, ShearX, ScaleY, OffsetX, OffsetY.
        /// </summary>
        public static ImgMatrix Of(double a, double b, double c, double d, double e, double f)
        {
            return new ImgMatrix { ScaleX = a, ShearY = b, ShearX = c, ScaleY = d, OffsetX = e, OffsetY = f };
        }
    }
}
