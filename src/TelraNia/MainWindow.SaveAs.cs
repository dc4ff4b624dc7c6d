/*
 * Implements the main window's "save as" and backup export: SaveAsCore suggests a file name, shows
 * a save dialog limited to the formats the open document supports, resolves overwrites itself,
 * then gathers the page range, DPI, scale and PDF security before handing off to the DXF, SVG,
 * per-page image or DoSave paths. When several PDF pages go to an image format,
 * SaveSelectedPagesAsImage renders each page and draws the page's visuals on top. A
 * size-and-write-time stamp is taken when a file is opened and compared later to tell whether it
 * has changed on disk. Other helpers count erase areas that covered only images and decide how an
 * encrypted source PDF's protection is carried into the saved file.
 */
using Licensing;
using PdfTools;
using Rendering;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace TelraNia;

public partial class MainWindow : Window, IComponentConnector, IStyleConnector
{
	/// <summary>
	/// Returns true only when something was written. makeCurrent separates "save as" from backup
	/// export; for a PDF, the PDF target keeps the document current, and any other format is
	/// treated as an export.
	/// </summary>
	private bool SaveAsCore(bool makeCurrent)
	{
		EnsureMarkdownPaginated("已切回分页视图：导出 / 另存为在分页画布上完成。");
		bool isPdf = _openedPdfBytes != null;
		string currentExt = "";
		if (!string.IsNullOrEmpty(_openedFilePath))
		{
			currentExt = Path.GetExtension(_openedFilePath).ToLowerInvariant();
			if (currentExt == ".jpeg")
			{
				currentExt = ".jpg";
			}
		}
		if (isPdf)
		{
			currentExt = ".pdf";
		}
		// keepFormat limits the dialog to the file's current format; HPGL and SVG documents always
		// get the full list.
		bool keepFormat = makeCurrent && !string.IsNullOrEmpty(currentExt) && !IsHpglDocument && !IsSvgDocument;
		string suggestedPath = "";
		if (!string.IsNullOrEmpty(_openedFilePath))
		{
			string directory = Path.GetDirectoryName(_openedFilePath) ?? "";
			string stem = Path.GetFileNameWithoutExtension(_openedFilePath);
			string ext = (keepFormat || isPdf) ? currentExt : Path.GetExtension(_openedFilePath);
			// Suggests a sibling name with "_" after the stem, for example C:\a\plan.dxf becomes
			// C:\a\plan_.dxf, so the default never points at the open file.
			suggestedPath = Path.Combine(directory, stem + "_" + ext);
		}
		string filter = HasImageDocument
			? "PNG图像|*.png|JPEG图像|*.jpg|BMP图像|*.bmp|TIFF图像|*.tif;*.tiff|PDF 文档|*.pdf"
			: "PNG图像|*.png|JPEG图像|*.jpg|BMP图像|*.bmp|TIFF图像|*.tif;*.tiff|PDF 文档|*.pdf|DXF图纸|*.dxf";
		if (IsSvgDocument)
		{
			filter += "|SVG 矢量|*.svg";
		}
		SaveFileDialog dialog = new SaveFileDialog
		{
			Filter = LocFilter(keepFormat ? SingleFilterForExt(currentExt) : filter),
			FilterIndex = keepFormat ? 1 : (IsSvgDocument ? 7 : ExtToFilterIndex(Path.GetExtension(suggestedPath).ToLowerInvariant())),
			FileName = Path.GetFileNameWithoutExtension(suggestedPath),
			InitialDirectory = string.IsNullOrEmpty(suggestedPath) ? null : Path.GetDirectoryName(suggestedPath),
			AddExtension = true,
			DefaultExt = (IsHpglDocument && !keepFormat) ? "png" : BareExt(keepFormat ? currentExt : Path.GetExtension(suggestedPath)),
			OverwritePrompt = false
		};
		string chosenExt;
		string targetPath;
		// The dialog's own overwrite prompt is off, so this loop checks for an existing target and
		// either breaks to overwrite, returns false, or shows the dialog again with a new name.
		while (true)
		{
			if (dialog.ShowDialog() != true)
			{
				return false;
			}
			chosenExt = keepFormat ? currentExt : FilterIndexToExt(dialog.FilterIndex);
			// The TIFF filter maps to ".tif", but a name the user typed with ".tiff" keeps that
			// spelling.
			if (chosenExt == ".tif" && Path.GetExtension(dialog.FileName).Equals(".tiff", StringComparison.OrdinalIgnoreCase))
			{
				chosenExt = ".tiff";
			}
			// The extension is forced to match the chosen format, so a typed "a.txt" under the PNG
			// filter becomes "a.png".
			targetPath = Path.ChangeExtension(dialog.FileName, chosenExt);
			if (!File.Exists(targetPath))
			{
				break;
			}
			string caption = makeCurrent ? "另存为" : "备份导出";
			if (chosenExt != ".dxf")
			{
				string question = "文件 " + Path.GetFileName(targetPath) + " 已存在，是否要替换它？";
				if (UiMessageBox.Show(this, question, caption, MessageBoxButton.YesNo, MessageBoxImage.Question, null, null, null, null, null) == MessageBoxResult.Yes)
				{
					break;
				}
				return false;
			}
			string existsText = Localizer.Tf("目标文件 {0} 已存在。", new object[] { Path.GetFileName(targetPath) }) + "\n\n" + Localizer.T("默认另存为新文件名，不覆盖原图；只有显式确认才会覆盖。");
			// For DXF, overwriting needs two confirmations: the "overwrite" button (No) here, then
			// No again on the warning listing what an overwrite would lose. Any other answer
			// suggests the next free name and shows the dialog again.
			if (UiMessageBox.Show(this, existsText, caption, MessageBoxButton.YesNoCancel, MessageBoxImage.Question, Localizer.T("另存新名"), Localizer.T("覆盖"), null, null, null) == MessageBoxResult.No)
			{
				string lossText = DxfOverwriteLossText(_dxfSkippedEntities);
				if (UiMessageBox.Show(this, lossText, caption, MessageBoxButton.YesNoCancel, MessageBoxImage.Warning, Localizer.T("另存新名"), Localizer.T("覆盖"), null, null, null) == MessageBoxResult.No)
				{
					break;
				}
			}
			dialog.FileName = DxfNextSaveCandidate(targetPath);
		}
		if (chosenExt == ".dxf" && HasImageDocument)
		{
			UiMessageBox.Show(this, "图像文档不能备份导出为 DXF。", "备份导出", MessageBoxButton.OK, MessageBoxImage.Warning, null, null, null, null, null);
			return false;
		}
		if (chosenExt == ".dxf")
		{
			return SaveAsDxf(targetPath);
		}
		if (chosenExt == ".svg")
		{
			return SaveAsSvgSanitized(targetPath);
		}
		// The saved file becomes the current document only for a real "save as" of a non-PDF, or
		// of a PDF to PDF, and never for a multi-frame image.
		bool becomesCurrent = makeCurrent && (_openedPdfBytes == null || chosenExt == ".pdf") && _imgFrameCount <= 1;
		int dpi = PdfDisplayDpi;
		double imageScale = 1d;
		PdfSecurityOptions previousSecurity = _pdfSecurity;
		PdfSecurityOptions exportSecurity = null;
		List<int> selectedPages = null;
		bool multiPagePdf = _openedPdfBytes != null && _pdfManager != null && _pdfManager.GetPageCount() > 1;
		// A multi-page PDF asks for a page range unless it is saved whole as the new current PDF;
		// an empty or cancelled range aborts.
		if (multiPagePdf && (!becomesCurrent || chosenExt != ".pdf"))
		{
			selectedPages = PageRangeDialog.ShowRangePicker(this, _pdfManager.GetPageCount(), _currentPage + 1);
			if (selectedPages == null || selectedPages.Count == 0)
			{
				return false;
			}
		}
		if (chosenExt != ".pdf")
		{
			if (_openedPdfBytes != null && _pdfManager != null)
			{
				List<(double, double)> sizes = new List<(double, double)>();
				List<int> pages = selectedPages ?? new List<int> { _currentPage };
				foreach (int page in pages)
				{
					sizes.Add(_pdfManager.GetPageSizePt(page));
				}
				// The DPI dialog gets each selected page's size in points, so it can show the
				// pixel sizes; 0 means cancelled.
				dpi = DpiPicker.ShowDpiDialog(this, sizes);
				if (dpi == 0)
				{
					return false;
				}
			}
			else if (IsDxfDocument)
			{
				List<(double, double)> sizes = new List<(double, double)>
				{
					(Math.Max(1d, CanvasBorder.Width), Math.Max(1d, CanvasBorder.Height))
				};
				dpi = DpiPicker.ShowDpiDialog(this, sizes);
				if (dpi == 0)
				{
					return false;
				}
			}
			else
			{
				BitmapSource bitmap = BgImage.Source as BitmapSource;
				imageScale = ScalePicker.PickScale(this, bitmap?.PixelWidth ?? 0, bitmap?.PixelHeight ?? 0);
				if (imageScale <= 0d)
				{
					return false;
				}
			}
		}
		else if (_openedPdfBytes == null && !IsDxfDocument)
		{
			BitmapSource bitmap = BgImage.Source as BitmapSource;
			int pixelWidth = bitmap?.PixelWidth ?? 0;
			int pixelHeight = bitmap?.PixelHeight ?? 0;
			// Picking an image's PDF scale can also request security; cancelling the security
			// dialog returns to the scale dialog with the last scale kept.
			while (true)
			{
				ScaleResult result = ScalePicker.ShowScaleDialog(this, pixelWidth, pixelHeight, imageScale);
				if (result == null || result.Scale <= 0d)
				{
					return false;
				}
				imageScale = result.Scale;
				if (!result.SecurityRequested)
				{
					exportSecurity = null;
					break;
				}
				PdfSecurityOptions options = PdfSecurityDialog.Show(this, _pdfSecurity);
				if (options != null)
				{
					AdoptPdfSecurityOptions(options);
					// Options with nothing enabled are treated as no export security.
					exportSecurity = options.HasAnyEnabled ? options : null;
					break;
				}
			}
		}
		// Several PDF pages to an image format give one file per page, not one file.
		if (selectedPages != null && chosenExt != ".pdf")
		{
			string directory = Path.GetDirectoryName(targetPath) ?? "";
			string stem = Path.GetFileNameWithoutExtension(targetPath);
			return SaveSelectedPagesAsImage(selectedPages, directory, stem, chosenExt, dpi, imageScale);
		}
		bool saved = DoSave(targetPath, !becomesCurrent, dpi, imageScale, selectedPages, exportSecurity);
		// After a secured export that does not become current, the passwords are zeroed and the
		// security in effect before the dialog is restored if the dialog replaced it.
		if (saved && !becomesCurrent && exportSecurity != null)
		{
			exportSecurity.ZeroSecrets();
			if (!ReferenceEquals(_pdfSecurity, previousSecurity))
			{
				AdoptPdfSecurityOptions(previousSecurity);
			}
		}
		return saved;
	}

	/// <summary>
	/// Only even-indexed parts of a filter are labels, so "PNG图像|*.png" gets its label translated
	/// while the "*.png" pattern is kept as is.
	/// </summary>
	internal static string LocFilter(string filter)
	{
		if (string.IsNullOrEmpty(filter) || !Localizer.IsEnglish)
		{
			return filter;
		}
		string[] parts = filter.Split('|');
		for (int i = 0; i < parts.Length; i += 2)
		{
			parts[i] = Localizer.T(parts[i]);
		}
		return string.Join("|", parts);
	}

	/// <summary>
	/// Any extension not listed, including an empty one, falls back to the PNG filter.
	/// </summary>
	private static string SingleFilterForExt(string ext)
	{
		switch (ext)
		{
		case ".pdf":
			return "PDF 文档|*.pdf";
		case ".jpg":
			return "JPEG图像|*.jpg";
		case ".bmp":
			return "BMP图像|*.bmp";
		case ".tif":
			return "TIFF图像|*.tif";
		case ".tiff":
			return "TIFF图像|*.tiff";
		case ".dxf":
			return "DXF图纸|*.dxf";
		default:
			return "PNG图像|*.png";
		}
	}

	/// <summary>
	/// ".JPG" gives "jpg"; null or empty gives "png".
	/// </summary>
	private static string BareExt(string ext)
	{
		string bare = (ext ?? "").TrimStart('.').ToLowerInvariant();
		if (bare.Length != 0)
		{
			return bare;
		}
		return "png";
	}

	/// <summary>
	/// Inverse of FilterIndexToExt over the same order; ".jpeg" and ".tiff" fold into the JPEG and
	/// TIFF entries, and unknown extensions select PNG.
	/// </summary>
	private static int ExtToFilterIndex(string ext)
	{
		switch (ext)
		{
		case ".jpg":
		case ".jpeg":
			return 2;
		case ".bmp":
			return 3;
		case ".tif":
		case ".tiff":
			return 4;
		case ".pdf":
			return 5;
		case ".dxf":
			return 6;
		case ".svg":
			return 7;
		default:
			return 1;
		}
	}

	private static string FilterIndexToExt(int idx)
	{
		switch (idx)
		{
		case 2:
			return ".jpg";
		case 3:
			return ".bmp";
		case 4:
			return ".tif";
		case 5:
			return ".pdf";
		case 6:
			return ".dxf";
		case 7:
			return ".svg";
		default:
			return ".png";
		}
	}

	/// <summary>
	/// Pending selection and page edits are committed first, and GetPdfBaseBytes applies pending
	/// PDF element edits; if that throws, no page is exported.
	/// </summary>
	private bool SaveSelectedPagesAsImage(List<int> pages, string dir, string stem, string ext, int dpi = 300, double imageScale = 1d)
	{
		ClearSel(false);
		SavePageData();
		try
		{
			GetPdfBaseBytes();
		}
		catch (Exception ex)
		{
			UiMessageBox.Show(this, Localizer.Tf("挂起的 PDF 元素编辑应用失败，分页导出未执行：{0}", new object[] { ex.Message }), Localizer.T("导出失败"), MessageBoxButton.OK, MessageBoxImage.Warning, null, null, null, null, null);
			return false;
		}
		int savedCount = 0;
		ResetWatermarkRasterMiss();
		using (SuspendThinLineForRendering())
		{
			foreach (int pageIndex in pages)
			{
				PageNumberExporter exporter = new PageNumberExporter();
				exporter.owner = this;
				exporter.pageNumber = pageIndex;
				(double widthPt, double heightPt) = _pdfManager.GetPageSizePt(pageIndex);
				int displayWidth = GetDisplaySize(widthPt, heightPt, PdfDisplayDpi).Item1;
				// Page points become pixels at 72 points per inch, for example 612 pt at 300 DPI
				// gives 2550 px.
				int pixelWidth = Math.Max(1, (int)Math.Round(widthPt / 72d * dpi));
				int pixelHeight = Math.Max(1, (int)Math.Round(heightPt / 72d * dpi));
				// Either side above 12000 px scales both sides by the same factor: 2000×1000 pt at
				// 600 DPI gives 16667×8333 px, shrink 0.72, then 12000×6000 px.
				if (pixelWidth > 12000 || pixelHeight > 12000)
				{
					double shrink = Math.Min(12000d / pixelWidth, 12000d / pixelHeight);
					pixelWidth = Math.Max(1, (int)Math.Round(pixelWidth * shrink));
					pixelHeight = Math.Max(1, (int)Math.Round(pixelHeight * shrink));
				}
				// The DPI written into the file is derived from the final pixel width, so it stays
				// right after the shrink.
				double edgeDpi = DpiCalculator.ComputeEdgeDpi(pixelWidth, widthPt);
				exporter.exportDpiX = (float)edgeDpi;
				int fileDpi = (int)Math.Round(edgeDpi);
				BitmapSource rendered = PdfNativeApi.RenderWithAnnotations<BitmapSource>(exporter.RenderPageNumber);
				if (rendered == null)
				{
					// A page that fails to render is skipped and shows up as a shortfall in the
					// summary.
					continue;
				}
				RenderTargetBitmap target = new RenderTargetBitmap(pixelWidth, pixelHeight, MonitorDpi, MonitorDpi, PixelFormats.Pbgra32);
				DrawingVisual background = new DrawingVisual();
				using (DrawingContext context = background.RenderOpen())
				{
					context.DrawImage(rendered, new Rect(0d, 0d, pixelWidth, pixelHeight));
				}
				target.Render(background);
				if (_pages.TryGetValue(pageIndex, out List<BaseVisual> visuals) && visuals.Count > 0)
				{
					NoteWatermarkRasterMiss(visuals);
					// Visuals are laid out at display size, so scaling by pixelWidth over
					// displayWidth places them on the export bitmap; PdfElementVisual entries are
					// not drawn here.
					double factor = (double)pixelWidth / displayWidth;
					DrawingVisual overlay = new DrawingVisual();
					using (DrawingContext context = overlay.RenderOpen())
					{
						context.PushTransform(new ScaleTransform(factor, factor));
						foreach (BaseVisual visual in visuals)
						{
							if (visual is PdfElementVisual)
							{
								continue;
							}
							DrawingGroup drawing = visual.Drawing;
							if (drawing != null)
							{
								context.DrawDrawing(drawing);
							}
						}
						context.Pop();
					}
					target.Render(overlay);
				}
				// Page numbers in names are 1-based, so stem "scan", index 0 and ".png" give
				// "scan_1.png".
				string filePath = Path.Combine(dir, string.Format("{0}_{1}{2}", stem, pageIndex + 1, ext));
				try
				{
					SaveBitmap(target, filePath, ext, fileDpi);
					savedCount++;
				}
				catch
				{
				}
			}
		}
		string summary = savedCount == pages.Count
			? string.Format("已保存 {0} 页！", savedCount)
			: string.Format("已保存 {0} / {1} 页，{2} 页渲染失败被跳过。", savedCount, pages.Count, pages.Count - savedCount);
		string watermarkNote = WatermarkRasterMissedNote();
		if (watermarkNote.Length > 0)
		{
			UiMessageBox.Show(this, summary + "\n\n" + watermarkNote, "保存完成", MessageBoxButton.OK, MessageBoxImage.Information, null, null, null, null, null);
		}
		else
		{
			UiMessageBox.ShowSuppressible(this, summary, "保存完成", "save_done", MessageBoxButton.OK, MessageBoxImage.Information, MessageBoxResult.OK, null);
		}
		// Counts as success when at least one page was written.
		return savedCount > 0;
	}

	/// <summary>
	/// The stamp is the length and last-write ticks, formatted with the invariant culture so stamps
	/// compare as plain strings.
	/// </summary>
	internal static string FormatOpenStamp(long len, DateTime lastWriteUtc)
	{
		CultureInfo culture = CultureInfo.InvariantCulture;
		return len.ToString(culture) + "|" + lastWriteUtc.Ticks.ToString(culture);
	}

	/// <summary>
	/// An empty path, a missing file or any I/O error all give "", which callers treat as "no
	/// stamp".
	/// </summary>
	internal static string FileStampOf(string path)
	{
		if (string.IsNullOrEmpty(path))
		{
			return "";
		}
		try
		{
			FileInfo info = new FileInfo(path);
			if (!info.Exists)
			{
				return "";
			}
			return FormatOpenStamp(info.Length, info.LastWriteTimeUtc);
		}
		catch
		{
			return "";
		}
	}

	private void RememberOpenStamp(string path)
	{
		_openStampPath = path ?? "";
		_openStampValue = string.IsNullOrEmpty(_openStampPath) ? "" : FileStampOf(_openStampPath);
	}

	/// <summary>
	/// Reports a change only when a stamp was recorded for this same path (case-insensitive) and a
	/// new, non-empty stamp differs from it; an unreadable file counts as unchanged.
	/// </summary>
	private bool TargetChangedOnDisk(string path)
	{
		if (string.IsNullOrEmpty(_openStampValue))
		{
			return false;
		}
		if (string.IsNullOrEmpty(path))
		{
			return false;
		}
		if (!string.Equals(_openStampPath, path, StringComparison.OrdinalIgnoreCase))
		{
			return false;
		}
		string stamp = FileStampOf(path);
		return stamp.Length > 0 && !string.Equals(stamp, _openStampValue, StringComparison.Ordinal);
	}

	/// <summary>
	/// Returns sorted 1-based page numbers of erase areas that covered only images, and their total
	/// count in imageCount. Negative page keys are skipped.
	/// </summary>
	private List<int> UnredactedErasePages(out int imageCount)
	{
		List<int> result = new List<int>();
		imageCount = 0;
		int canvasCount = 0;
		HashSet<EraseVisual> seen = new HashSet<EraseVisual>();
		foreach (KeyValuePair<int, List<BaseVisual>> entry in _pages)
		{
			List<BaseVisual> visuals = entry.Value;
			if (visuals == null || entry.Key < 0)
			{
				continue;
			}
			int pageCount = 0;
			for (int i = 0; i < visuals.Count; i++)
			{
				if (visuals[i] is EraseVisual erase)
				{
					seen.Add(erase);
					if (erase.CoveredOnlyImage > 0)
					{
						pageCount += erase.CoveredOnlyImage;
					}
				}
			}
			if (pageCount > 0)
			{
				imageCount += pageCount;
				result.Add(entry.Key + 1);
			}
		}
		if (MainCanvas != null)
		{
			foreach (EraseVisual erase in MainCanvas.Visuals.OfType<EraseVisual>())
			{
				// The seen set stops visuals already counted on a page from being counted again
				// from the canvas; counts found only on the canvas are charged to the current
				// page.
				if (seen.Add(erase) && erase.CoveredOnlyImage > 0)
				{
					canvasCount += erase.CoveredOnlyImage;
				}
			}
		}
		if (canvasCount > 0)
		{
			imageCount += canvasCount;
			int currentPageNumber = _currentPage + 1;
			if (!result.Contains(currentPageNumber))
			{
				result.Add(currentPageNumber);
			}
		}
		result.Sort();
		return result;
	}

	/// <summary>
	/// Decides how an encrypted source's protection is handled before a save and sets
	/// _saveProtectionPlan; false means do not save.
	/// </summary>
	private bool EnsureSourceProtectionGate()
	{
		PdfSecurityReader source = _sourceProtection;
		if (source == null || !source.IsEncrypted)
		{
			return true;
		}
		// Encryption the user enabled replaces the source protection; the notice is shown once per
		// window.
		if (_pdfSecurity != null && _pdfSecurity.EncryptEnabled)
		{
			_saveProtectionPlan = null;
			if (!_srcProtSupersededNotified)
			{
				_srcProtSupersededNotified = true;
				UiMessageBox.Show(this, Localizer.T("这份 PDF 带有加密或权限限制。本次保存将使用你在「PDF 安全与签名」里设置的加密选项，") + Localizer.T("源文件的加密与七项权限位会被取代，不再写回。"), Localizer.T("源保护已被取代"), MessageBoxButton.OK, MessageBoxImage.Warning, null, null, null, null, null);
			}
			return true;
		}
		// The choice is asked only while _srcProtChoice is still at its default value; later saves
		// reuse the stored answer.
		if (_srcProtChoice == default(ProtectionChoice))
		{
			if (!source.PermissionsReadable)
			{
				// Permissions that cannot be read cannot be kept, so the only choices are saving
				// without protection or not saving.
				string unreadableText = Localizer.T("这份 PDF 已加密，但当前无法读出它的七项权限位，因此不能按原样保留。") + "\n\n" + Localizer.T("「是」＝继续保存为不加密、权限全开的文件（明确降级，原保护不会保留）；") + "\n" + Localizer.T("「否」＝这次不保存。");
				if (UiMessageBox.Show(this, unreadableText, Localizer.T("无法保留源文件的权限位"), MessageBoxButton.YesNo, MessageBoxImage.Warning, null, null, null, null, null) != MessageBoxResult.Yes)
				{
					return false;
				}
				_srcProtChoice = ProtectionChoice.DoNotPreserve;
				_saveProtectionPlan = null;
				return true;
			}
			MessageBoxResult choice = UiMessageBox.Show(this, BuildSourceProtectionGateMessage(source), Localizer.T("源文件受保护"), MessageBoxButton.YesNoCancel, MessageBoxImage.Warning, null, null, null, null, null);
			if (choice == MessageBoxResult.Cancel)
			{
				return false;
			}
			if (choice == MessageBoxResult.No)
			{
				_srcProtChoice = ProtectionChoice.DoNotPreserve;
				_saveProtectionPlan = null;
				return true;
			}
			_srcProtChoice = ProtectionChoice.Preserve;
		}
		if (_srcProtChoice == ProtectionChoice.Preserve)
		{
			// Preserving needs a plan built from the source and the entered password; without one,
			// the save stops rather than silently dropping protection.
			PdfSecurityPlan plan = PdfSecurityReader.BuildPlan(source, _pdfPassword);
			if (plan == null)
			{
				_saveProtectionPlan = null;
				UiMessageBox.Show(this, Localizer.T("无法建立保留源文件加密与权限位的方案，本次没有保存。") + "\n\n" + Localizer.T("可以改用「另存为」并选择「不保留」导出一份无保护副本。"), Localizer.T("无法保留源文件的权限位"), MessageBoxButton.OK, MessageBoxImage.Error, null, null, null, null, null);
				return false;
			}
			_saveProtectionPlan = plan;
		}
		else
		{
			_saveProtectionPlan = null;
		}
		return true;
	}

	/// <summary>
	/// Describes the current encryption and the seven permission bits, what keeping them means for
	/// the owner password, and what each button does; trailing line breaks are trimmed.
	/// </summary>
	private static string BuildSourceProtectionGateMessage(PdfSecurityReader src)
	{
		StringBuilder text = new StringBuilder();
		text.AppendLine(Localizer.T("这份 PDF 带有加密或权限限制。保存后会按你的选择处理："));
		text.AppendLine();
		text.AppendLine(src.NeedsPasswordToOpen ? Localizer.T("加密：是（打开需要口令）") : Localizer.T("加密：是（打开不需要口令，只限制权限）"));
		text.Append(Localizer.T("当前七项权限位："));
		text.Append(PdfSecurityReader.DescribePermissions(src.PermitPrint, src.PermitModifyDocument, src.PermitExtractContent, src.PermitAnnotations, src.PermitFormsFill, src.PermitAssembleDocument, src.PermitFullQualityPrint));
		text.AppendLine();
		text.AppendLine();
		text.AppendLine(src.NeedsPasswordToOpen ? Localizer.T("保留后：新文件仍用你这次输入的口令打开，并把它同时设为所有者口令（知道该口令的人可以解除这些限制）；源文件原先的所有者口令不再适用。") : Localizer.T("保留后：新文件仍不需要打开口令；程序会为它生成一个随机所有者口令且不保存——以后没有口令可以解除这些限制（仍可用其它工具重写为无保护副本）。"));
		text.AppendLine();
		text.AppendLine(Localizer.T("「是」＝保留加密与七项权限位（推荐，默认）；"));
		text.AppendLine(Localizer.T("「否」＝不保留：新文件不加密、权限全开，保存后会明确标注为降级；"));
		text.AppendLine(Localizer.T("「取消」＝这次不保存。"));
		return text.ToString().TrimEnd();
	}
}
