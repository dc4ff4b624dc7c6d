/*
 * Compares each scanned page of the loaded document (A) with its matching page in a second
 * document (B). The code builds the list of A pages to scan from the scope and the page spec, then
 * runs one page per dispatcher callback. For each page it loads native page handles for A and for
 * the mapped B page. It gathers text, image and path items, recursing into nested form objects,
 * with boxes in canvas space, then pairs them and can add image pixel diffs. Results and counters
 * pile up in shared _cmp fields until the step index passes the page list, at which point the
 * items are sorted and the view refreshes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Windows;
using Licensing;
using PdfTools;
using PdfMatrix = TelraNia.PdfNativeApi.PdfMatrix;
namespace TelraNia
{
	public partial class MainWindow
	{
		/// <summary>
		/// Flags each B index that some A entry maps to, ignoring negative or out-of-range entries,
		/// and lists the rest in ascending order. Duplicate targets are harmless. Example:
		/// _cmpCountB = 4 and map {0,2,2,-1} give unmapped [1,3] and _cmpExtraB = 2.
		/// </summary>
		private void RecomputeExtraBFromMap(PageAligner.AlignmentResult rep)
		{
			// With no map, the previous unmapped list and count are left as they were.
			if (_cmpMapB == null)
			{
				return;
			}
			// The Math.Max guard keeps a negative count from throwing when the array is allocated.
			bool[] mapped = new bool[Math.Max(0, _cmpCountB)];
			foreach (int target in _cmpMapB)
			{
				if (target >= 0 && target < _cmpCountB)
				{
					mapped[target] = true;
				}
			}
			_cmpUnmappedB = new List<int>();
			for (int b = 0; b < _cmpCountB; b++)
			{
				if (!mapped[b])
				{
					_cmpUnmappedB.Add(b);
				}
			}
			_cmpExtraB = _cmpUnmappedB.Count;
		}

		private static List<int> BuildComparePageList(CompareOptions opt, int pagesA, int pagesB, int current)
		{
			return BuildComparePageListEx(opt, pagesA, pagesB, current, out var _);
		}

		private static List<int> BuildComparePageListEx(CompareOptions opt, int pagesA, int pagesB, int current, out bool specIgnored)
		{
			return BuildComparePageListEx(opt, pagesA, pagesB, current, out specIgnored, out var _);
		}

		/// <summary>
		/// Returns zero-based A page indices. Any scope other than current or custom yields every A
		/// page. specIgnored is true when a non-blank spec produced nothing usable and the list
		/// fell back to all of A. specDropped holds merged one-based ranges that the spec asked for
		/// but A cannot supply; it is null outside custom scope.
		/// </summary>
		private static List<int> BuildComparePageListEx(CompareOptions opt, int pagesA, int pagesB, int current, out bool specIgnored, out List<(int Start, int End)> specDropped)
		{
			int maxPages = Math.Max(pagesA, pagesB);
			CompareOptions options = opt ?? CompareOptions.Default;
			List<int> pages = new List<int>();
			specIgnored = false;
			specDropped = null;
			switch (options.Scope)
			{
			case PageScope.CurrentPage:
				// Clamps current into [0, pagesA-1]. Example: current 7 with pagesA 5 gives 4.
				// With pagesA 0 the clamp still adds index 0.
				pages.Add(Math.Min(Math.Max(current, 0), Math.Max(0, pagesA - 1)));
				break;
			case PageScope.CustomPages:
			{
				// The spec is parsed against the larger page count, and indices at or beyond A are
				// then removed. When A has no pages, nothing is removed.
				List<int> parsed = ParsePageSpec(options.PageSpec, maxPages);
				pages.AddRange(parsed);
				if (pagesA > 0)
				{
					pages.RemoveAll(p => p >= pagesA);
				}
				if (pages.Count == 0)
				{
					specIgnored = !string.IsNullOrWhiteSpace(options.PageSpec);
					for (int j = 0; j < pagesA; j++)
					{
						pages.Add(j);
					}
				}
				// For custom scope this list is always non-null, even when the spec is blank.
				specDropped = new List<(int, int)>();
				if (!string.IsNullOrWhiteSpace(options.PageSpec))
				{
					// Collects two kinds of dropped pages: numbers above both counts, and parsed
					// pages that exist only in B, converted back to one-based. Example: pagesA 3,
					// pagesB 5, spec "2,4-7" gives the scan list [1] and dropped segments (6,7),
					// (4,4), (5,5), which merge into (4,7).
					specDropped.AddRange(PageSpecBeyondMax(options.PageSpec, maxPages));
					if (pagesA > 0)
					{
						foreach (int page in parsed)
						{
							if (page >= pagesA)
							{
								specDropped.Add((page + 1, page + 1));
							}
						}
					}
					specDropped = MergePageSegments(specDropped);
				}
				break;
			}
			default:
				for (int i = 0; i < pagesA; i++)
				{
					pages.Add(i);
				}
				break;
			}
			return pages;
		}

		/// <summary>
		/// Turns a one-based spec into sorted, distinct zero-based indices within maxPages. A token
		/// is a single number or a range. An open end such as "5-" or "-5" means page 5 alone, a
		/// reversed range is swapped, and tokens that fail to parse are skipped without notice.
		/// Example: "3,1-2,2" gives [0,1,2].
		/// </summary>
		private static List<int> ParsePageSpec(string spec, int maxPages)
		{
			SortedSet<int> pages = new SortedSet<int>();
			if (string.IsNullOrWhiteSpace(spec) || maxPages <= 0)
			{
				return new List<int>();
			}
			// Accepts ASCII and full-width commas and semicolons, the ideographic comma, and
			// spaces as separators.
			string[] parts = spec.Split(new char[6] { ',', '，', ';', '；', '、', ' ' }, StringSplitOptions.RemoveEmptyEntries);
			foreach (string expr in parts)
			{
				string token = expr.Trim();
				if (token.Length == 0)
				{
					continue;
				}
				// Only the first dash splits the token. "1-2-3" leaves "2-3" unparsable, so the
				// token counts as page 1 alone.
				int dash = token.IndexOf('-');
				if (dash < 0)
				{
					if (int.TryParse(token, out var single))
					{
						AddPage(pages, single, single, maxPages);
					}
					continue;
				}
				bool hasFirst = int.TryParse(token.Substring(0, dash).Trim(), out var first);
				bool hasLast = int.TryParse(token.Substring(dash + 1).Trim(), out var last);
				if (hasFirst || hasLast)
				{
					if (!hasFirst)
					{
						first = last;
					}
					if (!hasLast)
					{
						last = first;
					}
					AddPage(pages, Math.Min(first, last), Math.Max(first, last), maxPages);
				}
			}
			return pages.ToList();
		}

		/// <summary>
		/// Clamps the range to [1, maxPages] and stores zero-based indices. A range entirely
		/// outside adds nothing. Example: from 0 to 2 adds 0 and 1.
		/// </summary>
		private static void AddPage(SortedSet<int> set, int from, int to, int maxPages)
		{
			for (int i = Math.Max(1, from); i <= Math.Min(maxPages, to); i++)
			{
				set.Add(i - 1);
			}
		}

		/// <summary>
		/// Tokenizes the spec exactly as ParsePageSpec does, but reports the one-based parts above
		/// maxPages, unmerged. A range that straddles the limit is clipped to start at maxPages+1.
		/// Example: "3-8" with maxPages 5 gives (6,8).
		/// </summary>
		private static List<(int Start, int End)> PageSpecBeyondMax(string spec, int maxPages)
		{
			List<(int, int)> beyond = new List<(int, int)>();
			if (string.IsNullOrWhiteSpace(spec) || maxPages <= 0)
			{
				return beyond;
			}
			string[] parts = spec.Split(new char[6] { ',', '，', ';', '；', '、', ' ' }, StringSplitOptions.RemoveEmptyEntries);
			foreach (string expr in parts)
			{
				string token = expr.Trim();
				if (token.Length == 0)
				{
					continue;
				}
				int dash = token.IndexOf('-');
				if (dash < 0)
				{
					if (int.TryParse(token, out var single) && single > maxPages)
					{
						beyond.Add((single, single));
					}
					continue;
				}
				bool hasFirst = int.TryParse(token.Substring(0, dash).Trim(), out var first);
				bool hasLast = int.TryParse(token.Substring(dash + 1).Trim(), out var last);
				if (hasFirst || hasLast)
				{
					if (!hasFirst)
					{
						first = last;
					}
					if (!hasLast)
					{
						last = first;
					}
					int low = Math.Min(first, last);
					int high = Math.Max(first, last);
					if (high >= 1 && high > maxPages)
					{
						beyond.Add((Math.Max(low, maxPages + 1), high));
					}
				}
			}
			return beyond;
		}

		/// <summary>
		/// Sorts by start, then end, and folds each segment into the previous one when it overlaps
		/// or touches (start &lt;= end+1). Example: (5,6), (1,2), (3,3) become (1,3), (5,6). A null
		/// or empty input comes back unchanged.
		/// </summary>
		private static List<(int Start, int End)> MergePageSegments(List<(int Start, int End)> segs)
		{
			if (segs == null || segs.Count == 0)
			{
				return segs;
			}
			List<(int Start, int End)> sorted = (from t in segs
				orderby t.Start, t.End
				select t).ToList();
			List<(int Start, int End)> merged = new List<(int Start, int End)> { sorted[0] };
			for (int i = 1; i < sorted.Count; i++)
			{
				var (start, end) = merged[merged.Count - 1];
				if (sorted[i].Start <= end + 1)
				{
					merged[merged.Count - 1] = (start, Math.Max(end, sorted[i].End));
				}
				else
				{
					merged.Add(sorted[i]);
				}
			}
			return merged;
		}

		/// <summary>
		/// Renders each segment as "a-b", or as one number when start equals end, joined with a
		/// separator chosen by language. The total counts every page in every segment. With more
		/// than six segments, only the first six are listed and the total goes into a localized
		/// template.
		/// </summary>
		private static string PageSegmentsText(List<(int Start, int End)> segs)
		{
			if (segs == null || segs.Count == 0)
			{
				return "";
			}
			string separator = (Localizer.IsEnglish ? ", " : "、");
			List<string> parts = new List<string>();
			int total = 0;
			foreach (var seg in segs)
			{
				total += seg.End - seg.Start + 1;
				parts.Add((seg.Start != seg.End) ? (seg.Start + "-" + seg.End) : seg.Start.ToString());
			}
			if (parts.Count > 6)
			{
				return Localizer.Tf("{0} 等，共 {1} 页", string.Join(separator, parts.Take(6)), total);
			}
			return string.Join(separator, parts);
		}

		/// <summary>
		/// Clears per-run failure lists and skip counters. _cmpTruncated, _cmpCounts and _cmpItems
		/// are not touched here.
		/// </summary>
		private void ResetCompareScanStats()
		{
			_cmpFailedPages.Clear();
			_cmpGeomMismatchPages.Clear();
			_cmpTextUnreadable = 0;
			_cmpFormDepthSkipped = 0;
			_cmpPathSegTruncated = 0;
			_cmpPathBudgetSkipped = 0;
			_cmpPixelPairsSkipped = 0;
			_cmpObjTypeSkipped = 0;
			_cmpDxfUnsupported = 0;
			_cmpDxfBodyTruncated = false;
		}

		/// <summary>
		/// k indexes _cmpPages, not a page number. A call whose gen no longer equals _compareGen,
		/// or that arrives after compare mode has ended, exits at once, so callbacks still queued
		/// from an earlier run do nothing.
		/// </summary>
		private void CompareScanStep(int k, int gen)
		{
			if (!_compareMode || gen != _compareGen)
			{
				return;
			}
			// Finishes the run: items are ordered by A page, then by rounded top, then by rounded
			// left. The B box is used when the A box is empty. RebuildCompareOrder runs after the
			// sort, so it sees this order.
			if (k >= _cmpPages.Count)
			{
				_compareRunning = false;
				List<DiffItem> sorted = (from it in _cmpItems
					orderby it.PageA, Math.Round((it.BoxA.Height > 0.0) ? it.BoxA.Y : it.BoxB.Y), Math.Round((it.BoxA.Width > 0.0) ? it.BoxA.X : it.BoxB.X)
					select it).ToList();
				_cmpItems.Clear();
				_cmpItems.AddRange(sorted);
				RebuildCompareOrder();
				UpdateCompareLabel();
				ShowCompareHighlightsOnCurrentPage();
			}
			else
			{
				try
				{
					CompareScanPage(_cmpPages[k]);
				}
				catch (Exception)
				{
					_cmpFailedPages.Add(_cmpPages[k]);
				}
				_compareDone = k + 1;
				UpdateCompareLabel();
				// Queuing the next page at Background priority keeps the call stack flat and lets
				// the progress label and input be handled between pages.
				base.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Background, (Action)delegate
				{
					CompareScanStep(k + 1, gen);
				});
			}
		}

		/// <summary>
		/// For diffs that have a B box but no raw B box, derives the raw box by subtracting the
		/// offset that was added to B coordinates. Example: BoxB at (110,50) with offset (10,0)
		/// gives raw (100,50). Items that already have a raw box are left alone.
		/// </summary>
		private static void FillPixelDiffBRaw(List<DiffItem> found, double dxABoundX, double dxABoundY, double pageWB, double pageHB)
		{
			if (found == null)
			{
				return;
			}
			foreach (DiffItem item in found)
			{
				if (item != null && !(item.BoxBRaw.Width > 0.0) && !(item.BoxBRaw.Height > 0.0) && item.BoxB.Width > 0.0 && item.BoxB.Height > 0.0 && pageWB > 0.0 && pageHB > 0.0)
				{
					item.BoxBRaw = new Rect(item.BoxB.X - dxABoundX, item.BoxB.Y - dxABoundY, item.BoxB.Width, item.BoxB.Height);
				}
			}
		}

		/// <summary>
		/// Without a map the index passes through unchanged. With one, an index outside the map
		/// returns -1, the same as an A page that has no B counterpart.
		/// </summary>
		private int MapB(int pa)
		{
			if (_cmpMapB != null)
			{
				if (pa >= 0 && pa < _cmpMapB.Length)
				{
					return _cmpMapB[pa];
				}
				return -1;
			}
			return pa;
		}

		/// <summary>
		/// Cross and DXF modes are handed off entirely. All four native handles opened here are
		/// closed in the finally block, text pages before their pages, whether the method returns
		/// early, throws or completes.
		/// </summary>
		private void CompareScanPage(int pi)
		{
			if (_cmpCross)
			{
				CompareScanCrossPage(pi);
				return;
			}
			if (_cmpIsDxf)
			{
				CompareScanDxfPage();
				return;
			}
			int pageB = MapB(pi);
			IntPtr pageA = IntPtr.Zero;
			IntPtr pageHandleB = IntPtr.Zero;
			IntPtr textPageA = IntPtr.Zero;
			IntPtr textPageB = IntPtr.Zero;
			try
			{
				// Indices at or beyond the A count leave pageA zero, so only B content is
				// collected for them.
				if (_pdfManager != null && _pdfManager.IsLoaded && pi < _cmpCountA)
				{
					pageA = PdfNativeApi.FPDF_LoadPage(_pdfManager.DocHandle, pi);
				}
				if (_cmpDocB != null && _cmpDocB.IsLoaded && pageB >= 0 && pageB < _cmpCountB)
				{
					pageHandleB = PdfNativeApi.FPDF_LoadPage(_cmpDocB.DocHandle, pageB);
				}
				// A page that should exist but fails to load marks pi as failed. A page missing
				// from both documents is skipped silently.
				bool expectA = pi < _cmpCountA && _pdfManager != null && _pdfManager.IsLoaded;
				bool expectB = pageB >= 0 && pageB < _cmpCountB && _cmpDocB != null && _cmpDocB.IsLoaded;
				if (expectA && pageA == IntPtr.Zero)
				{
					_cmpFailedPages.Add(pi);
					return;
				}
				if (expectB && pageHandleB == IntPtr.Zero)
				{
					_cmpFailedPages.Add(pi);
					return;
				}
				if (pageA == IntPtr.Zero && pageHandleB == IntPtr.Zero)
				{
					return;
				}
				double widthA = ((pageA != IntPtr.Zero) ? PdfNativeApi.FPDF_GetPageWidth(pageA) : 0.0);
				double heightA = ((pageA != IntPtr.Zero) ? PdfNativeApi.FPDF_GetPageHeight(pageA) : 0.0);
				double widthB = ((pageHandleB != IntPtr.Zero) ? PdfNativeApi.FPDF_GetPageWidth(pageHandleB) : 0.0);
				double heightB = ((pageHandleB != IntPtr.Zero) ? PdfNativeApi.FPDF_GetPageHeight(pageHandleB) : 0.0);
				// When a map exists and gives no B page, the whole A page is reported as only in
				// A, and no items are collected.
				if (_cmpMapB != null && pageB < 0)
				{
					AddCrossWholePage(pi, widthA, heightA, DiffKind.OnlyInA, Localizer.T("B 没有对应页"));
					return;
				}
				CompareOptions options = _cmpOpt ?? CompareOptions.Default;
				double offsetX = 0.0;
				double offsetY = 0.0;
				if (pageA != IntPtr.Zero && pageHandleB != IntPtr.Zero)
				{
					// The anchor offset plus the user offset is added to every B item's box, so B
					// boxes land in A's frame for pairing. It applies only when both pages loaded.
					AnchorOffset(options.Anchor, widthA, heightA, widthB, heightB, out offsetX, out offsetY);
					offsetX += options.OffsetX;
					offsetY += options.OffsetY;
				}
				int rotA = ((pageA != IntPtr.Zero) ? PdfNativeApi.FPDFPage_GetRotation(pageA) : 0);
				int rotB = ((pageHandleB != IntPtr.Zero) ? PdfNativeApi.FPDFPage_GetRotation(pageHandleB) : 0);
				// A size difference over one point on either axis, or any rotation difference, is
				// recorded. The page is still compared.
				if (pageA != IntPtr.Zero && pageHandleB != IntPtr.Zero && (Math.Abs(widthA - widthB) > 1.0 || Math.Abs(heightA - heightB) > 1.0 || rotA != rotB))
				{
					_cmpGeomMismatchPages.Add(pi);
				}
				textPageA = ((pageA != IntPtr.Zero) ? PdfNativeApi.FPDFText_LoadPage(pageA) : IntPtr.Zero);
				textPageB = ((pageHandleB != IntPtr.Zero) ? PdfNativeApi.FPDFText_LoadPage(pageHandleB) : IntPtr.Zero);
				// One stats object serves both sides. Its counters add up across A and B, and the
				// path byte budget is shared, so items from A can use up budget before B is read.
				PageItemCache stats = new PageItemCache();
				List<PageItem> itemsA = CollectPageItems(pageA, textPageA, rotA, widthA, heightA, 0.0, 0.0, options.CompareImagePixels, stats);
				List<PageItem> itemsB = CollectPageItems(pageHandleB, textPageB, rotB, widthB, heightB, offsetX, offsetY, options.CompareImagePixels, stats);
				_cmpTextUnreadable += stats.TextUnreadable;
				_cmpFormDepthSkipped += stats.FormDepthSkipped;
				_cmpPathSegTruncated += stats.PathSegTruncated;
				_cmpPathBudgetSkipped += stats.PathBudgetSkipped;
				_cmpObjTypeSkipped += stats.ObjTypeSkipped;
				// 60000 is the same cap at which CollectInto stops, so reaching it means items may
				// be missing.
				if (itemsA.Count >= 60000 || itemsB.Count >= 60000)
				{
					_cmpTruncated = true;
				}
				if (stats.PathBudgetSkipped > 0)
				{
					_cmpTruncated = true;
				}
				List<DiffItem> diffs = PairPage(pi, itemsA, itemsB, options.PosTolPt);
				// Pixel diffs need both pages and both documents loaded. The two counts passed in
				// cover every image item collected on each side, taken before any pairing.
				if (options.CompareImagePixels && pageA != IntPtr.Zero && pageHandleB != IntPtr.Zero && _pdfManager != null && _pdfManager.IsLoaded && _cmpDocB != null && _cmpDocB.IsLoaded)
				{
					int unmappedImgA = 0;
					int unmappedImgB = 0;
					foreach (PageItem itemA in itemsA)
					{
						if (itemA.Content == ContentKind.Image)
						{
							unmappedImgA++;
						}
					}
					foreach (PageItem itemB in itemsB)
					{
						if (itemB.Content == ContentKind.Image)
						{
							unmappedImgB++;
						}
					}
					diffs = ApplyImagePixelDiffs(diffs, _pdfManager.DocHandle, pageA, rotA, _cmpDocB.DocHandle, pageHandleB, rotB, options.PosTolPt, unmappedImgA, unmappedImgB, widthA, heightA, widthB, heightB, out bool pixelTruncated, out int skipped);
					if (pixelTruncated)
					{
						_cmpTruncated = true;
					}
					_cmpPixelPairsSkipped += skipped;
				}
				// PageB is -1 on every diff when no B page was loaded.
				foreach (DiffItem diff in diffs)
				{
					diff.PageWA = widthA;
					diff.PageHA = heightA;
					diff.PageWB = widthB;
					diff.PageHB = heightB;
					diff.PageB = ((pageHandleB != IntPtr.Zero) ? pageB : (-1));
				}
				FillPixelDiffBRaw(diffs, offsetX, offsetY, widthB, heightB);
				// Every diff is counted by kind, Identical included, but only non-identical ones
				// are stored. Past 60000 stored items, further diffs are still counted but
				// dropped, and the run is flagged as truncated.
				foreach (DiffItem diff in diffs)
				{
					_cmpCounts[(int)diff.Kind]++;
					if (diff.Kind != DiffKind.Identical)
					{
						if (_cmpItems.Count >= 60000)
						{
							_cmpTruncated = true;
							continue;
						}
						_cmpItems.Add(diff);
					}
				}
			}
			catch (Exception)
			{
				_cmpFailedPages.Add(pi);
			}
			finally
			{
				if (textPageA != IntPtr.Zero)
				{
					PdfNativeApi.FPDFText_ClosePage(textPageA);
				}
				if (textPageB != IntPtr.Zero)
				{
					PdfNativeApi.FPDFText_ClosePage(textPageB);
				}
				if (pageA != IntPtr.Zero)
				{
					PdfNativeApi.FPDF_ClosePage(pageA);
				}
				if (pageHandleB != IntPtr.Zero)
				{
					PdfNativeApi.FPDF_ClosePage(pageHandleB);
				}
			}
		}

		/// <summary>
		/// Copies the object index at each nesting level from 0 to depth. Example: buf {2,5,0,0} at
		/// depth 1 gives {2,5}.
		/// </summary>
		private static int[] PathOf(int[] buf, int depth)
		{
			int[] path = new int[depth + 1];
			Array.Copy(buf, path, depth + 1);
			return path;
		}

		/// <summary>
		/// Passing null stats means counters are not kept and the path byte budget is not enforced.
		/// </summary>
		private static List<PageItem> CollectPageItems(IntPtr page, IntPtr textPage, int rot, double pw, double ph, double dx, double dy, bool imagePixels)
		{
			return CollectPageItems(page, textPage, rot, pw, ph, dx, dy, imagePixels, null);
		}

		/// <summary>
		/// Starts from the identity matrix at depth 0. The four-slot path buffer covers depths 0 to
		/// 3, the deepest level the recursion reaches.
		/// </summary>
		private static List<PageItem> CollectPageItems(IntPtr page, IntPtr textPage, int rot, double pw, double ph, double dx, double dy, bool imagePixels, PageItemCache stats)
		{
			List<PageItem> list = new List<PageItem>();
			CollectInto(page, textPage, rot, pw, ph, dx, dy, imagePixels, new PdfMatrix
			{
				a = 1f,
				b = 0f,
				c = 0f,
				d = 1f,
				e = 0f,
				f = 0f
			}, 0, list, new int[4], isForm: false, stats);
			return list;
		}

		private static void CollectInto(IntPtr page, IntPtr textPage, int rot, double pw, double ph, double dx, double dy, bool imagePixels, PdfMatrix preMat, int depth, List<PageItem> list, int[] pathBuf)
		{
			CollectInto(page, textPage, rot, pw, ph, dx, dy, imagePixels, preMat, depth, list, pathBuf, isForm: false, null);
		}

		private static void CollectInto(IntPtr page, IntPtr textPage, int rot, double pw, double ph, double dx, double dy, bool imagePixels, PdfMatrix preMat, int depth, List<PageItem> list, int[] pathBuf, bool isForm, PageItemCache stats)
		{
			// The list cap halts the whole traversal, including nested calls, and is checked again
			// for each object.
			if (page == IntPtr.Zero || pw <= 0.0 || ph <= 0.0 || list.Count >= 60000)
			{
				return;
			}
			// page is a page handle at the top level and a form object handle when isForm is true.
			int count = (isForm ? PdfNativeApi.FPDFFormObj_CountObjects(page) : PdfNativeApi.FPDFPage_CountObjects(page));
			for (int i = 0; i < count; i++)
			{
				if (list.Count >= 60000)
				{
					break;
				}
				// The index is written before the object is examined, so items inside a nested
				// form carry the parent's index in their path.
				pathBuf[depth] = i;
				IntPtr obj = (isForm ? PdfNativeApi.FPDFFormObj_GetObject(page, i) : PdfNativeApi.FPDFPage_GetObject(page, i));
				if (obj == IntPtr.Zero)
				{
					continue;
				}
				int type = PdfNativeApi.FPDFPageObj_GetType(obj);
				// Type 5 objects with children are entered while depth is below 3, with their
				// matrix folded into preMat. A type 5 object with no children falls through and is
				// counted as a skipped type.
				if (type == 5 && depth < 3 && PdfNativeApi.FPDFFormObj_CountObjects(obj) > 0)
				{
					PdfNativeApi.FPDFPageObj_GetMatrix(obj, out var formMatrix);
					CollectInto(obj, textPage, rot, pw, ph, dx, dy, imagePixels, MulMat(preMat, formMatrix), depth + 1, list, pathBuf, isForm: true, stats);
					continue;
				}
				// Type 5 objects at depth 3 are counted and skipped together with all their
				// contents.
				if (type == 5 && depth >= 3)
				{
					if (stats != null)
					{
						stats.FormDepthSkipped++;
					}
					continue;
				}
				// Type 1 is handled as text, 3 as image, and 2 falls through to the path branch.
				// Every other type is counted and skipped.
				if (type != 1 && type != 2 && type != 3)
				{
					if (stats != null)
					{
						stats.ObjTypeSkipped++;
					}
					continue;
				}
				if (!PdfNativeApi.FPDFPageObj_GetBounds(obj, out var left, out var bottom, out var right, out var top))
				{
					continue;
				}
				// Only objects under half a unit in both directions are dropped, so a thin but
				// long line is kept.
				if (right - left < 0.5f && top - bottom < 0.5f)
				{
					continue;
				}
				// Nested bounds are in form space. All four corners are transformed and their
				// axis-aligned hull is taken, so a rotated or skewed form still gets a covering
				// box. At depth 0 the bounds are used as they are.
				if (depth > 0)
				{
					Point p = TransformPoint(preMat, left, bottom);
					Point p2 = TransformPoint(preMat, right, bottom);
					Point p3 = TransformPoint(preMat, left, top);
					Point p4 = TransformPoint(preMat, right, top);
					double minX = Math.Min(Math.Min(p.X, p2.X), Math.Min(p3.X, p4.X));
					double maxX = Math.Max(Math.Max(p.X, p2.X), Math.Max(p3.X, p4.X));
					double minY = Math.Min(Math.Min(p.Y, p2.Y), Math.Min(p3.Y, p4.Y));
					double maxY = Math.Max(Math.Max(p.Y, p2.Y), Math.Max(p3.Y, p4.Y));
					left = (float)minX;
					bottom = (float)minY;
					right = (float)maxX;
					top = (float)maxY;
				}
				// RawBox keeps the unshifted canvas rectangle. Box adds dx and dy and enforces a
				// minimum of 1 on each side, so zero-thickness lines still have area.
				Rect rect = PdfElementManager.MapBoundsUserToCanvas(rot, left, bottom, right, top, pw, ph, 1.0, 1.0);
				Rect box = new Rect(rect.X + dx, rect.Y + dy, Math.Max(1.0, rect.Width), Math.Max(1.0, rect.Height));
				if (type == 1)
				{
					// Text whose normalized signature is empty is counted as unreadable and never
					// paired.
					string text = PdfNativeApi.GetTextObjContent(obj, textPage) ?? "";
					string textSig = NormalizeTextSig(text);
					if (textSig.Length == 0)
					{
						if (stats != null)
						{
							stats.TextUnreadable++;
						}
						continue;
					}
					string style = TextStyleSig(obj, out var fontSize, out var rgb);
					// Labels keep the first 24 characters and add an ellipsis when the text is
					// longer.
					list.Add(new PageItem
					{
						Content = ContentKind.Text,
						Box = box,
						RawBox = rect,
						Sig = textSig,
						Style = style,
						TextFull = text,
						FontSize = fontSize,
						TextColor = rgb,
						Label = ((text.Length > 24) ? (text.Substring(0, 24) + "…") : text),
						Path = PathOf(pathBuf, depth)
					});
					continue;
				}
				if (type == 3)
				{
					// Sig is the pixel size "WxH". "#fingerprint" is appended only when pixel
					// comparison is on and a fingerprint was obtained, so otherwise same-size
					// images share a Sig. The label adds the box size in points to one decimal.
					PdfNativeApi.TryGetImagePixelSize(obj, out var width, out var height);
					string fingerprint = null;
					if (imagePixels)
					{
						PdfNativeApi.TryGetImageContentFingerprint(obj, out fingerprint);
					}
					string sizeText = ((width > 0 && height > 0) ? $"{width}x{height}" : "");
					list.Add(new PageItem
					{
						Content = ContentKind.Image,
						Box = box,
						RawBox = rect,
						Path = PathOf(pathBuf, depth),
						Sig = ((!string.IsNullOrEmpty(fingerprint)) ? (sizeText + "#" + fingerprint) : sizeText),
						Label = (((sizeText.Length > 0) ? sizeText : "") + Localizer.Tf("（{0}×{1}pt）", (ToTenthsRounded(box.Width) / 10.0).ToString("0.#"), (ToTenthsRounded(box.Height) / 10.0).ToString("0.#")))
					});
					continue;
				}
				// Paths whose segments or points cannot be read are skipped without being counted.
				if (!ReadPath(obj, out var sig, out var xs, out var ys, out var types, out var pathStyle, out var segCount))
				{
					continue;
				}
				// ReadPath keeps only the first 4096 segments. Longer paths are counted here.
				if (segCount > 4096 && stats != null)
				{
					stats.PathSegTruncated++;
				}
				if (stats != null)
				{
					// Estimates memory as two bytes per string character plus four per float.
					// Example: sig 100, types 20 and style 10 characters with 10 points each give
					// 130×2 + 20×4 = 340. A path that would exceed the budget is skipped and
					// counted, but later smaller paths may still fit.
					long bytes = ((long)sig.Length + (long)((types != null) ? types.Length : 0) + (long)((pathStyle != null) ? pathStyle.Length : 0)) * 2L + ((xs != null && ys != null) ? ((long)xs.Length + (long)ys.Length) : 0L) * 4L;
					if (stats.PathBytes + bytes > 268435456L)
					{
						stats.PathBudgetSkipped++;
						continue;
					}
					stats.PathBytes += bytes;
				}
				list.Add(new PageItem
				{
					Content = ContentKind.Path,
					Box = box,
					RawBox = rect,
					Sig = sig,
					Style = pathStyle,
					PathTypes = types,
					PtsX = xs,
					PtsY = ys,
					SegCount = segCount,
					Label = Localizer.Tf("{0}×{1}pt·{2}段", (ToTenthsRounded(box.Width) / 10.0).ToString("0.#"), (ToTenthsRounded(box.Height) / 10.0).ToString("0.#"), segCount),
					Path = PathOf(pathBuf, depth)
				});
			}
		}

		private static string PathSignature(IntPtr obj)
		{
			// Returns an empty string when the path cannot be read.
			return ReadPath(obj, out var sig, out var _, out var _, out var _, out var _, out var _) ? sig : "";
		}

		/// <summary>
		/// Reads up to 4096 segments and transforms each point by the object's own matrix only;
		/// form matrices are not applied. It returns false if the path has no segments or any
		/// segment or point is unreadable. segCount always reports the full segment count, even
		/// when only part was read.
		/// </summary>
		private static bool ReadPath(IntPtr obj, out string sig, out float[] xs, out float[] ys, out string types, out string style, out int segCount)
		{
			sig = "";
			xs = null;
			ys = null;
			types = null;
			style = null;
			segCount = 0;
			int count = PdfNativeApi.FPDFPath_CountSegments(obj);
			if (count <= 0)
			{
				return false;
			}
			segCount = count;
			int used = ((count > 4096) ? 4096 : count);
			int[] segTypes = new int[used];
			bool[] segClosed = new bool[used];
			double[] px = new double[used];
			double[] py = new double[used];
			PdfNativeApi.FPDFPageObj_GetMatrix(obj, out var matrix);
			for (int i = 0; i < used; i++)
			{
				IntPtr segment = PdfNativeApi.FPDFPath_GetPathSegment(obj, i);
				if (segment == IntPtr.Zero)
				{
					return false;
				}
				segTypes[i] = PdfNativeApi.FPDFPathSegment_GetType(segment);
				segClosed[i] = PdfNativeApi.FPDFPathSegment_GetClose(segment);
				if (!PdfNativeApi.FPDFPathSegment_GetPoint(segment, out var x, out var y))
				{
					return false;
				}
				Point point = TransformPoint(matrix, x, y);
				px[i] = point.X;
				py[i] = point.Y;
			}
			style = PathStyleSig(obj);
			sig = PathSignatureOf(segTypes, segClosed, px, py, style);
			xs = new float[used];
			ys = new float[used];
			StringBuilder typeText = new StringBuilder(used);
			for (int j = 0; j < used; j++)
			{
				xs[j] = (float)px[j];
				ys[j] = (float)py[j];
				// Writes two characters per segment: the type as a digit clamped to 0–9, then 'c'
				// or 'o'. Example: a closed type-1 segment gives "1c".
				typeText.Append((char)(48 + Math.Min(9, Math.Max(0, segTypes[j])))).Append(segClosed[j] ? 'c' : 'o');
			}
			types = typeText.ToString();
			return true;
		}

		/// <summary>
		/// The effective size is the nominal font size times the length of the matrix's (b, d)
		/// column. Example: size 10 with b 0 and d 2 gives 20. Sizes that are unreadable,
		/// non-finite or not positive become 0, both before and after scaling.
		/// </summary>
		private static string TextStyleSig(IntPtr obj, out double fontSize, out uint rgb)
		{
			fontSize = 0.0;
			try
			{
				fontSize = PdfNativeApi.FPDFTextObj_GetFontSize(obj);
			}
			catch
			{
				fontSize = 0.0;
			}
			if (double.IsNaN(fontSize) || double.IsInfinity(fontSize) || fontSize <= 0.0)
			{
				fontSize = 0.0;
			}
			if (fontSize > 0.0)
			{
				try
				{
					if (PdfNativeApi.FPDFPageObj_GetMatrix(obj, out var matrix))
					{
						double scale = Math.Sqrt((double)matrix.b * (double)matrix.b + (double)matrix.d * (double)matrix.d);
						if (scale > 1E-06)
						{
							fontSize *= scale;
						}
					}
				}
				catch
				{
				}
			}
			if (double.IsNaN(fontSize) || double.IsInfinity(fontSize) || fontSize <= 0.0)
			{
				fontSize = 0.0;
			}
			// If reading the fill colour throws, the channels stay 0, which is black. Alpha is
			// read but plays no part in the signature.
			uint red = 0u;
			uint green = 0u;
			uint blue = 0u;
			uint alpha = 255u;
			try
			{
				PdfNativeApi.FPDFPageObj_GetFillColor(obj, out red, out green, out blue, out alpha);
			}
			catch
			{
			}
			rgb = ((red & 0xFF) << 16) | ((green & 0xFF) << 8) | (blue & 0xFF);
			// The size is written in half-points, rounded away from zero, followed by six hex
			// digits of colour. Example: 10.25 becomes 20.5, then 21, giving "21|FF0000" for red.
			return ((int)Math.Round(fontSize * 2.0, MidpointRounding.AwayFromZero)).ToString() + "|" + rgb.ToString("X6");
		}

		/// <summary>
		/// Builds the style, then each segment's type, closed flag, and coordinates relative to the
		/// first point, each passed through ToTenthsRounded. The same shape moved elsewhere with
		/// the same style therefore gets the same signature. closes may be null, which marks every
		/// segment as open, and count is the shortest of the three arrays.
		/// </summary>
		private static string PathSignatureOf(int[] types, bool[] closes, double[] xs, double[] ys, string style)
		{
			if (types == null || xs == null || ys == null)
			{
				return "";
			}
			int count = Math.Min(types.Length, Math.Min(xs.Length, ys.Length));
			if (count <= 0)
			{
				return "";
			}
			StringBuilder sb = new StringBuilder(count * 14 + 40);
			sb.Append(style).Append('|');
			double originX = xs[0];
			double originY = ys[0];
			for (int i = 0; i < count; i++)
			{
				sb.Append(types[i]).Append((closes != null && closes[i]) ? 'c' : 'o').Append(ToTenthsRounded(xs[i] - originX))
					.Append(',')
					.Append(ToTenthsRounded(ys[i] - originY))
					.Append(';');
			}
			return sb.ToString();
		}
	}
}
