/*
 * Remembers what this program last copied (annotation visuals or PDF element visuals, plus the
 * page they came from) and decides at paste time whether to use that content or the system
 * clipboard's image or text. Storing clips also writes a private marker format to the system
 * clipboard. If that marker is later missing and no PDF text payload format is present, the
 * internal content is treated as overwritten by another application. GetClipboardContent combines
 * these checks in a fixed priority order and returns a PreviewItem naming the chosen source.
 * HasSystemImage and HasSystemText cache their clipboard queries for 300 ms so frequent polling
 * does not hit the clipboard each time.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Media.Imaging;
using TelraNia;



namespace Rendering
{
    internal sealed class ClipboardTracker
    {
        // ── 内部剪贴板格式 ──────────────────────────────────────────────
        private const string InternalClipFormatName = "TelraNia_InternalClip";
        /// <summary>
        /// True only if the last SetAnnotationClips call managed to write the marker; while false,
        /// WasStolenByExternalApp returns false.
        /// </summary>
        private bool _stampWritten;
        private bool _cachedHasImage;
        private bool _cachedHasText;
        /// <summary>
        /// Window in milliseconds during which HasSystemImage and HasSystemText return the cached
        /// answer instead of querying the clipboard again.
        /// </summary>
        private const int CheckThrottleMs = 300;

        // 在系统剪贴板写入内部标记，表明当前内容是本程序写入的
        private static bool TryWriteOwnershipStamp()
        {
            // Any clipboard exception becomes false instead of propagating, and _stampWritten
            // records that result.
            try { Clipboard.SetData(InternalClipFormatName, true); return true; }
            catch { return false; }
        }

        // ── 系统剪贴板是否仍带有我们的标记 ──
        public bool WeOwnSystemClipboard
        {
            get
            {
                try { return Clipboard.ContainsData(InternalClipFormatName); }
                catch { return false; }
            }
        }

        // 内部存储的内容已经过时 —— 别的应用写过剪贴板，要以系统内容为准
        public bool WasStolenByExternalApp
        {
            get
            {
                // Nothing is stored, or no marker was ever written, so there is no internal
                // content that could be stale.
                if (!HasInternalContent || !_stampWritten) return false;
                if (WeOwnSystemClipboard) return false;
                try
                {
                    //    检测是否包含 PDF 文字载荷标记；如果有，说明文字是我们写的，不算外部
                    if (Clipboard.ContainsData("TelraNiaPdfTextPayload"))
                        return false;
                }
                catch { return false; }
                // The marker is gone and no PDF text payload format is present, so the last
                // clipboard write came from elsewhere.
                return true;
            }
        }

        // 处理剪贴板上的图片检查的冷却时间
        private int _imageCheckTick = int.MinValue;
        public bool HasSystemImage()
        {
            int _current = Environment.TickCount;
            // int.MinValue means never checked. Otherwise, if the last check was at tick 1000 and
            // now is 1200, 200 < 300 and the cached value is returned. Subtracting the two ticks
            // still gives elapsed time after TickCount wraps, because int arithmetic is unchecked
            // by default.
            if (_imageCheckTick != int.MinValue && _current - _imageCheckTick < CheckThrottleMs)
                return _cachedHasImage;
            _imageCheckTick = _current;
            try { _cachedHasImage = Clipboard.ContainsImage(); }
            catch { _cachedHasImage = false; }
            return _cachedHasImage;
        }

        // 处理剪贴板上的文字检查的冷却时间，和图片一样
        private int _textCheckTick = int.MinValue;
        public bool HasSystemText()
        {
            int _current = Environment.TickCount;
            if (_textCheckTick != int.MinValue && _current - _textCheckTick < CheckThrottleMs)
                return _cachedHasText;
            _textCheckTick = _current;
            try { _cachedHasText = Clipboard.ContainsText(); }
            catch { _cachedHasText = false; }
            return _cachedHasText;
        }

        // 强制刷新剪贴板文字的缓存状态
        public void InvalidateTextCheck() => _textCheckTick = int.MinValue;

        // ── 剪贴板里的内容 ──────────────────────────────────────────────
        private List<BaseVisual> _annClips = new List<BaseVisual>();
        public IReadOnlyList<BaseVisual> AnnotationClips => _annClips;

        private List<PdfElementVisual> _pdfElemClips = new List<PdfElementVisual>();
        public IReadOnlyList<PdfElementVisual> PdfElementClips => _pdfElemClips;


        private int _annSourcePage = -1;
        public int AnnotationSourcePage => _annSourcePage;

        private int _pdfElemSourcePage = -1;
        public int PdfElementSourcePage => _pdfElemSourcePage;

        public bool HasInternalContent => _annClips.Count > 0 || _pdfElemClips.Count > 0;

        /// <summary>
        /// The list is copied, so later changes to the caller's list do not reach the stored clips.
        /// The other kind of clip is cleared, so at most one kind is held at a time, and the marker
        /// is rewritten on every store.
        /// </summary>
        public void SetAnnotationClips(List<BaseVisual> clips, int sourcePage)
        {
            _annClips = clips is not null ? new List<BaseVisual>(clips) : new();
            _annSourcePage = sourcePage;
            _pdfElemClips.Clear(); _pdfElemSourcePage = -1;
            _stampWritten = TryWriteOwnershipStamp();
        }

        /// <summary>
        /// Mirror of the annotation overload: stores PDF element visuals, drops any annotation
        /// clips, and rewrites the marker.
        /// </summary>
        public void SetAnnotationClips(List<PdfElementVisual> clips, int sourcePage)
        {
            _pdfElemClips = clips is not null ? new List<PdfElementVisual>(clips) : new();
            _pdfElemSourcePage = sourcePage;
            _annClips.Clear(); _annSourcePage = -1;
            _stampWritten = TryWriteOwnershipStamp();
        }

        public void ClearPdfElementClips() { _pdfElemClips.Clear(); _pdfElemSourcePage = -1; }
        /// <summary>
        /// Clearing annotations also clears PDF elements, leaving HasInternalContent false.
        /// </summary>
        public void ClearAnnotationClips() { _annClips.Clear(); _annSourcePage = -1; ClearPdfElementClips(); }

        // ── 合并数据 ──
        public PreviewItem GetClipboardContent(bool allowPdfElements)
        {
            // Reads the clipboard directly instead of through the throttled HasSystemImage, so a
            // paste never uses a cached answer up to 300 ms old.
            bool hasImage;
            try { hasImage = Clipboard.ContainsImage(); }
            catch (ExternalException) { hasImage = false; }
            bool stolen = WasStolenByExternalApp;

            // ①外部应用写入了图片，内部内容已过时，按外部图片来粘。
            if (HasInternalContent && stolen && hasImage)
            {
                var externalImage = TryGetSystemImage();
                if (externalImage != null) return new PreviewItem(PasteSourceKind.ExternalImage, externalImage, null);
            }

            // Reached when the stale case had no image, or reading the image failed. If the text
            // is also missing, control falls through to the internal content below.
            if (HasInternalContent && stolen)
            {
                string externalText = ReadSystemText();
                if (externalText != null) return new PreviewItem(PasteSourceKind.SystemText, null, externalText);
            }

            // ②注释
            if (_annClips.Count > 0) return new PreviewItem(PasteSourceKind.InternalVisuals, null, null);

            // ③PDF
            if (_pdfElemClips.Count > 0 && allowPdfElements) return new PreviewItem(PasteSourceKind.PdfElements, null, null);

            // ④剪贴板图片
            if (hasImage)
            {
                var systemImage = TryGetSystemImage();
                if (systemImage != null) return new PreviewItem(PasteSourceKind.SystemImage, systemImage, null);
            }

            // ⑤剪贴板文字
            if (!hasImage)
            {
                // Only tried when no image is present. If an image was reported but GetImage
                // returned null, text is not read and the result is None.
                string systemText = ReadSystemText();
                if (systemText != null) return new PreviewItem(PasteSourceKind.SystemText, null, systemText);
            }

            return new PreviewItem(PasteSourceKind.None, null, null);
        }

        private static BitmapSource TryGetSystemImage()
        {
            try { return Clipboard.GetImage(); }
            catch (ExternalException) { return null; }
        }

        /// <summary>
        /// Returns null for missing text and for whitespace-only text, so callers treat both as no
        /// text.
        /// </summary>
        private static string ReadSystemText()
        {
            try
            {
                if (Clipboard.ContainsText())
                {
                    string text = Clipboard.GetText();
                    if (!string.IsNullOrWhiteSpace(text)) return text;
                }
            }
            catch (ExternalException) { }
            return null;
        }
    }
}
