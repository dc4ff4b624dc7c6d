/*
 * Finishes, cancels and opens menus for the multi-click drawing tools: polylines, polyline
 * measures, area dimensions (including holes cut into an existing area), and bend points. Each
 * Finish method drops the trailing preview point that follows the cursor and keeps the shape only
 * if enough points remain, recording it for undo and marking the document dirty. Every path
 * through a Finish method resets _drawStep and _previewVisual. The measure finishers prompt for a
 * value: a positive number rescales the shared _dimScaleFactor with an undoable step, text equal
 * to the suggestion keeps auto text, and anything else becomes fixed text. Vertex and bend context
 * menus are built at the mouse position, and their fields are cleared when they close.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using Editing;
using History;
using Licensing;

namespace TelraNia
{
    public partial class MainWindow
    {
        private void FinishPolyline()
        {
            HideSnapIndicator();
            var pl = _previewVisual as PolylineVisual;
            if (pl == null)
            {
                _drawStep = 0;
                _previewVisual = null;
                return;
            }
            // The last point is the one following the cursor, not a clicked vertex.
            if (pl.Points.Count > 0) pl.Points.RemoveAt(pl.Points.Count - 1);
            // At least two clicked vertices are needed. Otherwise the preview is removed and
            // nothing is recorded.
            if (pl.Points.Count >= 2)
            {
                pl.Render();
                Record("add", pl);
                MarkDirty();
            }
            else
            {
                MainCanvas.RemoveVisual(pl);
            }
            _previewVisual = null;
            _drawStep = 0;
        }

        /// <summary>
        /// 显示折线测量的画布长度与实际长度（画布长度 × 比例）。
        /// </summary>
        private void UpdatePolyMeasureInfo(PolylineMeasureVisual plm)
        {
            if (TxtPlmInfo == null || plm == null) return;
            double raw = PolylineMeasureVisual.RawLength(plm.Pts);           // 画布长度
            double real = raw * plm.ScaleFactor;                              // 乘比例 → 实际长度
            string u = string.IsNullOrEmpty(plm.ScaleUnit) ? "" : " " + plm.ScaleUnit;
            TxtPlmInfo.Text = "画布：" + NumberText.FormatInvariant(raw, "F1") + " px\u3000实际：" + DimensionVisual.FormatDimValue(real) + u;
        }

        private void FinishPolyMeasure()
        {
            HideSnapIndicator();
            var plm = _previewVisual as PolylineMeasureVisual;
            if (plm == null)
            {
                _drawStep = 0;
                _previewVisual = null;
                return;
            }
            if (plm.Pts.Count > 0) plm.Pts.RemoveAt(plm.Pts.Count - 1);
            // A measure is kept only if it has two or more vertices and a canvas length over 0.5
            // px.
            if (plm.Pts.Count >= 2 && PolylineMeasureVisual.RawLength(plm.Pts) > 0.5)
            {
                plm.Render();
                string auto = plm.ComputeAutoText();
                string input = CompactInputDialog.Show(this, "折线测量", "输入总长度值:", auto, true);
                // Cancelling the dialog returns null and discards the measure entirely.
                if (input == null)
                {
                    MainCanvas.RemoveVisual(plm);
                }
                else
                {
                    double raw = PolylineMeasureVisual.RawLength(plm.Pts);
                    double realV;
                    // A positive number is taken as the real length and sets both this measure's
                    // scale and the global scale. Example: raw = 200 px and input "5" give
                    // newScale = 0.025.
                    if (IsPureNumber(input, out realV) && realV > 0 && raw > 0.5)
                    {
                        double newScale = Math.Abs(realV / raw);
                        double oldScaleCreate = _dimScaleFactor;
                        plm.ScaleFactor = newScale;
                        _dimScaleFactor = newScale;
                        SetDimScaleBoxText(newScale);
                        plm.IsAutoText = true;
                        // The undo and redo lambdas restore the old or new global scale and the
                        // scale box text. Only the global value is restored; the measure keeps its
                        // own ScaleFactor.
                        RegisterPropExtra(() => { _dimScaleFactor = oldScaleCreate; SetDimScaleBoxText(oldScaleCreate); },
                                          () => { _dimScaleFactor = newScale; SetDimScaleBoxText(newScale); });
                        CommitPendingPropUndo();
                    }
                    else if (!string.IsNullOrEmpty(auto) && input == auto)
                    {
                        plm.IsAutoText = true;
                    }
                    else
                    {
                        // Any other entry, including zero, negative or non-numeric text, is stored
                        // as literal text.
                        plm.IsAutoText = false;
                        plm.TextContent = input;
                    }
                    plm.Render();
                    Record("add", plm);
                    MarkDirty();
                }
            }
            else
            {
                MainCanvas.RemoveVisual(plm);
            }
            if (TxtPlmInfo != null) TxtPlmInfo.Text = "—";
            _drawStep = 0;
            _previewVisual = null;
        }

        /// <summary>
        /// 提交当前面积标注或镂空围合。点数不足 3 或面积为 0 时放弃。
        /// </summary>
        private void FinishAreaDim()
        {
            HideSnapIndicator();
            AreaDimensionVisual av = _previewVisual as AreaDimensionVisual;
            if (av == null)
            {
                _drawStep = 0;
                _previewVisual = null;
                if (TxtDimInfo != null) TxtDimInfo.Text = "—";
                return;
            }
            if (av.Pts.Count > 0) av.Pts.RemoveAt(av.Pts.Count - 1); // 去掉预览光标点
            // Hole mode shows no dialog. The preview is always removed from the canvas, and its
            // points become a hole on the target only if they enclose positive area.
            if (_holeTarget != null)
            {
                AreaDimensionVisual tgt = _holeTarget;
                _holeTarget = null;
                MainCanvas.RemoveVisual(av);
                if (av.Pts.Count >= 3 && AreaDimensionVisual.RawArea(av.Pts) > 1e-6)
                {
                    // A deep copy of the hole lists, so undo can restore them after Holes is
                    // changed in place.
                    List<List<Point>> holesBefore = tgt.Holes == null
                        ? null : tgt.Holes.Select(h => h.ToList()).ToList();
                    if (tgt.Holes == null) tgt.Holes = new List<List<Point>>();
                    tgt.Holes.Add(av.Pts.ToList());
                    tgt.Render();
                    UpdateAreaInfoFromAv(tgt);
                    MarkDirty();
                    Record(new AnnotationActionCommand(
                        () =>
                        {
                            // Undo copies again, so repeated undo and redo never share list
                            // instances with holesBefore.
                            tgt.Holes = holesBefore == null ? null : holesBefore.Select(h => h.ToList()).ToList();
                            tgt.Render(); UpdateAreaInfoFromAv(tgt); MarkDirty();
                        },
                        () =>
                        {
                            // Redo appends a fresh copy of av.Pts. av is off the canvas, but its
                            // points still hold the hole outline.
                            if (tgt.Holes == null) tgt.Holes = new List<List<Point>>();
                            tgt.Holes.Add(av.Pts.ToList());
                            tgt.Render(); UpdateAreaInfoFromAv(tgt); MarkDirty();
                        }));
                }
            }
            else if (av.Pts.Count >= 3 && AreaDimensionVisual.RawArea(av.Pts) > 1e-6)
            {
                av.Render();
                string auto = av.ComputeAutoText();
                string input = CompactInputDialog.Show(this, "面积标注", "输入面积数值:", auto, true);
                if (input != null)
                {
                    double realV;
                    double newScale;
                    // If TryRescaleFromAreaValue cannot derive a scale, the input falls through to
                    // the auto-text or literal-text branches.
                    if (IsPureNumber(input, out realV) && realV > 0 && av.TryRescaleFromAreaValue(realV, out newScale))
                    {
                        double oldScaleCreate = _dimScaleFactor;
                        av.ScaleFactor = newScale;
                        _dimScaleFactor = newScale;
                        SetDimScaleBoxText(newScale);
                        av.IsAutoText = true;
                        RegisterPropExtra(() => {
                            _dimScaleFactor = oldScaleCreate; SetDimScaleBoxText(oldScaleCreate); },
                                             () => {
                            _dimScaleFactor = newScale; SetDimScaleBoxText(newScale); });
                        CommitPendingPropUndo();
                    }
                    else if (!string.IsNullOrEmpty(auto) && input == auto)
                    {
                        av.IsAutoText = true;
                    }
                    else
                    {
                        av.IsAutoText = false;
                        av.TextContent = input;
                    }
                    av.Render();
                    Record("add", av);
                    MarkDirty();
                }
                else
                {
                    MainCanvas.RemoveVisual(av);
                }
            }
            else
            {
                MainCanvas.RemoveVisual(av);
            }
            // Shared cleanup runs on every path that reaches the end, whether the area was kept,
            // added as a hole or discarded.
            if (TxtDimInfo != null) TxtDimInfo.Text = "—";
            if (BtnSwitchAuto != null) BtnSwitchAuto.IsEnabled = false;
            UpdateDimInputsState(null);
            _drawStep = 0;
            _previewVisual = null;
        }

        /// <summary>
        /// 进入镂空围合模式：在目标面积标注上追加内部镂空。
        /// </summary>
        private void BeginAddHole(AreaDimensionVisual target)
        {
            if (target == null || target.Pts == null || target.Pts.Count < 3) return;
            // CancelPendingDraw clears _holeTarget, so the target must be set after it, not
            // before.
            CancelPendingDraw();
            _holeTarget = target;
            // Switches to the area tool, so later clicks build the hole outline that FinishAreaDim
            // consumes.
            _mode = "AreaDim";
            _drawStep = 0;
            _previewVisual = null;
            if (TxtDimInfo != null) TxtDimInfo.Text = Localizer.T("内部镂空：单击围合，双击或 Enter 收口，Esc 取消");
        }

        /// <summary>清空目标面积标注的所有镂空。</summary>
        private void ClearHoles(AreaDimensionVisual target)
        {
            if (target == null || target.Holes == null || target.Holes.Count == 0) return;
            List<List<Point>> before = target.Holes.Select(h => h.ToList()).ToList();
            // doIt runs once now and also serves as the redo action. before is copied again on
            // undo so it stays untouched.
            Action doIt = () => { target.Holes.Clear(); target.Render(); UpdateAreaInfoFromAv(target); MarkDirty(); };
            doIt();
            Record(new AnnotationActionCommand(
                () =>
                {
                    target.Holes = before.Select(h => h.ToList()).ToList();
                    target.Render(); UpdateAreaInfoFromAv(target); MarkDirty();
                },
                doIt));
        }

        private void CancelPolyline()
        {
            HideSnapIndicator();
            // Acts only when the preview is a polyline. Other previews are left for
            // CancelPendingDraw.
            if (_previewVisual is PolylineVisual)
            {
                ViewportBorder.ReleaseMouseCapture();
                MainCanvas.RemoveVisual(_previewVisual);
                _previewVisual = null;
                _drawStep = 0;
            }
        }

        private void CancelPendingDraw()
        {
            // Hole mode is cleared even when no preview exists yet.
            bool wasHole = _holeTarget != null;
            _holeTarget = null;
            if (wasHole && TxtDimInfo != null) TxtDimInfo.Text = "—";
            if (_previewVisual == null) return;
            // Resets the info label that belongs to the kind of preview being discarded.
            if (_previewVisual is DimensionVisual || _previewVisual is AngleDimensionVisual || _previewVisual is AreaDimensionVisual)
            {
                if (TxtDimInfo != null) TxtDimInfo.Text = "—";
            }
            else if (_previewVisual is PolylineMeasureVisual plmCan && TxtPlmInfo != null)
            {
                TxtPlmInfo.Text = "—";
            }
            HideSnapIndicator();
            ViewportBorder.ReleaseMouseCapture();
            MainCanvas.RemoveVisual(_previewVisual);
            _previewVisual = null;
            _drawStep = 0;
        }

        private bool VertexMenuEligible()
        {
            if (_mode == "Polyline" && _drawStep == 60)
            {
                var pl = _previewVisual as PolylineVisual;
                // The counts include the trailing cursor point. Three here leaves two vertices
                // after FinishPolyline removes it, which matches its minimum. The area check needs
                // four, which leaves the three that FinishAreaDim requires.
                if (pl != null && pl.Points.Count >= 3) return true;
            }
            if (_mode == "PolyMeasure" && _drawStep == PolyMeasureDrawStep)
            {
                var plm = _previewVisual as PolylineMeasureVisual;
                if (plm != null && plm.Pts.Count >= 3) return true;
            }
            // The erase polygon is checked by its own point list, not by _drawStep.
            if (_mode == "Erase" && _isErasePoly && _erasePolyPts.Count >= 3) return true;
            if (_mode == "AreaDim" && _drawStep == 70)
            {
                var av = _previewVisual as AreaDimensionVisual;
                if (av != null && av.Pts.Count >= 4) return true;
            }
            return false;
        }

        private bool TryOpenVertexMenu()
        {
            // Eligibility guarantees one of four modes, so the final call handles the erase
            // polygon.
            if (!VertexMenuEligible()) return false;
            if (_mode == "Polyline")
                return OpenVertexMenu(new Action(() => FinishPolyline()), new Action(() => CancelPolyline()));
            if (_mode == "PolyMeasure")
                return OpenVertexMenu(new Action(() => FinishPolyMeasure()), new Action(() => CancelPendingDraw()));
            if (_mode == "AreaDim")
                return OpenVertexMenu(new Action(() => FinishAreaDim()), new Action(() => CancelPendingDraw()));
            return OpenVertexMenu(new Action(() => FinishErasePoly()), new Action(() => AbortEraseBand()));
        }

        private bool OpenVertexMenu(Action finish, Action cancel)
        {
            if (MainCanvas == null) return false;
            var menu = new ContextMenu
            {
                PlacementTarget = MainCanvas,
                Placement = PlacementMode.MousePoint
            };
            var miFinish = new MenuItem { Header = Localizer.T("完成") };
            var miCancel = new MenuItem { Header = Localizer.T("取消") };
            miFinish.Click += (s, a) => finish();
            miCancel.Click += (s, a) => cancel();
            menu.Items.Add(miFinish);
            menu.Items.Add(miCancel);
            // Closing the menu, whether by choosing an item or dismissing it, clears the stored
            // reference.
            menu.Closed += (s, a) => { _vertexMenu = null; };
            _vertexMenu = menu;
            _menuOpenedByClick = menu;
            menu.IsOpen = true;
            return true;
        }

        private bool TryArmBendMenu(Point pt)
        {
            // Clears any armed state first, so a miss leaves nothing armed.
            _bendMenuVisual = null;
            _bendMenuIndex = -1;
            if (_drawStep != 0) return false;
            if (_selection.Count == 0) return false;
            foreach (var v in _selection)
            {
                // Locked visuals are skipped, and the first unlocked visual with a matching handle
                // wins.
                if (v == null || v.IsLocked) continue;
                string h = v.HitTestHandle(pt);
                if (string.IsNullOrEmpty(h)) continue;
                int idx;
                // Line bend handles are named "b" plus an index, and smart-annotation bend handles
                // "lb" plus an index. Example: "b2" arms index 2.
                if (v is LineVisual && h.Length > 1 && h[0] == 'b'
                    && int.TryParse(h.Substring(1), out idx))
                {
                    _bendMenuVisual = v;
                    _bendMenuIndex = idx;
                    return true;
                }
                int sidx;
                if (v is SmartAnnotationVisual && h.Length > 2 && h.StartsWith("lb")
                    && int.TryParse(h.Substring(2), out sidx))
                {
                    _bendMenuVisual = v;
                    _bendMenuIndex = sidx;
                    return true;
                }
            }
            return false;
        }

        private bool TryOpenBendMenu()
        {
            // Reads the armed state and clears it before any check, so each arming opens at most
            // one menu.
            BaseVisual v = _bendMenuVisual;
            int idx = _bendMenuIndex;
            _bendMenuVisual = null;
            _bendMenuIndex = -1;
            if (v == null || idx < 0 || MainCanvas == null) return false;
            var menu = new ContextMenu
            {
                PlacementTarget = MainCanvas,
                Placement = PlacementMode.MousePoint
            };
            var miDelete = new MenuItem { Header = Localizer.T("删除") };
            var miCancel = new MenuItem { Header = Localizer.T("取消") };
            miDelete.Click += (s, a) => DeleteBend(v, idx);
            // Cancel does nothing beyond letting the menu close.
            miCancel.Click += (s, a) => { };
            menu.Items.Add(miDelete);
            menu.Items.Add(miCancel);
            menu.Closed += (s, a) => { _bendMenu = null; };
            _bendMenu = menu;
            _menuOpenedByClick = menu;
            menu.IsOpen = true;
            return true;
        }
    }
}
