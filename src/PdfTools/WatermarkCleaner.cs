using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using PdfSharp.Pdf;
using PdfSharp.Pdf.Advanced;
using PdfSharp.Pdf.IO;

namespace PdfTools
{
    /// <summary>
    /// 水印清理引擎（规则法）。只处理两类"独立对象"：
    ///   1) 内容流中 /Name Do 调用的图章类图片 XObject（同一图片对象在多页重复）；
    ///   2) PDF 注释 /Subtype /Watermark。
    /// 烧进像素、已并进正文的文字/重绘水印、独立文字水印、OCG 图层水印一律无法列入。
    /// </summary>
    internal static class WatermarkCleaner
    {
        // 容差/阈值（可见于扫描结果 ThresholdsText）
        public const double PosTolerancePt = 2.0;      // 位置容差 ±2 pt
        public const double ScaleToleranceRatio = 0.01; // 尺寸容差 ±1%
        public const double AngleToleranceDeg = 0.1;    // 角度容差 ±0.1°
        public const double RepeatPageRatio = 0.5;      // 重复页数 ≥50% 页
        public const int MinRepeatPages = 2;            // 重复页数 ≥2 页
        public const double FullPageRasterRatio = 0.9;  // 整页位图 ≥90% 页面积
        public const double ClipTolerancePt = 0.5;      // 裁切容差
        public const int MaxFormDepth = 3;              // Form 下钻 ≤3 层
        /// <summary>
        /// 200 × 1024 × 1024 = 209,715,200 bytes.
        /// </summary>
        public const int MaxBytes = 200 * 1024 * 1024;  // ≤200MB
        /// <summary>
        /// This text is a literal. The checks themselves use literal values equal to these
        /// constants, so changing a constant alone changes neither detection nor this text.
        /// </summary>
        public const string ThresholdsText = "判据：重复页数 ≥2 页且 ≥50% 页；位置容差 ±2 pt；尺寸容差 ±1%；角度容差 ±0.1°；整页位图 ≥90%；裁切容差 0.5 pt；Form 下钻 ≤3 层。";

        // ====================================================================
        //  扫描
        // ====================================================================
        public static AuditReport ScanWatermarks(byte[] data)
        {
            // Refusals and read failures come back in report.Error rather than as exceptions, so
            // callers must check Error before offering Items.
            AuditReport report = new AuditReport();
            report.ThresholdsText = ThresholdsText;
            if (data == null || data.Length == 0)
            {
                report.Error = "文件为空，无法扫描。";
                return report;
            }
            if (data.Length > MaxBytes)
            {
                report.Error = "文件超过 200MB，暂不处理。";
                return report;
            }
            // The hash is stored so that CleanWatermarks can confirm it received the same bytes.
            report.SourceHash = Sha256Hex(data);
            if (PdfProcessor.HasSignature(data))
            {
                report.Error = "这份 PDF 带电子签名，修改注释/内容会破坏签名，已拒绝清理。";
                return report;
            }
            // This is a raw byte search, so the text appearing anywhere in the file, even inside
            // content, causes a refusal.
            if (ContainsAscii(data, "/Encrypt"))
            {
                report.Error = "这份 PDF 已加密，需要先解密才能清理水印。";
                return report;
            }
            PdfDocument document = null;
            try
            {
                // The stream is read-only over the caller's array.
                document = PdfReader.Open(new MemoryStream(data, false), PdfDocumentOpenMode.Modify);
                report.PageCount = document.PageCount;
                ScanCounters counters = new ScanCounters();
                List<ImageOccurrence> images = new List<ImageOccurrence>();
                List<AnnotOccurrence> annots = new List<AnnotOccurrence>();

                for (int pageIndex = 0; pageIndex < document.PageCount; pageIndex++)
                {
                    PdfPage page = document.Pages[pageIndex];
                    PdfRectangle box = GetPageBox(page);
                    // Width and height are floored at 1, so the coverage ratio never divides by
                    // zero for a degenerate box.
                    double width = Math.Max(1.0, box.Width);
                    double height = Math.Max(1.0, box.Height);
                    // These are the left edge and the top edge, whatever order the box corners are
                    // stored in; RecordImage measures bounds against them.
                    double vx = Math.Min(box.X1, box.X2);
                    double vy = Math.Max(box.Y1, box.Y2);
                    // Rotation is only carried into the report. All geometry here is in unrotated
                    // page space.
                    int rot = page.Rotate;
                    Dictionary<string, XObjectRef> pageXObjects = ReadXObjects(page.Elements.GetDictionary("/Resources"));
                    PdfContents contents = page.Contents;
                    if (contents != null)
                    {
                        // Each content stream of the page is scanned separately, with its index
                        // and object number, so cleaning can locate the same stream again.
                        for (int streamIndex = 0; streamIndex < contents.Elements.Count; streamIndex++)
                        {
                            PdfDictionary streamDict = contents.Elements.GetDictionary(streamIndex);
                            if (streamDict != null && streamDict.Stream != null)
                            {
                                byte[] content;
                                try
                                {
                                    content = streamDict.Stream.UnfilteredValue;
                                }
                                catch
                                {
                                    // A stream that fails to decode is counted and skipped; the
                                    // rest of the page is still scanned.
                                    counters.Unreadable++;
                                    continue;
                                }
                                if (content != null && content.Length != 0)
                                {
                                    // A direct stream has no object number and records 0, which
                                    // makes cleaning fall back to the stream index.
                                    int streamObjNum = (streamDict.Reference != null) ? streamDict.Reference.ObjectNumber : 0;
                                    ScanContentStream(content, pageIndex + 1, streamIndex, streamObjNum, width, height, vx, vy, rot, pageXObjects, IdentityMatrix(), ocgActive: false, 0, images, counters);
                                }
                            }
                        }
                    }
                    ScanAnnotations(page, pageIndex + 1, width, height, vx, vy, rot, annots, counters);
                }
                BuildItems(report, images, annots, counters, document.PageCount);
            }
            catch (System.Exception ex)
            {
                // Any failure discards partial results, so the report never offers items from a
                // half-read file.
                report.PageCount = 0;
                report.Items.Clear();
                report.Unsupported.Clear();
                report.Error = "无法读取这份 PDF：" + ex.Message;
            }
            finally
            {
                // Errors while closing are ignored so they cannot replace the report already
                // built.
                try
                {
                    if (document != null)
                    {
                        document.Close();
                    }
                }
                catch
                {
                }
            }
            return report;
        }

        // ====================================================================
        //  清理
        // ====================================================================
        public static SanitizeResult CleanWatermarks(byte[] data, AuditReport report, string[] selectedKeys)
        {
            // This removes only report items whose keys are selected, and only when data hashes to
            // the scanned source. Bytes is set only on success; otherwise Error explains the
            // refusal.
            SanitizeResult result = new SanitizeResult();
            if (data == null || data.Length == 0)
            {
                result.Error = "文件为空，无法清理。";
                return result;
            }
            if (report == null)
            {
                result.Error = "请先扫描水印对象。";
                return result;
            }
            if (selectedKeys == null || selectedKeys.Length == 0)
            {
                result.Error = "没有选中任何水印对象。";
                return result;
            }
            string hash = Sha256Hex(data);
            // The report's offsets, stream indices and object numbers were measured on exactly
            // these bytes. A different hash means they may point somewhere else.
            if (report.SourceHash == null || !string.Equals(hash, report.SourceHash, StringComparison.OrdinalIgnoreCase))
            {
                result.Error = "文件在扫描后已发生变化，请重新扫描再清理。";
                return result;
            }
            if (PdfProcessor.HasSignature(data))
            {
                result.Error = "这份 PDF 带电子签名，清理会破坏签名，已拒绝。";
                return result;
            }
            if (ContainsAscii(data, "/Encrypt"))
            {
                result.Error = "这份 PDF 已加密，需要先解密才能清理水印。";
                return result;
            }
            List<ReportItem> selected = new List<ReportItem>();
            foreach (ReportItem reportItem in report.Items)
            {
                // Unselected items are ignored, and selected keys that are not in the report are
                // ignored too.
                if (reportItem != null && reportItem.Key != null && selectedKeys.Contains(reportItem.Key))
                {
                    selected.Add(reportItem);
                }
            }
            if (selected.Count == 0)
            {
                result.Error = "选中的水印对象已不存在，请重新扫描。";
                return result;
            }
            List<ImageOccurrence> imageOccs = selected.Where(item => item.ImageOccs != null).SelectMany(item => item.ImageOccs).ToList();
            List<AnnotOccurrence> annotOccs = selected.Where(item => item.AnnotOccs != null).SelectMany(item => item.AnnotOccs).ToList();
            // An occurrence inside a Form carries offsets into the Form's own stream, which every
            // page drawing that Form shares. The edits below only search page content streams, so
            // the whole request is refused rather than carried out in part.
            if (imageOccs.Any(occurrence => occurrence.Depth > 0))
            {
                result.Error = "水印位于共享 Form 对象内部，无法只清理选中页，已拒绝。";
                return result;
            }
            HashSet<int> touchedPages = new HashSet<int>();
            PdfDocument document = null;
            try
            {
                document = PdfReader.Open(new MemoryStream(data, false), PdfDocumentOpenMode.Modify);
                // The page count must match as well, because occurrences address pages by number.
                if (document.PageCount != report.PageCount)
                {
                    result.Error = "文件页数在扫描后发生变化，请重新扫描。";
                    return result;
                }
                List<StreamEdit> edits = new List<StreamEdit>();
                foreach (ImageOccurrence imageOcc in imageOccs)
                {
                    PdfDictionary streamDict = FindContentStream(document, imageOcc);
                    if (streamDict == null)
                    {
                        result.Error = "找不到水印所在的内容流，请重新扫描。";
                        return result;
                    }
                    StreamEdit edit = FindEdit(edits, streamDict);
                    if (edit == null)
                    {
                        edit = new StreamEdit
                        {
                            Dict = streamDict
                        };
                        edits.Add(edit);
                    }
                    // The range runs from the XObject name operand through the end of the Do
                    // operator, so the whole "/Name Do" pair is cut and no stray operand is left
                    // behind.
                    edit.Ranges.Add(new ByteRange(imageOcc.NameStart, imageOcc.DoEnd, imageOcc.Page));
                }
                foreach (StreamEdit streamEdit in edits)
                {
                    byte[] source;
                    try
                    {
                        source = streamEdit.Dict.Stream.UnfilteredValue;
                    }
                    catch
                    {
                        result.Error = "无法解压水印所在的内容流，已拒绝。";
                        return result;
                    }
                    // Ranges are cut starting from the highest offset, so removing one range never
                    // shifts the offsets of ranges still waiting to be cut. The filter drops any
                    // range that falls outside the decoded stream, and the count check below turns
                    // that into a refusal.
                    List<ByteRange> ranges = streamEdit.Ranges
                        .Where(range => range.Start >= 0 && range.End > range.Start && range.End <= source.Length)
                        .OrderByDescending(range => range.Start)
                        .ToList();
                    // A dropped range means the decoded stream no longer matches the offsets
                    // measured during the scan, so nothing in this stream is edited.
                    if (ranges.Count != streamEdit.Ranges.Count)
                    {
                        result.Error = "内容流位置在扫描后已变化，请重新扫描。";
                        return result;
                    }
                    byte[] current = source;
                    foreach (ByteRange range in ranges)
                    {
                        int length = range.End - range.Start;
                        // This removes bytes Start through End-1. For example, a 100-byte stream
                        // with range 40..52 becomes 88 bytes: bytes 0..39 followed by what were
                        // bytes 52..99.
                        byte[] shortened = new byte[current.Length - length];
                        Buffer.BlockCopy(current, 0, shortened, 0, range.Start);
                        Buffer.BlockCopy(current, range.End, shortened, range.Start, current.Length - range.End);
                        current = shortened;
                        result.RemovedImageOps++;
                        touchedPages.Add(range.Page);
                    }
                    // The new value is decoded content, so the old filter entries have to go;
                    // otherwise readers would try to decode bytes that are already plain.
                    streamEdit.Dict.Stream.Value = current;
                    streamEdit.Dict.Elements.Remove("/Filter");
                    streamEdit.Dict.Elements.Remove("/DecodeParms");
                }
                foreach (AnnotOccurrence annotOcc in annotOccs)
                {
                    PdfPage page = (annotOcc.Page >= 1 && annotOcc.Page <= document.PageCount) ? document.Pages[annotOcc.Page - 1] : null;
                    PdfArray annotArray = (page != null) ? page.Elements.GetArray("/Annots") : null;
                    if (annotArray == null)
                    {
                        // An annotation that can no longer be found is skipped without an error.
                        // The call fails only when nothing at all was removed.
                        continue;
                    }
                    // The loop walks backwards so RemoveAt never shifts entries still to be
                    // visited. The break stops after the first match on this page.
                    for (int i = annotArray.Elements.Count - 1; i >= 0; i--)
                    {
                        PdfItem entry = annotArray.Elements[i];
                        int objNum = -1;
                        PdfDictionary annotDict = null;
                        PdfReference reference = entry as PdfReference;
                        if (reference != null)
                        {
                            objNum = reference.ObjectNumber;
                            annotDict = (reference.Value as PdfDictionary);
                        }
                        else
                        {
                            PdfDictionary directDict = entry as PdfDictionary;
                            if (directDict != null)
                            {
                                objNum = ((directDict.Reference != null) ? directDict.Reference.ObjectNumber : -1);
                                annotDict = directDict;
                            }
                        }
                        // Only the entry whose object number equals the recorded one is removed;
                        // an entry recorded as -1 never matches.
                        if (annotDict == null || annotOcc.ObjNum < 0 || objNum != annotOcc.ObjNum)
                        {
                            continue;
                        }
                        // An /N that is a stream is emptied. An /N that holds appearance states
                        // has no stream and is left as it is.
                        PdfDictionary appearance = annotDict.Elements.GetDictionary("/AP");
                        if (appearance != null)
                        {
                            PdfDictionary normal = appearance.Elements.GetDictionary("/N");
                            if (normal != null && normal.Stream != null)
                            {
                                normal.Stream.Value = new byte[0];
                                normal.Elements.Remove("/Filter");
                                normal.Elements.Remove("/DecodeParms");
                            }
                        }
                        // The dictionary is emptied as well as removed from the list, so anything
                        // else referring to the same object finds nothing to draw.
                        annotDict.Elements.Clear();
                        annotArray.Elements.RemoveAt(i);
                        result.RemovedAnnots++;
                        touchedPages.Add(annotOcc.Page);
                        break;
                    }
                }
                if (result.RemovedImageOps == 0 && result.RemovedAnnots == 0)
                {
                    result.Error = "选中的水印对象已不存在，请重新扫描。";
                    return result;
                }
                // Save must not compress the edited content streams again, because their filter
                // entries were removed above.
                document.Options.CompressContentStreams = false;
                using (MemoryStream memoryStream = new MemoryStream())
                {
                    document.Save(memoryStream, false);
                    result.Bytes = memoryStream.ToArray();
                }
                result.PagesTouched = touchedPages.Count;
                result.Notes.Add("只删除了内容流里的 Do 引用与注释条目，未重绘页面。");
            }
            catch (System.Exception ex)
            {
                result.Bytes = null;
                result.Error = "清理失败：" + ex.Message;
            }
            finally
            {
                try
                {
                    if (document != null)
                    {
                        document.Close();
                    }
                }
                catch
                {
                }
            }
            return result;
        }

        // ====================================================================
        //  内容流解析
        // ====================================================================
        private struct Token
        {
            public string Text;
            public int Start;
            public int End;
            public bool IsOp;
        }

        private static PdfMatrix IdentityMatrix()
        {
            return new PdfMatrix();
        }

        private static PdfMatrix CopyMatrix(PdfMatrix matrix)
        {
            return new PdfMatrix
            {
                M11 = matrix.M11,
                M12 = matrix.M12,
                M21 = matrix.M21,
                M22 = matrix.M22,
                OffsetX = matrix.OffsetX,
                OffsetY = matrix.OffsetY
            };
        }

        /// <summary>
        /// Maps resource names, including the leading slash, to their dictionaries. Direct entries
        /// without an object number get 0, and entries that are not dictionaries are dropped.
        /// </summary>
        private static Dictionary<string, XObjectRef> ReadXObjects(PdfDictionary resources)
        {
            Dictionary<string, XObjectRef> result = new Dictionary<string, XObjectRef>();
            if (resources == null)
            {
                return result;
            }
            PdfDictionary xobjectDict = resources.Elements.GetDictionary("/XObject");
            if (xobjectDict == null)
            {
                return result;
            }
            foreach (string name in xobjectDict.Elements.Keys)
            {
                PdfItem entry = xobjectDict.Elements[name];
                PdfDictionary dict = null;
                int objNum = 0;
                PdfReference reference = entry as PdfReference;
                if (reference != null)
                {
                    objNum = reference.ObjectNumber;
                    dict = (reference.Value as PdfDictionary);
                }
                else
                {
                    PdfDictionary directDict = entry as PdfDictionary;
                    if (directDict != null)
                    {
                        objNum = ((directDict.Reference != null) ? directDict.Reference.ObjectNumber : 0);
                        dict = directDict;
                    }
                }
                if (dict != null)
                {
                    result[name] = new XObjectRef(objNum, dict);
                }
            }
            return result;
        }

        /// <summary>
        /// Only the transformation matrix and marked-content nesting are tracked; all other
        /// graphics state is ignored. A depth of 0 means page content.
        /// </summary>
        private static void ScanContentStream(byte[] content, int page, int streamIndex, int streamObjNum, double pageWidth, double pageHeight, double pageX0, double pageY1, int rotation, Dictionary<string, XObjectRef> xobjects, PdfMatrix baseMatrix, bool ocgActive, int depth, List<ImageOccurrence> images, ScanCounters counters)
        {
            List<Token> tokens = Tokenize(content);
            List<string> operands = new List<string>();
            List<double> numbers = new List<double>();
            List<PdfMatrix> stateStack = new List<PdfMatrix>();
            PdfMatrix ctm = CopyMatrix(baseMatrix);
            List<bool> markedStack = new List<bool>();
            bool inOcg = ocgActive;
            for (int index = 0; index < tokens.Count; index++)
            {
                Token token = tokens[index];
                if (!token.IsOp)
                {
                    if (token.Text == "[" || token.Text == "]" || token.Text == "<<" || token.Text == ">>" || token.Text == "{" || token.Text == "}")
                    {
                        operands.Clear();
                        numbers.Clear();
                    }
                    else
                    {
                        operands.Add(token.Text);
                        double value;
                        // Numbers are collected separately so that cm reads only numeric operands.
                        if (token.Text != "true" && token.Text != "false" && token.Text != "null" && TryParseNumber(token.Text, out value))
                        {
                            numbers.Add(value);
                        }
                    }
                    continue;
                }
                string op = token.Text;
                if (!(op == "BI"))
                {
                    if (!(op == "q"))
                    {
                        if (!(op == "Q"))
                        {
                            if (!(op == "cm"))
                            {
                                if (!(op == "BDC") && !(op == "BMC"))
                                {
                                    if (!(op == "EMC"))
                                    {
                                        if (op == "Do")
                                        {
                                            string name = (operands.Count > 0) ? operands[operands.Count - 1] : null;
                                            XObjectRef xobject;
                                            if (name != null && xobjects != null && xobjects.TryGetValue(name, out xobject) && xobject.Dict != null)
                                            {
                                                string subtype = GetNameSafe(xobject.Dict, "/Subtype");
                                                if (subtype == "/Image")
                                                {
                                                    // This walks back to the nearest operand token,
                                                    // which for a Do is its name. If there is none, the
                                                    // Do token itself marks the start.
                                                    Token nameToken = token;
                                                    for (int back = index - 1; back >= 0; back--)
                                                    {
                                                        if (!tokens[back].IsOp)
                                                        {
                                                            nameToken = tokens[back];
                                                            break;
                                                        }
                                                    }
                                                    RecordImage(xobject, nameToken, token, ctm, page, streamIndex, streamObjNum, inOcg, depth, pageWidth, pageHeight, pageX0, pageY1, rotation, images, counters);
                                                }
                                                else if (subtype == "/Form")
                                                {
                                                    // Page content is depth 0 and each Form adds one, so
                                                    // Forms are entered down to depth MaxFormDepth.
                                                    // Anything nested deeper is
                                                    // only counted.
                                                    if (depth + 1 > MaxFormDepth)
                                                    {
                                                        counters.FormDepth++;
                                                    }
                                                    else
                                                    {
                                                        ScanFormXObject(xobject, page, streamIndex, pageWidth, pageHeight, pageX0, pageY1, rotation, xobjects, ctm, inOcg, depth, images, counters);
                                                    }
                                                }
                                            }
                                        }
                                    }
                                    else
                                    {
                                        // EMC pops one marked section and recomputes the flag. It
                                        // stays set if it was inherited or if any still-open
                                        // section was opened by BDC /OC. Example: /OC BDC, then
                                        // BMC, then EMC leaves the flag on until the outer EMC.
                                        if (markedStack.Count > 0)
                                        {
                                            markedStack.RemoveAt(markedStack.Count - 1);
                                        }
                                        inOcg = ocgActive;
                                        for (int level = 0; level < markedStack.Count; level++)
                                        {
                                            if (markedStack[level])
                                            {
                                                inOcg = true;
                                            }
                                        }
                                    }
                                }
                                else
                                {
                                    // A section counts as optional content only when it is a BDC
                                    // whose first operand is /OC. BMC and other tags push false so
                                    // that EMC pairing stays balanced.
                                    bool isOcg = op == "BDC" && operands.Count >= 1 && operands[0] == "/OC";
                                    markedStack.Add(isOcg);
                                    if (isOcg)
                                    {
                                        inOcg = true;
                                    }
                                }
                            }
                            else if (numbers.Count >= 6)
                            {
                                // cm takes the last six numeric operands and ignores names and
                                // strings. With fewer than six numbers the operator has no effect.
                                double ma = numbers[numbers.Count - 6];
                                double mb = numbers[numbers.Count - 5];
                                double mc = numbers[numbers.Count - 4];
                                double md = numbers[numbers.Count - 3];
                                double me = numbers[numbers.Count - 2];
                                double mf = numbers[numbers.Count - 1];
                                ConcatMatrix(ma, mb, mc, md, me, mf, ctm);
                            }
                        }
                        else if (stateStack.Count > 0)
                        {
                            ctm = stateStack[stateStack.Count - 1];
                            stateStack.RemoveAt(stateStack.Count - 1);
                        }
                        else
                        {
                            // A Q with no matching q restores the matrix this stream started with:
                            // identity for page content, the combined Form matrix inside a Form.
                            ctm = CopyMatrix(baseMatrix);
                        }
                    }
                    else
                    {
                        // ConcatMatrix changes ctm in place, so q must push a copy; if it pushed
                        // the instance itself, a later cm would alter the saved state.
                        stateStack.Add(CopyMatrix(ctm));
                    }
                }
                else
                {
                    // Inline image data is not read as content. Every token up to and including EI
                    // is skipped, and the image is only counted.
                    counters.Inline++;
                    while (index + 1 < tokens.Count && tokens[index + 1].Text != "EI")
                    {
                        index++;
                    }
                    index++;
                }
                // Every operator, including array and dictionary delimiters, consumes the operands
                // collected before it.
                operands.Clear();
                numbers.Clear();
            }
        }

        private static void ScanFormXObject(XObjectRef form, int page, int streamIndex, double pageWidth, double pageHeight, double pageX0, double pageY1, int rotation, Dictionary<string, XObjectRef> parentXObjects, PdfMatrix ctm, bool inOcg, int depth, List<ImageOccurrence> images, ScanCounters counters)
        {
            if (form == null || form.Dict == null || form.Dict.Stream == null)
            {
                return;
            }
            byte[] content;
            try
            {
                content = form.Dict.Stream.UnfilteredValue;
            }
            catch
            {
                counters.Unreadable++;
                return;
            }
            if (content == null || content.Length == 0)
            {
                return;
            }
            PdfMatrix formMatrix = IdentityMatrix();
            PdfArray matrixArray = form.Dict.Elements.GetArray("/Matrix");
            if (matrixArray != null && matrixArray.Elements.Count >= 6)
            {
                formMatrix.M11 = matrixArray.Elements.GetReal(0);
                formMatrix.M12 = matrixArray.Elements.GetReal(1);
                formMatrix.M21 = matrixArray.Elements.GetReal(2);
                formMatrix.M22 = matrixArray.Elements.GetReal(3);
                formMatrix.OffsetX = matrixArray.Elements.GetReal(4);
                formMatrix.OffsetY = matrixArray.Elements.GetReal(5);
            }
            // A Form without XObject resources of its own resolves names against the caller's
            // resources.
            Dictionary<string, XObjectRef> formXObjects = ReadXObjects(form.Dict.Elements.GetDictionary("/Resources"));
            if (formXObjects == null || formXObjects.Count == 0)
            {
                formXObjects = parentXObjects;
            }
            // The Form's /Matrix is applied before the current matrix, so image bounds come out in
            // page space.
            PdfMatrix combined = CopyMatrix(ctm);
            ConcatMatrix(formMatrix.M11, formMatrix.M12, formMatrix.M21, formMatrix.M22, formMatrix.OffsetX, formMatrix.OffsetY, combined);
            int formObjNum = (form.Dict.Reference != null) ? form.Dict.Reference.ObjectNumber : 0;
            // The Form's object number takes the place of the page stream's, so occurrences found
            // here point at the Form stream, not at page content.
            ScanContentStream(content, page, streamIndex, formObjNum, pageWidth, pageHeight, pageX0, pageY1, rotation, formXObjects, combined, inOcg, depth + 1, images, counters);
        }

        private static void RecordImage(XObjectRef image, Token nameToken, Token doToken, PdfMatrix ctm, int page, int streamIndex, int streamObjNum, bool inOcg, int depth, double pageWidth, double pageHeight, double pageX0, double pageY1, int rotation, List<ImageOccurrence> images, ScanCounters counters)
        {
            // Image space is the unit square. Mapping its four corners through the matrix gives
            // the axis-aligned bounds on the page.
            double[][] corners = GetCorners(ctm);
            double minX = corners.Min(corner => corner[0]);
            double maxX = corners.Max(corner => corner[0]);
            double minY = corners.Min(corner => corner[1]);
            double maxY = corners.Max(corner => corner[1]);
            // Drawn width and height are the lengths of the matrix's column vectors. Example: an a
            // × b image rotated 90° has M11 0, M12 a, M21 -b, M22 0, which still gives w = a, h =
            // b and an angle of 90.
            double w = Math.Sqrt(ctm.M11 * ctm.M11 + ctm.M12 * ctm.M12);
            double h = Math.Sqrt(ctm.M21 * ctm.M21 + ctm.M22 * ctm.M22);
            double angle = Math.Atan2(ctm.M12, ctm.M11) * 180.0 / System.Math.PI;
            double pageArea = pageWidth * pageHeight;
            double overlapW = Math.Max(0.0, Math.Min(maxX, pageX0 + pageWidth) - Math.Max(minX, pageX0));
            double overlapH = Math.Max(0.0, Math.Min(maxY, pageY1) - Math.Max(minY, pageY1 - pageHeight));
            // Coverage is the overlap between the bounds and the page box, divided by the page
            // area. Example: a 100 × 50 pt stamp fully inside a 595 × 842 pt page covers about 1%.
            double coverage = pageArea > 0.0 ? overlapW * overlapH / pageArea : 0.0;
            // The bounds may extend past the page box by up to 0.5 pt before the image counts as
            // clipped.
            bool clipped = minX < pageX0 - ClipTolerancePt || minY < pageY1 - pageHeight - ClipTolerancePt || maxX > pageX0 + pageWidth + ClipTolerancePt || maxY > pageY1 + ClipTolerancePt;
            // The order of these checks puts each image in exactly one bucket: near full-page
            // first, then clipped or off-page, then optional content. Only images that pass all
            // three become candidates.
            if (coverage >= FullPageRasterRatio)
            {
                counters.Baked++;
                return;
            }
            if (clipped || coverage <= 0.0)
            {
                counters.Clipped++;
                return;
            }
            if (inOcg)
            {
                counters.Ocg++;
                return;
            }
            images.Add(new ImageOccurrence
            {
                Page = page,
                ObjNum = image.ObjNum,
                StreamObjNum = streamObjNum,
                StreamIndex = streamIndex,
                NameStart = nameToken.Start,
                DoEnd = doToken.End,
                A = ctm.M11,
                B = ctm.M12,
                C = ctm.M21,
                D = ctm.M22,
                E = ctm.OffsetX,
                F = ctm.OffsetY,
                W = w,
                H = h,
                Angle = angle,
                Depth = depth,
                MinX = minX,
                MinY = minY,
                MaxX = maxX,
                MaxY = maxY,
                PageW = pageWidth,
                PageH = pageHeight,
                Rot = rotation,
                PageVX0 = pageX0,
                PageVY1 = pageY1
            });
        }

        private static double[][] GetCorners(PdfMatrix matrix)
        {
            double[][] corners = new double[4][];
            double[] us = new double[2] { 0.0, 1.0 };
            double[] vs = new double[2] { 0.0, 1.0 };
            int next = 0;
            for (int i = 0; i < 2; i++)
            {
                for (int j = 0; j < 2; j++)
                {
                    corners[next++] = new double[2]
                    {
                        matrix.M11 * us[i] + matrix.M21 * vs[j] + matrix.OffsetX,
                        matrix.M12 * us[i] + matrix.M22 * vs[j] + matrix.OffsetY
                    };
                }
            }
            return corners;
        }

        /// <summary>
        /// This pre-multiplies, so target becomes given × target, the way cm combines with the
        /// current matrix. Example: an identity target with 100 0 0 50 10 20 gives M11 100, M22 50
        /// and offset (10, 20). Applying 1 0 0 1 5 0 after that moves the offset to (510, 20).
        /// </summary>
        private static void ConcatMatrix(double m11, double m12, double m21, double m22, double dx, double dy, PdfMatrix target)
        {
            double a = target.M11;
            double b = target.M12;
            double c = target.M21;
            double d = target.M22;
            double e = target.OffsetX;
            double f = target.OffsetY;
            target.M11 = m11 * a + m12 * c;
            target.M12 = m11 * b + m12 * d;
            target.M21 = m21 * a + m22 * c;
            target.M22 = m21 * b + m22 * d;
            target.OffsetX = dx * a + dy * c + e;
            target.OffsetY = dx * b + dy * d + f;
        }

        // ====================================================================
        //  注释
        // ====================================================================
        private static void ScanAnnotations(PdfPage page, int pageNumber, double pageWidth, double pageHeight, double pageX0, double pageY1, int rotation, List<AnnotOccurrence> annots, ScanCounters counters)
        {
            PdfArray annotArray = page.Elements.GetArray("/Annots");
            if (annotArray == null)
            {
                return;
            }
            for (int i = 0; i < annotArray.Elements.Count; i++)
            {
                PdfItem entry = annotArray.Elements[i];
                PdfDictionary annotDict = null;
                int objNum = -1;
                PdfReference reference = entry as PdfReference;
                if (reference != null)
                {
                    objNum = reference.ObjectNumber;
                    annotDict = (reference.Value as PdfDictionary);
                }
                else
                {
                    PdfDictionary directDict = entry as PdfDictionary;
                    if (directDict != null)
                    {
                        objNum = ((directDict.Reference != null) ? directDict.Reference.ObjectNumber : -1);
                        annotDict = directDict;
                    }
                }
                if (annotDict == null)
                {
                    continue;
                }
                string subtype = GetNameSafe(annotDict, "/Subtype");
                if (subtype == "/Watermark")
                {
                    annots.Add(new AnnotOccurrence
                    {
                        Page = pageNumber,
                        ObjNum = objNum,
                        Dict = annotDict,
                        PageW = pageWidth,
                        PageH = pageHeight,
                        Rot = rotation,
                        PageVX0 = pageX0,
                        PageVY1 = pageY1
                    });
                }
                else if (subtype != null)
                {
                    // Annotations without a readable /Subtype are not counted anywhere.
                    counters.OtherAnnots++;
                }
            }
        }

        private static string GetNameSafe(PdfDictionary dict, string key)
        {
            try
            {
                return dict.Elements.GetName(key);
            }
            catch
            {
                return null;
            }
        }

        // ====================================================================
        //  合并候选
        // ====================================================================
        private static void BuildItems(AuditReport report, List<ImageOccurrence> images, List<AnnotOccurrence> annots, ScanCounters counters, int totalPages)
        {
            List<List<ImageOccurrence>> groups = new List<List<ImageOccurrence>>();
            // Sorting by page and then object number makes each group's first member come from its
            // lowest page; that member supplies the key and the displayed position.
            foreach (ImageOccurrence image in from candidate in images
                                              orderby candidate.Page, candidate.ObjNum
                                              select candidate)
            {
                bool placed = false;
                foreach (List<ImageOccurrence> existing in groups)
                {
                    // An image joins a group only if it matches the group's first member, so every
                    // member is within tolerance of that one rather than of its neighbours.
                    if (existing[0].ObjNum == image.ObjNum && IsSamePlacement(existing[0], image))
                    {
                        existing.Add(image);
                        placed = true;
                        break;
                    }
                }
                if (!placed)
                {
                    groups.Add(new List<ImageOccurrence>
                    {
                        image
                    });
                }
            }
            foreach (List<ImageOccurrence> group in groups)
            {
                List<int> pages = (from member in @group
                                   select member.Page).Distinct().ToList();
                // Both rules must hold: at least 2 distinct pages, and at least half of all pages.
                // Example: a 10-page file needs 5 pages; a 3-page file needs 2.
                if (pages.Count < MinRepeatPages || totalPages <= 0)
                {
                    continue;
                }
                if (pages.Count < totalPages * RepeatPageRatio)
                {
                    continue;
                }
                ImageOccurrence first = group[0];
                ReportItem item = new ReportItem();
                // CleanWatermarks matches this key against the user's selection. Invariant-culture
                // formatting keeps the key the same on every locale.
                item.Key = "img:" + first.ObjNum + ":" + FormatTwoDecimals(first.E) + "," + FormatTwoDecimals(first.F) + ":" + FormatTwoDecimals(first.W) + "x" + FormatTwoDecimals(first.H) + ":" + FormatTwoDecimals(first.Angle);
                item.Kind = "image";
                item.KindText = "图片 XObject";
                item.PagesText = FormatPageList(pages);
                item.PositionText = "x " + FormatOneDecimal(first.MinX) + " pt / y " + FormatOneDecimal(first.MinY) + " pt";
                item.SizeText = "宽 " + FormatOneDecimal(first.W) + " pt / 高 " + FormatOneDecimal(first.H) + " pt";
                item.Detail = "同一图片对象（" + first.ObjNum + " 0 R）在 " + pages.Count + "/" + totalPages + " 页重复，位置/尺寸一致（±2 pt / ±1% / ±0.1°）";
                item.PageIndex = pages[0];
                item.PageCount = pages.Count;
                item.RectX = first.MinX;
                item.RectY = first.MinY;
                item.RectW = Math.Max(0.0, first.MaxX - first.MinX);
                item.RectH = Math.Max(0.0, first.MaxY - first.MinY);
                item.PageWidth = first.PageW;
                item.PageHeight = first.PageH;
                item.Rotation = first.Rot;
                item.PageVX0 = first.PageVX0;
                item.PageVY1 = first.PageVY1;
                // This counts draws, so it exceeds the page count when the image is placed more
                // than once on a page.
                item.OccurrenceCount = group.Count;
                item.PagesCsv = string.Join(",", pages.Select(pageNumber => pageNumber.ToString()));
                item.ObjectNumber = first.ObjNum;
                item.TotalPages = totalPages;
                item.ImageOccs.AddRange(group);
                report.Items.Add(item);
            }
            foreach (AnnotOccurrence annot in from candidate in annots
                                              orderby candidate.Page
                                              select candidate)
            {
                double x = 0.0;
                double y = 0.0;
                double w = 0.0;
                double h = 0.0;
                try
                {
                    PdfRectangle rectangle = annot.Dict.Elements.GetRectangle("/Rect");
                    if (rectangle != null)
                    {
                        x = rectangle.X1;
                        y = rectangle.Y1;
                        w = Math.Max(0.0, rectangle.Width);
                        h = Math.Max(0.0, rectangle.Height);
                    }
                }
                catch
                {
                }
                ReportItem annotItem = new ReportItem();
                // A direct annotation without an object number gets -1, so all such annotations
                // share the key "annot:-1", and cleaning skips them because it needs a real object
                // number.
                annotItem.Key = "annot:" + annot.ObjNum;
                annotItem.Kind = "annot";
                annotItem.KindText = "注释 /Watermark";
                annotItem.PagesText = "第 " + annot.Page + " 页";
                annotItem.PositionText = "x " + FormatOneDecimal(x) + " pt / y " + FormatOneDecimal(y) + " pt";
                annotItem.SizeText = "宽 " + FormatOneDecimal(w) + " pt / 高 " + FormatOneDecimal(h) + " pt";
                annotItem.Detail = "PDF 注释 /Subtype /Watermark（仅此一种纳入清理）";
                annotItem.PageIndex = annot.Page;
                annotItem.PageCount = 1;
                annotItem.RectX = x;
                annotItem.RectY = y;
                annotItem.RectW = w;
                annotItem.RectH = h;
                annotItem.PageWidth = annot.PageW;
                annotItem.PageHeight = annot.PageH;
                annotItem.Rotation = annot.Rot;
                annotItem.PageVX0 = annot.PageVX0;
                annotItem.PageVY1 = annot.PageVY1;
                annotItem.OccurrenceCount = 1;
                annotItem.PagesCsv = annot.Page.ToString();
                annotItem.ObjectNumber = annot.ObjNum;
                annotItem.TotalPages = totalPages;
                annotItem.AnnotOccs.Add(annot);
                report.Items.Add(annotItem);
            }

            if (counters.Baked > 0)
            {
                report.Unsupported.Add(new UnsupportedItem
                {
                    Code = "baked-raster",
                    Count = counters.Baked,
                    Detail = "整页位图（覆盖 ≥90% 页面积）" + counters.Baked + " 处：已烧进页面内容，不能作为独立对象清理"
                });
            }
            if (counters.Clipped > 0)
            {
                report.Unsupported.Add(new UnsupportedItem
                {
                    Code = "clipped",
                    Count = counters.Clipped,
                    Detail = "超出页面/被裁切 " + counters.Clipped + " 处（容差 0.5 pt）：可能只露半截，不能作为独立对象清理"
                });
            }
            if (counters.Ocg > 0)
            {
                report.Unsupported.Add(new UnsupportedItem
                {
                    Code = "ocg",
                    Count = counters.Ocg,
                    Detail = "位于可选内容图层（OCG）" + counters.Ocg + " 处：图层水印不纳入本轮范围"
                });
            }
            if (counters.Inline > 0)
            {
                report.Unsupported.Add(new UnsupportedItem
                {
                    Code = "inline-image",
                    Count = counters.Inline,
                    Detail = "内嵌图像（BI/ID/EI）" + counters.Inline + " 处：无法作为独立 XObject 处理"
                });
            }
            if (counters.FormDepth > 0)
            {
                report.Unsupported.Add(new UnsupportedItem
                {
                    Code = "form-depth",
                    Count = counters.FormDepth,
                    Detail = "Form 嵌套超过 3 层 " + counters.FormDepth + " 处：无法安全定位"
                });
            }
            if (counters.OtherAnnots > 0)
            {
                report.Unsupported.Add(new UnsupportedItem
                {
                    Code = "other-annots",
                    Count = counters.OtherAnnots,
                    Detail = "非 /Watermark 注释（Stamp/FreeText 等）" + counters.OtherAnnots + " 个：暂不纳入清理清单"
                });
            }
            if (counters.Unreadable > 0)
            {
                report.Unsupported.Add(new UnsupportedItem
                {
                    Code = "unreadable",
                    Count = counters.Unreadable,
                    Detail = "无法读取的内容流 " + counters.Unreadable + " 处：这份文件的水印无法作为独立对象清理"
                });
            }
            if (report.Items.Count == 0)
            {
                report.Unsupported.Add(new UnsupportedItem
                {
                    Code = "no-items",
                    Count = 0,
                    Detail = "未发现可清理的独立水印对象；烧进位图、已并进正文的文字/重绘水印、裁切露半截的水印、独立文字水印、OCG 图层水印均无法作为独立对象清理"
                });
            }
        }

        // ====================================================================
        //  工具
        // ====================================================================
        private static bool IsSamePlacement(ImageOccurrence first, ImageOccurrence second)
        {
            // Position compares the matrix offset, that is, where the image origin lands, not the
            // bounds.
            if (Math.Abs(first.E - second.E) > PosTolerancePt)
            {
                return false;
            }
            if (Math.Abs(first.F - second.F) > PosTolerancePt)
            {
                return false;
            }
            // The size tolerance is 1% of the larger value. Example: 200 against 201.5 passes
            // (limit 2.015); 200 against 203 fails (limit 2.03).
            double maxW = Math.Max(Math.Abs(first.W), Math.Abs(second.W));
            double maxH = Math.Max(Math.Abs(first.H), Math.Abs(second.H));
            if (Math.Abs(first.W - second.W) > maxW * ScaleToleranceRatio)
            {
                return false;
            }
            if (Math.Abs(first.H - second.H) > maxH * ScaleToleranceRatio)
            {
                return false;
            }
            double angleDiff = Math.Abs(first.Angle - second.Angle);
            // This folds the difference across the ±180° seam. Example: 179.98 and -179.98 differ
            // by 359.96, which folds to 0.04 and matches.
            while (angleDiff > 180.0)
            {
                angleDiff = Math.Abs(angleDiff - 360.0);
            }
            return angleDiff <= AngleToleranceDeg;
        }

        private static string FormatPageList(List<int> pages)
        {
            StringBuilder stringBuilder = new StringBuilder("第 ");
            for (int i = 0; i < pages.Count; i++)
            {
                if (i > 0)
                {
                    stringBuilder.Append("、");
                }
                stringBuilder.Append(pages[i]);
            }
            stringBuilder.Append(" 页");
            return stringBuilder.ToString();
        }

        private static string FormatOneDecimal(double value)
        {
            return value.ToString("0.#", CultureInfo.InvariantCulture);
        }

        private static string FormatTwoDecimals(double value)
        {
            return value.ToString("0.##", CultureInfo.InvariantCulture);
        }

        private static StreamEdit FindEdit(List<StreamEdit> edits, PdfDictionary dict)
        {
            foreach (StreamEdit edit in edits)
            {
                if (edit.Dict == dict)
                {
                    return edit;
                }
            }
            return null;
        }

        private static PdfDictionary FindContentStream(PdfDocument document, ImageOccurrence occurrence)
        {
            if (occurrence.Page < 1 || occurrence.Page > document.PageCount)
            {
                return null;
            }
            PdfContents contents = document.Pages[occurrence.Page - 1].Contents;
            if (contents == null)
            {
                return null;
            }
            // A positive object number is matched first. The stream index is the fallback for
            // direct streams, or when the number is no longer among this page's contents.
            if (occurrence.StreamObjNum > 0)
            {
                for (int i = 0; i < contents.Elements.Count; i++)
                {
                    PdfDictionary dictionary = contents.Elements.GetDictionary(i);
                    if (dictionary != null && dictionary.Reference != null && dictionary.Reference.ObjectNumber == occurrence.StreamObjNum)
                    {
                        return dictionary;
                    }
                }
            }
            if (occurrence.StreamIndex >= 0 && occurrence.StreamIndex < contents.Elements.Count)
            {
                return contents.Elements.GetDictionary(occurrence.StreamIndex);
            }
            return null;
        }

        private static PdfRectangle GetPageBox(PdfPage page)
        {
            // The CropBox is used only when it exists and has positive size; otherwise the
            // MediaBox is used.
            if (page.HasCropBox)
            {
                PdfRectangle cropBox = page.CropBox;
                if (cropBox != null && cropBox.Width > 0.0 && cropBox.Height > 0.0)
                {
                    return cropBox;
                }
            }
            return page.MediaBox;
        }

        private static string Sha256Hex(byte[] data)
        {
            using (SHA256 sha = SHA256.Create())
            {
                // Uppercase hex without separators; the comparison in CleanWatermarks ignores
                // case.
                return BitConverter.ToString(sha.ComputeHash(data)).Replace("-", "");
            }
        }

        private static bool ContainsAscii(byte[] data, string text)
        {
            if (data == null)
            {
                return false;
            }
            byte[] bytes = Encoding.ASCII.GetBytes(text);
            // If the text is longer than the data, the loop never runs and the result is false.
            for (int i = 0; i <= data.Length - bytes.Length; i++)
            {
                bool matched = true;
                for (int j = 0; j < bytes.Length; j++)
                {
                    if (data[i + j] != bytes[j])
                    {
                        matched = false;
                        break;
                    }
                }
                if (matched)
                {
                    return true;
                }
            }
            return false;
        }

        private static bool IsWhitespace(byte value)
        {
            return value == 0 || value == 9 || value == 10 || value == 12 || value == 13 || value == 32;
        }

        private static bool IsDelimiter(byte value)
        {
            return value == 40 || value == 41 || value == 60 || value == 62 || value == 91 || value == 93 || value == 123 || value == 125 || value == 47 || value == 37;
        }

        private static bool TryParseNumber(string text, out double value)
        {
            value = 0.0;
            if (string.IsNullOrEmpty(text))
            {
                return false;
            }
            try
            {
                value = double.Parse(text, CultureInfo.InvariantCulture);
            }
            catch
            {
                return false;
            }
            return true;
        }

        private static List<Token> Tokenize(byte[] data)
        {
            List<Token> tokens = new List<Token>();
            int i = 0;
            int length = data.Length;
            while (i < length)
            {
                byte current = data[i];
                if (IsWhitespace(current))
                {
                    i++;
                    continue;
                }
                // A comment runs to the end of the line and produces no token.
                if (current == 37)
                {
                    while (i < length && data[i] != 10 && data[i] != 13) i++;
                    continue;
                }
                // Nested parentheses are balanced, and an escape skips the byte that follows it.
                if (current == 40)
                {
                    int stringStart = i;
                    i++;
                    int nesting = 1;
                    while (i < length && nesting > 0)
                    {
                        if (data[i] == 92)
                        {
                            i += 2;
                            continue;
                        }
                        if (data[i] == 40) nesting++;
                        else if (data[i] == 41) nesting--;
                        i++;
                    }
                    // String contents are not kept. The token only marks the span, so offsets stay
                    // correct and the operator search skips it.
                    tokens.Add(new Token { Text = "string", Start = stringStart, End = i });
                    continue;
                }
                if (current == 60)
                {
                    if (i + 1 < length && data[i + 1] == 60)
                    {
                        tokens.Add(new Token { Text = "<<", Start = i, End = i + 2, IsOp = true });
                        i += 2;
                        continue;
                    }
                    int hexStart = i;
                    i++;
                    while (i < length && data[i] != 62) i++;
                    if (i < length) i++;
                    tokens.Add(new Token { Text = "string", Start = hexStart, End = i });
                    continue;
                }
                if (current == 62)
                {
                    if (i + 1 < length && data[i + 1] == 62)
                    {
                        tokens.Add(new Token { Text = ">>", Start = i, End = i + 2, IsOp = true });
                        i += 2;
                        continue;
                    }
                    i++;
                    continue;
                }
                if (current == 47)
                {
                    int nameStart = i;
                    i++;
                    while (i < length && !IsWhitespace(data[i]) && !IsDelimiter(data[i])) i++;
                    tokens.Add(new Token { Text = Encoding.ASCII.GetString(data, nameStart, i - nameStart), Start = nameStart, End = i });
                    continue;
                }
                if (current == 91 || current == 93 || current == 123 || current == 125)
                {
                    tokens.Add(new Token
                    {
                        Text = ((char)current).ToString(),
                        Start = i,
                        End = i + 1,
                        IsOp = true
                    });
                    i++;
                    continue;
                }
                if (current == 41)
                {
                    i++;
                    continue;
                }
                int wordStart = i;
                while (i < length && !IsWhitespace(data[i]) && !IsDelimiter(data[i])) i++;
                if (i == wordStart)
                {
                    i++;
                    continue;
                }
                string text = Encoding.ASCII.GetString(data, wordStart, i - wordStart);
                bool isOperand;
                // Numeric-looking words become operands only if they parse. true, false and null
                // are operands; every other bare word is an operator.
                if (text == "true" || text == "false" || text == "null") isOperand = true;
                else if ((text[0] >= '0' && text[0] <= '9') || text[0] == '-' || text[0] == '+' || text[0] == '.') isOperand = TryParseNumber(text, out _);
                else isOperand = false;
                tokens.Add(new Token { Text = text, Start = wordStart, End = i, IsOp = !isOperand });
            }
            return tokens;
        }

        /// <summary>
        /// Each non-zero counter becomes one entry in report.Unsupported.
        /// </summary>
        private sealed class ScanCounters
        {
            public int Baked;
            public int Clipped;
            public int Ocg;
            public int Inline;
            public int FormDepth;
            public int OtherAnnots;
            public int Unreadable;
        }

        /// <summary>
        /// A mutable reference type whose field defaults make a new instance the identity. Copy it
        /// before storing, because ConcatMatrix writes into it.
        /// </summary>
        private sealed class PdfMatrix
        {
            public double M11 = 1.0;
            public double M12;
            public double M21;
            public double M22 = 1.0;
            public double OffsetX;
            public double OffsetY;
        }

        private sealed class XObjectRef
        {
            public int ObjNum;
            public PdfDictionary Dict;
            public XObjectRef(int objNum, PdfDictionary dict)
            {
                this.ObjNum = objNum;
                this.Dict = dict;
            }
        }

        /// <summary>
        /// Collects every cut for one content stream, so the stream is decoded and rewritten only
        /// once.
        /// </summary>
        private sealed class StreamEdit
        {
            public PdfDictionary Dict;
            public List<ByteRange> Ranges = new List<ByteRange>();
        }

        /// <summary>
        /// Start is inclusive and End exclusive, both in the decoded stream; Page feeds the count
        /// of touched pages.
        /// </summary>
        private sealed class ByteRange
        {
            public int Start;
            public int End;
            public int Page;

            public ByteRange(int start, int end, int page)
            {
                this.Start = start;
                this.End = end;
                this.Page = page;
            }
        }
    }
}
