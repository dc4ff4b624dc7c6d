/*
 * Nested helper types, shared static tables and small drawing routines for the main window: plain
 * data holders for the outline tree, document comparison and extracted page items, two
 * `DocumentPaginator` subclasses used for printing, a dispose scope that restores thin-line
 * display settings, and a temporary snapshot file. The print paginator asks the owning window to
 * render each page to a bitmap and sizes it from the PDF page width. The report and dimension
 * helpers take their drawing state as ref structs, so the caller's cursor, clip flags and page
 * objects are updated in place.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using PdfSharp.Drawing;
using PdfSharp.Drawing.Layout;
using PdfSharp.Pdf;
using PdfSharp.Pdf.Advanced;
using PdfSharp.Pdf.Annotations;
using PdfSharp.Pdf.Content;
using PdfSharp.Pdf.Content.Objects;
using PdfSharp.Pdf.IO;

namespace TelraNia
{
	public partial class MainWindow : Window
	{
		private sealed class OutlineRow
		{
			public TreeViewItem Item;

			public TextBlock Title;

			public TextBox Edit;
		}

		private sealed class OutlineLevelEntry
		{
			public global::PdfTools.OutlineNode Node;

			public int Level;
		}

		/// <summary>
		/// Result of comparing document A with document B, filled in by the comparison code and
		/// read when reporting.
		/// </summary>
		internal sealed class CompareReport
		{
			public bool Truncated;

			public int PageCountA;

			public int PageCountB;

			public int ExtraB;

			public int[] MapB;

			public List<int> UnmappedB;

			public int UnmappedBOutOfRange;

			public bool AlignLowConfidence;

			public bool AlignFailed;

			public bool SpecIgnored;

			public List<ValueTuple<int, int>> SpecDropped;

			public List<int> FailedPages;

			public readonly List<global::Licensing.DiffItem> Items = new List<global::Licensing.DiffItem>();

			public readonly int[] Counts = new int[4];

			public readonly List<int> Pages = new List<int>();

			/// <summary>
			/// Slot 2 of Counts is left out of the total, so Counts {2, 1, 5, 3} gives a DiffCount
			/// of 6.
			/// </summary>
			public int DiffCount => Counts[0] + Counts[1] + Counts[3];
		}

		/// <summary>
		/// One element extracted from a page; the string fields start empty rather than null.
		/// </summary>
		private sealed class PageItem
		{
			public global::Licensing.ContentKind Content;

			public Rect Box;

			public Rect RawBox;

			public double FontSize;

			public uint TextColor;

			public string PathTypes;

			public float[] PtsX;

			public float[] PtsY;

			public int SegCount;

			public int[] Path;

			public BaseVisual Dxf;

			public bool FromB;

			public string Sig = "";

			public string Label = "";

			public string Style = "";

			public string TextFull = "";
		}

		private sealed class PageItemCache
		{
			public int TextUnreadable;

			public int FormDepthSkipped;

			public int PathSegTruncated;

			public int ObjTypeSkipped;

			public long PathBytes;

			public int PathBudgetSkipped;
		}

		/// <summary>
		/// One face of a compared item as drawn on screen; StrokeW falls back to 1.0 when not set.
		/// </summary>
		private sealed class CompareFace
		{
			public int ItemIdx;

			public bool SideA;

			public int[] Path;

			public Rect Box;

			public global::Licensing.ContentKind Content;

			public bool Current;

			public UIElement Visual;

			public bool DoFill;

			public bool DoStroke;

			public double StrokeW = 1.0;
		}

		private sealed class CompareGeometryEntry
		{
			public Geometry Geo;

			public bool Fill;

			public bool Stroke;

			public double StrokeW;
		}
		/// <summary>
		/// Prints by asking the owning window for one bitmap per page at the given dpi, with a
		/// single slot for a page rendered ahead of time.
		/// </summary>
		private sealed class PrintPaginator : DocumentPaginator
		{
			private readonly MainWindow _owner;

			private readonly int _pageCount;

			private readonly int _dpi;

			private Size _pageSize;

			private BitmapSource _prefetchBmp;

			private int _prefetchIndex = -1;

			/// <summary>
			/// Holds one bitmap for one page index; a later call replaces both.
			/// </summary>
			public void SetPrefetch(int index, BitmapSource bitmap)
			{
				_prefetchIndex = index;
				_prefetchBmp = bitmap;
			}

			public PrintPaginator(MainWindow owner, int pageCount, int dpi, Size pageSize)
			{
				_owner = owner;
				_pageCount = pageCount;
				_dpi = dpi;
				_pageSize = pageSize;
			}

			public override DocumentPage GetPage(int pageNumber)
			{
				BitmapSource bitmapSource = null;
				// A prefetched bitmap is used once and then cleared, so a second request for the
				// same page renders it again.
				if (pageNumber == _prefetchIndex && _prefetchBmp != null)
				{
					bitmapSource = _prefetchBmp;
					_prefetchBmp = null;
					_prefetchIndex = -1;
				}
				else
				{
					// A failed render leaves the bitmap null, and the page comes out blank at the
					// paginator's page size.
					try
					{
						bitmapSource = _owner.RenderPageForPrint(pageNumber, _dpi);
					}
					catch
					{
						bitmapSource = null;
					}
				}
				double width = _pageSize.Width;
				double height = _pageSize.Height;
				if (bitmapSource != null)
				{
					// When a PDF is loaded, the real pixels per inch is recomputed from the bitmap
					// width against the page width in points (72 per inch). For example, 1700 px
					// for a 612 pt page gives 200.
					double pixelsPerInch = _owner.GetPrintPixelsPerInch(_dpi);
					if (_owner._openedPdfBytes != null && _owner._pdfManager != null && _owner._pdfManager.IsLoaded)
					{
						( double, double) pageSizePt = _owner._pdfManager.GetPageSizePt(pageNumber);
						double widthPt = pageSizePt.Item1;
						if (widthPt > 0.01 && (double)bitmapSource.PixelWidth > 0.0)
						{
							pixelsPerInch = Math.Max(1.0, (double)bitmapSource.PixelWidth * 72.0 / widthPt);
						}
					}
					// Pixels become device-independent units through MonitorDpi. With a MonitorDpi
					// of 96, 1700 px at 200 ppi gives a width of 816.
					width = (double)bitmapSource.PixelWidth * MonitorDpi / pixelsPerInch;
					height = (double)bitmapSource.PixelHeight * MonitorDpi / pixelsPerInch;
				}
				Size size = new Size(width, height);
				DrawingVisual drawingVisual = new DrawingVisual();
				using (DrawingContext drawingContext = drawingVisual.RenderOpen())
				{
					if (bitmapSource != null)
					{
						drawingContext.DrawImage(bitmapSource, new Rect(0.0, 0.0, width, height));
					}
				}
				// The bleed box is empty and the content box covers the whole page.
				return new DocumentPage(drawingVisual, size, Rect.Empty, new Rect(size));
			}

			/// <summary>
			/// The page count is fixed at construction, so it is always reported as valid.
			/// </summary>
			public override bool IsPageCountValid => true;

			public override int PageCount => _pageCount;

			public override Size PageSize
			{
				get
				{
					return _pageSize;
				}
				set
				{
					_pageSize = value;
				}
			}

			public override IDocumentPaginatorSource Source => null;
		}

		private sealed class WatermarkEntry
		{
			public int Page;

			public WatermarkVisual Vis;

			public int Index;
		}

		/// <summary>
		/// The constructor only stores the values to go back to. Dispose writes them to
		/// BaseVisual.ThinLineMode and PdfNativeApi.ThinLineWidth and refreshes the display. _done
		/// makes any later Dispose a no-op.
		/// </summary>
		private sealed class ThinLineScope : IDisposable
		{
			private readonly MainWindow _owner;

			private readonly bool _baseMode;

			private readonly float _pdfWidth;

			private bool _done;

			public ThinLineScope(MainWindow owner, bool baseMode, float pdfWidth)
			{
				_owner = owner;
				_baseMode = baseMode;
				_pdfWidth = pdfWidth;
			}

			public void Dispose()
			{
				if (_done)
				{
					return;
				}
				_done = true;
				BaseVisual.ThinLineMode = _baseMode;
				PdfNativeApi.ThinLineWidth = _pdfWidth;
				_owner.ApplyThinLineDisplay();
			}
		}
		/// <summary>
		/// A measured text block: overall Width and Height plus the runs that DrawDimPdfText draws.
		/// </summary>
		private sealed class DimPdfText
		{
			public double Width;

			public double Height;

			public readonly List<ValueTuple<string, double, double, double>> Runs = new List<ValueTuple<string, double, double, double>>();
		}
		/// <summary>
		/// Holds the controls of the compare dialog; BuildOptions turns their current state into
		/// CompareOptions.
		/// </summary>
		private sealed class CompareDialogUi
		{
			public StackPanel Body;

			public UIElement Footer;

			public Grid Root;

			public ScrollViewer scroller;

			public global::Licensing.AnchorPosition[] anchorKinds;

			public Button Ok;

			public RadioButton[] anchors;

			public TextBox tbOffX;

			public TextBox tbOffY;

			public TextBox tbTol;

			public TextBox specBox;

			public CheckBox chkPix;

			public CheckBox chkAuto;

			public CheckBox chkBw;

			public RadioButton rbAll;

			public RadioButton rbCur;

			public RadioButton rbCus;

			public RadioButton rbMapSame;

			public RadioButton rbMapOff;

			public RadioButton rbMapAuto;

			public TextBox tbMapOff;

			public bool bothSinglePage;

			public Color cA;

			public Color cB;

			public global::Licensing.CompareOptions BuildOptions()
			{
				global::Licensing.AnchorPosition kind = global::Licensing.AnchorPosition.TopLeft;
				// If more than one anchor is checked, the last one wins; if none is, TopLeft
				// stays. anchorKinds must line up index by index with anchors.
				if (anchors != null)
				{
					for (int i = 0; i < anchors.Length; i++)
					{
						if (anchors[i].IsChecked == true)
						{
							kind = anchorKinds[i];
						}
					}
				}
				// If both documents have one page, the scope is All with an empty spec. Otherwise
				// Current beats Custom, and PageSpec is filled only for Custom. The tolerance
				// defaults to 6 and is clamped at 0, so "-3" gives 0. Pixel comparison is on when
				// its checkbox is absent, unlike AutoAlign and ScanBw. For the page map, Auto
				// beats Offset, and neither checked means Identity.
				return new global::Licensing.CompareOptions
				{
					Anchor = kind,
					OffsetX = ReadNum(tbOffX, 0.0),
					OffsetY = ReadNum(tbOffY, 0.0),
					PosTolPt = Math.Max(0.0, ReadNum(tbTol, 6.0)),
					Scope = ((!bothSinglePage && rbCur != null && rbCur.IsChecked == true) ? global::Licensing.PageScope.Current : ((bothSinglePage || rbCus == null || rbCus.IsChecked != true) ? global::Licensing.PageScope.All : global::Licensing.PageScope.Custom)),
					PageSpec = ((!bothSinglePage && rbCus != null && rbCus.IsChecked == true) ? ((specBox.Text ?? "").Trim()) : ""),
					CompareImagePixels = (chkPix == null || chkPix.IsChecked == true),
					AutoAlign = (chkAuto != null && chkAuto.IsChecked == true),
					ScanBw = (chkBw != null && chkBw.IsChecked == true),
					PageMap = ((rbMapAuto != null && rbMapAuto.IsChecked == true) ? global::PdfTools.PageMapMode.Auto : ((rbMapOff == null || rbMapOff.IsChecked != true) ? global::PdfTools.PageMapMode.Identity : global::PdfTools.PageMapMode.Offset)),
					PageOffset = ReadPageOffset(tbMapOff),
					ColorOnlyInA = cA,
					ColorOnlyInB = cB
				};
			}

			/// <summary>
			/// A missing box, empty text or a non-integer gives 0. Negative values pass through, so
			/// " -2 " gives -2.
			/// </summary>
			internal static int ReadPageOffset(TextBox box)
			{
				if (box == null)
				{
					return 0;
				}
				if (!int.TryParse((box.Text ?? "").Trim(), out var result))
				{
					return 0;
				}
				return result;
			}
		}

		/// <summary>
		/// Each survivor is a tally visual with the number Apply sets (Item2) and the number Revert
		/// restores (Item3). Only visuals whose number actually changes are rendered again.
		/// </summary>
		private sealed class TallyDeletePlan
		{
			public readonly List<ValueTuple<TallyVisual, int, int>> Survivors = new List<ValueTuple<TallyVisual, int, int>>();

			/// <summary>
			/// True when any survivor's two numbers differ; with no survivors it is false.
			/// </summary>
			public bool HasChanges
			{
				get
				{
					foreach (var survivor in Survivors)
					{
						if (survivor.Item2 != survivor.Item3)
						{
							return true;
						}
					}
					return false;
				}
			}

			public void Revert()
			{
				foreach (var survivor in Survivors)
				{
					if (survivor.Item1.Number != survivor.Item3)
					{
						survivor.Item1.Number = survivor.Item3;
						survivor.Item1.Render();
					}
				}
			}

			public void Apply()
			{
				foreach (var survivor in Survivors)
				{
					if (survivor.Item1.Number != survivor.Item2)
					{
						survivor.Item1.Number = survivor.Item2;
						survivor.Item1.Render();
					}
				}
			}
		}

		/// <summary>
		/// Exposes an inclusive, 1-based page range of another paginator as pages starting at 0.
		/// For firstPage 3 and lastPage 5, the offset is 2 and the count is 3, so page 0 maps to
		/// source page 2.
		/// </summary>
		private sealed class RangePaginator : DocumentPaginator
		{
			private readonly DocumentPaginator _src;

			private readonly int _offset;

			private readonly int _count;

			public RangePaginator(DocumentPaginator source, int firstPage, int lastPage)
			{
				_src = source;
				_offset = firstPage - 1;
				_count = lastPage - firstPage + 1;
			}

			public override DocumentPage GetPage(int pageNumber)
			{
				return _src.GetPage(pageNumber + _offset);
			}

			public override bool IsPageCountValid => true;

			public override int PageCount => _count;

			/// <summary>
			/// Page size is read from and written to the source paginator.
			/// </summary>
			public override Size PageSize
			{
				get
				{
					return _src.PageSize;
				}
				set
				{
					_src.PageSize = value;
				}
			}

			public override IDocumentPaginatorSource Source => _src.Source;
		}
		/// <summary>
		/// Keeps a byte copy in a temporary file opened with DeleteOnClose, so the file exists only
		/// while the stream is open. CreateNew throws if the path already exists. FileShare.Read
		/// lets other handles read the file.
		/// </summary>
		private sealed class SnapshotFile
		{
			public readonly string FilePath;

			private readonly FileStream _fs;

			private SnapshotFile(string filePath, FileStream stream)
			{
				FilePath = filePath;
				_fs = stream;
			}

			internal static SnapshotFile Create(string path, byte[] data)
			{
				FileStream fileStream = new FileStream(path, FileMode.CreateNew, FileAccess.ReadWrite, FileShare.Read, 65536, FileOptions.DeleteOnClose | FileOptions.SequentialScan);
				try
				{
					fileStream.Write(data, 0, data.Length);
					// Pushes buffered bytes to the OS without forcing them to disk, then rewinds
					// for the first read.
					fileStream.Flush(flushToDisk: false);
					fileStream.Seek(0L, SeekOrigin.Begin);
					return new SnapshotFile(path, fileStream);
				}
				catch
				{
					// If the write fails, disposing the stream deletes the half-written file, and
					// the original exception is then rethrown.
					try
					{
						fileStream.Dispose();
					}
					catch
					{
					}
					throw;
				}
			}

			public byte[] ReadAllBytes()
			{
				// Seek and Read share one stream position, so the lock keeps concurrent reads from
				// interleaving.
				lock (_fs)
				{
					_fs.Seek(0L, SeekOrigin.Begin);
					// The buffer is sized from the current length. The loop handles short reads,
					// and an early end of stream raises IOException instead of returning a partial
					// copy.
					byte[] buffer = new byte[_fs.Length];
					int total = 0;
					while (total < buffer.Length)
					{
						int read = _fs.Read(buffer, total, buffer.Length - total);
						if (read <= 0)
						{
							break;
						}
						total += read;
					}
					if (total != buffer.Length)
					{
						throw new IOException("快照文件读不完整（读到 " + total + "/" + buffer.Length + " 字节）");
					}
					return buffer;
				}
			}

			/// <summary>
			/// The class has no Dispose, so closing the stream, and with it deleting the file,
			/// happens here when the object is finalized.
			/// </summary>
			~SnapshotFile()
			{
				try
				{
					_fs.Dispose();
				}
				catch
				{
				}
			}
		}

		/// <summary>
		/// Both chrome layout flags default to false.
		/// </summary>
		public static readonly DependencyProperty ChromeNarrowProperty = DependencyProperty.Register("ChromeNarrow", typeof(bool), typeof(MainWindow), new PropertyMetadata(false));

		public static readonly DependencyProperty ChromeStackedProperty = DependencyProperty.Register("ChromeStacked", typeof(bool), typeof(MainWindow), new PropertyMetadata(false));

		/// <summary>
		/// Discrete zoom factors for the markdown flow view, in ascending order.
		/// </summary>
		internal static readonly double[] MdFlowZoomSteps = new double[8] { 0.5, 0.6667, 0.75, 1.0, 1.25, 1.5, 2.0, 3.0 };

		private static readonly PdfSharp.Drawing.XSolidBrush RptInk = new PdfSharp.Drawing.XSolidBrush(PdfSharp.Drawing.XColor.FromKnownColor(PdfSharp.Drawing.XKnownColor.Black));

		private static readonly PdfSharp.Drawing.XSolidBrush RptDim = new PdfSharp.Drawing.XSolidBrush(PdfSharp.Drawing.XColor.FromArgb(90, 96, 108));

		private static readonly PdfSharp.Drawing.XSolidBrush RptHead = new PdfSharp.Drawing.XSolidBrush(PdfSharp.Drawing.XColor.FromArgb(51, 65, 85));

		internal static readonly string[] SupportedExtensions = new string[13]
		{
			".pdf", ".dxf", ".plt", ".hpgl", ".svg", ".png", ".jpg", ".jpeg", ".bmp", ".tif",
			".tiff", ".md", ".markdown"
		};

		/// <summary>
		/// The subset of SupportedExtensions (8 of 13) that is used for icon claims.
		/// </summary>
		internal static readonly string[] IconClaimExtensions = new string[8] { ".pdf", ".dxf", ".png", ".jpg", ".jpeg", ".bmp", ".tif", ".tiff" };

		/// <summary>
		/// UTF-8 that writes no byte-order mark.
		/// </summary>
		private static readonly UTF8Encoding ExchangeUtf8 = new UTF8Encoding(encoderShouldEmitUTF8Identifier: false);

		private static readonly Color FocusCloudColor = Color.FromRgb(245, 158, 11);

		/// <summary>
		/// Sixteen ascending zoom factors, from about 1/12 up to 8.
		/// </summary>
		private static readonly double[] ZoomSteps = new double[16]
		{
			0.0833, 0.125, 0.25, 0.3333, 0.5, 0.6667, 0.75, 1.0, 1.25, 1.5,
			2.0, 3.0, 4.0, 5.0, 6.0, 8.0
		};

		private static readonly string[] CalloutShapes = new string[5] { "圆形(线)", "矩形(线)", "横线文本", "圆形(水滴)", "矩形(水滴)" };

		/// <summary>
		/// 64 MiB (64 × 1024 × 1024 bytes).
		/// </summary>
		private static readonly long MaxVectorTextBytes = 67108864L;

		private static readonly string[] PanelAlignNames = new string[1] { "PanelAlignSel" };

		private static readonly object _recentWriteGate = new object();

		/// <summary>
		/// Glyph typefaces are cached under case-insensitive keys.
		/// </summary>
		private static readonly Dictionary<string, GlyphTypeface> _glyphTypefaceCache = new Dictionary<string, GlyphTypeface>(StringComparer.OrdinalIgnoreCase);

		/// <summary>
		/// The current process id is read once, when the type initializes.
		/// </summary>
		private static readonly int _selfPid = Process.GetCurrentProcess().Id;

		/// <summary>
		/// Wraps text to the cover's TextMaxWidth and draws the lines at x 48, advancing by lineH.
		/// A maxLines of 0 means no limit. Otherwise extra lines are dropped and the last kept line
		/// is refitted with an ellipsis; for example, 5 wrapped lines with maxLines 3 leave 3
		/// lines. Drawing stops before any line that would pass contentBottom. Either cut sets
		/// clip.clipped. The return value is the y for the next line.
		/// </summary>
		private static double DrawWrappedText(string text, XFont font, XBrush brush, double yy, double lineH, [Optional][DefaultParameterValue(0)] int maxLines, ref CoverState cover, ref CoverDrawing drawing, ref ClipState clip)
		{
			List<string> list = WrapText(drawing.Graphics, text, font, cover.Layout.TextMaxWidth);
			if (maxLines > 0 && list.Count > maxLines)
			{
				list = list.Take(maxLines).ToList();
				list[list.Count - 1] = FitText(drawing.Graphics, list[list.Count - 1] + "…", font, cover.Layout.TextMaxWidth);
				clip.clipped = true;
			}
			foreach (string item in list)
			{
				if (yy + lineH > clip.contentBottom)
				{
					clip.clipped = true;
					break;
				}
				drawing.Graphics.DrawString(item, font, brush, new XPoint(48.0, yy));
				yy += lineH;
			}
			return yy;
		}

		/// <summary>
		/// Runs only once per context, even if both renders fail. A's page size is scaled so its
		/// longer side is 1000 px, so 595 × 842 becomes 707 × 1000. B is rendered at the same pixel
		/// size. A failure leaves that side's image unset.
		/// </summary>
		private void RenderCrossPair(ref CrossReportContext context)
		{
			if (context.fullTried)
			{
				return;
			}
			context.fullTried = true;
			int width = Math.Max(1, (int)Math.Round(context.WidthA * 1000.0 / Math.Max(context.WidthA, context.HeightA)));
			int height = Math.Max(1, (int)Math.Round(context.HeightA * 1000.0 / Math.Max(context.WidthA, context.HeightA)));
			try
			{
				context.fullA = RenderCrossA(context.PageIndex, width, height);
			}
			catch
			{
			}
			try
			{
				context.fullB = RenderCrossB(context.PageIndex, width, height);
			}
			catch
			{
			}
		}

		/// <summary>
		/// Starts an A4 page with its own graphics and resets the cursor to 56; ClosePage should
		/// run before the next page is added.
		/// </summary>
		private void AddNewPage(ref CrossReportContext context)
		{
			context.page = context.doc.AddPage();
			context.page.Size = PdfSharp.PageSize.A4;
			context.Graphics = XGraphics.FromPdfPage(context.page);
			context.CursorY = 56.0;
		}

		/// <summary>
		/// The footer gets the zero-based index of the last added page. Clearing Graphics makes a
		/// repeated call do nothing.
		/// </summary>
		private void ClosePage(ref CrossReportContext context)
		{
			if (context.Graphics != null)
			{
				RptFooter(context.Graphics, context.page, context.doc.PageCount - 1);
				context.Graphics.Dispose();
				context.Graphics = null;
			}
		}

		/// <summary>
		/// The direction comes from rotate.clockwise: clockwise maps (x, y) to (oldH − y, x),
		/// otherwise to (y, oldW − x). With oldH 100, (10, 20) becomes (80, 10).
		/// </summary>
		private static Point RotatePointCw(Point p, ref RotateContext rotate)
		{
			if (rotate.clockwise)
			{
				return new Point(rotate.oldH - p.Y, p.X);
			}
			return new Point(p.Y, rotate.oldW - p.X);
		}

		/// <summary>
		/// Same quarter turn without the page-size offset, so clockwise (10, 20) becomes (−20, 10).
		/// </summary>
		private static Point RotatePointCcw(Point p, ref RotateContext rotate)
		{
			if (rotate.clockwise)
			{
				return new Point(0.0 - p.Y, p.X);
			}
			return new Point(p.Y, 0.0 - p.X);
		}

		private static Point TransformScenePoint(double x, double y, ref DimDrawState state)
		{
			return state.toScene.Transform(new Point(x, y));
		}

		/// <summary>
		/// The cap tip sits at tx + d·inset on the dimension line, and the two base points sit at
		/// tx + d·ArrowLength, ArrowWidth/2 above and below; the sign of d sets the direction. All
		/// three points are mapped into the scene before drawing.
		/// </summary>
		private static void DrawDimensionCap(double tx, double d, string style, double inset, ref DimDrawState state)
		{
			DrawCapVec(state.Graphics, state.DimensionPen, state.DimensionBrush, TransformScenePoint(tx + d * inset, state.DimensionY, ref state), TransformScenePoint(tx + d * state.ArrowLength, state.DimensionY - state.ArrowWidth / 2.0, ref state), TransformScenePoint(tx + d * state.ArrowLength, state.DimensionY + state.ArrowWidth / 2.0, ref state), state.ArrowWidth, style, state.ScaleX, state.ScaleY);
		}

		private static Point AnglePointAt(double deg, double rr, ref AngleDimDrawState state)
		{
			return AngleDimensionVisual.PolarAt(state.Visual.Vertex, deg, rr);
		}

		/// <summary>
		/// Arrow styles are drawn only when arrowDeg is above 1e-9; other cap styles are always
		/// drawn. The base points lie at the radius ± ArrowSize/2, with the inner one kept at 0.05
		/// or more.
		/// </summary>
		private static void DrawAngleCap(string style, double apexDeg, double baseDeg, ref AngleDimDrawState state)
		{
			if (!BaseVisual.IsArrowCap(style) || state.arrowDeg > 1E-09)
			{
				DrawCapVec(state.Graphics, state.DimensionPen, state.DimensionBrush, AnglePointAt(apexDeg, state.Radius, ref state), AnglePointAt(baseDeg, state.Radius + state.Visual.ArrowSize / 2.0, ref state), AnglePointAt(baseDeg, Math.Max(0.05, state.Radius - state.Visual.ArrowSize / 2.0), ref state), state.Visual.ArrowSize, style, state.ScaleX, state.ScaleY);
			}
		}

		/// <summary>
		/// A box is drawn only if the background or the border color is visible. A pen exists only
		/// for a visible border with positive width. With a background, a filled rectangle is
		/// drawn, with a pen if there is one; otherwise only the outline. The text is then centered
		/// on the scaled center point using the layout's own size.
		/// </summary>
		private static void DrawTextLabel(DimPdfText lay, Point center, Rect rect, ref AreaDimensionDrawContext state)
		{
			if (state.Visual.TextBgColor.A > 0 || state.Visual.TextBorderColor.A > 0)
			{
				XPen pen = ((state.Visual.TextBorderColor.A > 0 && state.Visual.TextBorderWidth > 0.0) ? new XPen(ToXColor(state.Visual.TextBorderColor), state.Visual.TextBorderWidth * state.ScaleX) : null);
				XBrush brush = ((state.Visual.TextBgColor.A > 0) ? new XSolidBrush(ToXColor(state.Visual.TextBgColor)) : null);
				XRect xRect = new XRect(rect.X * state.ScaleX, rect.Y * state.ScaleY, rect.Width * state.ScaleX, rect.Height * state.ScaleY);
				if (brush != null)
				{
					state.Graphics.DrawRectangle(pen, brush, xRect);
				}
				else if (pen != null)
				{
					state.Graphics.DrawRectangle(pen, xRect);
				}
			}
			DrawDimPdfText(state.Graphics, lay, state.txtBr, center.X * state.ScaleX - lay.Width / 2.0, center.Y * state.ScaleY - lay.Height / 2.0, state.Visual.FontBold, state.Visual.FontFamily);
		}

		/// <summary>
		/// Only context.type is used; the lookup and the fallback to fb are left to GetDef.
		/// </summary>
		private T ReadDefault<T>(string key, T fb, ref ItemContext context)
		{
			return GetDef(context.type, key, fb);
		}
	}
}
