/*
 * Declares the pdfium P/Invoke surface that the rest of PdfNativeApi calls: constants,
 * C-compatible structs and native entry points, all loaded from the library named by Lib. Most
 * externs are public and keep pdfium's C names. Where a native signature uses unsigned long or
 * size_t, a private extern with an EntryPoint carries that type. A public member under the pdfium
 * name then adapts it to int or uint. Handles come back as IntPtr, and each document, page, text
 * page, annotation and bitmap opened through these calls must be released with its matching close
 * or destroy call.
 */
using System;
using System.Runtime.InteropServices;

namespace TelraNia
{
    /// <summary>
    /// pdfium 入口（pdfium.dll，Linux 上 libpdfium.so）。FPDF* 名字与 pdfium 头文件一致；
    /// 调用方另用的几种写法（返回值、参数形式不同）在本类里用原生导出补成同名的 C# 成员。
    /// </summary>
    public static partial class PdfNativeApi
    {
        /// <summary>
        /// Bare name; the .NET loader adds the platform prefix and extension, so one string finds
        /// pdfium.dll or libpdfium.so.
        /// </summary>
        private const string Lib = "pdfium";

        // ---- 常量（值同 pdfium 头文件） ----
        public const uint FPDF_ERR_SUCCESS = 0;
        /// <summary>
        /// Codes that FPDF_GetLastError reports after a failed document load.
        /// </summary>
        public const uint FPDF_ERR_FILE = 2;
        public const uint FPDF_ERR_FORMAT = 3;
        public const uint FPDF_ERR_PASSWORD = 4;
        public const uint FPDF_ERR_SECURITY = 5;

        /// <summary>
        /// Object kinds returned by FPDFPageObj_GetType; ThinObject tests PATH and FORM.
        /// </summary>
        public const int FPDF_PAGEOBJ_TEXT = 1;
        public const int FPDF_PAGEOBJ_PATH = 2;
        public const int FPDF_PAGEOBJ_IMAGE = 3;
        public const int FPDF_PAGEOBJ_FORM = 5;

        /// <summary>
        /// Segment kinds returned by FPDFPathSegment_GetType and compared in IsDiagonalOnly.
        /// </summary>
        public const int FPDF_SEGMENT_LINETO = 0;
        public const int FPDF_SEGMENT_BEZIERTO = 1;
        public const int FPDF_SEGMENT_MOVETO = 2;

        /// <summary>
        /// Render flag that makes FPDF_RenderPageBitmap include annotations; DrawInto passes it or
        /// 0.
        /// </summary>
        public const int FPDF_ANNOT = 0x01;

        /// <summary>
        /// Bitmap pixel formats; BGRx is given to FPDFBitmap_CreateEx for the WriteableBitmap
        /// render path.
        /// </summary>
        public const int FPDFBitmap_Gray = 1;
        public const int FPDFBitmap_BGR = 2;
        public const int FPDFBitmap_BGRx = 3;
        public const int FPDFBitmap_BGRA = 4;

        public const int FPDF_ANNOT_UNKNOWN = 0;

        /// <summary>
        /// Result of FPDFPage_Flatten on failure.
        /// </summary>
        public const int FLATTEN_FAIL = 0;

        /// <summary>
        /// Flags for FPDF_SaveAsCopy.
        /// </summary>
        public const int FPDF_NO_INCREMENTAL = 2;
        public const int FPDF_REMOVE_SECURITY = 3;

        // ---- 结构 ----
        /// <summary>FS_MATRIX。</summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct PdfMatrix
        {
            /// <summary>
            /// Six affine coefficients mapping x' = a·x + c·y + e and y' = b·x + d·y + f, the
            /// layout Multiply assumes.
            /// </summary>
            public float a, b, c, d, e, f;
        }

        /// <summary>一个点（用户空间，单位 pt）。</summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct PdfPoint
        {
            public float X, Y;
        }

        /// <summary>FS_RECTF（left, top, right, bottom）；字符框与批注矩形都用它。</summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct PdfCharBox
        {
            /// <summary>
            /// Field order mirrors the native struct, so sequential layout lets it pass directly as
            /// an out parameter.
            /// </summary>
            public float Left, Top, Right, Bottom;
        }

        // ---- 库与文档 ----
        [DllImport(Lib)] public static extern void FPDF_InitLibrary();
        [DllImport(Lib)] public static extern void FPDF_DestroyLibrary();

        /// <summary>从一块已钉住的内存打开文档（pdfium 的 FPDF_LoadMemDocument）。</summary>
        [DllImport(Lib, EntryPoint = "FPDF_LoadMemDocument")]
        public static extern IntPtr FPDF_LoadMemDocument_Ptr(IntPtr dataBuf, int size,
            [MarshalAs(UnmanagedType.LPUTF8Str)] string password);

        /// <summary>
        /// The native return is unsigned long, whose width differs between Windows and 64-bit
        /// Linux; CULong matches either, and the wrapper narrows it to uint for comparison with the
        /// FPDF_ERR constants.
        /// </summary>
        [DllImport(Lib, EntryPoint = "FPDF_GetLastError")] private static extern CULong FPDF_GetLastErrorNative();
        public static uint FPDF_GetLastError() => (uint)FPDF_GetLastErrorNative().Value;

        [DllImport(Lib)] public static extern int FPDF_GetPageCount(IntPtr document);
        [DllImport(Lib)] public static extern void FPDF_CloseDocument(IntPtr document);
        [DllImport(Lib)] public static extern IntPtr FPDF_LoadPage(IntPtr document, int pageIndex);
        [DllImport(Lib)] public static extern void FPDF_ClosePage(IntPtr page);
        /// <summary>
        /// Page width and height in points.
        /// </summary>
        [DllImport(Lib)] public static extern double FPDF_GetPageWidth(IntPtr page);
        [DllImport(Lib)] public static extern double FPDF_GetPageHeight(IntPtr page);
        [DllImport(Lib)] public static extern int FPDFPage_GetRotation(IntPtr page);
        /// <summary>
        /// Box edges come out in left, bottom, right, top order.
        /// </summary>
        [DllImport(Lib)] public static extern bool FPDFPage_GetMediaBox(IntPtr page, out float left, out float bottom, out float right, out float top);
        [DllImport(Lib)] public static extern bool FPDFPage_GetCropBox(IntPtr page, out float left, out float bottom, out float right, out float top);

        /// <summary>
        /// Callback type for FileWrite.WriteBlock, cdecl to match the C caller; the delegate behind
        /// it must stay referenced until FPDF_SaveAsCopy returns, or it may be collected mid-write.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate int WriteBlockFn(IntPtr self, IntPtr data, CULong size);

        /// <summary>
        /// Sequential layout of a version number followed by the callback pointer, matching what
        /// pdfium reads.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct FileWrite
        {
            public int version;
            public IntPtr WriteBlock;
        }

        /// <summary>
        /// ref passes the struct's address, which pdfium hands back as self in each WriteBlock
        /// call.
        /// </summary>
        [DllImport(Lib)] private static extern bool FPDF_SaveAsCopy(IntPtr document, ref FileWrite fileWrite, uint flags);

        // ---- 页面对象 ----
        [DllImport(Lib)] public static extern int FPDFPage_CountObjects(IntPtr page);
        [DllImport(Lib)] public static extern IntPtr FPDFPage_GetObject(IntPtr page, int index);
        [DllImport(Lib)] public static extern bool FPDFPage_InsertObject(IntPtr page, IntPtr pageObject);
        /// <summary>
        /// The index is size_t natively, hence nuint.
        /// </summary>
        [DllImport(Lib, EntryPoint = "FPDFPage_InsertObjectAtIndex")] private static extern bool FPDFPage_InsertObjectAtIndex(IntPtr page, IntPtr pageObject, nuint index);
        [DllImport(Lib)] public static extern bool FPDFPage_RemoveObject(IntPtr page, IntPtr pageObject);
        [DllImport(Lib)] public static extern bool FPDFPage_GenerateContent(IntPtr page);
        /// <summary>
        /// flag selects the flatten mode; the int result is compared against FLATTEN_FAIL.
        /// </summary>
        [DllImport(Lib)] public static extern int FPDFPage_Flatten(IntPtr page, int flag);

        [DllImport(Lib)] public static extern int FPDFPageObj_GetType(IntPtr pageObject);
        [DllImport(Lib)] public static extern void FPDFPageObj_Destroy(IntPtr pageObject);
        /// <summary>
        /// Bounds come out in left, bottom, right, top order, in page coordinates.
        /// </summary>
        [DllImport(Lib)] public static extern bool FPDFPageObj_GetBounds(IntPtr pageObject, out float left, out float bottom, out float right, out float top);
        /// <summary>
        /// ThinObject falls back to the parent transform when this returns false.
        /// </summary>
        [DllImport(Lib)] public static extern bool FPDFPageObj_GetMatrix(IntPtr pageObject, out PdfMatrix matrix);
        [DllImport(Lib)] public static extern bool FPDFPageObj_SetMatrix(IntPtr pageObject, ref PdfMatrix matrix);
        [DllImport(Lib)] private static extern bool FPDFPageObj_TransformF(IntPtr pageObject, ref PdfMatrix matrix);
        [DllImport(Lib)] public static extern bool FPDFPageObj_GetFillColor(IntPtr pageObject, out uint r, out uint g, out uint b, out uint a);
        [DllImport(Lib)] public static extern bool FPDFPageObj_SetFillColor(IntPtr pageObject, uint r, uint g, uint b, uint a);
        /// <summary>
        /// Each colour component ranges 0..255.
        /// </summary>
        [DllImport(Lib)] public static extern bool FPDFPageObj_GetStrokeColor(IntPtr pageObject, out uint r, out uint g, out uint b, out uint a);
        [DllImport(Lib)] public static extern bool FPDFPageObj_SetStrokeColor(IntPtr pageObject, uint r, uint g, uint b, uint a);
        [DllImport(Lib)] public static extern bool FPDFPageObj_GetStrokeWidth(IntPtr pageObject, out float width);
        [DllImport(Lib)] public static extern bool FPDFPageObj_SetStrokeWidth(IntPtr pageObject, float width);
        [DllImport(Lib)] public static extern int FPDFPageObj_GetLineJoin(IntPtr pageObject);
        [DllImport(Lib)] public static extern bool FPDFPageObj_SetLineJoin(IntPtr pageObject, int lineJoin);
        [DllImport(Lib)] public static extern int FPDFPageObj_GetLineCap(IntPtr pageObject);
        [DllImport(Lib)] public static extern bool FPDFPageObj_SetLineCap(IntPtr pageObject, int lineCap);
        [DllImport(Lib)] public static extern int FPDFPageObj_GetDashCount(IntPtr pageObject);
        /// <summary>
        /// The caller supplies an array of at least dashCount floats, sized from
        /// FPDFPageObj_GetDashCount.
        /// </summary>
        [DllImport(Lib)] private static extern bool FPDFPageObj_GetDashArray(IntPtr pageObject, [Out] float[] dashArray, nuint dashCount);
        [DllImport(Lib)] private static extern bool FPDFPageObj_SetDashArray(IntPtr pageObject, float[] dashArray, nuint dashCount, float phase);
        [DllImport(Lib)] public static extern bool FPDFPageObj_GetDashPhase(IntPtr pageObject, out float phase);

        [DllImport(Lib)] public static extern int FPDFFormObj_CountObjects(IntPtr formObject);
        /// <summary>
        /// The native index is unsigned long; the public wrapper returns zero for negative indices,
        /// which would otherwise wrap (−1 becomes 4294967295).
        /// </summary>
        [DllImport(Lib, EntryPoint = "FPDFFormObj_GetObject")] private static extern IntPtr FPDFFormObj_GetObjectNative(IntPtr formObject, CULong index);
        public static IntPtr FPDFFormObj_GetObject(IntPtr formObject, int index)
            => index < 0 ? IntPtr.Zero : FPDFFormObj_GetObjectNative(formObject, new CULong((uint)index));

        // ---- 路径 ----
        [DllImport(Lib)] public static extern IntPtr FPDFPageObj_CreateNewPath(float x, float y);
        [DllImport(Lib)] public static extern bool FPDFPath_MoveTo(IntPtr path, float x, float y);
        [DllImport(Lib)] public static extern bool FPDFPath_LineTo(IntPtr path, float x, float y);
        [DllImport(Lib)] public static extern bool FPDFPath_BezierTo(IntPtr path, float x1, float y1, float x2, float y2, float x3, float y3);
        [DllImport(Lib)] public static extern bool FPDFPath_Close(IntPtr path);
        [DllImport(Lib)] public static extern int FPDFPath_CountSegments(IntPtr path);
        [DllImport(Lib)] public static extern IntPtr FPDFPath_GetPathSegment(IntPtr path, int index);
        [DllImport(Lib)] public static extern int FPDFPathSegment_GetType(IntPtr segment);
        [DllImport(Lib)] public static extern bool FPDFPathSegment_GetPoint(IntPtr segment, out float x, out float y);
        [DllImport(Lib)] public static extern bool FPDFPathSegment_GetClose(IntPtr segment);
        /// <summary>
        /// stroke is nonzero when the path is stroked; ThinObject reads only that value.
        /// </summary>
        [DllImport(Lib)] public static extern bool FPDFPath_GetDrawMode(IntPtr path, out int fillMode, out int stroke);
        [DllImport(Lib)] public static extern bool FPDFPath_SetDrawMode(IntPtr path, int fillMode, int stroke);

        // ---- 文本对象 ----
        [DllImport(Lib)] public static extern IntPtr FPDFTextObj_GetFont(IntPtr text);
        /// <summary>
        /// The length is the buffer size in bytes, and the result is the size the name needs.
        /// </summary>
        [DllImport(Lib, EntryPoint = "FPDFFont_GetBaseFontName")] private static extern nuint FPDFFont_GetBaseFontNameNative(IntPtr font, byte[] buffer, nuint length);
        [DllImport(Lib, EntryPoint = "FPDFTextObj_GetFontSize")] private static extern bool FPDFTextObj_GetFontSizeNative(IntPtr text, out float size);
        [DllImport(Lib)] public static extern bool FPDFTextObj_SetFontSize(IntPtr text, float size);
        [DllImport(Lib)] public static extern int FPDFTextObj_GetTextRenderMode(IntPtr text);
        [DllImport(Lib)] public static extern bool FPDFTextObj_SetTextRenderMode(IntPtr text, int renderMode);
        [DllImport(Lib, EntryPoint = "FPDFPageObj_CreateTextObj")] private static extern IntPtr FPDFPageObj_CreateTextObjNative(IntPtr document, IntPtr font, float fontSize);
        /// <summary>
        /// LPWStr marshals as UTF-16, the wide-string form pdfium takes.
        /// </summary>
        [DllImport(Lib)] public static extern bool FPDFText_SetText(IntPtr textObject, [MarshalAs(UnmanagedType.LPWStr)] string text);
        /// <summary>
        /// The count of positions travels as size_t.
        /// </summary>
        [DllImport(Lib, EntryPoint = "FPDFText_SetPositions")] private static extern bool FPDFText_SetPositionsNative(IntPtr textObject, float[] positions, nuint count);
        /// <summary>
        /// Returns a new bitmap that the caller must destroy with FPDFBitmap_Destroy, as
        /// RenderTextObjectToBitmapSource does.
        /// </summary>
        [DllImport(Lib)] public static extern IntPtr FPDFTextObj_GetRenderedBitmap(IntPtr document, IntPtr page, IntPtr textObject, float scale);
        /// <summary>
        /// Reads through a text page from FPDFText_LoadPage; the length is in bytes, as unsigned
        /// long.
        /// </summary>
        [DllImport(Lib)] private static extern CULong FPDFTextObj_GetText(IntPtr textObject, IntPtr textPage, byte[] buffer, CULong length);

        // ---- 文字页 ----
        [DllImport(Lib)] public static extern IntPtr FPDFText_LoadPage(IntPtr page);
        [DllImport(Lib)] public static extern void FPDFText_ClosePage(IntPtr textPage);
        [DllImport(Lib)] public static extern int FPDFText_CountChars(IntPtr textPage);
        [DllImport(Lib)] public static extern uint FPDFText_GetUnicode(IntPtr textPage, uint index);
        /// <summary>
        /// The char box comes out as left, right, bottom, top, unlike the page box calls.
        /// </summary>
        [DllImport(Lib)] public static extern bool FPDFText_GetCharBox(IntPtr textPage, uint index, out double left, out double right, out double bottom, out double top);
        [DllImport(Lib)] public static extern bool FPDFText_GetLooseCharBox(IntPtr textPage, uint index, out PdfCharBox rect);
        [DllImport(Lib)] public static extern float FPDFText_GetCharAngle(IntPtr textPage, int index);
        [DllImport(Lib)] public static extern bool FPDFText_GetCharOrigin(IntPtr textPage, int index, out double x, out double y);
        /// <summary>
        /// Returns a character index, or a negative value when no character lies within the
        /// tolerances.
        /// </summary>
        [DllImport(Lib)] public static extern int FPDFText_GetCharIndexAtPos(IntPtr textPage, double x, double y, double xTolerance, double yTolerance);
        /// <summary>
        /// result is a caller buffer of UTF-16 units with room for count plus a terminator.
        /// </summary>
        [DllImport(Lib)] public static extern int FPDFText_GetText(IntPtr textPage, int startIndex, uint count, IntPtr result);
        [DllImport(Lib)] public static extern IntPtr FPDFText_GetTextObject(IntPtr textPage, int index);

        // ---- 批注 ----
        [DllImport(Lib)] private static extern int FPDFPage_GetAnnotCount(IntPtr page);
        /// <summary>
        /// Each annotation handle must be released with FPDFPage_CloseAnnot.
        /// </summary>
        [DllImport(Lib)] public static extern IntPtr FPDFPage_GetAnnot(IntPtr page, int index);
        [DllImport(Lib)] private static extern void FPDFPage_CloseAnnot(IntPtr annot);
        [DllImport(Lib)] private static extern bool FPDFPage_RemoveAnnot(IntPtr page, int index);
        /// <summary>
        /// The rectangle reuses PdfCharBox's left, top, right, bottom layout.
        /// </summary>
        [DllImport(Lib)] public static extern bool FPDFAnnot_GetRect(IntPtr annot, out PdfCharBox rect);
        [DllImport(Lib, EntryPoint = "FPDFAnnot_GetSubtype")] private static extern int FPDFAnnot_GetSubtypeNative(IntPtr annot);
        [DllImport(Lib)] public static extern IntPtr FPDFAnnot_GetObject(IntPtr annot, int index);
        [DllImport(Lib)] private static extern int FPDFAnnot_GetObjectCount(IntPtr annot);

        // ---- 位图与渲染 ----
        [DllImport(Lib)] public static extern IntPtr FPDFBitmap_Create(int width, int height, int alpha);
        /// <summary>
        /// Wraps an existing buffer instead of allocating one, so the buffer must outlive the
        /// bitmap handle.
        /// </summary>
        [DllImport(Lib)] public static extern IntPtr FPDFBitmap_CreateEx(int width, int height, int format, IntPtr firstScan, int stride);
        /// <summary>
        /// The colour is 32-bit ARGB, the same form as PageFill.
        /// </summary>
        [DllImport(Lib)] public static extern bool FPDFBitmap_FillRect(IntPtr bitmap, int left, int top, int width, int height, uint color);
        [DllImport(Lib)] public static extern IntPtr FPDFBitmap_GetBuffer(IntPtr bitmap);
        [DllImport(Lib)] public static extern int FPDFBitmap_GetStride(IntPtr bitmap);
        [DllImport(Lib)] public static extern int FPDFBitmap_GetWidth(IntPtr bitmap);
        [DllImport(Lib)] public static extern int FPDFBitmap_GetHeight(IntPtr bitmap);
        [DllImport(Lib)] public static extern int FPDFBitmap_GetFormat(IntPtr bitmap);
        [DllImport(Lib)] public static extern void FPDFBitmap_Destroy(IntPtr bitmap);
        /// <summary>
        /// startX and startY place the page's top-left in the bitmap and may be negative; sizeX and
        /// sizeY give the full page size in pixels.
        /// </summary>
        [DllImport(Lib)] public static extern void FPDF_RenderPageBitmap(IntPtr bitmap, IntPtr page, int startX, int startY, int sizeX, int sizeY, int rotate, int flags);

        // ---- 图像对象 ----
        [DllImport(Lib)] private static extern bool FPDFImageObj_GetImagePixelSize(IntPtr imageObject, out uint width, out uint height);
        [DllImport(Lib)] private static extern IntPtr FPDFImageObj_GetBitmap(IntPtr imageObject);
        [DllImport(Lib)] private static extern IntPtr FPDFImageObj_GetRenderedBitmap(IntPtr document, IntPtr page, IntPtr imageObject);
        /// <summary>
        /// pages is an array of count page handles.
        /// </summary>
        [DllImport(Lib)] private static extern bool FPDFImageObj_SetBitmap(IntPtr[] pages, int count, IntPtr imageObject, IntPtr bitmap);
        /// <summary>
        /// Returns the length of the raw image data in bytes; the buffer receives up to length
        /// bytes.
        /// </summary>
        [DllImport(Lib)] private static extern CULong FPDFImageObj_GetImageDataRaw(IntPtr imageObject, byte[] buffer, CULong length);
    }
}
