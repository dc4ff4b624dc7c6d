/*
 * Builds the drag preview for a PDF element on the canvas, and fills the element's drag fields
 * with the placement data the preview needs. GetPdfElemDragPreview picks a source by element type.
 * Images and other non-text objects get a region render of the target or an extracted bitmap. Text
 * first tries a vector FormattedText preview, then a rendered bitmap of the text object, then a
 * content preview. If all of these fail, it falls back to a crop of the page background around the
 * element. The vector text path uses ComputeTextLooseFactor and TryMeasureRenderedInkRect to fit
 * WPF text geometry to the ink that PDFium actually draws. Several results are also copied into
 * static TxtPrev* fields as readable diagnostic notes.
 */
using Microsoft.Win32;
using PdfSharp.Drawing;
using PdfSharp.Fonts;
using PdfSharp.Pdf;
using PdfSharp.Pdf.AcroForms;
using PdfSharp.Pdf.Content;
using PdfSharp.Pdf.Content.Objects;
using PdfSharp.Pdf.IO;
using PdfSharp.Pdf.Annotations;
using PdfSharp.Pdf.Filters;
using PdfTools;
using System;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.IO;
using System.IO.Packaging;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Automation.Peers;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Ink;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Media.Imaging;
using System.Windows.Media.TextFormatting;
using System.Runtime.CompilerServices;
using Windows.Globalization;
using Windows.Graphics.DirectX;
using Windows.Graphics.Imaging;
using Windows.Media.Capture;
using Windows.Media.Ocr;
using Windows.Storage;
using Windows.Storage.Streams;
using SdPath = System.IO.Path;
using SdPoint = System.Windows.Point;
using WinPoint = System.Windows.Point;
using WpPoint = System.Windows.Point;

using System.Windows.Shapes;

namespace TelraNia;

public partial class MainWindow : Window, IComponentConnector, IStyleConnector
{
	/// <summary>
	/// Returns the preview bitmap, or null when the preview is carried by v.DragText instead
	/// (vector text) or when nothing could be produced. It also sets v.DragPreviewRect, which
	/// places the bitmap relative to the element, and the backdrop fields. Every drag field is
	/// reset first, so values left from an earlier drag never leak into this one.
	/// </summary>
	private BitmapSource GetPdfElemDragPreview(PdfElementVisual v, bool allowBackdrop = true)
	{
		if (v.BoundsRect.IsEmpty)
		{
			return null;
		}
		v.DragPreviewIsBgSample = false;
		v.DragPreviewHighQuality = false;
		v.DragPreviewRect = Rect.Empty;
		v.DragText = null;
		v.OrigBackdropImage = null;
		v.OrigBackdropReduced = false;
		v.OrigBackdropRect = Rect.Empty;
		BitmapSource background = this.BgImage.Source as BitmapSource;
		// The last canvas size recorded by the background renderer is preferred, and the border's
		// layout size is only a fallback. These sizes turn canvas units into background pixels.
		double canvasW = ((this._bgRender.LastCanvasW > 0.0) ? this._bgRender.LastCanvasW : this.CanvasBorder.Width);
		double canvasH = ((this._bgRender.LastCanvasH > 0.0) ? this._bgRender.LastCanvasH : this.CanvasBorder.Height);
		bool hasBackground = background != null && canvasW > 0.0 && canvasH > 0.0;
		BitmapSource preview = null;
		// Text is excluded here because it has its own vector and bitmap paths further down. This
		// branch needs a background to size the render region, plus a live native handle.
		if (hasBackground && v.ElemType != PdfElemType.Text && this._pdfManager != null && v.PdfHandle != IntPtr.Zero)
		{
			int width;
			int height;
			this._bgRender.GetSourceSize(background, out width, out height);
			double pxPerCanvasX = (double)width / canvasW;
			double pxPerCanvasY = (double)height / canvasH;
			// The backdrop is a render of the target region inflated by 2 canvas units on each
			// side, with false as the second argument. It is stored with its own normalized rect
			// so it can be shown beside the drag preview.
			if (allowBackdrop)
			{
				Rect boundsRect = v.BoundsRect;
				boundsRect.Inflate(2.0, 2.0);
				DragRegion backdrop = MakeDragRegion(boundsRect, pxPerCanvasX, pxPerCanvasY, width, height, 0);
				if (!backdrop.Region.IsEmpty)
				{
					BitmapSource backdropImage = this.RenderTargetSubsetRegion(v, false, backdrop.Region, backdrop.GridW, backdrop.GridH);
					if (backdropImage != null)
					{
						v.OrigBackdropImage = backdropImage;
						v.OrigBackdropReduced = backdrop.Reduced;
						// The pixel region is divided by OriginX/OriginY so the rect is stored in
						// the same units as the element bounds rather than in render pixels.
						v.OrigBackdropRect = new Rect((double)backdrop.Region.X / backdrop.OriginX, (double)backdrop.Region.Y / backdrop.OriginY, (double)backdrop.Region.Width / backdrop.OriginX, (double)backdrop.Region.Height / backdrop.OriginY);
					}
				}
			}
			DragRegion drag = MakeDragRegion(v.BoundsRect, pxPerCanvasX, pxPerCanvasY, width, height, 1);
			long regionPixels = (long)drag.Region.Width * (long)drag.Region.Height;
			if (v.ElemType == PdfElemType.Image)
			{
				int widthPx;
				int heightPx;
				// The embedded bitmap is used when its pixel count does not exceed the on-screen
				// region. For example, a 800x600 image (480,000 px) dragged over a 1000x800 region
				// (800,000 px) is extracted directly. A larger image is rendered at the region
				// size instead, unless its size or the region is unknown.
				if (!PdfNativeApi.TryGetImagePixelSize(v.PdfHandle, out widthPx, out heightPx) || regionPixels <= 0 || (long)widthPx * (long)heightPx <= regionPixels)
				{
					BitmapSource extracted = PdfNativeApi.ExtractImageObjectBitmap(v.PdfHandle);
					if (extracted != null)
					{
						preview = extracted;
					}
				}
				// This fallback also covers a failed extraction, so an image still gets a region
				// render.
				if (preview == null && !drag.Region.IsEmpty)
				{
					BitmapSource rendered = this.RenderTargetSubsetRegion(v, true, drag.Region, drag.GridW, drag.GridH);
					if (rendered != null)
					{
						v.DragPreviewRect = new Rect((double)drag.Region.X / drag.OriginX, (double)drag.Region.Y / drag.OriginY, (double)drag.Region.Width / drag.OriginX, (double)drag.Region.Height / drag.OriginY);
						preview = rendered;
					}
				}
			}
			else if (!drag.Region.IsEmpty)
			{
				BitmapSource rendered = this.RenderTargetSubsetRegion(v, true, drag.Region, drag.GridW, drag.GridH);
				if (rendered != null)
				{
					v.DragPreviewRect = new Rect((double)drag.Region.X / drag.OriginX, (double)drag.Region.Y / drag.OriginY, (double)drag.Region.Width / drag.OriginX, (double)drag.Region.Height / drag.OriginY);
					preview = rendered;
				}
			}
			if (preview != null && drag.Reduced)
			{
				v.DragPreviewHighQuality = true;
			}
			if (preview != null)
			{
				return preview;
			}
		}
		else if (v.ElemType == PdfElemType.Image && v.PdfHandle != IntPtr.Zero)
		{
			BitmapSource extracted = PdfNativeApi.ExtractImageObjectBitmap(v.PdfHandle);
			if (extracted != null)
			{
				return extracted;
			}
		}
		if (preview == null && v.ElemType == PdfElemType.Text && v.PdfHandle != IntPtr.Zero && this._pdfManager != null && this._pdfManager.IsLoaded)
		{
			// On success the vector preview lives entirely in v.DragText and related fields.
			// Returning null here is the success signal, not a failure.
			if (this.TryBuildVectorTextDragPreview(v))
			{
				return null;
			}
			preview = this.RenderTextObjPreview(v);
			if (preview == null)
			{
				// The content preview scale defaults to 4. With a background it is twice the
				// larger pixels-per-canvas ratio: for a 2000 px wide source on a 1000-unit canvas,
				// that is 2 × 2 = 4.
				double katexScale = 4.0;
				if (hasBackground)
				{
					int width2;
					int height2;
					this._bgRender.GetSourceSize(background, out width2, out height2);
					if (canvasW > 0.0 && canvasH > 0.0)
					{
						katexScale = Math.Max((double)width2 / canvasW, (double)height2 / canvasH) * 2.0;
					}
				}
				preview = BuildTextContentPreview(v, katexScale);
			}
			if (preview != null)
			{
				return preview;
			}
		}
		v.DragPreviewRect = Rect.Empty;
		if (hasBackground)
		{
			int width3;
			int height3;
			this._bgRender.GetSourceSize(background, out width3, out height3);
			double scaleX = (double)width3 / canvasW;
			double scaleY = (double)height3 / canvasH;
			double pxLeft = v.BoundsRect.Left * scaleX;
			double pxTop = v.BoundsRect.Top * scaleY;
			double pxWidth = v.BoundsRect.Width * scaleX;
			double pxHeight = v.BoundsRect.Height * scaleY;
			// The sample margin is half the element's larger pixel side, but at least 24 px. A
			// 100x40 px element gets a 50 px margin on every side.
			double margin = Math.Max(24.0, Math.Max(pxWidth, pxHeight) * 0.5);
			Int32Rect region2;
			double kx;
			double ky;
			object obj;
			// In viewport mode the shown background need not cover the whole page, so the sample
			// is rendered fresh from the page. Otherwise it is cropped from the existing
			// background bitmap.
			if (this._bgRender.ViewportMode)
			{
				Rect boundsRect2 = v.BoundsRect;
				// The margin is in pixels, so it is divided by the scale to inflate the
				// canvas-unit bounds. The 1E-06 floor keeps a zero scale from dividing by zero.
				boundsRect2.Inflate(margin / Math.Max(1E-06, scaleX), margin / Math.Max(1E-06, scaleY));
				DragRegion sample = MakeDragRegion(boundsRect2, scaleX, scaleY, width3, height3, 0);
				if (sample.Region.IsEmpty)
				{
					v.DragPreviewIsBgSample = false;
					v.DragPreviewRect = Rect.Empty;
					return null;
				}
				IntPtr pageHandle = (IntPtr)(this._pdfManager?.GetPageHandle(this._currentPage) ?? 0);
				BitmapSource rendered = RenderPageRegionToBitmap(pageHandle, sample.GridW, sample.GridH, sample.Region, false, true);
				if (rendered == null)
				{
					v.DragPreviewIsBgSample = false;
					v.DragPreviewRect = Rect.Empty;
					return null;
				}
				region2 = sample.Region;
				kx = sample.OriginX;
				ky = sample.OriginY;
				obj = rendered;
			}
			else
			{
				// The crop is floored and ceiled outward to whole pixels, then clamped to the
				// bitmap. An element partly off the page therefore gets a smaller, one-sided
				// margin.
				double cropLeft = Math.Max(0.0, Math.Floor(pxLeft - margin));
				double cropTop = Math.Max(0.0, Math.Floor(pxTop - margin));
				double cropRight = Math.Min(width3, Math.Ceiling(pxLeft + pxWidth + margin));
				double cropBottom = Math.Min(height3, Math.Ceiling(pxTop + pxHeight + margin));
				double cropWidth = cropRight - cropLeft;
				double cropHeight = cropBottom - cropTop;
				if (cropWidth <= 0.0 || cropHeight <= 0.0)
				{
					v.DragPreviewIsBgSample = false;
					v.DragPreviewRect = Rect.Empty;
					return null;
				}
				CroppedBitmap croppedBitmap = new CroppedBitmap(background, new Int32Rect((int)cropLeft, (int)cropTop, (int)cropWidth, (int)cropHeight));
				((Freezable)croppedBitmap).Freeze();
				obj = croppedBitmap;
				region2 = new Int32Rect((int)cropLeft, (int)cropTop, (int)cropWidth, (int)cropHeight);
				kx = scaleX;
				ky = scaleY;
			}
			// kx/ky convert the element bounds into the same pixel space as region2, whichever
			// branch produced it.
			double targetLeft = v.BoundsRect.Left * kx;
			double targetTop = v.BoundsRect.Top * ky;
			double targetWidth = v.BoundsRect.Width * kx;
			double targetHeight = v.BoundsRect.Height * ky;
			// DragPreviewRect holds the element bounds as fractions of the sample. For a 50 px
			// margin around a 100x40 element, X = 50/200 = 0.25 and Width = 100/200 = 0.5.
			v.DragPreviewRect = new Rect((targetLeft - (double)region2.X) / (double)region2.Width, (targetTop - (double)region2.Y) / (double)region2.Height, targetWidth / (double)region2.Width, targetHeight / (double)region2.Height);
			v.DragPreviewIsBgSample = true;
			return (BitmapSource)obj;
		}
		v.DragPreviewIsBgSample = false;
		v.DragPreviewRect = Rect.Empty;
		return preview;
	}

	/// <summary>渲染一个文本对象的高画质预览位图——渲染失败返回 null</summary>
	private BitmapSource RenderTextObjPreview(PdfElementVisual v)
	{
		IntPtr pageHandle = this._pdfManager.GetPageHandle(this._currentPage);
		if (pageHandle == IntPtr.Zero)
		{
			return null;
		}
		float l;
		float b;
		float r;
		float t;
		// The bounds come back in PDF user space as left, bottom, right, top, with y growing
		// upward.
		if (!PdfNativeApi.FPDFPageObj_GetBounds(v.PdfHandle, out l, out b, out r, out t))
		{
			return null;
		}
		double userWidth = (double)r - (double)l;
		double userHeight = (double)t - (double)b;
		if (userWidth < 0.5 || userHeight < 0.5)
		{
			return null;
		}
		var (pageW, pageH) = this._pdfManager.GetPageSizePt(this._currentPage);
		var (scaleX, scaleY) = this._pdfManager.GetPageScale(this._currentPage);
		if (pageW <= 0.0 || pageH <= 0.0 || scaleX <= 0.0 || scaleY <= 0.0)
		{
			return null;
		}
		// pxPerCanvas stays 1 unless a background bitmap and a recorded canvas size are both
		// available. In that case it is the larger of the two axis ratios.
		double pxPerCanvas = 1.0;
		if (this.BgImage.Source is BitmapSource bitmapSource)
		{
			int width;
			int height;
			this._bgRender.GetSourceSize(bitmapSource, out width, out height);
			double lastCanvasW = this._bgRender.LastCanvasW;
			double lastCanvasH = this._bgRender.LastCanvasH;
			if (lastCanvasW > 0.0 && lastCanvasH > 0.0 && width > 0 && height > 0)
			{
				pxPerCanvas = Math.Max((double)width / lastCanvasW, (double)height / lastCanvasH);
			}
		}
		// The scale is the page scale × pixel density × 1.5 oversampling. For example, 1.333 × 2 ×
		// 1.5 = 4.0. A 1200 pt wide object would then be 4800 px, so the cap resets the scale to
		// 4096/1200 ≈ 3.41. The floor of 1 keeps tiny scales from rendering below user-space
		// resolution.
		float renderScale = (float)(Math.Max(scaleX, scaleY) * pxPerCanvas * 1.5);
		if (Math.Max(userWidth, userHeight) * (double)renderScale > 4096.0)
		{
			renderScale = 4096f / (float)Math.Max(userWidth, userHeight);
		}
		if (renderScale < 1f)
		{
			renderScale = 1f;
		}
		BitmapSource rendered = PdfNativeApi.RenderTextObjectToBitmapSource(this._pdfManager.DocHandle, pageHandle, v.PdfHandle, renderScale);
		if (rendered == null)
		{
			return null;
		}
		v.DragPreviewHighQuality = true;
		int pageRotation = this._pdfManager.GetPageRotation(this._currentPage);
		// The rotation value counts quarter turns, so it is multiplied by 90 to get degrees. The
		// bitmap is turned to match the displayed page.
		if (pageRotation > 0)
		{
			RotateTransform rotateTransform = new RotateTransform((double)pageRotation * 90.0);
			TransformedBitmap transformedBitmap = new TransformedBitmap(rendered, rotateTransform);
			((Freezable)transformedBitmap).Freeze();
			rendered = transformedBitmap;
		}
		// The mapped rect is only used to reject objects that collapse to zero size on the canvas.
		// The preview itself is placed on v.BoundsRect.
		Rect canvasRect = PdfElementManager.MapBoundsUserToCanvas(pageRotation, l, b, r, t, pageW, pageH, scaleX, scaleY);
		if (canvasRect.Width <= 0.0 || canvasRect.Height <= 0.0)
		{
			return null;
		}
		v.DragPreviewRect = v.BoundsRect;
		v.DragPreviewIsBgSample = false;
		return rendered;
	}

	/// <summary>
	/// Builds a vector text preview: a FormattedText sized and offset to cover the element's
	/// bounds. On success it fills the DragText* fields, and the caller treats a true result as the
	/// finished preview.
	/// </summary>
	private bool TryBuildVectorTextDragPreview(PdfElementVisual v)
	{
		if (v == null || v.ElemType != PdfElemType.Text || v.PdfHandle == IntPtr.Zero)
		{
			return false;
		}
		v.DragText = null;
		v.DragTextOrigin = default(Point);
		v.DragTextBoxTop = 0.0;
		v.DragTextLoose = 1.0;
		v.DragTextLooseX = v.DragTextLooseY = double.NaN;
		v.DragTextTargetFrac = Rect.Empty;
		v.DragTextBaseFrac = double.NaN;
		v.DragTextAnchorFrac = double.NaN;
		v.DragTextNaturalSize = Size.Empty;
		// Line endings are normalized to \n so the layout row count and the FormattedText line
		// breaks agree.
		string text = (v.TextStr ?? "").Replace("\r\n", "\n").Replace('\r', '\n');
		if (text.Trim().Length == 0)
		{
			return false;
		}
		if (PdfTextClipboard.IsGarbled(text))
		{
			return false;
		}
		Rect bounds = v.BoundsRect;
		if (bounds.IsEmpty || bounds.Width < 0.5 || bounds.Height < 0.5)
		{
			return false;
		}
		// This family is the default when the object has no font or the font name can't be
		// resolved.
		string family = "宋体";
		bool bold = false;
		bool italic = false;
		IntPtr font = PdfNativeApi.FPDFTextObj_GetFont(v.PdfHandle);
		if (font != IntPtr.Zero)
		{
			PdfTextClipboard.ResolveFamily(PdfNativeApi.FPDFFont_GetBaseFontName(font), out family, out bold, out italic);
		}
		// The font size is solved so the text layout matches the bounds height. It falls back to
		// the stored canvas font size, then to the bounds height with a 6-unit floor.
		double fontSize = PdfTextClipboard.ComputeScaleForHeight(text, family, bold, italic, bounds.Height);
		if (double.IsNaN(fontSize) || fontSize <= 0.0)
		{
			fontSize = v.CanvasFontSz;
		}
		if (double.IsNaN(fontSize) || fontSize <= 0.0)
		{
			fontSize = Math.Max(6.0, bounds.Height);
		}
		Color color = v.OrigStrokeColor;
		// A fully transparent stroke color would make the preview invisible, so black is used
		// instead.
		if (color.A == 0)
		{
			color = Colors.Black;
		}
		SolidColorBrush fill = new SolidColorBrush(color);
		fill.Freeze();
		double pixelsPerDip = 1.0;
		try
		{
			pixelsPerDip = Math.Max(0.1, VisualTreeHelper.GetDpi(this).PixelsPerDip);
		}
		catch
		{
		}
		Typeface typeface = new Typeface(new FontFamily(family), italic ? FontStyles.Italic : FontStyles.Normal, bold ? FontWeights.Bold : FontWeights.Normal, FontStretches.Normal);
		FormattedText formatted = new FormattedText(text, CultureInfo.CurrentCulture, FlowDirection.LeftToRight, typeface, fontSize, fill, pixelsPerDip);
		// The geometry is built at the origin so its Bounds give the ink box relative to the
		// layout box. The code later compares this ink box against the formatted size.
		Geometry geometry = formatted.BuildGeometry(new Point(0.0, 0.0));
		if (geometry == null)
		{
			return false;
		}
		Rect ink = geometry.Bounds;
		if (!(ink.Width > 0.0) || !(ink.Height > 0.0) || double.IsNaN(ink.Width) || double.IsNaN(ink.Height))
		{
			return false;
		}
		if (!(formatted.Width > 0.5) || !(formatted.Height > 0.5))
		{
			return false;
		}
		int rows = CountLayoutRows(text);
		double lineHeightPerEm = 1.0;
		double ascentFrac = double.NaN;
		try
		{
			GlyphTypeface glyphTypeface;
			// Height is the line height per em and Baseline is the ascent per em. Both stay at
			// their defaults, 1 and NaN, if the glyph typeface cannot be read.
			if (typeface.TryGetGlyphTypeface(out glyphTypeface) && glyphTypeface != null && glyphTypeface.Height > 0.05)
			{
				lineHeightPerEm = glyphTypeface.Height;
				if (glyphTypeface.Baseline > 0.05)
				{
					ascentFrac = glyphTypeface.Baseline / glyphTypeface.Height;
				}
			}
		}
		catch
		{
		}
		double boxHeight = formatted.Height;
		double boxTop = 0.0;
		double expectedHeight = fontSize * lineHeightPerEm * rows;
		// WPF's reported height is trusted only within 0.98–1.6 times the expected rows × line
		// height. For example, size 12, line height 1.2 and one row expect 14.4. A reported 16
		// passes and leaves boxTop = (16 − 14.4) / 2 = 0.8.
		bool heightTrusted = expectedHeight > 0.5 && formatted.Height >= expectedHeight * 0.98 && formatted.Height <= expectedHeight * 1.6;
		if (heightTrusted)
		{
			boxHeight = expectedHeight;
			boxTop = (formatted.Height - expectedHeight) / 2.0;
		}
		v.DragTextOrigin = new Point(bounds.Left, bounds.Top);
		v.DragTextBoxTop = boxTop;
		v.DragTextNaturalSize = new Size(formatted.Width, boxHeight);
		double anchorFrac = double.NaN;
		if (heightTrusted && ascentFrac > 0.05 && ascentFrac < 1.5 && boxHeight > 0.5)
		{
			// This is the baseline as a fraction of the box height. For example, ascent 0.75 of
			// the line height 1.2 at size 12 in a 14.4 box gives 0.75. It is only set for a trusted
			// box.
			anchorFrac = ascentFrac * fontSize * lineHeightPerEm / boxHeight;
		}
		string looseNote;
		double baselineFrac;
		double canvasPerUser;
		// The loose factor and the PDFium-side baseline fraction come from the object's matrix and
		// stored font size. canvasPerUser is also needed below to convert the stroke width.
		v.DragTextLoose = this.ComputeTextLooseFactor(v.PdfHandle, bounds, rows, lineHeightPerEm, out looseNote, out baselineFrac, out canvasPerUser);
		PdfElementVisual.TxtPrevLoose = v.DragTextLoose;
		PdfElementVisual.TxtPrevLooseNote = looseNote;
		// Baseline anchoring is only recorded when both the PDFium baseline and the WPF anchor are
		// known. Otherwise the reason is written to the diagnostic note instead.
		if (!double.IsNaN(baselineFrac) && !double.IsNaN(anchorFrac))
		{
			v.DragTextBaseFrac = baselineFrac;
			v.DragTextAnchorFrac = anchorFrac;
			PdfElementVisual.TxtPrevBaseFrac = baselineFrac;
			PdfElementVisual.TxtPrevAnchorFrac = anchorFrac;
			PdfElementVisual.TxtPrevAnchorNote = string.Format("上{0:F4} / 参考盒{1:F4}（asc{2:F4}÷rows{3}）", baselineFrac, anchorFrac, ascentFrac, rows);
		}
		else
		{
			PdfElementVisual.TxtPrevBaseFrac = baselineFrac;
			PdfElementVisual.TxtPrevAnchorFrac = anchorFrac;
			PdfElementVisual.TxtPrevAnchorNote = "基线锚点不可信：" + (double.IsNaN(baselineFrac) ? "pdfium 侧取不到/轴向不对" : "WPF 侧取不到 as+d 盒或基线");
		}
		v.DragTextGeometry = null;
		v.DragTextStrokePen = null;
		v.DragTextStrokeOnly = false;
		v.DragTextFillBrush = fill;
		int renderMode = PdfNativeApi.FPDFTextObj_GetTextRenderMode(v.PdfHandle);
		string strokeNote = "无描边";
		float strokeWidth = 0f;
		// PDF text render modes 1 (stroke) and 2 (fill then stroke) draw an outline. Mode 1 alone
		// makes the preview stroke-only.
		if (renderMode == 1 || renderMode == 2)
		{
			PdfNativeApi.FPDFPageObj_GetStrokeWidth(v.PdfHandle, out strokeWidth);
			// The stroke width is in user units and is converted with the canvas-per-user ratio. A
			// NaN ratio fails the check below and leaves the text unstroked.
			double canvasStroke = Math.Max(0f, strokeWidth) * canvasPerUser;
			if (canvasStroke > 0.0001 && !double.IsNaN(canvasStroke) && !double.IsInfinity(canvasStroke))
			{
				SolidColorBrush strokeBrush = new SolidColorBrush(color);
				strokeBrush.Freeze();
				Pen pen = new Pen(strokeBrush, canvasStroke);
				pen.Freeze();
				// Unlike the measuring geometry, the stroke geometry is built at the element's
				// top-left, so it is drawn in canvas position.
				Geometry strokeGeometry = formatted.BuildGeometry(v.DragTextOrigin);
				if (strokeGeometry != null)
				{
					strokeGeometry.Freeze();
					v.DragTextGeometry = strokeGeometry;
					v.DragTextStrokePen = pen;
					v.DragTextStrokeOnly = renderMode == 1;
					strokeNote = string.Format("Tr{0} 线宽{1:F2}×{2:F3}={3:F2}", renderMode, strokeWidth, canvasPerUser, canvasStroke);
				}
			}
			else
			{
				strokeNote = string.Format("Tr{0} 但线宽换算不可信({1}×{2:F3})", renderMode, strokeWidth, canvasPerUser);
			}
		}
		double inkRatioX = double.NaN;
		double inkRatioY = double.NaN;
		if (formatted.Width > 0.5 && boxHeight > 0.5 && bounds.Width > 0.5 && bounds.Height > 0.5 && ink.Width > 0.5 && ink.Height > 0.5)
		{
			inkRatioX = ink.Width / formatted.Width;
			inkRatioY = ink.Height / boxHeight;
			// Per-axis factors undo WPF's ink-to-box ratio, but only when it lies within about 2/3
			// to 1.43. For example, ink width 90 in a 100-wide layout gives 0.9, so looseX =
			// 1.111. Outside that band the axis uses the single loose factor.
			v.DragTextLooseX = (inkRatioX > 0.667 && inkRatioX < 1.4286) ? (1.0 / inkRatioX) : double.NaN;
			v.DragTextLooseY = (inkRatioY > 0.667 && inkRatioY < 1.4286) ? (1.0 / inkRatioY) : double.NaN;
			double looseX = double.IsNaN(v.DragTextLooseX) ? v.DragTextLoose : v.DragTextLooseX;
			double looseY = double.IsNaN(v.DragTextLooseY) ? v.DragTextLoose : v.DragTextLooseY;
			double previewScaleX = bounds.Width * looseX / formatted.Width;
			double previewScaleY = bounds.Height * looseY / boxHeight;
			// inkErrX/Y predict the preview ink size as a fraction of the bounds after scaling.
			// They are stored only for the diagnostic note.
			double inkErrX = previewScaleX * ink.Width / bounds.Width;
			double inkErrY = previewScaleY * ink.Height / bounds.Height;
			PdfElementVisual.TxtPrevInkErrX = inkErrX;
			PdfElementVisual.TxtPrevInkErrY = inkErrY;
			PdfElementVisual.TxtPrevWpfInkX = inkRatioX;
			PdfElementVisual.TxtPrevWpfInkY = inkRatioY;
			PdfElementVisual.TxtPrevLooseX = v.DragTextLooseX;
			PdfElementVisual.TxtPrevLooseY = v.DragTextLooseY;
			PdfElementVisual.TxtPrevInkNote = string.Format("预览墨迹÷静态框 横{0:F4} 纵{1:F4}｜逐轴系数 横{2:F4} 纵{3:F4}", inkErrX, inkErrY, looseX, looseY) + string.Format("（R12 统一 {0:F4}）｜WPF墨迹÷排版盒 横{1:F4} 纵{2:F4}｜描边 {3}", v.DragTextLoose, inkRatioX, inkRatioY, strokeNote);
		}
		else
		{
			PdfElementVisual.TxtPrevInkErrX = double.NaN;
			PdfElementVisual.TxtPrevInkErrY = double.NaN;
			PdfElementVisual.TxtPrevLooseX = double.NaN;
			PdfElementVisual.TxtPrevLooseY = double.NaN;
			PdfElementVisual.TxtPrevInkNote = "预览墨迹口径取不到（墨迹盒或排版盒退化）｜描边 " + strokeNote;
		}
		float userL;
		float userB;
		float userR;
		float userT;
		float inkL;
		float inkB;
		float inkR;
		float inkT;
		string measureNote;
		if (inkRatioX > 0.05 && inkRatioY > 0.05 && !bounds.IsEmpty && this.TryMeasureRenderedInkRect(v, out userL, out userB, out userR, out userT, out inkL, out inkB, out inkR, out inkT, out measureNote))
		{
			// The measured ink includes half the stroke width outside the glyph outlines. Each
			// edge is pulled in by half the width so the result compares with WPF's fill-only ink
			// box.
			if (v.DragTextStrokePen != null && strokeWidth > 0f)
			{
				float halfStroke = strokeWidth * 0.5f;
				inkL += halfStroke;
				inkR -= halfStroke;
				inkB += halfStroke;
				inkT -= halfStroke;
				measureNote += string.Format("，含描边每边退{0:F2}", halfStroke);
			}
			var (pageW, pageH) = this._pdfManager.GetPageSizePt(this._currentPage);
			var (pageScaleX, pageScaleY) = this._pdfManager.GetPageScale(this._currentPage);
			int rotation = 0;
			try
			{
				rotation = this._pdfManager.GetPageRotation(this._currentPage);
			}
			catch
			{
			}
			Rect userRect = PdfElementManager.MapBoundsUserToCanvas(rotation, userL, userB, userR, userT, pageW, pageH, pageScaleX, pageScaleY);
			Rect inkRect = PdfElementManager.MapBoundsUserToCanvas(rotation, inkL, inkB, inkR, inkT, pageW, pageH, pageScaleX, pageScaleY);
			if (userRect.Width > 0.5 && userRect.Height > 0.5 && inkRect.Width > 0.02 && inkRect.Height > 0.02)
			{
				// Measured offsets and sizes are fractions of the object's bounds on the canvas.
				// The wpf values place WPF's ink within its layout box, with the centered boxTop
				// removed.
				double measuredOffX = (inkRect.X - userRect.X) / userRect.Width;
				double measuredFracW = inkRect.Width / userRect.Width;
				double measuredOffY = (inkRect.Y - userRect.Y) / userRect.Height;
				double measuredFracH = inkRect.Height / userRect.Height;
				double wpfOffX = ink.Left / formatted.Width;
				double wpfOffY = (ink.Top - boxTop) / boxHeight;
				// The target box is sized so that WPF ink scaled to it matches the measured ink.
				// For example, measured width 0.95 over ink ratio 0.9 gives 1.0556. With measured
				// offset 0.02 and WPF offset 0.03, the X offset is 0.02 − 0.03 × 1.0556 ≈ −0.0117.
				double targetW = measuredFracW / inkRatioX;
				double targetH = measuredFracH / inkRatioY;
				double targetX = measuredOffX - wpfOffX * targetW;
				double targetY = measuredOffY - wpfOffY * targetH;
				// Targets outside 0.2–4 in size or ±2 in offset are rejected. The preview then
				// keeps the loose-factor scaling.
				bool plausible = targetW > 0.2 && targetW < 4.0 && targetH > 0.2 && targetH < 4.0 && targetX > -2.0 && targetX < 2.0 && targetY > -2.0 && targetY < 2.0 && !double.IsNaN(targetX) && !double.IsNaN(targetY) && !double.IsInfinity(targetX) && !double.IsInfinity(targetY);
				if (plausible)
				{
					v.DragTextTargetFrac = new Rect(targetX, targetY, targetW, targetH);
					PdfElementVisual.TxtPrevInkNote = PdfElementVisual.TxtPrevInkNote + string.Format("\n实测墨迹÷包围框 横{0:F4} 纵{1:F4}（{2}）｜目标盒÷包围框 横{3:F4} 纵{4:F4}", measuredFracW, measuredFracH, measureNote, targetW, targetH) + "｜预览墨迹÷实测 恒 1.0000";
				}
				else
				{
					PdfElementVisual.TxtPrevInkNote += string.Format("\n实测墨迹盒出界→沿用 R13：横{0:F4} 纵{1:F4} 偏{2:F3}/{3:F3}（{4}）", targetW, targetH, targetX, targetY, measureNote);
				}
			}
			else
			{
				PdfElementVisual.TxtPrevInkNote = PdfElementVisual.TxtPrevInkNote + "\n实测墨迹盒退化→沿用 R13（" + measureNote + "）";
			}
		}
		else if (inkRatioX > 0.05 && inkRatioY > 0.05)
		{
			PdfElementVisual.TxtPrevInkNote += "\n实测墨迹盒未取到→沿用 R13";
		}
		PdfElementVisual.TxtPrevStroked = v.DragTextStrokePen != null;
		// DragText is set last, only after all the placement fields are filled. The bitmap fields
		// are cleared so the vector preview is the only one shown.
		v.DragText = formatted;
		v.DragPreviewImage = null;
		v.DragPreviewRect = Rect.Empty;
		v.DragPreviewIsBgSample = false;
		return true;
	}

	/// <summary>
	/// Renders the text object alone and scans its alpha channel for the painted pixels. It returns
	/// those pixels' extent in user space, plus the object's own bounds.
	/// </summary>
	private bool TryMeasureRenderedInkRect(PdfElementVisual v, out float ul, out float ub, out float ur, out float ut, out float il, out float ib, out float ir, out float it, out string note)
	{
		ul = ub = ur = ut = il = ib = ir = it = 0f;
		note = "";
		if (v == null || v.PdfHandle == IntPtr.Zero || this._pdfManager == null || !this._pdfManager.IsLoaded)
		{
			note = "无对象句柄/文档";
			return false;
		}
		IntPtr pageHandle = IntPtr.Zero;
		try
		{
			pageHandle = this._pdfManager.GetPageHandle(this._currentPage);
		}
		catch
		{
		}
		if (pageHandle == IntPtr.Zero)
		{
			note = "页句柄取不到";
			return false;
		}
		if (!PdfNativeApi.FPDFPageObj_GetBounds(v.PdfHandle, out ul, out ub, out ur, out ut))
		{
			note = "GetBounds 不可用";
			return false;
		}
		double userWidth = ur - ul;
		double userHeight = ut - ub;
		if (userWidth < 1.0 || userHeight < 1.0)
		{
			note = "包围盒退化";
			return false;
		}
		// The scale makes the longer side about 768 px, clamped to 0.5–24. A 40 pt side gives
		// 19.2, while a 10 pt side would give 76.8 and is capped at 24.
		float renderScale = (float)(768.0 / Math.Max(userWidth, userHeight));
		if (renderScale > 24f)
		{
			renderScale = 24f;
		}
		if (renderScale < 0.5f)
		{
			renderScale = 0.5f;
		}
		IntPtr bitmap = IntPtr.Zero;
		try
		{
			bitmap = PdfNativeApi.FPDFTextObj_GetRenderedBitmap(this._pdfManager.DocHandle, pageHandle, v.PdfHandle, renderScale);
			if (bitmap == IntPtr.Zero)
			{
				note = "单对象渲染不可用";
				return false;
			}
			// Format 4 is PDFium's BGRA layout, where every pixel is 4 bytes with alpha at offset
			// 3. The scan below depends on that layout.
			if (PdfNativeApi.FPDFBitmap_GetFormat(bitmap) != 4)
			{
				note = "位图格式非 BGRA";
				return false;
			}
			int pxWidth = PdfNativeApi.FPDFBitmap_GetWidth(bitmap);
			int pxHeight = PdfNativeApi.FPDFBitmap_GetHeight(bitmap);
			int stride = PdfNativeApi.FPDFBitmap_GetStride(bitmap);
			IntPtr buffer = PdfNativeApi.FPDFBitmap_GetBuffer(bitmap);
			// The stride check guarantees each copied row holds at least width × 4 bytes, so alpha
			// indices stay in range.
			if (pxWidth < 2 || pxHeight < 2 || stride < pxWidth * 4 || buffer == IntPtr.Zero)
			{
				note = string.Format("位图退化 {0}x{1} stride={2}", pxWidth, pxHeight, stride);
				return false;
			}
			byte[] row = new byte[stride];
			int minX = int.MaxValue;
			int maxX = -1;
			int minY = int.MaxValue;
			int maxY = -1;
			for (int y = 0; y < pxHeight; y++)
			{
				Marshal.Copy(IntPtr.Add(buffer, y * stride), row, 0, stride);
				int first = -1;
				int last = -1;
				// alpha steps through byte 3 of each 4-byte pixel. Any nonzero alpha counts as
				// ink, so the first and last hits give the row's horizontal span.
				for (int x = 0, alpha = 3; x < pxWidth; x++, alpha += 4)
				{
					if (row[alpha] != 0)
					{
						if (first < 0)
						{
							first = x;
						}
						last = x;
					}
				}
				if (first >= 0)
				{
					if (first < minX)
					{
						minX = first;
					}
					if (last > maxX)
					{
						maxX = last;
					}
					if (y < minY)
					{
						minY = y;
					}
					if (y > maxY)
					{
						maxY = y;
					}
				}
			}
			// The min/max sentinels are unchanged only when no pixel had alpha, which means there
			// is nothing to measure.
			if (maxX < minX || maxY < minY)
			{
				note = string.Format("零墨迹 {0}x{1}", pxWidth, pxHeight);
				return false;
			}
			// The bitmap is assumed to span the object's bounds, so pixel edges map linearly into
			// user units. maxX + 1 gives the right edge of the last inked pixel. Y is flipped
			// because bitmap row 0 is the top of the box.
			double userPerPxX = userWidth / pxWidth;
			double userPerPxY = userHeight / pxHeight;
			il = (float)(ul + minX * userPerPxX);
			ir = (float)(ul + (maxX + 1) * userPerPxX);
			it = (float)(ut - minY * userPerPxY);
			ib = (float)(ut - (maxY + 1) * userPerPxY);
			note = string.Format("{0}x{1}px s{2:F2} 墨迹{3:F2}x{4:F2}", pxWidth, pxHeight, renderScale, ir - il, it - ib);
			// Ink covering more than 99.5% of both sides suggests an opaque background rather than
			// glyphs. This is only noted; the result is still returned.
			if (ir - il > (ur - ul) * 0.995 && it - ib > (ut - ub) * 0.995)
			{
				note += " 墨迹≈整框(alpha可能不透明)";
			}
			return true;
		}
		catch (Exception ex)
		{
			note = "异常 " + ex.GetType().Name;
			return false;
		}
		finally
		{
			// The native bitmap is destroyed on every path, including the early format and size
			// returns inside the try.
			if (bitmap != IntPtr.Zero)
			{
				try
				{
					PdfNativeApi.FPDFBitmap_Destroy(bitmap);
				}
				catch
				{
				}
			}
		}
	}

	/// <summary>
	/// Returns the ratio of the text's em-based extent to its bounds extent along the axis where
	/// lines stack. It returns 1.0 whenever an input is missing or untrustworthy. canvasPerUser is
	/// set once the bounds are valid, so callers get it even when the factor stays 1.0.
	/// </summary>
	private double ComputeTextLooseFactor(IntPtr obj, Rect canvasBox, int rows, double adPerEm, out string note, out double baselineFrac, out double canvasPerUser)
	{
		note = "";
		baselineFrac = double.NaN;
		canvasPerUser = double.NaN;
		if (obj == IntPtr.Zero)
		{
			note = "无对象句柄";
			return 1.0;
		}
		if (rows < 1)
		{
			rows = 1;
		}
		// adPerEm is the ascent+descent per em. Values outside 0.2–3 are replaced by 1.
		if (!(adPerEm > 0.2) || !(adPerEm < 3.0))
		{
			adPerEm = 1.0;
		}
		float left;
		float bottom;
		float right;
		float top;
		if (!PdfNativeApi.FPDFPageObj_GetBounds(obj, out left, out bottom, out right, out top))
		{
			note = "FPDFPageObj_GetBounds 不可用";
			return 1.0;
		}
		int rotation = 0;
		try
		{
			rotation = (this._pdfManager != null) ? this._pdfManager.GetPageRotation(this._currentPage) : 0;
		}
		catch
		{
		}
		// An odd number of quarter turns puts the text sideways on the canvas. Width then measures
		// the line-stacking direction, and matrix.a carries that axis's scale.
		bool sideways = rotation % 2 != 0;
		double userExtent = sideways ? ((double)right - (double)left) : ((double)top - (double)bottom);
		if (!(userExtent > 0.5) || double.IsNaN(userExtent) || double.IsInfinity(userExtent))
		{
			note = "包围盒在该轴上退化";
			return 1.0;
		}
		double canvasExtent = sideways ? Math.Abs(canvasBox.Width) : Math.Abs(canvasBox.Height);
		canvasPerUser = canvasExtent / userExtent;
		PdfNativeApi.PdfMatrix matrix;
		if (!PdfNativeApi.FPDFPageObj_GetMatrix(obj, out matrix))
		{
			note = "FPDFPageObj_GetMatrix 不可用";
			return 1.0;
		}
		double alongScale = sideways ? Math.Abs(matrix.a) : Math.Abs(matrix.d);
		double acrossScale = sideways ? Math.Abs(matrix.d) : Math.Abs(matrix.a);
		double skew = Math.Max(Math.Abs(matrix.b), Math.Abs(matrix.c));
		if (!(alongScale > 0.0001) || !(acrossScale > 0.0001))
		{
			note = string.Format("矩阵退化 a={0:F4} d={1:F4}", matrix.a, matrix.d);
			return 1.0;
		}
		// Any shear or rotation above 2% of the larger scale disables the correction, since the
		// axis-aligned math below would not hold.
		if (skew > 0.02 * Math.Max(alongScale, acrossScale))
		{
			note = string.Format("矩阵含剪切/旋转 b={0:F4} c={1:F4}，不修正", matrix.b, matrix.c);
			return 1.0;
		}
		float storedFontSize = PdfNativeApi.FPDFTextObj_GetFontSize(obj);
		if (!(storedFontSize > 0.01f))
		{
			note = "取不到存储字号";
			return 1.0;
		}
		// For example, size 12 × scale 1 × 1 row × 1.2 gives an em extent of 14.4. Over a 12-unit
		// bounds height, the ratio is 1.2, which falls within the accepted 0.8–1.6 band.
		double emExtent = storedFontSize * alongScale * rows * adPerEm;
		double ratio = emExtent / userExtent;
		string detail = string.Format("em {0:F2}/框 {1:F2} rows {2} fs {3:F2}×|m|{4:F4}×as+d{5:F4}", emExtent, userExtent, rows, storedFontSize, alongScale, adPerEm);
		if (double.IsNaN(ratio) || double.IsInfinity(ratio) || ratio < 0.8 || ratio > 1.6)
		{
			note = string.Format("倍率 {0:F4} 出可信区间[0.80,1.60]（{1}），不修正", ratio, detail);
			return 1.0;
		}
		note = detail;
		if (!sideways)
		{
			// matrix.f is the text origin's y in user space, which is the baseline. (top − f) /
			// extent is the baseline depth from the top: for top 700, f 690 and extent 14, that is
			// about 0.714. It is only kept strictly between 0.05 and 0.98.
			double frac = ((double)top - (double)matrix.f) / userExtent;
			if (!double.IsNaN(frac) && !double.IsInfinity(frac) && frac > 0.05 && frac < 0.98)
			{
				baselineFrac = frac;
			}
		}
		return ratio;
	}
}
