/*
 * Builds the whole DXF file in one StringBuilder. It first settles which names will be written:
 * layers are deduplicated and "0" is added, block names are sanitized, and names that collide
 * share one record. It then hands out handles from a single running counter in a fixed order:
 * fixed objects, layers, block records, then each BLOCK/ENDBLK pair and its contents, then
 * top-level entities. Sections are written in file order. $HANDSEED is inserted into HEADER last,
 * because only then is the highest handle known. WriteEntity and WriteHatchEdge are shared by
 * block bodies and ENTITIES, and RoundTripVerifier reuses the public normalizers so it can predict
 * what was written.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace Rendering
{
    /// <summary>
    /// DXF 编码器：实体列表 → ASCII DXF 文本（R2000 / AC1015 格式）。
    ///
    /// HEADER 写版本、DWG 码页、单位和句柄种子；TABLES 里登记线型、传入的图层和块记录；
    /// BLOCKS 里是块定义；ENTITIES 里是按组码对齐写的实体。
    ///
    /// 它一行 UI 都不碰、一个 I/O 异常都不抛（I/O 由调用方做），只往一个拼好的字符串里写。
    /// 多段线和样条的坐标按一对一对写，落单的最后一个值丢掉。
    /// </summary>
    internal static class DxfWriter
    {
        /// <param name="entities">要写出的实体（按顺序）。</param>
        /// <param name="layers">画布使用的图层名（按名字去重，"0" 自动补上）。</param>
        /// <param name="units">图纸单位，规整后写进 $INSUNITS。</param>
        public static string WriteDxf(IList<DxfExportEntity> entities, IList<string> layers, int units)
        {
            // Passing null blocks means no BLOCKS section is written and the only block records
            // are the two space records.
            return WriteDxf(entities, layers, units, null);
        }

        /// <param name="entities">要写出的实体（按顺序）。</param>
        /// <param name="layers">画布使用的图层名（按名字去重，"0" 自动补上）。</param>
        /// <param name="units">图纸单位，规整后写进 $INSUNITS。</param>
        /// <param name="blocks">块定义列表，写进 BLOCKS 段（INSERT 引用名的来源）。</param>
        public static string WriteDxf(IList<DxfExportEntity> entities, IList<string> layers, int units, IList<DxfExportBlock> blocks)
        {
            StringBuilder b = new StringBuilder();
            // Group 999 is the DXF comment group, so readers skip this pair.
            b.Append("999\nDXF written by TelraNia\n");

            List<string> wantedLayers = new List<string>();
            // Layers are deduplicated ignoring case, keeping the first spelling in input order.
            // Blank or null names map to "0". For example, ["Walls", "walls", " ", null] gives
            // ["Walls", "0"].
            HashSet<string> seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            if (layers != null)
            {
                foreach (string raw in layers)
                {
                    string ln = StripControlChars((raw ?? "").Trim());
                    if (ln.Length == 0)
                    {
                        ln = "0";
                    }
                    if (seen.Add(ln))
                    {
                        wantedLayers.Add(ln);
                    }
                }
            }
            // "0" is appended only if no input layer already mapped to it, so layer 0 is always in
            // the table.
            if (seen.Add("0"))
            {
                wantedLayers.Add("0");
            }

            // 块名：只留组码认的字符；同名的块共用一条块记录
            List<string> blockWriteNames = new List<string>();
            if (blocks != null)
            {
                for (int i = 0; i < blocks.Count; i++)
                {
                    // A null block gets "" so that blockWriteNames stays index-aligned with
                    // blocks.
                    blockWriteNames.Add(blocks[i] == null ? "" : SanitizeName(blocks[i].Name));
                }
            }

            // Handles are issued by Handle(seed++) and never reused, so each is unique in the
            // file. Handles 1–5 go to model space, paper space, ByBlock, ByLayer and Continuous,
            // then one per layer, then one per distinct block name. For example, with two layers
            // the layers get 6 and 7 and the first block record gets 8.
            int seed = 1;
            string hModelSpace = Handle(seed++);
            string hPaperSpace = Handle(seed++);
            string hByBlock = Handle(seed++);
            string hByLayer = Handle(seed++);
            string hContinuous = Handle(seed++);
            List<string> hLayers = new List<string>(wantedLayers.Count);
            for (int i = 0; i < wantedLayers.Count; i++)
            {
                hLayers.Add(Handle(seed++));
            }
            // hBlocksOwner is index-aligned with blocks and holds each block's record handle, or
            // "" when the name sanitized to empty. hBlockRecords lists the distinct names in
            // first-seen order. For example, with two layers, names "A", "a", "B" give owners 8,
            // 8, 9 and records ["A", "B"].
            List<string> hBlocksOwner = new List<string>(blockWriteNames.Count);
            List<string> hBlockRecords = new List<string>();
            Dictionary<string, string> hBlockRecordsByName = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            for (int i = 0; i < blockWriteNames.Count; i++)
            {
                string bn = blockWriteNames[i];
                if (bn.Length == 0)
                {
                    hBlocksOwner.Add("");
                    continue;
                }
                string h;
                if (!hBlockRecordsByName.TryGetValue(bn, out h))
                {
                    h = Handle(seed++);
                    hBlockRecordsByName[bn] = h;
                    hBlockRecords.Add(bn);
                }
                hBlocksOwner.Add(h);
            }

            // ---------- HEADER ----------
            b.Append("0\nSECTION\n2\nHEADER\n");
            b.Append("9\n$ACADVER\n1\nAC1015\n");
            b.Append("9\n$DWGCODEPAGE\n3\nansi_936\n");
            b.Append("9\n$INSUNITS\n70\n").Append(Num(UnitConversion.NormalizeUnits(units))).Append("\n");
            // This remembers the offset just after $INSUNITS. The $HANDSEED pair is inserted here
            // at the end, once every handle has been issued.
            int headerHandseedPatch = b.Length;
            b.Append("0\nENDSEC\n");

            // ---------- TABLES ----------
            b.Append("0\nSECTION\n2\nTABLES\n");
            // The table count 3 matches the three linetype records written below.
            b.Append("0\nTABLE\n2\nLTYPE\n70\n3\n");
            TablesLtype(b, hByBlock, "ByBlock");
            TablesLtype(b, hByLayer, "ByLayer");
            TablesLtype(b, hContinuous, "Continuous");
            b.Append("0\nENDTAB\n");
            // The LAYER table count equals the number of deduplicated layers written below.
            b.Append("0\nTABLE\n2\nLAYER\n70\n").Append(wantedLayers.Count).Append("\n");
            for (int i = 0; i < wantedLayers.Count; i++)
            {
                TablesLayer(b, hLayers[i], wantedLayers[i]);
            }
            b.Append("0\nENDTAB\n");
            // The +2 covers *Model_Space and *Paper_Space, which are always present.
            b.Append("0\nTABLE\n2\nBLOCK_RECORD\n70\n").Append(hBlockRecords.Count + 2).Append("\n");
            TablesBlockRecord(b, hModelSpace, "*Model_Space");
            TablesBlockRecord(b, hPaperSpace, "*Paper_Space");
            for (int i = 0; i < hBlockRecords.Count; i++)
            {
                // Records are written in first-seen order, and each handle is looked up by name so
                // it matches the owner handle the blocks use.
                TablesBlockRecord(b, hBlockRecordsByName[hBlockRecords[i]], hBlockRecords[i]);
            }
            b.Append("0\nENDTAB\n0\nENDSEC\n");

            // ---------- BLOCKS ----------
            if (blocks != null && blocks.Count > 0)
            {
                // This section is written whenever blocks has any entry, even if every entry is
                // later skipped; in that case it stays empty.
                b.Append("0\nSECTION\n2\nBLOCKS\n");
                for (int i = 0; i < blocks.Count; i++)
                {
                    DxfExportBlock blk = blocks[i];
                    if (blk == null)
                    {
                        continue;
                    }
                    // An empty owner means the name sanitized to "" and no record exists, so such
                    // a block is never defined.
                    string ownerHandle = hBlocksOwner[i];
                    // A block whose name an earlier block already took shares that record and is
                    // not defined a second time, so the first one wins.
                    if (ownerHandle.Length == 0 || hBlocksOwner.IndexOf(ownerHandle) != i)
                    {
                        continue;
                    }
                    string blkName = blockWriteNames[i];

                    // BLOCK and ENDBLK each take a fresh handle and point (330) to the block's
                    // record, not to model space.
                    b.Append("0\nBLOCK\n5\n").Append(Handle(seed++)).Append("\n330\n").Append(ownerHandle).Append("\n");
                    b.Append("100\nAcDbEntity\n8\n").Append('0').Append("\n100\nAcDbBlockBegin\n");
                    b.Append("2\n").Append(blkName).Append("\n70\n0\n");
                    // The base point is fixed at 0,0,0. Group 3 repeats the name and group 1 is
                    // left empty.
                    b.Append("10\n0\n20\n0\n30\n0\n3\n").Append(blkName).Append("\n1\n\n");

                    for (int j = 0, count = blk.Entities.Count; j < count; j++)
                    {
                        // Entities inside a block are owned by the block record, so they do not
                        // appear in model space.
                        WriteEntity(b, blk.Entities[j], Handle(seed++), ownerHandle);
                    }

                    b.Append("0\nENDBLK\n5\n").Append(Handle(seed++)).Append("\n330\n").Append(ownerHandle).Append("\n");
                    b.Append("100\nAcDbEntity\n8\n0\n100\nAcDbBlockEnd\n");
                }
                b.Append("0\nENDSEC\n");
            }

            // ---------- ENTITIES ----------
            b.Append("0\nSECTION\n2\nENTITIES\n");

            if (entities != null)
            {
                for (int i = 0, count = entities.Count; i < count; i++)
                {
                    // Top-level entities are owned by *Model_Space, whose handle is 1.
                    WriteEntity(b, entities[i], Handle(seed++), hModelSpace);
                }
            }

            // After the last Handle(seed++), seed is one past the highest handle issued, which is
            // the value $HANDSEED needs. For example, if the last handle was 0x1F, seed is 32 and
            // "20" is written.
            b.Insert(headerHandseedPatch, "9\n$HANDSEED\n5\n" + Handle(seed) + "\n");
            b.Append("0\nENDSEC\n0\nEOF\n");
            return b.ToString();
        }

        /// <summary>
        /// A null entity writes nothing, but the handle the caller already issued for it is still
        /// used up.
        /// </summary>
        private static void WriteEntity(StringBuilder b, DxfExportEntity e, string handle, string ownerHandle)
        {
            if (e == null)
            {
                return;
            }
            // Layer names are normalized the same way as in the layer table, so blank names land
            // on "0".
            string layer = StripControlChars((e.Layer ?? "").Trim());
            if (layer.Length == 0)
            {
                layer = "0";
            }

            // Kind is written verbatim, and the switch below matches it exactly. A Kind outside
            // these eight cases writes only the common groups: type, handle, owner, layer and
            // subclass marker.
            b.Append("0\n").Append(e.Kind).Append("\n");
            b.Append("5\n").Append(handle).Append("\n330\n").Append(ownerHandle).Append("\n");
            b.Append("100\nAcDbEntity\n8\n").Append(layer).Append("\n");
            string sub = SubclassMarker(e.Kind);
            if (sub.Length > 0)
            {
                b.Append("100\n").Append(sub).Append("\n");
            }
            switch (e.Kind)
            {
                case "LINE":
                    b.Append("10\n").Append(Num(e.X)).Append("\n20\n").Append(Num(e.Y));
                    b.Append("\n11\n").Append(Num(e.EndX)).Append("\n21\n").Append(Num(e.EndY)).Append("\n");
                    break;

                case "LWPOLYLINE":
                    {
                        // n counts complete x,y pairs, and the loop stops at the last full pair.
                        // For example, 5 values give 90 = 2 and two vertices.
                        int n = e.Points.Count / 2;
                        b.Append("90\n").Append(Num(n)).Append("\n70\n").Append(e.Closed ? "1" : "0").Append("\n");
                        for (int i = 0; i + 1 < e.Points.Count; i += 2)
                        {
                            b.Append("10\n").Append(Num(e.Points[i])).Append("\n20\n").Append(Num(e.Points[i + 1])).Append("\n");
                        }
                        break;
                    }

                case "CIRCLE":
                    b.Append("10\n").Append(Num(e.X)).Append("\n20\n").Append(Num(e.Y));
                    b.Append("\n40\n").Append(Num(e.Radius)).Append("\n");
                    break;

                case "ELLIPSE":
                    b.Append("10\n").Append(Num(e.X)).Append("\n20\n").Append(Num(e.Y));
                    // Groups 11/21 give the major-axis endpoint relative to the centre, so its
                    // length is Radius along +Y or +X. For example, Radius 5 vertical gives 11 = 0
                    // and 21 = 5.
                    if (e.MajorAxisVertical)
                    {
                        b.Append("\n11\n").Append(Num(0)).Append("\n21\n").Append(Num(e.Radius));
                    }
                    else
                    {
                        b.Append("\n11\n").Append(Num(e.Radius)).Append("\n21\n").Append(Num(0));
                    }
                    // The minor/major ratio is clamped first. For example, 0 or NaN becomes 1 and
                    // 1.5 becomes 1.
                    b.Append("\n40\n").Append(Num(ClampScale(e.MinorRatio)));
                    // Parameters 0 to 2π make the ellipse a full closed curve.
                    b.Append("\n41\n").Append(Num(0)).Append("\n42\n").Append(Num(2.0 * Math.PI)).Append("\n");
                    break;

                case "TEXT":
                    b.Append("10\n").Append(Num(e.X)).Append("\n20\n").Append(Num(e.Y));
                    b.Append("\n40\n").Append(Num(e.TextHeight)).Append("\n");
                    // Symbols are encoded before the value is flattened to one line. For example,
                    // "⌀25±0.1" becomes "%%c25%%p0.1".
                    b.Append("1\n").Append(StripControlChars(EncodeSpecialChars(e.Text))).Append("\n");
                    break;

                case "HATCH":
                    // The elevation point is zero and the extrusion direction is +Z, so the hatch
                    // lies in the XY plane.
                    b.Append("10\n0\n20\n0\n30\n0\n210\n0\n220\n0\n230\n1\n");
                    b.Append("2\n").Append(StripControlChars(e.HatchPattern)).Append("\n");
                    // Group 70 carries the solid-fill flag and group 71 marks the hatch as
                    // non-associative.
                    b.Append("70\n").Append(e.HatchSolid ? "1" : "0").Append("\n71\n0\n");
                    bool ringed = e.HatchRings.Count > 0;
                    // Without rings, HatchEdges is written as one path with flag 1. With rings,
                    // each ring becomes its own path in list order.
                    int outerCount = ringed ? e.HatchRings.Count : 1;
                    b.Append("91\n").Append(outerCount).Append("\n");
                    for (int ri = 0; ri < outerCount; ri++)
                    {
                        List<HatchEdge> ring = ringed ? e.HatchRings[ri] : e.HatchEdges;
                        int flag = ringed && ri < e.HatchRingFlags.Count ? e.HatchRingFlags[ri] : 1;
                        // A null ring is written as a path with 93 = 0 and no edges.
                        int ec = ring == null ? 0 : ring.Count;
                        b.Append("92\n").Append(flag).Append("\n");
                        b.Append("93\n").Append(ec).Append("\n");
                        for (int i = 0; i < ec; i++)
                        {
                            WriteHatchEdge(b, ring[i]);
                        }
                        // Each path ends with its count of source boundary objects, here none.
                        b.Append("97\n0\n");
                    }
                    // Style 0, pattern type 1 and no seed points.
                    b.Append("75\n0\n76\n1\n98\n0\n");
                    break;

                case "SPLINE":
                    {
                        int cp = e.Points.Count / 2;
                        // The degree is clamped against the number of complete control-point
                        // pairs. For example, degree 3 with 3 points gives 2.
                        int deg = ClampSplineDegree(e.SplineDegree, cp);
                        b.Append("210\n0\n220\n0\n230\n1\n");
                        // Flag 70 = 8 marks the spline as planar. Knots are written as given, with
                        // their own count in group 72, and group 74 = 0 means no fit points.
                        b.Append("70\n8\n71\n").Append(deg);
                        b.Append("\n72\n").Append(e.Knots.Count);
                        b.Append("\n73\n").Append(cp);
                        b.Append("\n74\n0\n");
                        for (int i = 0; i < e.Knots.Count; i++)
                        {
                            b.Append("40\n").Append(Num(e.Knots[i])).Append("\n");
                        }
                        for (int i = 0; i + 1 < e.Points.Count; i += 2)
                        {
                            // Every control point is written with z = 0 (group 30).
                            b.Append("10\n").Append(Num(e.Points[i])).Append("\n20\n").Append(Num(e.Points[i + 1])).Append("\n30\n0\n");
                        }
                        break;
                    }

                case "INSERT":
                    // The same SanitizeName rule is used as for block records, so an INSERT whose
                    // name maps to a written block refers to it. Z scale (43) is fixed at 1.
                    b.Append("2\n").Append(SanitizeName(e.BlockName)).Append("\n");
                    b.Append("10\n").Append(Num(e.X)).Append("\n20\n").Append(Num(e.Y)).Append("\n30\n0\n");
                    b.Append("41\n").Append(Num(e.ScaleX)).Append("\n42\n").Append(Num(e.ScaleY)).Append("\n43\n1\n");
                    b.Append("50\n").Append(Num(e.RotationDeg)).Append("\n");
                    break;
            }
        }

        /// <summary>
        /// Edge type 72 is 2 for an arc and 3 for an elliptic arc. Any other Kind is written as
        /// type 1, a line. A null edge becomes a zero-length line at the origin, so the 93 edge
        /// count written earlier still matches.
        /// </summary>
        private static void WriteHatchEdge(StringBuilder b, HatchEdge we)
        {
            if (we == null)
            {
                b.Append("72\n1\n10\n0\n20\n0\n11\n0\n21\n0\n");
                return;
            }
            if (we.Kind == 2)
            {
                b.Append("72\n2\n10\n").Append(Num(we.CenterX)).Append("\n20\n").Append(Num(we.CenterY));
                b.Append("\n40\n").Append(Num(we.Radius));
                // Edge angles are in degrees, on the object and in the file (groups 50/51).
                b.Append("\n50\n").Append(Num(we.StartDeg));
                b.Append("\n51\n").Append(Num(we.EndDeg));
                b.Append("\n73\n").Append(we.Ccw ? "1" : "0").Append("\n");
            }
            else if (we.Kind == 3)
            {
                b.Append("72\n3\n10\n").Append(Num(we.CenterX)).Append("\n20\n").Append(Num(we.CenterY));
                b.Append("\n11\n").Append(Num(we.AxisX)).Append("\n21\n").Append(Num(we.AxisY));
                // The elliptic-arc ratio goes through the same clamp as the ELLIPSE entity's
                // ratio.
                b.Append("\n40\n").Append(Num(ClampScale(we.Ratio)));
                b.Append("\n50\n").Append(Num(we.StartDeg));
                b.Append("\n51\n").Append(Num(we.EndDeg));
                b.Append("\n73\n").Append(we.Ccw ? "1" : "0").Append("\n");
            }
            else
            {
                b.Append("72\n1\n10\n").Append(Num(we.StartX)).Append("\n20\n").Append(Num(we.StartY));
                b.Append("\n11\n").Append(Num(we.EndX)).Append("\n21\n").Append(Num(we.EndY)).Append("\n");
            }
        }

        private static void TablesLtype(StringBuilder b, string handle, string name)
        {
            b.Append("0\nLTYPE\n5\n").Append(handle).Append("\n");
            b.Append("100\nAcDbSymbolTableRecord\n100\nAcDbLinetypeTableRecord\n");
            // Each linetype is written with an empty description, alignment 65 ('A'), zero dash
            // elements and a pattern length of 0.0.
            b.Append("2\n").Append(name).Append("\n70\n0\n3\n\n72\n65\n73\n0\n40\n0.0\n");
        }

        private static void TablesLayer(StringBuilder b, string handle, string name)
        {
            b.Append("0\nLAYER\n5\n").Append(handle).Append("\n");
            b.Append("100\nAcDbSymbolTableRecord\n100\nAcDbLayerTableRecord\n");
            // Every layer is written with flags 0, colour 7 and linetype CONTINUOUS.
            b.Append("2\n").Append(name).Append("\n70\n0\n62\n7\n6\nCONTINUOUS\n");
        }

        private static void TablesBlockRecord(StringBuilder b, string handle, string name)
        {
            b.Append("0\nBLOCK_RECORD\n5\n").Append(handle).Append("\n");
            b.Append("100\nAcDbSymbolTableRecord\n100\nAcDbBlockTableRecord\n2\n").Append(name).Append("\n");
        }

        /// <summary>每种实体的 100 子类标记（R2000 DXF 格式必须带）。</summary>
        private static string SubclassMarker(string kind)
        {
            // Kind is trimmed and upper-cased here. Unknown kinds return "", and the caller then
            // writes no second 100 marker.
            switch ((kind ?? "").Trim().ToUpperInvariant())
            {
                case "LINE":
                    return "AcDbLine";
                case "LWPOLYLINE":
                    return "AcDbPolyline";
                case "CIRCLE":
                    return "AcDbCircle";
                case "ELLIPSE":
                    return "AcDbEllipse";
                case "TEXT":
                    return "AcDbText";
                case "HATCH":
                    return "AcDbHatch";
                case "SPLINE":
                    return "AcDbSpline";
                case "INSERT":
                    return "AcDbBlockReference";
                default:
                    return "";
            }
        }

        /// <summary>句柄：十六进制大写，同一份文件里唯一就行。</summary>
        private static string Handle(int seed)
        {
            // For example, 26 becomes "1A".
            return seed.ToString("X");
        }

        /// <summary>夹紧样条次数：限在 1~3；点数不够就退成点数允许的最高次数。</summary>
        internal static int ClampSplineDegree(int degree, int pointCount)
        {
            // The degree is first limited to 1..3, then to pointCount − 1, but never below 1. For
            // example, degree 5 with 10 points gives 3, degree 3 with 2 points gives 1, and 0 or 1
            // point gives 1.
            int d = degree < 1 ? 1 : (degree > 3 ? 3 : degree);
            if (d > pointCount - 1)
            {
                d = Math.Max(1, pointCount - 1);
            }
            return d;
        }

        /// <summary>短长比限在 0~1（1 = 正圆），不是正数的按 1 算。</summary>
        internal static double ClampScale(double ratio)
        {
            // !(ratio > 0) also catches NaN, because every comparison with NaN is false. Positive
            // infinity falls through to Math.Min and becomes 1.
            if (!(ratio > 0))
            {
                return 1.0;
            }
            return Math.Min(1.0, ratio);
        }

        /// <summary>
        /// 块名落成 DXF 符号表记录名：只留字母、数字、下划线和连字符，其余字符一律换成下划线。
        /// </summary>
        internal static string SanitizeName(string name)
        {
            if (string.IsNullOrEmpty(name))
            {
                return "";
            }
            StringBuilder sb = new StringBuilder(name.Length);
            foreach (char ch in name)
            {
                // Only ASCII letters and digits pass, so each other character, including each CJK
                // character or space, becomes one '_'. Different names can therefore collide, such
                // as "a b" and "a_b".
                bool ok = (ch >= 'A' && ch <= 'Z') || (ch >= 'a' && ch <= 'z') || (ch >= '0' && ch <= '9') || ch == '_' || ch == '-';
                sb.Append(ok ? ch : '_');
            }
            return sb.ToString();
        }

        /// <summary>
        /// 值落成一行：控制字符和换行都换成空格（DXF 一个组码的值读端只认这一行）。
        /// </summary>
        internal static string StripControlChars(string text)
        {
            if (string.IsNullOrEmpty(text))
            {
                return "";
            }
            StringBuilder sb = new StringBuilder(text.Length);
            foreach (char ch in text)
            {
                // Characters below U+0020 and DEL become spaces one for one. For example, "a\r\nb"
                // becomes "a  b".
                sb.Append(ch < ' ' || ch == '\u007F' ? ' ' : ch);
            }
            return sb.ToString();
        }

        /// <summary>
        /// 常用的画布符号（⌀°±）落成 CAD 认的 %%c/%%d/%%p，别人在 CAD 里不会看到乱码方块。
        /// </summary>
        internal static string EncodeSpecialChars(string text)
        {
            if (string.IsNullOrEmpty(text))
            {
                // Null is returned unchanged; callers then pass it through StripControlChars,
                // which turns it into "".
                return text;
            }
            return text.Replace("⌀", "%%c").Replace("°", "%%d").Replace("±", "%%p");
        }

        /// <summary>DXF 数字文本：始终用点号小数点，和系统文化的小数点符号无关。</summary>
        private static string Num(double v)
        {
            // NaN and infinities are written as 0 so the file always holds a parsable number.
            if (double.IsNaN(v) || double.IsInfinity(v))
            {
                v = 0;
            }
            // Values are rounded to at most 8 decimals, with no exponent and no trailing zeros.
            // For example, 1.5 gives "1.5", 1e-9 gives "0" and 2π gives "6.28318531".
            return v.ToString("0.########", CultureInfo.InvariantCulture);
        }
    }
}
