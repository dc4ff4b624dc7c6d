/*
 * Handles two jobs of the main window: seam stamps that hang over a page edge, and the
 * click-by-click drawing of dimensions and shapes. For a seam stamp, the overhang past an edge is
 * measured and split into equal cells. Each cell gets a center shift and a clip rectangle that
 * place it on a strip of a target page. Corner cases combine a vertical-edge and a horizontal-edge
 * overflow. The page margins grow to show what sticks out, and drag clamping keeps a seam stamp
 * partly on its page. HandleDraw is a state machine driven by _mode and _drawStep: it builds
 * _previewVisual on the first click and records or removes it on the last.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Threading;
using Editing;
using L = TelraNia.Localizer;

namespace TelraNia;

public partial class MainWindow {
	/// <summary>
	/// Only a stamp that crosses an edge of a canvas with a positive size is scrolled to; the
	/// target is the center of its bounds in canvas coordinates.
	/// </summary>
	private void ScrollSeamSourceIntoView(StampVisual sv) {
		if (sv == null || MainCanvas == null) return;
		var vw = MainCanvas.ActualWidth; var vh = MainCanvas.ActualHeight;
		if (!(vw > 0) || !(vh > 0) || !StampCrossesPageEdge(sv, vw, vh)) return;
		var rect = sv.GetBounds();
		if (rect.IsEmpty) return;
		var target = new Point((rect.Left + rect.Right) * 0.5, (rect.Top + rect.Bottom) * 0.5);
		// Queued at Background priority, so the animated scroll runs after the dispatcher's
		// pending layout and render work rather than inside this call.
		Dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(() => MainCanvas.AnimateScrollToCanvasPoint(target)));
	}

	/// <summary>在第 page 页生成一个骑缝切片：克隆图章，中心移到 at，裁剪为 cut。</summary>
	private void AddSeamSlice(StampVisual sv, int page, Point at, Rect cut) {
		if (CloneVisual(sv) is not StampVisual twin) return;
		// The twin shares the source's SeamId but has SeamEnabled cleared and SeamCopy set.
		// ClampMarkCenter therefore does not treat it as a seam source, and
		// UpdateSeamOverhangExtent measures it only inside its SeamClip.
		twin.SeamEnabled = false; twin.SeamCopy = true; twin.SeamId = sv.SeamId; twin.SeamEndPage = 0;
		twin.Center = at; twin.SeamClip = cut;
		twin.Render();
		AddVisualToPage(page, twin);
	}

	/// <summary>检测骑缝章覆盖图的溢出方向，按越界量从大到小排序。</summary>
	private static List<int> SeamCrossEdges(Rect b, double pw, double ph) {
		var list = new List<int>();
		if (SeamEdgeOverflow(b, 0, pw, ph) > 0.5) list.Add(0);
		if (SeamEdgeOverflow(b, 1, pw, ph) > 0.5) list.Add(1);
		if (SeamEdgeOverflow(b, 2, pw, ph) > 0.5) list.Add(2);
		if (SeamEdgeOverflow(b, 3, pw, ph) > 0.5) list.Add(3);
		// An edge counts only past half a unit of overflow, and the largest overflow comes first:
		// bounds from -5 to 130 on a 100-wide page give right 30 and left 5, so the result is [0,
		// 1].
		list.Sort((x, y) => SeamEdgeOverflow(b, y, pw, ph).CompareTo(SeamEdgeOverflow(b, x, pw, ph)));
		return list;
	}

	/// <summary>第 edge 条边 (0=右,1=左,2=下,3=上) 上的越界量（本页坐标）。</summary>
	private static double SeamEdgeOverflow(Rect b, int edge, double pw, double ph) {
		// Edge codes are 0 right, 1 left, 2 bottom; any other value is read as the top edge.
		switch (edge) {
			case 0: return Math.Max(0, b.Right - pw);
			case 1: return Math.Max(0, -b.Left);
			case 2: return Math.Max(0, b.Bottom - ph);
			default: return Math.Max(0, -b.Top);
		}
	}

	/// <summary>一维贴合：返回平移量 shift，使 [s0+shift, s1+shift] 尽量落在 [0, len] 内；装得下就推回范围内，装不下就居中。</summary>
	private static double SeamFitAxis(double s0, double s1, double len, double shift) {
		// A non-positive length or an empty span leaves the given shift untouched.
		if (!(len > 0) || !(s1 > s0)) return shift;
		var a = s0 + shift; var b = s1 + shift;
		// When the span is wider than the range, the incoming shift is ignored and the span is
		// centered: s0 = -20, s1 = 130, len = 100 give (100 + 20 - 130) / 2 = -5, placing it at
		// -25 to 125.
		if (b - a > len) return (len - s0 - s1) / 2.0;
		// Otherwise the far end is pulled back first, then the near end is pushed up to 0: s0 =
		// 10, s1 = 40, len = 100 and shift 80 become 60, putting the span at 70 to 100.
		if (b > len) shift -= b - len;
		a = s0 + shift;
		if (a < 0) shift += -a;
		return shift;
	}

	/// <summary>垂直边溢出（左/右）的第 k 个角切片：水平方向取溢出段的第 k 格，垂直方向随水平边溢出切格或贴回页内。</summary>
	private static bool SeamCornerSliceV(StampVisual sv, Rect b, double pw, double ph, double tw, double th,
			bool vRight, bool hTop, double ovV, double ovH, int k, int count,
			out Point center, out Rect clip) {
		center = sv?.Center ?? new Point(0, 0); clip = Rect.Empty;
		if (sv == null || count <= 0 || k < 0 || !(ovV > 0) || b.IsEmpty) return false;
		// The vertical-edge overflow ovV is cut into count equal cells of width cw; this slice
		// carries cell k.
		double cw = ovV / count;
		// Example on the right: pw = 100, ovV = 40 and count = 2 give cw = 20, and cell k = 1
		// starts at n1 = 120 in this page's coordinates.
		double n1 = vRight ? pw + k * cw : -(k + 1) * cw;       // 本页切面左/上
		// With tw = 100 that cell moves to n2 = 80, filling the last cw of the target width, so
		// dsx = -40. On the left, cell k moves from -(k + 1) * cw to 0.
		double n2 = vRight ? tw - cw : 0;                       // 右切行延伸到此 / 左切行起点（右切自身切面起点）
		double dsx = n2 - n1;                                   // 十字中心水平平移
		double dsy;
		// When the horizontal edge also overflows, the vertical axis is cut into cells the same
		// way, with top cells landing at 0 and bottom cells at th - ch.
		if (ovH > 0) { double ch = ovH / count; double hOo = hTop ? -(k + 1) * ch : ph + k * ch; double hOnd = hTop ? 0 : th - ch; dsy = hOnd - hOo; }
		else dsy = SeamFitAxis(b.Top, b.Bottom, th, hTop ? -b.Top : th - b.Bottom);
		center = new Point(sv.Center.X + dsx, sv.Center.Y + dsy);
		double tA = n2; double tB = n2 + cw;
		double n3 = Math.Max(0, b.Top + dsy); double n4 = Math.Min(th, b.Bottom + dsy);
		// Slices thinner than half a unit on either axis are dropped, returning false with clip
		// left Empty.
		if (!(tB - tA > 0.5) || !(n4 - n3 > 0.5)) return false;
		clip = new Rect(tA, n3, tB - tA, n4 - n3);
		return true;
	}

	/// <summary>水平边溢出（上/下）的第 k 个角切片：垂直方向取溢出段的第 k 格，水平方向按垂直边溢出格平移并裁剪。</summary>
	private static bool SeamCornerSliceH(StampVisual sv, Rect b, double pw, double ph, double tw, double th,
			bool vRight, bool hTop, double ovV, double ovH, int k, int count,
			out Point center, out Rect clip) {
		center = sv?.Center ?? new Point(0, 0); clip = Rect.Empty;
		if (sv == null || count <= 0 || k < 0 || !(ovH > 0) || b.IsEmpty) return false;
		double ch = ovH / count;
		double n1 = hTop ? -(k + 1) * ch : ph + k * ch;         // 本行切面上/下
		double n2 = hTop ? 0 : th - ch;                         // 上切列起点（上切自身切面起点）
		double dsy = n2 - n1;                                   // 十字中心垂直平移
		double cw = ovV / count;
		// Horizontally this slice covers the part of the stamp before cell k on the right, or
		// after it on the left.
		double oL = vRight ? b.Left : -k * cw; double oR = vRight ? pw + k * cw : b.Right;
		// This is the same shift as the vertical-edge slice: (tw - cw) - (pw + k * cw) on the
		// right, and 0 - (-(k + 1) * cw) on the left.
		double dsx = vRight ? tw - cw - (pw + k * cw) : (k + 1) * cw;
		center = new Point(sv.Center.X + dsx, sv.Center.Y + dsy);
		double t1 = oL + dsx; double t2 = oR + dsx;
		// The clamp keeps the clip out of the cw-wide strip where SeamCornerSliceV puts its cell
		// ([tw - cw, tw] on the right, [0, cw] on the left) and within the target width.
		if (vRight) { t2 = Math.Min(t2, tw - cw); t1 = Math.Max(t1, 0); }
		else { t1 = Math.Max(t1, cw); t2 = Math.Min(t2, tw); }
		double tA = n2; double tB = n2 + ch;
		if (!(t2 - t1 > 0.5) || !(tB - tA > 0.5)) return false;
		clip = new Rect(t1, tA, t2 - t1, tB - tA);
		return true;
	}

	/// <summary>图章范围是否越出本页边界（超出就转骑缝章）。</summary>
	private static bool StampCrossesPageEdge(StampVisual sv, double w, double h) {
		if (sv == null || !(w > 0) || !(h > 0)) return false;
		var b = sv.GetBounds();
		// True when any side sticks out by more than half a unit.
		return b.Right - w > 0.5 || -b.Left > 0.5 || b.Bottom - h > 0.5 || -b.Top > 0.5;
	}

	/// <summary>在多页文档的非末页上，选中的图章被拖出页面边界时弹窗询问是否转为骑缝章。</summary>
	private void HandleStampDraggedOverEdge() {
		// Only a loaded PDF with more than one page qualifies, and the current page must not be
		// the last one.
		if (_openedPdfBytes == null || _pdfManager == null || !_pdfManager.IsLoaded) return;
		var total = _pdfManager.GetPageCount();
		if (total <= 1) return;
		if (_currentPage < 0 || _currentPage >= total - 1) return;
		double w = MainCanvas.ActualWidth, h = MainCanvas.ActualHeight;
		if (!(w > 0) || !(h > 0)) return;
		var overhang = new SeamOverhangContext { owner = this, w = w, h = h };
		// Only visible selected stamps that cross the edge, as judged by the overhang context, are
		// offered.
		var stamps = _selection.OfType<StampVisual>().Where(sv => !sv.IsHidden && overhang.CrossesPageEdge(sv)).ToList();
		if (stamps.Count == 0) return;
		var ans = UiMessageBox.Show(this, L.T("图章超出了页面边界，转为骑缝章并把伸出部分分摊到后续页面吗？"), L.T("骑缝章"),
			MessageBoxButton.YesNo, MessageBoxImage.Question);
		// A refusal adds the stamps to _seamDeclinedStamps and refreshes the page margins.
		if (ans != MessageBoxResult.Yes) { foreach (var sv in stamps) _seamDeclinedStamps.Add(sv); UpdateSeamOverhangExtent(); return; }
		// 询问终止页。
		var isect = IntegerInputDialog.Show(this, L.T("骑缝章·终止页"), L.Tf("伸出部分分摊到第几页？（{0}–{1}，取消 = 到最后一页）", _currentPage + 2, total), total);
		// The answer is a 1-based page from _currentPage + 2 to total. With _currentPage = 2 and
		// total = 10, the values 4 to 10 are kept, while 3, an out-of-range value or a cancelled
		// dialog give 0, which the prompt presents as the last page.
		var end = overhang.endPage = isect.HasValue && isect.Value > _currentPage + 1 && isect.Value <= total ? isect.Value : 0;
		foreach (var sv in stamps) {
			sv.SeamEnabled = true; sv.SeamEndPage = end;
			if (sv.SeamId == Guid.Empty) sv.SeamId = Guid.NewGuid();
			RebuildSeamCopies(sv);
			var apply = new SeamStampApplyContext { SeamVisual = sv, SeamOwner = overhang };
			// Each stamp gets its own undo entry: undo turns the seam off and redo turns it back
			// on through the apply context.
			Record(new AnnotationActionCommand(apply.DisableSeam, apply.EnableSeam));
		}
		MarkDirty();
	}

	/// <summary>
	/// Finds how far visible stamps stick out on each side of the page and widens
	/// PageSurroundGrid's margin by that much, so the overhang stays on screen.
	/// </summary>
	private void UpdateSeamOverhangExtent() {
		if (PageSurroundGrid == null) return;
		double left = 0, top = 0, right = 0, bottom = 0;
		var cw = CanvasBorder?.Width ?? 0; var ch = CanvasBorder?.Height ?? 0;
		// Page size comes from CanvasBorder's Width and Height, falling back to the canvas's
		// actual size when those are not positive.
		if (!(cw > 0) || !(ch > 0)) { cw = MainCanvas?.ActualWidth ?? 0; ch = MainCanvas?.ActualHeight ?? 0; }
		if (cw > 0 && ch > 0 && HasOpenDocument) {
			var sx = CanvasScale != null ? Math.Max(0.05, CanvasScale.ScaleX) : 1.0;
			var sy = CanvasScale != null ? Math.Max(0.05, CanvasScale.ScaleY) : 1.0;
			foreach (var v in MainCanvas.Visuals) {
				if (v is not StampVisual sv || sv.PageCopy || sv.IsHidden) continue;
				var b = sv.GetBounds(); if (b.IsEmpty) continue;
				// A seam copy contributes only the part inside its clip, and is skipped if its
				// bounds and clip don't meet.
				if (sv.SeamCopy && !sv.SeamClip.IsEmpty) { var cb = Rect.Intersect(b, sv.SeamClip); if (cb.IsEmpty) continue; b = cb; }
				right = Math.Max(right, b.Right - cw); left = Math.Max(left, -b.Left); bottom = Math.Max(bottom, b.Bottom - ch); top = Math.Max(top, -b.Top);
			}
			right = Math.Max(0, right); left = Math.Max(0, left); bottom = Math.Max(0, bottom); top = Math.Max(0, top);
			// Overhang is in page units, spanning the page plus the overhang; it is Empty when
			// nothing sticks out.
			if (CanvasBorder != null) CanvasBorder.Overhang = left > 0 || top > 0 || right > 0 || bottom > 0 ? new Rect(-left, -top, cw + left + right, ch + top + bottom) : Rect.Empty;
			// The margin is in screen units, so the extents are scaled: a stamp reaching 130 on a
			// 100-wide page at ScaleX 1.5 gives a right margin of 8 + 45 = 53.
			right *= sx; left *= sx; bottom *= sy; top *= sy;
		} else if (CanvasBorder != null) CanvasBorder.Overhang = Rect.Empty;
		PageSurroundGrid.Margin = new Thickness(8 + left, 8 + top, 8 + right, 8 + bottom);
	}

	/// <summary>骑缝章提交时一次性计算好的十字中心调整量（不依赖渲染缓存）。
	/// 静止轴：装得下就把图章平移回边界内，装不下就不动。</summary>
	private static Vector SeamStaticAxisFit(Rect b, double pw, double ph, bool alongX) {
		// Unlike SeamFitAxis this never centers. A stamp larger than the page on that axis stays
		// put, and an empty rectangle or page gives no shift.
		if (b.IsEmpty || !(pw > 0) || !(ph > 0)) return new Vector(0, 0);
		double dx = 0, dy = 0;
		if (alongX) { // 沿右边界溢出 → y 轴
			// Bottom is checked before top: ph = 100 with bounds from 80 to 120 give dy = -20.
			if (b.Height > ph) dy = 0; else if (b.Bottom > ph) dy = ph - b.Bottom; else if (b.Top < 0) dy = -b.Top;
		} else {       // 沿下边界溢出 → x 轴
			if (b.Width > pw) dx = 0; else if (b.Right > pw) dx = pw - b.Right; else if (b.Left < 0) dx = -b.Left;
		}
		return new Vector(dx, dy);
	}

	/// <summary>第 k 个页切片（覆盖图章投影中溢出 overflow 的那一段）：位置完全由提交时一次性算好的 (pw,ph,tw,th,overflow)
	/// 决定，不依赖任何运行时测量。outward 切片从本页粘到邻页（右/下），inward 切片从邻页折回本页（左/上）。</summary>
	private static bool SeamSliceOnPage(StampVisual sv, Rect b, double pw, double ph, double tw, double th,
			bool alongX, bool outward, double overflow, int k, int count,
			out Point center, out Rect clip) {
		center = sv?.Center ?? new Point(0, 0);
		clip = Rect.Empty;
		if (sv == null || count <= 0 || k < 0 || !(overflow > 0) || b.IsEmpty) return false;
		// Same cell scheme as the corner slices. With pw = tw = 100, overflow 30 and count 3, the
		// cell is 10, and outward k = 2 moves from onA = 120 to onB = 90.
		double cell = overflow / count;
		// 溢出轴：这一页负责的那一格的位置（本页坐标）
		double onA = outward ? (alongX ? pw : ph) + k * cell : -(k + 1) * cell;   // 原位置
		double onB = outward ? (alongX ? tw - cell : th - cell) : 0;              // 目标位置
		double dsOn = onB - onA;        // 十字中心溢出轴平移量
		double dsOff;                   // 十字中心静止轴平移量（直接回边界）
		double x0, x1, y0, y1;          // 切片范围（clip rect）
		if (alongX) {
			// The static axis is fitted with no starting shift against the target page size.
			// Unlike the corner slices, the clip on that axis is the whole shifted stamp, not cut
			// to the page.
			dsOff = SeamFitAxis(b.Top, b.Bottom, th, 0);
			center = new Point(sv.Center.X + dsOn, sv.Center.Y + dsOff);
			x0 = onB; x1 = onB + cell;
			y0 = b.Top + dsOff; y1 = b.Bottom + dsOff;
		} else {
			dsOff = SeamFitAxis(b.Left, b.Right, tw, 0);
			center = new Point(sv.Center.X + dsOff, sv.Center.Y + dsOn);
			x0 = b.Left + dsOff; x1 = b.Right + dsOff;
			y0 = onB; y1 = onB + cell;
		}
		if (!(x1 - x0 > 0.5) || !(y1 - y0 > 0.5)) return false;
		clip = new Rect(x0, y0, x1 - x0, y1 - y0);
		return true;
	}

	private SymbolVisual MakeSymbolFromPanel() {
		var v = new SymbolVisual();
		ApplyPropsToVisual(v);
		return v;
	}

	/// <summary>把表情符 / 打钩打叉的中心钳在页面内；骑缝章图章在本页的可视部分不得低于较小边长的五分之一（最多 12）。</summary>
	private Point ClampMarkCenter(MarkVisualBase mv, Point candidate) {
		double w = MainCanvas.ActualWidth, h = MainCanvas.ActualHeight;
		// Without a layout size, TryGetValidCanvasSize is tried; if that also fails, the candidate
		// comes back unchanged.
		if (!(w > 0) || !(h > 0)) { if (!TryGetValidCanvasSize(out w, out h) || !(w > 0) || !(h > 0)) return candidate; }
		// Only a seam source may hang off the page; copies and other marks use the whole-page
		// clamp. Both paths leave mv.Center at the candidate, so the caller must apply the
		// returned point.
		if (mv is StampVisual sv && sv.SeamEnabled && !sv.SeamCopy) { mv.Center = candidate; return ClampSeamCenter(mv, candidate, w, h); }
		return ClampMarkCenterOnPage(mv, candidate, w, h);
	}
	/// <summary>普通钳位：整体落在页内。</summary>
	private static Point ClampMarkCenterOnPage(MarkVisualBase mv, Point candidate, double w, double h) {
		mv.Center = candidate;
		var b = mv.GetBounds();
		// Bounds are measured at the candidate center, and half sizes are floored at 0.5.
		var hw = Math.Max(0.5, b.Width / 2); var hh = Math.Max(0.5, b.Height / 2);
		// An axis where the mark is at least as large as the page is centered; otherwise the
		// center is clamped. For example, w = 100 and width 30 turn x = 95 into 85.
		var cx = hw * 2 >= w ? w / 2 : Math.Max(hw, Math.Min(w - hw, candidate.X));
		var cy = hh * 2 >= h ? h / 2 : Math.Max(hh, Math.Min(h - hh, candidate.Y));
		return new Point(cx, cy);
	}
	/// <summary>骑缝章钳位：可视部分（本页部分）不低于图章最小边长的五分之一，且该下限最多 12。</summary>
	private static Point ClampSeamCenter(MarkVisualBase mv, Point candidate, double w, double h) {
		mv.Center = candidate;
		var b = mv.GetBounds();
		// For a 100 by 80 stamp, a fifth of the smaller side is 16, which is capped to 12; for a
		// 30 by 30 stamp it is 6.
		var min = Math.Min(b.Width, b.Height) / 5.0; min = Math.Min(12, min);
		var shift = 0.0; var shiftEdge = 0.0;
		// Each axis is corrected on one side at most: a right edge at 5 with min 12 moves the
		// stamp right by 7.
		if (b.Right < min) shift = min - b.Right; else if (b.Left > w - min) shift = w - min - b.Left;
		if (b.Bottom < min) shiftEdge = min - b.Bottom; else if (b.Top > h - min) shiftEdge = h - min - b.Top;
		return new Point(candidate.X + shift, candidate.Y + shiftEdge);
	}

	/// <summary>
	/// Called per click. _drawStep counts the clicks so far for the current tool, and
	/// _previewVisual holds the visual until it is recorded or removed.
	/// </summary>
	private void HandleDraw(Point pt) {
		if (_mode == "Read") return;
		if (_mode == "AreaDim") return;
		if (_mode == "PolyMeasure") return;
		if (_mode == "Dimension") {
			// A linear dimension takes three clicks: two snapped end points, then an unsnapped
			// point that sets the offset.
			if (_drawStep == 0) {
				var snap = SnapToShapeGroup(pt, null);
				firstPoint = snap; _drawStep = 1;
				_previewVisual = new DimensionVisual {
					P1 = snap, P2 = snap, HeightPt = snap,
					LineWidth = ReadNumberOrDefault(NumDimLW, 2), TailWidth = ReadNumberOrDefault(NumDimELW, 2),
					ArrowSize = ReadNumberOrDefault(NumDimAS, 10), ArrowRatio = ReadNumberOrDefault(NumDimAR, 4),
					StartStyle = DimStartStyle, EndStyle = DimEndStyle,
					FontSize = ReadNumberOrDefault(NumDimFS, 20), FontFamily = DimFont, FontBold = DimBold,
					MainColor = CarDimLine.GetColor(), ExtLineColor = CarDimExt.GetColor(),
					TextColor = CarDimText.GetColor(), TextBgColor = CarDimBg.GetColor(),
					TextBorderColor = CarDimBorder.GetColor(), TextBorderWidth = ReadNumberOrDefault(NumDimTBW, 0),
					TextDistance = ReadNumberOrDefault(NumDimTD, 5),
					ScaleFactor = _dimScaleFactor, ScalePrefix = _dimPrefix, ScaleUnit = _dimUnit
				};
				MainCanvas.AddVisual(_previewVisual);
				_previewVisual.Render();
			} else if (_drawStep == 1) {
				var d = _previewVisual as DimensionVisual;
				if (d != null) {
					d.P2 = SnapToShapeGroup(pt, d);
					d.Render();
				}
				_drawStep = 2;
			} else if (_drawStep == 2) {
				var dim = _previewVisual as DimensionVisual;
				if (dim != null) {
					// The current global scale is reapplied before the raw length and auto text
					// are computed.
					dim.HeightPt = pt;
					dim.SetModeFromPoint(pt);
					dim.ScaleFactor = _dimScaleFactor; dim.ScalePrefix = _dimPrefix; dim.ScaleUnit = _dimUnit;
					var rawLen = dim.GetRawLength();
					var autoText = dim.ComputeAutoText();
					var input = CompactInputDialog.Show(this, "线性标注", "输入尺寸值:", autoText, true);
					if (input != null) {
						// A positive number, with a raw length over half a unit, recalibrates the
						// scale: raw length 200 and input 50 give 0.25. That becomes the global
						// factor, and the text stays automatic.
						if (IsPureNumber(input, out var totalVal) && totalVal > 0 && rawLen > 0.5) {
							var newScale = Math.Abs(totalVal / rawLen);
							var oldScaleCreate = _dimScaleFactor;
							dim.ScaleFactor = newScale;
							_dimScaleFactor = newScale;
							SetDimScaleBoxText(newScale);
							dim.IsAutoText = true;
							// The scale change registers its own undo and redo, restoring the
							// factor, the scale box and the rendering, and is committed before the
							// dimension's add is recorded.
							RegisterPropExtra(() => { dim.ScaleFactor = oldScaleCreate; _dimScaleFactor = oldScaleCreate; SetDimScaleBoxText(oldScaleCreate); dim.Render(); },
								() => { dim.ScaleFactor = newScale; _dimScaleFactor = newScale; SetDimScaleBoxText(newScale); dim.Render(); });
							CommitPendingPropUndo();
						} else if (!string.IsNullOrEmpty(autoText) && input == autoText) {
							dim.IsAutoText = true;
						} else {
							dim.IsAutoText = false;
							dim.TextContent = input;
						}
						dim.Render();
						Record("add", dim); MarkDirty();
					} else {
						// Cancelling the dialog discards the preview instead of recording it.
						MainCanvas.RemoveVisual(dim);
					}
					if (TxtDimInfo != null) TxtDimInfo.Text = "—";
					if (BtnSwitchAuto != null) BtnSwitchAuto.IsEnabled = false;
					UpdateDimInputsState(null);
					_drawStep = 0; _previewVisual = null;
				}
			}
			return;
		}
		// An angle dimension takes four snapped clicks: ray start, vertex, ray end, then the arc
		// position.
		if (_mode == "AngleDim") {
			if (_drawStep == 0) {
				var snap = SnapToShapeGroup(pt, null);
				firstPoint = snap; _drawStep = 1;
				_previewVisual = new AngleDimensionVisual {
					RayStart = snap, Vertex = snap, RayEnd = snap, ArcPoint = snap,
					LineWidth = ReadNumberOrDefault(NumDimLW, 2), TailWidth = ReadNumberOrDefault(NumDimELW, 2),
					ArrowSize = ReadNumberOrDefault(NumDimAS, 10), ArrowRatio = ReadNumberOrDefault(NumDimAR, 4),
					StartStyle = DimStartStyle, EndStyle = DimEndStyle,
					FontSize = ReadNumberOrDefault(NumDimFS, 20), FontFamily = DimFont, FontBold = DimBold,
					MainColor = CarDimLine.GetColor(), ExtLineColor = CarDimExt.GetColor(),
					TextColor = CarDimText.GetColor(), TextBgColor = CarDimBg.GetColor(),
					TextBorderColor = CarDimBorder.GetColor(), TextBorderWidth = ReadNumberOrDefault(NumDimTBW, 0),
					TextDistance = ReadNumberOrDefault(NumDimTD, 5), IsAutoText = true
				};
				MainCanvas.AddVisual(_previewVisual);
				_previewVisual.Render();
				if (TxtDimInfo != null) TxtDimInfo.Text = "—";
			} else if (_drawStep == 1) {
				var ad = _previewVisual as AngleDimensionVisual;
				if (ad != null) {
					var snap = SnapToShapeGroup(pt, ad);
					ad.Vertex = snap; ad.RayEnd = snap; ad.ArcPoint = snap;
					ad.Render();
					_drawStep = 2;
				}
			} else if (_drawStep == 2) {
				var ad = _previewVisual as AngleDimensionVisual;
				if (ad != null) {
					ad.RayEnd = SnapToShapeGroup(pt, ad);
					ad.Render();
					_drawStep = 3;
				}
			} else if (_drawStep == 3) {
				var ad = _previewVisual as AngleDimensionVisual;
				if (ad != null) {
					ad.ArcPoint = SnapToShapeGroup(pt, ad);
					ad.Render();
					// A zero angle keeps step 3 and the preview, so the next click places the arc
					// again.
					if (ad.AngleDeg <= 1e-6) return;
					var autoText = ad.ComputeAutoText();
					var input = CompactInputDialog.Show(this, "角度标注", "输入角度值:", autoText, true);
					if (input != null) {
						// The input is compared with the angle rounded to one decimal, away from
						// zero: 44.96 gives 45.0, so typing 45 keeps automatic text.
						var autoVal = Math.Round(ad.AngleDeg, 1, MidpointRounding.AwayFromZero);
						if (IsPureNumber(input, out var val) && Math.Abs(val - autoVal) < 1e-6) {
							ad.IsAutoText = true;
							ad.TextContent = autoText;
						} else if (!string.IsNullOrEmpty(autoText) && input == autoText) {
							ad.IsAutoText = true;
							ad.TextContent = autoText;
						} else {
							ad.IsAutoText = false;
							ad.TextContent = input;
						}
						ad.Render();
						Record("add", ad); MarkDirty();
					} else {
						MainCanvas.RemoveVisual(ad);
					}
					if (TxtDimInfo != null) TxtDimInfo.Text = "—";
					if (BtnSwitchAuto != null) BtnSwitchAuto.IsEnabled = false;
					_drawStep = 0; _previewVisual = null;
				}
			}
			return;
		}
		if (_drawStep == 0) {
			firstPoint = pt; _drawStep = 1;
			if (_mode == "Freehand") {
				var fh = new FreehandVisual { LineWidth = ReadNumberOrDefault(NumFreehandDrawLW, 2), MainColor = CarFreehandDraw.GetColor(), StrokeKind = ShapeStrokeKind, AutoSmooth = ChkFreehandSmooth == null || ChkFreehandSmooth.IsChecked == true };
				var snapStart = SnapToShapeGroup(pt, null);
				fh.TryAddPoint(snapStart);
				_previewVisual = fh;
				MainCanvas.AddVisual(_previewVisual);
				_previewVisual.Render();
				ViewportBorder.CaptureMouse();
				return;
			}
			if (_mode == "Highlight") {
				// 荧光笔不在这里落笔；这一页没有文字层时在状态栏提示
				if (GetCurrentTextModel() == null) NoteHighlightWithoutText(null);
				return;
			}
			if (_mode == "Polygon") {
				// The side count is rounded and floored at 3. The polygon starts at radius 0 on
				// the unsnapped point and does not capture the mouse.
				var sides = Math.Max(3, (int)Math.Round(ReadNumberOrDefault(NumPolyDrawSides, 6)));
				_previewVisual = new RegularPolygonVisual {
					Center = pt, Radius = 0, Sides = sides, RotationDeg = ReadNumberOrDefault(NumPolyDrawRotation, 0),
					LineWidth = Math.Max(0.1, ReadNumberOrDefault(NumPolyDrawLW, 2)),
					MainColor = CarPolyDrawLine.GetColor(), FillColor = CarPolyDrawFill.GetColor(), StrokeKind = ShapeStrokeKind
				};
				MainCanvas.AddVisual(_previewVisual);
				_previewVisual.Render();
				return;
			}
			if (_mode == "Line") {
				var snapStart = SnapToShapeGroup(pt, null);
				_previewVisual = new LineVisual {
					P1 = snapStart, P2 = snapStart, LineWidth = ReadNumberOrDefault(NumLW, 2), MainColor = CarLine.GetColor(),
					ArrowSize = ReadNumberOrDefault(NumLineES, 15), ArrowRatio = ReadNumberOrDefault(NumLineAR, 4),
					StartStyle = LineStartStyleForCreate, EndStyle = LineEndStyleForCreate,
					StrokeKind = ShapeStrokeKind
				};
			} else {
				var snapStart = SnapToShapeGroup(pt, null);
				_previewVisual = new ShapeVisual {
					P1 = snapStart, P2 = snapStart, ShapeType = _mode,
					LineWidth = ReadNumberOrDefault(NumShDrawW, 2), MainColor = CarShDrawLine.GetColor(),
					FillColor = CarShDrawFill.GetColor(), StrokeKind = ShapeStrokeKind
				};
			}
			MainCanvas.AddVisual(_previewVisual);
			_previewVisual.Render();
			// Mouse capture keeps input reaching the viewport even when the pointer leaves it; the
			// second click releases it.
			ViewportBorder.CaptureMouse();
		} else if (_drawStep == 1) {
			HideSnapIndicator();
			ViewportBorder.ReleaseMouseCapture();
			if (_previewVisual is FreehandVisual fh) {
				// A freehand stroke needs two points and a polygon a radius of 4, otherwise they
				// are removed; other shapes are recorded whatever their size.
				if (fh.Points.Count >= 2) { fh.FinishSmoothing(); fh.Render(); Record("add", fh); MarkDirty(); }
				else MainCanvas.RemoveVisual(fh);
			} else if (_previewVisual is RegularPolygonVisual rp) {
				if (rp.Radius >= 4) { rp.Render(); Record("add", rp); MarkDirty(); } else MainCanvas.RemoveVisual(rp);
			} else if (_previewVisual != null) {
				Record("add", _previewVisual); MarkDirty();
			}
			_drawStep = 0; _previewVisual = null;
		}
	}

	/// <summary>在状态栏提示高亮没有落下：bands 为 null 表示这一页没有文字层（扫描件/图片），否则表示拖到的位置没有文字</summary>
	private void NoteHighlightWithoutText(List<Rect> bands) {
		if (LblStatusSel == null) return;
		LblStatusSel.Text = bands == null ? L.T("这一页没有文字层（扫描件或图片），高亮涂不上") : L.T("拖到的位置没有文字，没有落下高亮");
	}

	/// <summary>此刻是否是"可以在画布上悬停扫字"的场景：荧光笔模式，或阅读组下开着选择；文章流视图下不算</summary>
	private bool TextHoverModeActive() {
		return !_mdFlowActive && (_mode == "Highlight" || (_editGroup == "Read" && IsSelectionOn));
	}

	/// <summary>悬停位置下有没有能选中的文字：先按整页粗判，再对这一点做字符命中测试</summary>
	private bool PointHasSelectableText(Point pt) {
		if (!ReadPageHasSelectableText()) return false;
		var model = GetCurrentTextModel();
		// A negative index from HitTestChar means there is no character under the point.
		return model != null && model.Count > 0 && model.HitTestChar(pt, IntPtr.Zero) >= 0;
	}
}
