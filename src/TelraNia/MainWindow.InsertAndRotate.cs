/*
 * Handles the toolbar actions for placing an image, merging another PDF into the open one, and
 * rotating the current page, plus helpers for timestamped DXF backup files. Insert image loads a
 * frozen bitmap, scales and clamps it into the visible canvas, and hands it to paste mode. Import
 * rebuilds the PDF bytes page by page and shifts every page-keyed store (_pages, annotation
 * provenance, outline) past the insertion point. Rotation goes through DoRotateCore, which both
 * the command and its undo/redo entries call. RotateVisual remaps each annotation's geometry into
 * the rotated page, using the canvas size captured before the rotation.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Globalization;
using System.Windows;
using System.Windows.Input;
using System.Windows.Markup;
using PdfSharp.Pdf;
using PdfSharp.Pdf.IO;
using Editing;

namespace TelraNia
{
	public partial class MainWindow : Window, IComponentConnector, IStyleConnector
	{
		private void BtnInsertImg_Click(object sender, RoutedEventArgs e)
		{
			if (!HasOpenDocument)
			{
				return;
			}
			// The target point is taken before the dialog opens, so it reflects the view the user
			// clicked from.
			var cursorPt = GetVisibleCanvasCenter();
			var ofd = new Microsoft.Win32.OpenFileDialog
			{
				Title = Localizer.T("选择要插入的图片"),
				Filter = LocFilter("图像文件|*.jpg;*.jpeg;*.png;*.bmp;*.gif;*.tiff;*.tif|JPEG|*.jpg;*.jpeg|PNG|*.png|BMP|*.bmp|GIF|*.gif|TIFF|*.tiff;*.tif")
			};
			if (!((Microsoft.Win32.CommonDialog)ofd).ShowDialog().GetValueOrDefault())
			{
				return;
			}
			try
			{
				var bitmapImage = new System.Windows.Media.Imaging.BitmapImage();
				// With OnLoad caching, EndInit reads the whole file before the using block closes
				// the stream, so the bitmap does not depend on the file staying open.
				using (var fileStream = new FileStream(ofd.FileName, FileMode.Open, FileAccess.Read, FileShare.Read))
				{
					bitmapImage.BeginInit();
					bitmapImage.StreamSource = fileStream;
					bitmapImage.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
					bitmapImage.EndInit();
				}
				// Freezing makes the bitmap immutable, so it can be shared with the visual and its
				// re-renders.
				bitmapImage.Freeze();
				BeginInsertImageFromFile(bitmapImage, cursorPt);
			}
			catch (Exception ex)
			{
				UiMessageBox.Show(this, ("无法加载图片：" + ex.Message), ("错误"), MessageBoxButton.OK, MessageBoxImage.Hand, null, null, null, null, null);
			}
		}

		// ── 插入图片：等比缩放预览，按光标位置放置 ──
		private void BeginInsertImageFromFile(System.Windows.Media.Imaging.BitmapSource img, System.Windows.Point cursorPt)
		{
			// Returns without inserting when the canvas has not been laid out yet or the image has
			// no pixels.
			double canvasW = MainCanvas.ActualWidth, canvasH = MainCanvas.ActualHeight;
			if (canvasW <= 0 || canvasH <= 0) return;
			double imgW = img.PixelWidth, imgH = img.PixelHeight;
			if (imgW <= 0 || imgH <= 0) return;
			double maxW = canvasW * 0.95, maxH = canvasH * 0.95;
			// Shrinks only, never enlarges, to fit 95% of the canvas. For a 1000×800 canvas and a
			// 2000×1000 image the ratios are 0.475 and 0.76, so the image becomes 950×475.
			double scaleRatio = Math.Min(1.0, Math.Min(maxW / imgW, maxH / imgH));
			double scaledW = imgW * scaleRatio, scaledH = imgH * scaleRatio;
			double ptX = cursorPt.X, ptY = cursorPt.Y;
			// Clamps the centre so the whole image stays on the canvas. In the 950×475 example a
			// cursor X of 50 clamps to 475, and Y 400 stays 400, giving P1 (0,162.5) and P2
			// (950,637.5).
			if (scaledW < canvasW) ptX = Math.Max(scaledW / 2, Math.Min(canvasW - scaledW / 2, ptX));
			else ptX = canvasW / 2;
			if (scaledH < canvasH) ptY = Math.Max(scaledH / 2, Math.Min(canvasH - scaledH / 2, ptY));
			else ptY = canvasH / 2;
			var iv = new PastedImageVisual
			{
				Image = img,
				P1 = new System.Windows.Point(ptX - scaledW / 2, ptY - scaledH / 2),
				P2 = new System.Windows.Point(ptX + scaledW / 2, ptY + scaledH / 2)
			};
			iv.Render();
			// Image documents use the image-edit tool group; other documents use the PDF
			// edit/select mode. Both use a move cursor so the pasted image can be dragged.
			BeginPasteMode(new List<BaseVisual> { iv }, new System.Windows.Point(ptX, ptY));
			if (HasImageDocument)
				ActivateGroupAndSelect("ImageEdit", Cursors.SizeAll);
			else
				ActivatePdfEditAndSelectMode(Cursors.SizeAll);
		}

		private void BtnImportPdf_Click(object sender, RoutedEventArgs e)
		{
			// Any pending paste is cancelled first, because the page layout is about to be
			// rebuilt.
			if (_pasteMode) CancelPaste();

			if (_openedPdfBytes == null)
			{
				UiMessageBox.Show(this, "当前未打开PDF文件，无法导入合并。", ("提示"), MessageBoxButton.OK, MessageBoxImage.Exclamation, null, null, null, null, null);
				return;
			}
			var ofd = new Microsoft.Win32.OpenFileDialog
			{
				Filter = LocFilter(@"PDF 文档|*.pdf")
			};
			if (!((Microsoft.Win32.CommonDialog)ofd).ShowDialog().GetValueOrDefault())
			{
				return;
			}
			var posResult = UiMessageBox.Show(this, "选择相对当前页面的插入位置", "插入位置", MessageBoxButton.YesNoCancel, MessageBoxImage.Question, "前面", "后面", null);
			if (posResult == MessageBoxResult.Cancel) return;
			bool insertBefore = posResult == MessageBoxResult.Yes;

			// For example, with the current page at index 2, choosing "after" gives insertIndex 3,
			// and choosing "before" gives 2.
			int insertIndex = insertBefore ? _currentPage : _currentPage + 1;

			try
			{
				GetPdfBaseBytes();
				EnsureOutlineLoaded();
				var importBytes = File.ReadAllBytes(ofd.FileName);
				// Both sources are opened in Import mode, so their pages can be copied into a new
				// document that becomes the new _openedPdfBytes.
				using (var doc1 = OpenPdfSharpDoc(_openedPdfBytes, PdfDocumentOpenMode.Import))
				using (var doc2 = OpenPdfSharpDoc(importBytes, PdfDocumentOpenMode.Import))
				using (var merged = new PdfDocument())
				{
					int doc2PageCount = doc2.PageCount;
					// 插入点左侧页
					for (var i = 0; i < insertIndex && i < doc1.PageCount; i++)
					{
						merged.AddPage(doc1.Pages[i]);
					}
					// 导入页
					for (var i = 0; i < doc2PageCount; i++)
					{
						merged.AddPage(doc2.Pages[i]);
					}
					// 插入点右侧页
					for (var i = insertIndex; i < doc1.PageCount; i++)
					{
						merged.AddPage(doc1.Pages[i]);
					}
					using (var ms = new MemoryStream())
					{
						merged.Save(ms, false);
						_openedPdfBytes = ms.ToArray();
					}
					// The current selection is cleared and the current page's annotations are
					// saved into _pages before re-keying, so unsaved edits move along with their
					// page.
					ClearSel(false);
					SavePageData();
					var newPages = new Dictionary<int, List<BaseVisual>>();
					// Annotation lists at or after insertIndex shift by the imported page count.
					// With insertIndex 3 and a 5-page import, page 3's annotations move to page 8.
					foreach (var kvp in _pages)
					{
						var oldPageIdx = kvp.Key;
						if (oldPageIdx >= insertIndex)
						{
							newPages[oldPageIdx + doc2PageCount] = kvp.Value;
						}
						else
						{
							newPages[oldPageIdx] = kvp.Value;
						}
					}
					_pages.Clear();
					foreach (var kvp in newPages)
						_pages[kvp.Key] = kvp.Value;
					RemapAnnotationProvenancePage(old => old >= insertIndex ? (int?)(old + doc2PageCount) : (int?)old);
					// The outline and provenance use the same shift as _pages so all three stay
					// aligned. The total page count is passed for the outline.
					RemapOutlinePages(idx => idx >= insertIndex ? (int?)(idx + doc2PageCount) : (int?)idx, doc1.PageCount + doc2PageCount);
					InitPdfElementManager(true);
					// 导入后画布必须重建，否则会残留旧页的批注
					var newCurrent = insertBefore ? _currentPage + doc2PageCount : _currentPage;
					ReloadPagePreservingCanvas(newCurrent);
					// The undo history is cleared because its entries refer to the old page
					// numbering.
					_undoCoord.Clear();
					MarkDirty();
					UpdateFileUI(true);
					UpdateButtonStates();
					UiMessageBox.ShowSuppressible(this, string.Format("成功导入 {0} 页！", doc2PageCount), ("导入完成"), "import_pages_done", MessageBoxButton.OK, MessageBoxImage.Asterisk, MessageBoxResult.OK, null);
				}
			}
			catch (Exception ex)
			{
				UiMessageBox.Show(this, ("导入失败：" + ex.Message), ("错误"), MessageBoxButton.OK, MessageBoxImage.Hand, null, null, null, null, null);
			}
		}

		private void BtnRotateCW_Click(object sender, RoutedEventArgs e) => DoRotate(clockwise: true);

		private void BtnRotateCCW_Click(object sender, RoutedEventArgs e) => DoRotate(clockwise: false);

		private void DoRotate(bool clockwise)
		{
			if (!HasOpenDocument) return;
			// DoRotateCore reports errors through this flag rather than a return value, so it is
			// reset before each attempt.
			_rotateCoreFailed = false;
			DoRotateCore(clockwise);
			if (_rotateCoreFailed) return;
			_undoCoord.PurgeHandleDependent();
			// Undo rotates the other way and redo repeats the rotation. Both call DoRotateCore
			// directly, so replaying them records nothing new.
			Record(new AnnotationActionCommand(() => DoRotateCore(!clockwise), () => DoRotateCore(clockwise)));
			MarkDirty();
			UpdateButtonStates();
		}

		private void DoRotateCore(bool clockwise)
		{
			// Every path below needs the current page's visuals saved into _pages and no live
			// selection or paste, so these steps come first.
			if (_pasteMode) CancelPaste();
			ClearSel(false);
			SavePageData();
			if (_openedPdfBytes != null)
			{
				try
				{
					GetPdfBaseBytes();
				}
				catch (Exception ex)
				{
					UiMessageBox.Show(this, "旋转失败：" + ex.Message, ("错误"), MessageBoxButton.OK, MessageBoxImage.Hand, null, null, null, null, null);
					_rotateCoreFailed = true;
					return;
				}
			}
			// w and h are the pre-rotation canvas size, which RotateVisual needs to translate
			// points into the rotated frame.
			TryGetValidCanvasSize(out var w, out var h);
			var list = _pages.TryGetValue(_currentPage, out var list3) ? list3 : new List<BaseVisual>();
			// PDF模式：重写PDF旋转，然后重新渲染背景
			if (_openedPdfBytes != null)
			{
				try
				{
					using (var doc = OpenPdfSharpDoc(_openedPdfBytes, PdfDocumentOpenMode.Modify))
					{
						var pg = doc.Pages[_currentPage];
						// Counter-clockwise is expressed as +270 so the modulo result stays in
						// 0–359. For example, Rotate 0 turned counter-clockwise becomes 270, not
						// -90.
						int angle = clockwise ? 90 : 270;
						pg.Rotate = (pg.Rotate + angle) % 360;
						using (var ms = new MemoryStream())
						{
							doc.Save(ms, false);
							_openedPdfBytes = ms.ToArray();
						}
					}
				}
				catch(Exception ex)
				{
					UiMessageBox.Show(this, "旋转失败：" + ex.Message, ("错误"), MessageBoxButton.OK, MessageBoxImage.Hand, null, null, null, null, null);
					_rotateCoreFailed = true;
					return;
				}
				// 刷新批注坐标（页面维度 swap，但 _pages key 不变，直接改当前页批注）
				try
				{
					// Annotations are remapped before the page is reloaded, so the reload shows
					// them in the new orientation.
					foreach (var v in list)
							RotateVisual(v, w, h, clockwise);
						InitPdfElementManager(true);
					var cur = _currentPage;
					ReloadPagePreservingCanvas(cur);
				}
				catch(Exception ex)
				{
					UiMessageBox.Show(this, "旋转失败：" + ex.Message, ("错误"), MessageBoxButton.OK, MessageBoxImage.Hand, null, null, null, null, null);
					_rotateCoreFailed = true;
				}
				return;
			}
			// Non-PDF path: the annotations are remapped here, then the background image or the
			// DXF canvas size is adjusted below.
			foreach (var v in list)
				RotateVisual(v, w, h, clockwise);
			double newW, newH;
			if (BgImage.Source is System.Windows.Media.Imaging.BitmapSource bmp)
			{
				// 图片旋转：重新加载旋转后的图像
				int angle = clockwise ? 90 : 270;
				// 使用 TransformedBitmap 做整数角度旋转
				var tb = new System.Windows.Media.Imaging.TransformedBitmap(bmp, new System.Windows.Media.RotateTransform(angle));
				// 重新获取源
				using (var ms = new MemoryStream())
				{
					var enc = new System.Windows.Media.Imaging.PngBitmapEncoder();
					enc.Frames.Add(System.Windows.Media.Imaging.BitmapFrame.Create(tb));
					enc.Save(ms);
					ms.Position = 0;
					var newBmp = new System.Windows.Media.Imaging.BitmapImage();
					newBmp.BeginInit();
					newBmp.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
					newBmp.StreamSource = ms;
					newBmp.EndInit();
					newBmp.Freeze();
					SetBg(newBmp);
					// The canvas is rebuilt from the remapped list so the visuals are redrawn over
					// the new background.
					MainCanvas.Clear();
					foreach (var v in list)
						MainCanvas.AddVisual(v);
					return;
				}
			}
			if (IsDxfDocument)
			{
				// DXF模式批注已在上面处理，这里只需更新画布尺寸
				newW = CanvasBorder.Height;
				// Width and height swap; Math.Max keeps each side at least 1.
				newH = CanvasBorder.Width;
				CanvasBorder.Width = Math.Max(1, newW);
				CanvasBorder.Height = Math.Max(1, newH);
			}
		}

		private void RotateVisual(BaseVisual v, double oldW, double oldH, bool clockwise)
		{
			// Maps a page point into the rotated page. For a 600×800 page (oldW 600, oldH 800),
			// the point (100,50) becomes (750,100) clockwise and (50,500) counter-clockwise.
			System.Windows.Point RotatePointCw(System.Windows.Point p)
				=> clockwise
					? new System.Windows.Point(oldH - p.Y, p.X)
					: new System.Windows.Point(p.Y, oldW - p.X);
			// Applies the same rotation without the translation, for offsets relative to another
			// point, such as TipOffset.
			System.Windows.Point RotatePointCcw(System.Windows.Point p)
				=> clockwise
					? new System.Windows.Point(-p.Y, p.X)
					: new System.Windows.Point(p.Y, -p.X);
			// SmartAnnotationVisual
			if (v is SmartAnnotationVisual sa)
			{
				sa.Center = RotatePointCw(sa.Center);
				sa.TipOffset = RotatePointCcw(sa.TipOffset);
				if (sa.LeaderBends != null)
					for (int bi = 0; bi < sa.LeaderBends.Count; bi++)
						sa.LeaderBends[bi] = RotatePointCw(sa.LeaderBends[bi]);
				// 文字方向随页面旋转
				sa.TextDirection += clockwise ? -90 : 90;
			}
			// DimensionVisual
			else if (v is DimensionVisual dv)
			{
				dv.P1 = RotatePointCw(dv.P1);
				dv.P2 = RotatePointCw(dv.P2);
				dv.HeightPt = RotatePointCw(dv.HeightPt);
				// The dimension's mode is recomputed from the moved height point, since that
				// point's position relative to P1 and P2 has changed.
				dv.SetModeFromPoint(dv.HeightPt);
			}
			// AngleDimensionVisual
			else if (v is AngleDimensionVisual av)
			{
				av.RayStart = RotatePointCw(av.RayStart);
				av.Vertex = RotatePointCw(av.Vertex);
				av.RayEnd = RotatePointCw(av.RayEnd);
				av.ArcPoint = RotatePointCw(av.ArcPoint);
			}
			// AreaDimensionVisual
			else if (v is AreaDimensionVisual av2)
			{
				for (int i = 0; i < av2.Pts.Count; i++)
					av2.Pts[i] = RotatePointCw(av2.Pts[i]);
				if (av2.LabelPlaced) av2.LabelPos = RotatePointCw(av2.LabelPos);
			}
			// MarkVisualBase
			else if (v is MarkVisualBase mv)
			{
				mv.Center = RotatePointCw(mv.Center);
				mv.RotationDeg += clockwise ? -90 : 90;
				mv.Render();
			}
			// WatermarkVisual
			else if (v is WatermarkVisual wv)
			{
				// Watermarks handle their own page rotation rather than having points remapped
				// here.
				wv.RotatePage(clockwise);
			}
			// LineVisual（含弯折）
			else if (v is LineVisual lv)
			{
				lv.P1 = RotatePointCw(lv.P1);
				lv.P2 = RotatePointCw(lv.P2);
				if (lv.Bends != null)
					for (int bi = 0; bi < lv.Bends.Count; bi++)
						lv.Bends[bi] = RotatePointCw(lv.Bends[bi]);
			}
			// ShapeVisual
			else if (v is ShapeVisual sv)
			{
				sv.P1 = RotatePointCw(sv.P1);
				sv.P2 = RotatePointCw(sv.P2);
			}
			// HighlightVisual
			else if (v is HighlightVisual hv)
			{
				// With bands present, each rectangle is remapped and P1/P2 become the union
				// bounds, so the overall extent matches the bands.
				if (hv.Bands != null && hv.Bands.Count > 0)
				{
					// 多区段高亮：分别映射每一段矩形
					var newBands = new List<System.Windows.Rect>(hv.Bands.Count);
					foreach (var band in hv.Bands)
					{
						// Rect built from two corners normalises them, so the rotated corners form
						// a valid rectangle.
						newBands.Add(new System.Windows.Rect(RotatePointCw(band.TopLeft), RotatePointCw(band.BottomRight)));
					}
					hv.Bands = newBands;
					var bounds = hv.GetBounds();
					hv.P1 = bounds.TopLeft;
					hv.P2 = bounds.BottomRight;
				}
				else
				{
					hv.P1 = RotatePointCw(hv.P1);
					hv.P2 = RotatePointCw(hv.P2);
				}
			}
			// EraseVisual
			else if (v is EraseVisual ev)
			{
				ev.StartPoint = RotatePointCw(ev.StartPoint);
				ev.EndPoint = RotatePointCw(ev.EndPoint);
				if (ev.Poly != null)
					for (int pi = 0; pi < ev.Poly.Count; pi++)
						ev.Poly[pi] = RotatePointCw(ev.Poly[pi]);
			}
			// FreehandVisual
			else if (v is FreehandVisual fv)
			{
				for (int i = 0; i < fv.Points.Count; i++)
					fv.Points[i] = RotatePointCw(fv.Points[i]);
			}
			// PolylineVisual
			else if (v is PolylineVisual plv)
			{
				if (!string.IsNullOrEmpty(plv.PathData))
				{
					// 路径模式：旋转所有子路径
					var loops = plv.GetPathLoops();
					foreach (var loop in loops)
						for (int i = 0; i < loop.Count; i++)
							loop[i] = RotatePointCw(loop[i]);
					plv.SetPathLoops(loops, plv.PathEvenOdd);
				}
				else
				{
					// 普通折线模式
					for (int i = 0; i < plv.Points.Count; i++)
						plv.Points[i] = RotatePointCw(plv.Points[i]);
				}
			}
			// PolylineMeasureVisual
			else if (v is PolylineMeasureVisual pmv)
			{
				for (int i = 0; i < pmv.Pts.Count; i++)
					pmv.Pts[i] = RotatePointCw(pmv.Pts[i]);
				if (pmv.LabelPlaced) pmv.LabelPos = RotatePointCw(pmv.LabelPos);
			}
			// RegularPolygonVisual
			else if (v is RegularPolygonVisual rpv)
			{
				rpv.Center = RotatePointCw(rpv.Center);
				rpv.RotationDeg += clockwise ? 90 : -90;
			}
			// PastedImageVisual
			else if (v is PastedImageVisual piv)
			{
				piv.P1 = RotatePointCw(piv.P1);
				piv.P2 = RotatePointCw(piv.P2);
				// 确保坐标顺序正确
				var x1 = Math.Min(piv.P1.X, piv.P2.X);
				var y1 = Math.Min(piv.P1.Y, piv.P2.Y);
				var x2 = Math.Max(piv.P1.X, piv.P2.X);
				var y2 = Math.Max(piv.P1.Y, piv.P2.Y);
				piv.P1 = new System.Windows.Point(x1, y1);
				piv.P2 = new System.Windows.Point(x2, y2);
				// 对内部位图进行旋转
				if (piv.Image != null)
				{
					double angle = clockwise ? -90 : 90;
					piv.Image = RotatePastedImageBitmap(piv, angle, out _, out _, out _, out _, out _, out _);
				}
			}
			// Every visual is re-rendered after its geometry changes, including types no branch
			// matched.
			v.Render();
		}

		private static System.Windows.Media.Imaging.BitmapImage RotatePastedImageBitmap(PastedImageVisual iv, double angleDeg, out int dstW, out int dstH, out int minX, out int minY, out int cropW, out int cropH)
		{
			// 始终使用未旋转过的原始基准作为变换对象，避免累积误差和离屏位移
			if (iv.OriginalImage == null)
			{
				// On the first rotation the current image is stored as the base. Every later
				// rotation redraws from that base using the running total angle.
				iv.OriginalImage = iv.Image;
				iv.TotalRotationDeg = 0;
			}
			iv.TotalRotationDeg += angleDeg;
			
			// cos and sin give the bounding box of the rotated source. For example, a 300×200
			// source at 90° gives roughly a 200×300 target.
			double rad = Math.Abs(iv.TotalRotationDeg) * Math.PI / 180.0;
			double cos = Math.Abs(Math.Cos(rad));
			double sin = Math.Abs(Math.Sin(rad));

			int srcW = iv.OriginalImage.PixelWidth;
			int srcH = iv.OriginalImage.PixelHeight;

			dstW = (int)Math.Ceiling(srcW * cos + srcH * sin);
			dstH = (int)Math.Ceiling(srcW * sin + srcH * cos);

			var rtb = new System.Windows.Media.Imaging.RenderTargetBitmap(
				dstW, dstH, 96, 96, System.Windows.Media.PixelFormats.Pbgra32);

			var dv = new System.Windows.Media.DrawingVisual();
			using (var dc = dv.RenderOpen())
			{
				// The image is drawn centred on the target's middle, then rotated about that
				// centre. The transform uses the negated total, so a clockwise step (total -90)
				// draws a +90 rotation.
				dc.PushTransform(new System.Windows.Media.TranslateTransform(dstW / 2.0, dstH / 2.0));
				dc.PushTransform(new System.Windows.Media.RotateTransform(-iv.TotalRotationDeg));
				dc.DrawImage(iv.OriginalImage, new System.Windows.Rect(-srcW / 2.0, -srcH / 2.0, srcW, srcH));
				dc.Pop();
				dc.Pop();
			}
			rtb.Render(dv);

			// When AutoCropTransparentBitmap returns a non-null cropped bitmap, it is used in
			// place of the full render.
			AutoCropTransparentBitmap(rtb, out var cropped, out minX, out minY, out cropW, out cropH);
			
			// 转换为线程安全的 BitmapSource
			var source = cropped ?? (System.Windows.Media.Imaging.BitmapSource)rtb;
			using (var ms = new MemoryStream())
			{
				var enc = new System.Windows.Media.Imaging.PngBitmapEncoder();
				enc.Frames.Add(System.Windows.Media.Imaging.BitmapFrame.Create(source));
				enc.Save(ms);
				ms.Position = 0;
				var bmp = new System.Windows.Media.Imaging.BitmapImage();
				bmp.BeginInit();
				bmp.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
				bmp.StreamSource = ms;
				bmp.EndInit();
				bmp.Freeze();
				return bmp;
			}
		}

		private static string DxfBackupPath(string path)
		{
			// The timestamp format "yyyyMMdd-HHmmss-fff" produces exactly the 19-character shape
			// that IsDxfBackupStamp accepts.
			return path + ".bak-" + DateTime.Now.ToString("yyyyMMdd-HHmmss-fff", CultureInfo.InvariantCulture);
		}

		private static void TrimDxfBackups(string path, int keep)
		{
			try
			{
				string dir = Path.GetDirectoryName(path);
				if (string.IsNullOrEmpty(dir))
					return;
				string name = Path.GetFileName(path);
				string prefix = name + ".bak-";
				var backups = new List<string>();
				// The wildcard match is narrowed twice: a case-insensitive prefix check, then a
				// stamp-shape check, so unrelated files with a similar name are not deleted.
				foreach (string file in Directory.GetFiles(dir, prefix + "*"))
				{
					string backupName = Path.GetFileName(file);
					if (!backupName.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
						continue;
					string stamp = backupName.Substring(prefix.Length);
					if (!IsDxfBackupStamp(stamp))
						continue;
					backups.Add(file);
				}
				// Sorted newest first by last write time, so the first `keep` entries survive. A
				// keep of 0 deletes every matching backup.
				backups.Sort((left, right) => File.GetLastWriteTimeUtc(right).CompareTo(File.GetLastWriteTimeUtc(left)));
				for (int i = keep; i < backups.Count; i++)
				{
					// Each delete fails independently, and the outer catch swallows directory
					// errors, so trimming never interrupts the caller.
					try { File.Delete(backups[i]); } catch { }
				}
			}
			catch
			{
			}
		}

		private static bool IsDxfBackupStamp(string stamp)
		{
			// For example, "20240101-120000-123" is 19 characters with dashes at positions 8 and
			// 15 and digits everywhere else.
			if (stamp == null || stamp.Length != 19)
				return false;
			for (int i = 0; i < stamp.Length; i++)
			{
				if (i == 8 || i == 15)
				{
					if (stamp[i] != '-')
						return false;
				}
				else if (stamp[i] < '0' || stamp[i] > '9')
				{
					return false;
				}
			}
			return true;
		}
	}
}
