/*
 * Parses the written text with DxfParser.ParseWithBlocks and compares, in this order, the
 * top-level entity count, each entity by position, the number of distinct block definitions, then
 * each defined block's entities. It stops at the first mismatch and returns a message, or null
 * when everything matches. On the written side it reapplies DxfWriter's own normalizers
 * (SanitizeName, StripControlChars, EncodeSpecialChars, ClampScale, ClampSplineDegree) so that it
 * compares against what was actually emitted. The class holds no state between calls.
 */
using System;
using System.Collections.Generic;

namespace Rendering
{
    /// <summary>
    /// DXF 自检：读回刚写出来的 DXF 文本，核对实体数、块定义数对不对，再核对几何。
    ///
    /// 为什么要自检：写 DXF 用的都是拼字符串（代码组 + 值），写法看着对和真能被读对是两回事 ——
    /// 代码组写串了、值的顺序排错了，文件一样打得开，但读回来的东西和原来差很远。这套机械不依赖
    /// CAD 软件，在 DXF 文本这一层自己把实体反读一遍并比对，写完就知道写得是不是准。
    /// </summary>
    internal static class RoundTripVerifier
    {
        /// <summary>比坐标、长度时允许的误差。</summary>
        private const double Tol = 1e-7;
        /// <summary>比角度时允许的误差（度）。</summary>
        private const double TolDeg = 1e-4;

        // ---------- 入口 ----------

        /// <summary>把 DXF 文本读回来，和写出去的实体/块定义列表一一比对。返回说明有几处对不上，没有差异返回 null。</summary>
        /// <param name="dxfText">刚写出来的 DXF 文本。</param>
        /// <param name="entities">写出去的实体，按原顺序。</param>
        /// <param name="blocks">写出去的块定义。没传或名字为空的块不核对。</param>
        /// <returns>第一个有问题的地方，说清楚是第几个实体、哪一项对不上；没有差异返回 null。</returns>
        public static string Verify(string dxfText, IList<DxfExportEntity> entities, IList<DxfExportBlock> blocks)
        {
            if (string.IsNullOrEmpty(dxfText))
            {
                return "写出来的内容是空的";
            }

            DxfDocument parsed;
            try
            {
                // Any exception from the parser is turned into a message instead of propagating.
                parsed = DxfParser.ParseWithBlocks(dxfText);
            }
            catch (Exception ex)
            {
                return "读回时抛了异常：" + ex.Message;
            }

            // A null entity list expects zero entities back.
            int expected = entities == null ? 0 : entities.Count;
            if (parsed.Entities.Count != expected)
            {
                return "实体数对不上：写出 " + expected + " 个，读回 " + parsed.Entities.Count + " 个";
            }

            // Entities are paired by index: the i-th written entity with the i-th parsed one.
            for (int i = 0; i < expected; i++)
            {
                DxfExportEntity wrote = entities[i];
                DxfEntity back = parsed.Entities[i];
                string err = CheckOne(wrote, back);
                if (err != null)
                {
                    return "第 " + (i + 1) + " 个实体（" + (wrote == null ? "null" : wrote.Kind) + "）：" + err;
                }
            }

            // 块定义：名字非空的块数要对得上
            int expectedBlocks = 0;
            // Case-insensitive keys mirror the writer's record dictionary, so names that share a
            // record also share one entry here. For example, ["A", "a", null, ""] expects 1 block.
            Dictionary<string, DxfExportBlock> firstBlockByName = new Dictionary<string, DxfExportBlock>(StringComparer.OrdinalIgnoreCase);
            if (blocks != null)
            {
                for (int i = 0; i < blocks.Count; i++)
                {
                    // Blocks are counted with the same SanitizeName rule the writer uses to skip
                    // them, so a block whose name is null or empty is neither written nor
                    // expected. Blocks whose names match ignoring case after sanitizing get one
                    // BLOCK entry, the first one's, so only the first counts.
                    string name = blocks[i] == null ? "" : DxfWriter.SanitizeName(blocks[i].Name);
                    if (name.Length > 0 && firstBlockByName.TryAdd(name, blocks[i]))
                    {
                        expectedBlocks++;
                    }
                }
            }
            if (parsed.Blocks.Count != expectedBlocks)
            {
                return "块定义数对不上：写出 " + expectedBlocks + " 个，读回 " + parsed.Blocks.Count + " 个";
            }

            // 块定义体内的实体：把块捞回来，逐个核对写出去的那份。块体没东西也算过了对齐关。
            if (blocks != null)
            {
                for (int bi = 0; bi < blocks.Count; bi++)
                {
                    DxfExportBlock wroteBlock = blocks[bi];
                    if (wroteBlock == null)
                    {
                        continue;
                    }
                    string name = DxfWriter.SanitizeName(wroteBlock.Name);
                    // Only the first block of each name was written, so only it is checked.
                    if (name.Length == 0 || firstBlockByName[name] != wroteBlock)
                    {
                        continue;
                    }
                    DxfBlock backBlock = parsed.FindBlock(name);
                    if (backBlock == null)
                    {
                        return "块定义「" + name + "」读不回来";
                    }
                    // The count includes null entries in the written block, and each is then
                    // matched by position.
                    if (backBlock.Entities.Count != wroteBlock.Entities.Count)
                    {
                        return "块「" + name + "」里的实体数对不上：写出 " + wroteBlock.Entities.Count + " 个，读回 " + backBlock.Entities.Count + " 个";
                    }
                    for (int j = 0; j < wroteBlock.Entities.Count; j++)
                    {
                        string err = CheckOne(wroteBlock.Entities[j], backBlock.Entities[j]);
                        if (err != null)
                        {
                            return "块「" + name + "」第 " + (j + 1) + " 个实体（" + (wroteBlock.Entities[j] == null ? "null" : wroteBlock.Entities[j].Kind) + "）：" + err;
                        }
                    }
                }
            }

            return null;
        }

        // ---------- 单个实体 ----------

        private static string CheckOne(DxfExportEntity wrote, DxfEntity back)
        {
            if (wrote == null)
            {
                // A null written entity matches only a null parsed one.
                return back == null ? null : "写侧是 null，读回却有一个实体";
            }
            if (back == null)
            {
                return "读回是 null";
            }

            DxfEntityKind kind;
            if (!Map(wrote.Kind, out kind))
            {
                return "写侧的类型「" + wrote.Kind + "」不认识";
            }
            if (back.Kind != kind)
            {
                return "类型对不上：写出 " + wrote.Kind + "，读回 " + back.Kind;
            }

            // Both sides are normalized as the writer normalizes layers, with blank mapping to
            // "0"; the comparison itself is case-sensitive.
            string wroteLayer = DxfWriter.StripControlChars((wrote.Layer ?? "").Trim());
            if (wroteLayer.Length == 0)
            {
                wroteLayer = "0";
            }
            string backLayer = DxfWriter.StripControlChars((back.Layer ?? "").Trim());
            if (backLayer.Length == 0)
            {
                backLayer = "0";
            }
            if (!string.Equals(wroteLayer, backLayer, StringComparison.Ordinal))
            {
                return "层名对不上：写出 " + wroteLayer + "，读回 " + backLayer;
            }

            switch (kind)
            {
                case DxfEntityKind.Line:
                    return FirstError(
                        Diff(wrote.X, back.X, "起点 X"),
                        Diff(wrote.Y, back.Y, "起点 Y"),
                        Diff(wrote.EndX, back.X2, "终点 X"),
                        Diff(wrote.EndY, back.Y2, "终点 Y"));
                case DxfEntityKind.Polyline:
                    if (wrote.Closed != back.Closed)
                    {
                        return "闭合标志对不上";
                    }
                    // Only complete pairs count, matching the writer, which drops an odd trailing
                    // value.
                    int n1 = wrote.Points.Count / 2;
                    if (back.Points.Count / 2 != n1)
                    {
                        return "顶点数对不上：写出 " + n1 + "，读回 " + (back.Points.Count / 2);
                    }
                    for (int i = 0; i < n1; i++)
                    {
                        string e = Diff(wrote.Points[i * 2], back.Points[i * 2], "第 " + (i + 1) + " 个顶点 X");
                        if (e != null)
                        {
                            return e;
                        }
                        e = Diff(wrote.Points[i * 2 + 1], back.Points[i * 2 + 1], "第 " + (i + 1) + " 个顶点 Y");
                        if (e != null)
                        {
                            return e;
                        }
                    }
                    return null;
                case DxfEntityKind.Circle:
                    return FirstError(
                        Diff(wrote.X, back.X, "圆心 X"),
                        Diff(wrote.Y, back.Y, "圆心 Y"),
                        Diff(wrote.Radius, back.Radius, "半径"));
                case DxfEntityKind.Ellipse:
                    return FirstError(
                        Diff(wrote.X, back.X, "圆心 X"),
                        Diff(wrote.Y, back.Y, "圆心 Y"),
                        Diff(wrote.Radius, back.Radius, "半长轴"),
                        Diff(DxfWriter.ClampScale(wrote.MinorRatio), back.MinorRatio, "短长比"),
                        EllipseAngle(wrote, back));
                case DxfEntityKind.Text:
                    // Text must match exactly after the writer's encoding and flattening; a null
                    // parsed text counts as "".
                    if (DxfWriter.StripControlChars(DxfWriter.EncodeSpecialChars(wrote.Text)) != (back.Text ?? ""))
                    {
                        return "文字对不上：写出「" + DxfWriter.StripControlChars(DxfWriter.EncodeSpecialChars(wrote.Text)) + "」，读回「" + back.Text + "」";
                    }
                    return FirstError(
                        Diff(wrote.X, back.X, "插入点 X"),
                        Diff(wrote.Y, back.Y, "插入点 Y"),
                        Diff(wrote.TextHeight, back.TextHeight, "字高"));
                case DxfEntityKind.Hatch:
                    return CheckHatch(wrote, back);
                case DxfEntityKind.Spline:
                    {
                        // The expected degree is the clamped one, so degree 5 with 3 points
                        // expects 2.
                        int need = DxfWriter.ClampSplineDegree(wrote.SplineDegree, wrote.Points.Count / 2);
                        if (need != back.SplineDegree)
                        {
                            return "样条次数对不上：写出 " + need + "，读回 " + back.SplineDegree;
                        }
                        if (wrote.Knots.Count != back.Knots.Count)
                        {
                            return "结向量个数对不上：写出 " + wrote.Knots.Count + "，读回 " + back.Knots.Count;
                        }
                        for (int i = 0; i < wrote.Knots.Count; i++)
                        {
                            string e = Diff(wrote.Knots[i], back.Knots[i], "第 " + (i + 1) + " 个结");
                            if (e != null)
                            {
                                return e;
                            }
                        }
                        int n2 = wrote.Points.Count / 2;
                        if (back.Points.Count / 2 != n2)
                        {
                            return "控制点数对不上：写出 " + n2 + "，读回 " + (back.Points.Count / 2);
                        }
                        for (int i = 0; i < n2; i++)
                        {
                            string e = Diff(wrote.Points[i * 2], back.Points[i * 2], "第 " + (i + 1) + " 个控制点 X");
                            if (e != null)
                            {
                                return e;
                            }
                            e = Diff(wrote.Points[i * 2 + 1], back.Points[i * 2 + 1], "第 " + (i + 1) + " 个控制点 Y");
                            if (e != null)
                            {
                                return e;
                            }
                        }
                        return null;
                    }
                case DxfEntityKind.Insert:
                    {
                        // The block name is compared after sanitizing; rotation uses the looser
                        // angle tolerance.
                        string wroteName = DxfWriter.SanitizeName(wrote.BlockName);
                        return FirstError(
                            String.Equals(wroteName, back.BlockName ?? "", StringComparison.Ordinal) ? null : "块名对不上：写出「" + wroteName + "」，读回「" + back.BlockName + "」",
                            Diff(wrote.X, back.X, "插入点 X"),
                            Diff(wrote.Y, back.Y, "插入点 Y"),
                            Diff(wrote.ScaleX, back.ScaleX, "X 缩放"),
                            Diff(wrote.ScaleY, back.ScaleY, "Y 缩放"),
                            Diff(wrote.RotationDeg, back.RotationDeg, "旋转角", TolDeg));
                    }
                default:
                    return "这一类的自检还没有写";
            }
        }

        /// <summary>
        /// 椭圆长轴方向：和 <see cref="DxfWriter"/> 里 ELLIPSE 那段写"11/21"的口径一致 —— 横向长轴读回 0°，
        /// 竖向长轴读回 90°。读回角度在 0~360 内归一化再比。
        /// </summary>
        private static string EllipseAngle(DxfExportEntity wrote, DxfEntity back)
        {
            double expect = wrote.MajorAxisVertical ? 90.0 : 0.0;
            // In C#, % keeps the sign of the dividend, so negatives are shifted up. For example,
            // -270 % 360 = -270, and adding 360 gives 90.
            double actual = back.RotationDeg % 360.0;
            if (actual < 0)
            {
                actual += 360.0;
            }
            if (Math.Abs(actual - expect) <= TolDeg)
            {
                return null;
            }
            return "长轴方向对不上：写出 " + (wrote.MajorAxisVertical ? "竖向(+Y)" : "横向(+X)") + "，读回 " + actual + "°";
        }

        /// <summary>填充：图案名（大小写不计）和实心标志对就行，边界边当子实体逐根比。</summary>
        private static string CheckHatch(DxfExportEntity wrote, DxfEntity back)
        {
            // Only the written pattern is flattened, because the writer flattens it; both sides
            // are trimmed and compared ignoring case.
            string wp = DxfWriter.StripControlChars(wrote.HatchPattern ?? "").Trim();
            string rp = (back.HatchPattern ?? "").Trim();
            if (!string.Equals(wp, rp, StringComparison.OrdinalIgnoreCase))
            {
                return "图案名对不上：写出「" + wp + "」，读回「" + rp + "」";
            }
            if (wrote.HatchSolid != back.HatchSolid)
            {
                return "实心标志对不上";
            }
            // Ring boundaries and ring flags are not compared, only the flattened sequence of
            // edges.
            List<HatchEdge> wroteEdges = WrittenHatchEdges(wrote);
            if (wroteEdges.Count != back.HatchEdges.Count)
            {
                return "边界边数对不上：写出 " + wroteEdges.Count + "，读回 " + back.HatchEdges.Count;
            }
            for (int i = 0; i < wroteEdges.Count; i++)
            {
                HatchEdge we = wroteEdges[i];
                HatchEdge be = back.HatchEdges[i];
                if (we == null || be == null)
                {
                    return "第 " + (i + 1) + " 根边界边是 null";
                }
                if (we.Kind != be.Kind)
                {
                    return "第 " + (i + 1) + " 根边界边的类型对不上：写出 " + we.Kind + "，读回 " + be.Kind;
                }
                string err;
                if (we.Kind == 2)
                {
                    err = FirstError(
                        Diff(we.CenterX, be.CenterX, "圆心 X"),
                        Diff(we.CenterY, be.CenterY, "圆心 Y"),
                        Diff(we.Radius, be.Radius, "半径"),
                        Diff(we.StartDeg, be.StartDeg, "起始角", TolDeg),
                        Diff(we.EndDeg, be.EndDeg, "终止角", TolDeg));
                }
                else if (we.Kind == 3)
                {
                    err = FirstError(
                        Diff(we.CenterX, be.CenterX, "圆心 X"),
                        Diff(we.CenterY, be.CenterY, "圆心 Y"),
                        Diff(we.AxisX, be.AxisX, "长轴 X"),
                        Diff(we.AxisY, be.AxisY, "长轴 Y"),
                        Diff(DxfWriter.ClampScale(we.Ratio), be.Ratio, "短长比"),
                        Diff(we.StartDeg, be.StartDeg, "起始角", TolDeg),
                        Diff(we.EndDeg, be.EndDeg, "终止角", TolDeg));
                }
                else
                {
                    err = FirstError(
                        Diff(we.StartX, be.StartX, "起点 X"),
                        Diff(we.StartY, be.StartY, "起点 Y"),
                        Diff(we.EndX, be.EndX, "终点 X"),
                        Diff(we.EndY, be.EndY, "终点 Y"));
                }
                if (err != null)
                {
                    return "第 " + (i + 1) + " 根边界边：" + err;
                }
                // Direction is checked after the geometry and is compared for every edge kind.
                if (we.Ccw != be.Ccw)
                {
                    return "第 " + (i + 1) + " 根边界边的方向对不上";
                }
            }
            return null;
        }

        /// <summary>写出来的填充应该反读成多少根边界边：分圈就把各圈按顺序拼起来，没分圈就是原来那一圈。</summary>
        private static List<HatchEdge> WrittenHatchEdges(DxfExportEntity e)
        {
            if (e.HatchRings.Count == 0)
            {
                // Without rings this returns the entity's own HatchEdges list, not a copy.
                return e.HatchEdges;
            }
            List<HatchEdge> all = new List<HatchEdge>();
            for (int i = 0; i < e.HatchRings.Count; i++)
            {
                // Null rings add no edges, matching the writer, which writes 93 = 0 for them.
                if (e.HatchRings[i] != null)
                {
                    all.AddRange(e.HatchRings[i]);
                }
            }
            return all;
        }

        // ---------- 辅助 ----------

        private static bool Map(string s, out DxfEntityKind kind)
        {
            // Kind is trimmed and upper-cased, and POLYLINE is also accepted. Unknown names return
            // false, with Line as a placeholder value.
            switch ((s ?? "").Trim().ToUpperInvariant())
            {
                case "LINE":
                    kind = DxfEntityKind.Line;
                    return true;
                case "LWPOLYLINE":
                case "POLYLINE":
                    kind = DxfEntityKind.Polyline;
                    return true;
                case "CIRCLE":
                    kind = DxfEntityKind.Circle;
                    return true;
                case "ELLIPSE":
                    kind = DxfEntityKind.Ellipse;
                    return true;
                case "TEXT":
                    kind = DxfEntityKind.Text;
                    return true;
                case "HATCH":
                    kind = DxfEntityKind.Hatch;
                    return true;
                case "SPLINE":
                    kind = DxfEntityKind.Spline;
                    return true;
                case "INSERT":
                    kind = DxfEntityKind.Insert;
                    return true;
                default:
                    kind = DxfEntityKind.Line;
                    return false;
            }
        }

        /// <summary>差异在容差内返回 null，超了返回带说明的文字。</summary>
        private static string Diff(double wrote, double back, string what, double tol = Tol)
        {
            // For example, 1.0 against 1.00000005 differs by 5e-8, which is within tolerance, so
            // null is returned. A NaN difference always fails the comparison and is reported.
            if (Math.Abs(wrote - back) <= tol)
            {
                return null;
            }
            return what + " 对不上：写出 " + wrote.ToString("0.########") + "，读回 " + back.ToString("0.########");
        }

        /// <summary>多项差异按顺序攒，第一处非空就报。</summary>
        private static string FirstError(params string[] errors)
        {
            // All arguments are evaluated before this runs, so argument order alone decides which
            // mismatch is reported first.
            for (int i = 0; i < errors.Length; i++)
            {
                if (!string.IsNullOrEmpty(errors[i]))
                {
                    return errors[i];
                }
            }
            return null;
        }
    }
}
