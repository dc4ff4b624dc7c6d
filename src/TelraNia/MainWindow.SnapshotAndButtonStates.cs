/*
 * Builds undo restore actions for annotation visuals and keeps the main window's toolbar and
 * status controls in step with document and selection state. MakeFullSnapshot copies a visual's
 * current properties into locals and returns a delegate that writes them back and then calls
 * Render. PdfRecord and the Dirty setter both end in UpdateButtonStates, which calls many
 * per-control updaters in a fixed order. The Select button relies on CurrentGroupHasSelectable,
 * which in the Read group asks a cached text probe whose cache key includes the content generation
 * that PdfRecord bumps. Zoom and page-size labels use ZoomBase and TryGetValidCanvasSize, which
 * fall back to other sizes when none is set yet.
 */
using History;
using Rendering;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace TelraNia
{
    public partial class MainWindow
    {
        // Builds a restore action for one object; called at the start of an operation (SnapshotSelection).
        private static Action MakeFullSnapshot(BaseVisual v)
        {
            // Values are captured into locals; lists are copied.
            if (v is SmartAnnotationVisual sav)
            {
                // Point is a struct, so these locals hold their own copies; later moves of the
                // visual do not change what the delegate restores.
                Point c = sav.Center;
                Point t = sav.TipOffset;
                var mc = sav.MainColor; var fc = sav.FillColor;
                var tc2 = sav.TextColor; var tbg = sav.TextBgColor; var tbc = sav.TextBorderColor; double tbw = sav.TextBorderWidth;
                double lw = sav.LineWidth; double tw = sav.TailWidth; double fs = sav.FontSize;
                var ff = sav.FontFamily; bool fb = sav.FontBold;
                string es = sav.EndStyle; double ess = sav.EndSize; double ar = sav.ArrowRatio;
                string txt = sav.TextContent; string st = sav.ShapeType; var td2 = sav.TextDirection;
                bool md = sav.TextMarkdown;
                // The bend list is copied so later edits to the live list do not reach the
                // snapshot; a null list stays null.
                var lb = sav.LeaderBends == null ? null : new List<Point>(sav.LeaderBends);
                return delegate
                {
                    sav.Center = c; sav.TipOffset = t;
                    sav.MainColor = mc; sav.FillColor = fc;
                    sav.TextColor = tc2; sav.TextBgColor = tbg; sav.TextBorderColor = tbc; sav.TextBorderWidth = tbw;
                    sav.LineWidth = lw; sav.TailWidth = tw; sav.FontSize = fs;
                    sav.FontFamily = ff; sav.FontBold = fb;
                    sav.EndStyle = es; sav.EndSize = ess; sav.ArrowRatio = ar;
                    sav.TextContent = txt;
                    sav.ShapeType = st; sav.TextDirection = td2;
                    sav.TextMarkdown = md;
                    // A fresh copy is made on each restore, so the visual never shares the
                    // captured list, and running the action more than once gives the same points
                    // each time.
                    sav.LeaderBends = lb == null ? null : new List<Point>(lb);
                    // Render is called once, after every property is assigned, so geometry is
                    // rebuilt from the complete restored state rather than from a half-restored
                    // one.
                    sav.Render();
                };
            }
            // Branches are tested with `is` in this order, and the first match returns. If any
            // listed type derived from one tested later, it would be snapshotted by its own
            // branch, not the later one.
            if (v is DimensionVisual dv)
            {
                // The two measured points and the height point fully place the dimension, so all
                // three are captured together.
                Point p1 = dv.P1, p2 = dv.P2, hp = dv.HeightPt;
                var mc = dv.MainColor; var elc = dv.ExtLineColor;
                var tc2 = dv.TextColor; var tbg = dv.TextBgColor; var tbc = dv.TextBorderColor; double tbw = dv.TextBorderWidth;
                double lw = dv.LineWidth; double tw = dv.TailWidth; double fs = dv.FontSize;
                var ff = dv.FontFamily; bool fb = dv.FontBold;
                double as2 = dv.ArrowSize; double ar = dv.ArrowRatio; double td = dv.TextDistance;
                string txt = dv.TextContent; double ov = dv.Overshoot; double tsh = dv.TextShift;
                double scf = dv.ScaleFactor; string scp = dv.ScalePrefix, scu = dv.ScaleUnit;
                bool iat = dv.IsAutoText;
                // StartStyle and EndStyle are captured here as cs1 and cs2 and written back at the
                // end of the restore.
                string cs1 = dv.StartStyle, cs2 = dv.EndStyle;
                return delegate
                {
                    dv.P1 = p1; dv.P2 = p2; dv.HeightPt = hp;
                    dv.MainColor = mc; dv.ExtLineColor = elc;
                    dv.TextColor = tc2; dv.TextBgColor = tbg; dv.TextBorderColor = tbc; dv.TextBorderWidth = tbw;
                    dv.LineWidth = lw; dv.TailWidth = tw; dv.FontSize = fs;
                    dv.FontFamily = ff; dv.FontBold = fb;
                    dv.ArrowSize = as2; dv.ArrowRatio = ar; dv.TextDistance = td;
                    dv.TextContent = txt; dv.Overshoot = ov; dv.TextShift = tsh;
                    dv.ScaleFactor = scf; dv.ScalePrefix = scp; dv.ScaleUnit = scu;
                    dv.IsAutoText = iat;
                    dv.StartStyle = cs1; dv.EndStyle = cs2;
                    dv.Render();
                };
            }
            // The angle dimension is placed by four points: both ray ends, the vertex and the
            // point the arc passes through.
            if (v is AngleDimensionVisual av)
            {
                // Each of the four placement points is captured, so moving any one of them can be
                // undone.
                Point p1 = av.RayStart, vx = av.Vertex, p2 = av.RayEnd, ap = av.ArcPoint;
                var mc = av.MainColor; var elc = av.ExtLineColor;
                var tc2 = av.TextColor; var tbg = av.TextBgColor; var tbc = av.TextBorderColor; double tbw = av.TextBorderWidth;
                double lw = av.LineWidth; double tw = av.TailWidth; double fs = av.FontSize;
                var ff = av.FontFamily; bool fb = av.FontBold;
                double as2 = av.ArrowSize; double ar = av.ArrowRatio; double td = av.TextDistance;
                double ov = av.Overshoot; string txt = av.TextContent; bool iat = av.IsAutoText;
                string cs1 = av.StartStyle, cs2 = av.EndStyle;
                return delegate
                {
                    av.RayStart = p1; av.Vertex = vx; av.RayEnd = p2; av.ArcPoint = ap;
                    av.MainColor = mc; av.ExtLineColor = elc;
                    av.TextColor = tc2; av.TextBgColor = tbg; av.TextBorderColor = tbc; av.TextBorderWidth = tbw;
                    av.LineWidth = lw; av.TailWidth = tw; av.FontSize = fs;
                    av.FontFamily = ff; av.FontBold = fb;
                    av.ArrowSize = as2; av.ArrowRatio = ar; av.TextDistance = td;
                    av.Overshoot = ov; av.TextContent = txt; av.IsAutoText = iat;
                    av.StartStyle = cs1; av.EndStyle = cs2;
                    av.Render();
                };
            }
            // Area dimensions keep a point list plus label placement, captured together with the
            // scale settings.
            if (v is AreaDimensionVisual zv)
            {
                // ToList takes a separate copy of the outline at snapshot time, so edits to the
                // vertices after this call are not seen by the restore.
                var pts = zv.Pts.ToList();
                var mc = zv.MainColor; var elc = zv.ExtLineColor;
                var tc2 = zv.TextColor; var tbg = zv.TextBgColor; var tbc = zv.TextBorderColor; double tbw = zv.TextBorderWidth;
                double lw = zv.LineWidth; double tw = zv.TailWidth; double fs = zv.FontSize;
                var ff = zv.FontFamily; bool fb = zv.FontBold; double td = zv.TextDistance;
                string txt = zv.TextContent; bool iat = zv.IsAutoText;
                double scf = zv.ScaleFactor; string scp = zv.ScalePrefix, scu = zv.ScaleUnit;
                // The label position, whether it was placed, and the perimeter shift are kept, so
                // undo returns a moved label to where it was.
                Point zLb = zv.LabelPos; bool zPlc = zv.LabelPlaced; double zPm = zv.PerimShift;
                return delegate
                {
                    // A new list is built from the snapshot on each restore, so the captured
                    // outline stays unshared with the visual.
                    zv.Pts = new List<Point>(pts);
                    zv.MainColor = mc; zv.ExtLineColor = elc;
                    zv.TextColor = tc2; zv.TextBgColor = tbg; zv.TextBorderColor = tbc; zv.TextBorderWidth = tbw;
                    zv.LineWidth = lw; zv.TailWidth = tw; zv.FontSize = fs;
                    zv.FontFamily = ff; zv.FontBold = fb; zv.TextDistance = td;
                    zv.TextContent = txt; zv.IsAutoText = iat;
                    zv.ScaleFactor = scf; zv.ScalePrefix = scp; zv.ScaleUnit = scu;
                    zv.LabelPos = zLb; zv.LabelPlaced = zPlc; zv.PerimShift = zPm;
                    zv.Render();
                };
            }
            // Polyline measures carry no tail width or extension line color, so this branch
            // captures fewer fields than the area branch.
            if (v is PolylineMeasureVisual plmS)
            {
                // The vertex list is copied at snapshot time with ToList, the same way as for area
                // dimensions.
                var pts = plmS.Pts.ToList();
                var mc = plmS.MainColor;
                var tc2 = plmS.TextColor; var tbg = plmS.TextBgColor; var tbc = plmS.TextBorderColor; double tbw = plmS.TextBorderWidth;
                double lw = plmS.LineWidth; double fs = plmS.FontSize;
                var ff = plmS.FontFamily; bool fb = plmS.FontBold;
                string txt = plmS.TextContent; bool iat = plmS.IsAutoText;
                double scf = plmS.ScaleFactor; string scp = plmS.ScalePrefix, scu = plmS.ScaleUnit;
                Point lPos = plmS.LabelPos; bool lPlc = plmS.LabelPlaced;
                return delegate
                {
                    plmS.Pts = new List<Point>(pts);
                    plmS.MainColor = mc;
                    plmS.TextColor = tc2; plmS.TextBgColor = tbg; plmS.TextBorderColor = tbc; plmS.TextBorderWidth = tbw;
                    plmS.LineWidth = lw; plmS.FontSize = fs;
                    plmS.FontFamily = ff; plmS.FontBold = fb;
                    plmS.TextContent = txt; plmS.IsAutoText = iat;
                    plmS.ScaleFactor = scf; plmS.ScalePrefix = scp; plmS.ScaleUnit = scu;
                    plmS.LabelPos = lPos; plmS.LabelPlaced = lPlc;
                    plmS.Render();
                };
            }
            // Shapes are fully described by two corner points, colors, line width, shape type and
            // stroke kind, so the restore fits on one line.
            if (v is ShapeVisual sv)
            {
                Point p1 = sv.P1, p2 = sv.P2; var mc = sv.MainColor; var fc = sv.FillColor;
                double lw = sv.LineWidth; string st = sv.ShapeType;
                string sk = sv.StrokeKind;
                return delegate { sv.P1 = p1; sv.P2 = p2; sv.MainColor = mc; sv.FillColor = fc; sv.LineWidth = lw; sv.ShapeType = st; sv.StrokeKind = sk; sv.Render(); };
            }
            if (v is HighlightVisual hv)
            {
                Point p1 = hv.P1, p2 = hv.P2;
                var fc = hv.FillColor; bool hid = hv.IsHidden;
                // The band rectangles are copied when the snapshot is taken; a null band list
                // stays null.
                var bd = hv.Bands == null ? null : new List<Rect>(hv.Bands);
                return delegate { hv.P1 = p1; hv.P2 = p2; hv.FillColor = fc; hv.IsHidden = hid; hv.Bands = bd; hv.Render(); };
            }
            if (v is LineVisual lv2)
            {
                Point p1 = lv2.P1, p2 = lv2.P2;
                var mc = lv2.MainColor; double lw = lv2.LineWidth;
                string ss = lv2.StartStyle, es = lv2.EndStyle;
                double asz = lv2.ArrowSize, ar = lv2.ArrowRatio;
                string sk = lv2.StrokeKind;
                // Bends are copied at snapshot time and copied again on restore, so the visual and
                // the snapshot never share a list.
                var bd = lv2.Bends == null ? null : new List<Point>(lv2.Bends);
                return delegate
                {
                    lv2.P1 = p1; lv2.P2 = p2;
                    lv2.MainColor = mc; lv2.LineWidth = lw;
                    lv2.StartStyle = ss; lv2.EndStyle = es;
                    lv2.ArrowSize = asz; lv2.ArrowRatio = ar;
                    lv2.StrokeKind = sk;
                    lv2.Bends = bd == null ? null : new List<Point>(bd);
                    lv2.Render();
                };
            }
            if (v is PastedImageVisual iv)
            {
                Point p1 = iv.P1, p2 = iv.P2; var img = iv.Image; var origImg = iv.OriginalImage;
                // The accumulated rotation angle is restored together with both image references,
                // so later rotations start from the restored total.
                double totalRot = iv.TotalRotationDeg;
                // Image references are kept as they are; transforms replace the image with a new instance.
                return delegate { iv.P1 = p1; iv.P2 = p2; iv.Image = img; iv.OriginalImage = origImg; iv.TotalRotationDeg = totalRot; iv.Render(); };
            }
            if (v is FreehandVisual fv)
            {
                // The stroke points are copied with ToList, so points added to the live stroke
                // later do not enter the snapshot.
                var pts = fv.Points.ToList(); var mc = fv.MainColor; double lw = fv.LineWidth;
                string sk = fv.StrokeKind;
                return delegate { fv.Points = new List<Point>(pts); fv.MainColor = mc; fv.LineWidth = lw; fv.StrokeKind = sk; fv.Render(); };
            }
            if (v is PolylineVisual pl)
            {
                var pts = pl.Points.ToList(); var mc = pl.MainColor; double lw = pl.LineWidth;
                string sk = pl.StrokeKind; var fc = pl.FillColor;
                // Path data, the even-odd fill rule and the closed flag are restored alongside the
                // point list, so a polyline built from path data comes back whole.
                string pd = pl.PathData; bool pe = pl.PathEvenOdd, cl = pl.IsClosed;
                return delegate { pl.Points = new List<Point>(pts); pl.MainColor = mc; pl.LineWidth = lw; pl.StrokeKind = sk; pl.FillColor = fc; pl.PathData = pd; pl.PathEvenOdd = pe; pl.IsClosed = cl; pl.Render(); };
            }
            if (v is RegularPolygonVisual rpv)
            {
                // A regular polygon is defined by center, radius, rotation and side count, so
                // these four values restore its geometry.
                Point cen = rpv.Center; double rad = rpv.Radius, rot = rpv.RotationDeg;
                // The side count is an int, unlike the other geometry values, and is written back
                // before the rotation.
                int sides = rpv.Sides;
                var mc = rpv.MainColor; var fc = rpv.FillColor; double lw = rpv.LineWidth;
                string sk = rpv.StrokeKind;
                return delegate { rpv.Center = cen; rpv.Radius = rad; rpv.Sides = sides; rpv.RotationDeg = rot; rpv.MainColor = mc; rpv.FillColor = fc; rpv.LineWidth = lw; rpv.StrokeKind = sk; rpv.Render(); };
            }
            if (v is StampVisual sv2)
            {
                Point c = sv2.Center; double k = sv2.Scale, ang = sv2.RotationDeg;
                var mc = sv2.MainColor; var fc = sv2.FillColor; double lw = sv2.LineWidth, fs = sv2.FontSize;
                string txt = sv2.TextContent, dtx = sv2.DateText, sgn = sv2.SignText;
                bool shwD = sv2.ShowDate, shwS = sv2.ShowSign;
                string frm = sv2.StampForm;
                string dp = sv2.DatePlacement;
                // The stamp branch captures text, the date and sign settings, form, font and
                // hidden state before the image and seam fields below.
                var ff = sv2.FontFamily; bool fb = sv2.FontBold, hid = sv2.IsHidden;
                // Image sign and image stamp: both the image and its path are kept
                bool useImg = sv2.UseImageSign;
                System.Windows.Media.Imaging.BitmapSource img = sv2.SignImage;
                string imgPath = sv2.SignImagePath;
                bool useStamp = sv2.UseImageStamp;
                System.Windows.Media.Imaging.BitmapSource stampImg = sv2.StampImage;
                string stampPath = sv2.StampImagePath;
                // Seam settings are restored as well
                bool seamOn = sv2.SeamEnabled;
                int seamEnd = sv2.SeamEndPage;
                // Both identifiers are captured, so undo restores which seam and which stamp this
                // visual belongs to, not just how it looks.
                Guid seamId = sv2.SeamId;
                Guid stampId = sv2.StampId;
                // The seam copy flag and its clip rectangle are restored too, which also brings
                // back whether CanSelectVisual treats this stamp as selectable.
                bool seamCopy = sv2.SeamCopy; Rect seamClip = sv2.SeamClip;
                return delegate { sv2.Center = c; sv2.Scale = k; sv2.RotationDeg = ang; sv2.MainColor = mc; sv2.FillColor = fc; sv2.LineWidth = lw; sv2.FontSize = fs;
                    sv2.TextContent = txt; sv2.DateText = dtx; sv2.SignText = sgn; sv2.ShowDate = shwD; sv2.ShowSign = shwS; sv2.StampForm = frm; sv2.DatePlacement = dp;
                    sv2.FontFamily = ff; sv2.FontBold = fb; sv2.IsHidden = hid;
                    sv2.UseImageSign = useImg; sv2.SignImage = img; sv2.SignImagePath = imgPath;
                    sv2.UseImageStamp = useStamp; sv2.StampImage = stampImg; sv2.StampImagePath = stampPath;
                    sv2.SeamId = seamId; sv2.StampId = stampId;
                    sv2.SeamEnabled = seamOn; sv2.SeamEndPage = seamEnd;
                    sv2.SeamCopy = seamCopy; sv2.SeamClip = seamClip;
                    sv2.Render(); };
            }
            if (v is SymbolVisual smv)
            {
                Point c = smv.Center; double k = smv.Scale, ang = smv.RotationDeg;
                var mc = smv.MainColor; var fc = smv.FillColor; double lw = smv.LineWidth;
                string kind = smv.SymbolKind; bool hid = smv.IsHidden;
                return delegate { smv.Center = c; smv.Scale = k; smv.RotationDeg = ang; smv.MainColor = mc; smv.FillColor = fc; smv.LineWidth = lw; smv.SymbolKind = kind; smv.IsHidden = hid; smv.Render(); };
            }
            if (v is TallyVisual tlv)
            {
                Point c = tlv.Center; double k = tlv.Scale, ang = tlv.RotationDeg;
                var mc = tlv.MainColor; var fc = tlv.FillColor; double lw = tlv.LineWidth, fs = tlv.FontSize;
                // Group name, group code and number form the tally's label content and are
                // restored as a set.
                string gn = tlv.GroupName, gc = tlv.GroupCode; int no = tlv.Number;
                bool flip = tlv.FlipLayout;
                var ff = tlv.FontFamily; bool fb = tlv.FontBold, hid = tlv.IsHidden;
                return delegate { tlv.Center = c; tlv.Scale = k; tlv.RotationDeg = ang; tlv.MainColor = mc; tlv.FillColor = fc; tlv.LineWidth = lw; tlv.FontSize = fs;
                    tlv.GroupName = gn; tlv.GroupCode = gc; tlv.Number = no; tlv.FlipLayout = flip;
                    tlv.FontFamily = ff; tlv.FontBold = fb; tlv.IsHidden = hid;
                    tlv.Render(); };
            }
            if (v is EraseVisual ez)
            {
                // The shape reference is captured as it stands; start and end points are Point
                // values and are copied.
                Point p1 = ez.StartPoint, p2 = ez.EndPoint; var sh = ez.Shape;
                string st = ez.EraseStyle; var cc = ez.CoverColor;
                double co2 = ez.CoverOpacity, bs = ez.Block;
                // The polygon outline is copied at snapshot time and copied again on restore, as
                // for bends.
                var po = ez.Poly == null ? null : new List<Point>(ez.Poly);
                // Erase result statistics
                int rp = ez.RemovedPdfObjects, ro = ez.RemovedOwnObjects, co = ez.CoveredOnlyImage;
                // These counters describe what the erase did, so restoring them keeps the reported
                // statistics consistent with the restored erase geometry.
                int cu = ez.CutPdfObjects, dg = ez.DegradedPdfObjects, rw = ez.RewrittenImage, sk = ez.SkippedPdfObjects;
                // Appearance and state
                var mc = ez.MainColor; double lw = ez.LineWidth; bool lk = ez.IsLocked, hid = ez.IsHidden;
                // The whole erase state, including lock and hidden flags, is written back before
                // Render rebuilds the visual.
                return delegate { ez.StartPoint = p1; ez.EndPoint = p2; ez.Shape = sh;
                    ez.EraseStyle = st; ez.CoverColor = cc; ez.CoverOpacity = co2; ez.Block = bs;
                    ez.Poly = po == null ? null : new List<Point>(po);
                    ez.RemovedPdfObjects = rp; ez.RemovedOwnObjects = ro; ez.CoveredOnlyImage = co;
                    ez.CutPdfObjects = cu; ez.DegradedPdfObjects = dg; ez.RewrittenImage = rw; ez.SkippedPdfObjects = sk;
                    ez.MainColor = mc; ez.LineWidth = lw; ez.IsLocked = lk; ez.IsHidden = hid;
                    ez.Render(); };
            }
            // Other kinds are not snapshotted here; they get a no-op action.
            return delegate { };
        }
        /// <summary>
        /// Records a PDF undo command and refreshes the toolbar.
        /// </summary>
        private void PdfRecord(PdfUndoCommand cmd)
        {
            // The generation bump must come before UpdateButtonStates, because that call can reach
            // ReadPageHasSelectableText, whose cache compares against _contentGen; bumping first
            // forces a fresh text probe for the changed page.
            _contentGen++; // body content changed - abandon the OCR selection snapshot
            // The command goes to the undo coordinator before the refresh, so CanUndo is already
            // true when the Undo button state is computed.
            _undoCoord.Record(cmd);
            UpdateButtonStates();
        }
        /// <summary>
        /// Unsaved-changes flag; setting it refreshes buttons and the window title.
        /// </summary>
        private bool Dirty
        {
            get => _dirty;
            set
            {
                // Setting the same value returns early, so repeated marks of an already dirty
                // document do not trigger a full toolbar refresh.
                if (_dirty == value)
                {
                    return;
                }

                // The field is written before UpdateButtonStates because that method reads _dirty
                // to enable the Save button.
                _dirty = value;
                UpdateButtonStates();
                UpdateWindowTitle();
            }
        }
        // True while the PDF edit group is active.
        private bool _pdfEditModeActive => _editGroup == "PdfEdit";
        // PDF elements are selectable only in the PDF edit group with selection on.
        private bool PdfElemSelectable => _editGroup == "PdfEdit" && IsSelectionOn;
        /// <summary>
        /// Decides whether one visual may be selected in the current edit group. Checks run in
        /// order and the first failing one decides, so a hidden object is rejected even in a group
        /// that would accept its type.
        /// </summary>
        private bool CanSelectVisual(BaseVisual v)
        {
            // A null visual or selection turned off rejects at once.
            if (v == null || !IsSelectionOn) return false;
            // Hidden objects are never selectable
            if (v.IsHidden) return false;
            // Seam copies are not selectable; only the original seam stamp is
            if (v is StampVisual fSt && fSt.SeamCopy) return false;
            // Pasted image without an opened document: selectable except in Read and Erase
            if (_openedPdfBytes == null && v is PastedImageVisual) return _editGroup != "Read" && _editGroup != "Erase";
            // Any group not listed, such as Read, Erase or None, falls to the default case and
            // rejects.
            switch (_editGroup)
            {
                case "Anno":    return IsAnnoGroup(v) && !v.IsDocumentContent;
                // Erase visuals are selectable in the Shape group as well as shape-group visuals,
                // as long as they are not document content.
                case "Shape":   return (IsShapeGroup(v) || v is EraseVisual) && !v.IsDocumentContent;
                case "PdfEdit": return IsPdfGroup(v);
                // In the DXF group only document content is selectable, and only while a DXF
                // document is open.
                case "DxfEdit": return IsDxfDocument && v.IsDocumentContent;
                case "ImageEdit": return HasImageDocument && v is PastedImageVisual;
                default:      return false;
            }
        }
        /// <summary>
        /// Reports whether the current group has anything to select, used to enable the Select
        /// button. It applies the group rules over every canvas visual but, unlike CanSelectVisual,
        /// does not check hidden objects or seam copies.
        /// </summary>
        private bool CurrentGroupHasSelectable()
        {
            if (!HasOpenDocument)
            {
                return false;
            }
            // In Read mode selection means text, so the answer comes from the page text probe
            // rather than from visuals.
            if (_editGroup == "Read")
            {
                return ReadPageHasSelectableText();
            }
            if (_editGroup == "None")
            {
                return false;
            }
            // Visuals being pasted are left out unless paste mode is on, so a pending paste alone
            // does not enable selection.
            var all = MainCanvas.AllVisuals.OfType<BaseVisual>().Where(v => _pasteMode || !_pasteVisuals.Contains(v));
            switch (_editGroup)
            {
                case "Anno": return all.Any(v => IsAnnoGroup(v) && !v.IsDocumentContent);
                case "Shape": return all.Any(v => (IsShapeGroup(v) || v is EraseVisual) && !v.IsDocumentContent);
                // Parsed PDF elements count even when no canvas visual belongs to the PDF group.
                case "PdfEdit": return _pdfElems.Count > 0 || all.Any(IsPdfGroup);
                case "DxfEdit": return all.Any(v => v.IsDocumentContent);
                case "ImageEdit": return all.Any(v => v is PastedImageVisual);
                default: return false;
            }
        }
        // PDF edit group: the selected PdfElementVisuals that can be edited.
        private List<PdfElementVisual> EditablePdfSelection
            => _selection.OfType<PdfElementVisual>().Where(v => v.SelectableInPdf).ToList();
        /// <summary>
        /// Read-only access to the page renderer for code outside this class.
        /// </summary>
        internal PageRenderer BgRender => _bgRender;
        /// <summary>
        /// Enables the Select button only when the group has something to select, and turns
        /// selection off if it was on but no longer allowed.
        /// </summary>
        private void UpdateSelectButtonState()
        {
            if (RbSelect == null)
            {
                return;
            }

            // HasOpenDocument is checked before CurrentGroupHasSelectable, so with no document the
            // probe is not reached.
            bool en = HasOpenDocument && CurrentGroupHasSelectable();
            RbSelect.IsEnabled = en;
            if (!en && RbSelect.IsChecked == true)
            {
                // _supProp is raised while IsChecked is cleared, and the previous value is put
                // back in finally, so an exception or a caller that had already raised it leaves
                // it as it was.
                bool oldProp = _supProp;
                _supProp = true;
                try
                {
                    RbSelect.IsChecked = false;
                }
                finally
                {
                    _supProp = oldProp;
                }

                // The current selection is cleared after the button is unchecked, since selection
                // is no longer possible.
                ClearSel(false);
                if (_editGroup == "Anno" || _editGroup == "Shape")
                {
                    UpdateModeAndPanel(); // switch to the group's default drawing tool and sync the left panel
                }
            }
            // The selection mode button is refreshed on every call, whether or not the Select
            // button changed.
            UpdateSelectionModeButton();
        }
        // Whether the current PDF page has selectable text. The probe result is cached
        // and only rerun when the document epoch, page or content generation changes.
        private bool ReadPageHasSelectableText()
        {
            // No PDF, no manager or an unloaded manager means no selectable text.
            if (!HasPdfDocument || _pdfManager == null || !_pdfManager.IsLoaded)
            {
                return false;
            }

            // The cache key has four parts: the manager instance, its document epoch, the page and
            // the content generation.
            int epoch = _pdfManager.DocumentEpoch;
            // With the same manager, epoch 2, page 3 and generation 7 as last time, the stored
            // result is returned; after PdfRecord raises the generation to 8, the page is probed
            // again.
            if (ReferenceEquals(_readSelProbeMgr, _pdfManager) && epoch == _readSelProbeEpoch && _currentPage == _readSelProbePage && _contentGen == _readSelProbeGenSeen)
                return _readSelProbeResult;
            _readSelProbeMgr = _pdfManager;
            _readSelProbeEpoch = epoch;
            _readSelProbePage = _currentPage;
            _readSelProbeGenSeen = _contentGen;
            // The key is stored before the probe runs, and the probe's result becomes the new
            // cached value.
            _readSelProbeResult = _pdfManager.PageHasText(_currentPage);
            return _readSelProbeResult;
        }
        private void UpdatePasteButtonState()
        {
            // The button is found by name at run time; if no such button exists, nothing is
            // changed.
            if (FindName("BtnPasteObjs") is Button btn)
                // Not pastable while the markdown flow is active
                btn.IsEnabled = HasOpenDocument && !MdFlowActive && (
                    _clip.AnnotationClips.Count > 0 || _clip.PdfElementClips.Count > 0
                    || _clip.HasSystemImage() || _clip.HasSystemText());
        }
        private void UpdateButtonStates()
        {
            bool hasDoc = HasOpenDocument;
            // Save needs an open document with unsaved changes, while Save As and Save As New need
            // only an open document.
            bool sBtnEn = hasDoc && _dirty;
            bool sEn = hasDoc;
            if (BtnSave != null) BtnSave.IsEnabled = sBtnEn;
            // The save menu stays enabled even when no document is open.
            if (BtnSaveMenu != null) BtnSaveMenu.IsEnabled = true;
            if (BtnSaveAs != null) BtnSaveAs.IsEnabled = sEn;
            if (BtnSaveAsNew != null) BtnSaveAsNew.IsEnabled = sEn;
            if (BtnOpenMenu != null) BtnOpenMenu.IsEnabled = CanRevealOpenDocument;
            // Undo and Redo also require an open document, so stale history does not enable them
            // after closing.
            if (BtnUndo != null) BtnUndo.IsEnabled = hasDoc && _undoCoord.CanUndo;
            if (BtnRedo != null) BtnRedo.IsEnabled = hasDoc && _undoCoord.CanRedo;
            // OCR snip button: shown for OCR source documents, enabled when an OCR backend is available
            if (BtnOcrSnip != null)
            {
                BtnOcrSnip.Visibility = IsOcrSourceDocument ? Visibility.Visible : Visibility.Collapsed;
                // Enabled only when the button is shown and an OCR backend reports it is
                // available.
                BtnOcrSnip.IsEnabled = IsOcrSourceDocument && OcrHost.AnyAvailable;
            }
            UpdateCopyButtonEnabled();
            UpdatePasteButtonState();
            UpdateSelectButtonState();
            UpdateReadButtonState();
            ApplyPdfEditGroupAvailability();
            ApplyDxfEditGroupAvailability();
            ApplyImageEditGroupAvailability();
            ApplyEraseGroupAvailability();
            UpdateHideObjsButton();
            UpdateClearAllObjsButton();
            UpdateThinLinesButton();
            UpdatePdfSecurityButton();
            UpdateAnnShapeAvailability();
            ApplyPageNavSlot();
            // Markdown documents hide the whole navigation bar even when a document is open.
            bool md = IsMarkdownDocumentOpen();
            // No page controls for markdown — hide the whole navigation bar
            if (PanelNav != null)
                PanelNav.Visibility = (hasDoc && !md) ? Visibility.Visible : Visibility.Collapsed;
            UpdateStructuralEditButtons();
            UpdateZoomLabel();
            // The search state runs after PanelNav's visibility is set above, because it refreshes
            // the island separators, which read that visibility.
            ApplySearchButtonState();
            UpdateAnnotToolButtons();
            UpdateDimScaleApplyAllButton();
        }
        // Page controls in the status bar: shown only for a loaded PDF with more than one page, outside the markdown flow.
        private void ApplyPageNavSlot()
        {
            // Shows the status bar page controls only for a loaded PDF with two or more pages
            // outside the markdown flow.
            bool hasPdf = _pdfManager != null && _pdfManager.IsLoaded;
            // The page count is read only when a PDF is loaded; otherwise it is 0, which keeps the
            // controls hidden.
            int pc = hasPdf ? _pdfManager.GetPageCount() : 0;
            bool show = hasPdf && pc > 1 && !MdFlowActive;
            if (PanelStatusNav != null)
            {
                PanelStatusNav.Visibility = show ? Visibility.Visible : Visibility.Collapsed;
                if (show)
                {
                    if (LblStatusPageNum != null) LblStatusPageNum.Text = $"/ {pc}";
                    // Inside this block pc is at least 2, so First matches Prev; with 5 pages on
                    // page 0, First and Prev are disabled, Next and Last are enabled, and the
                    // label reads "/ 5".
                    if (BtnStatusFirst != null) BtnStatusFirst.IsEnabled = pc > 1 && _currentPage > 0;
                    if (BtnStatusPrev != null) BtnStatusPrev.IsEnabled = _currentPage > 0;
                    if (BtnStatusNext != null) BtnStatusNext.IsEnabled = _currentPage < pc - 1;
                    if (BtnStatusLast != null) BtnStatusLast.IsEnabled = pc > 1 && _currentPage < pc - 1;
                    // Direct page input box: enabled when the page count is known
                    if (TxtStatusPage != null) TxtStatusPage.IsEnabled = pc > 0;
                }
            }
        }
        // Text search button: visible only when a PDF is open, enabled only in read mode.
        private void ApplySearchButtonState()
        {
            if (BtnSearchText != null)
            {
                // The search button is hidden for non-PDF documents, so its enabled state matters
                // only when a PDF is open.
                BtnSearchText.Visibility = HasPdfDocument ? Visibility.Visible : Visibility.Collapsed;
                BtnSearchText.IsEnabled = HasPdfDocument && _readMode;
            }
            UpdateIslandSeparators();
        }
        // Hides separators between toolbar islands whose buttons are all collapsed.
        private void UpdateIslandSeparators()
        {
            // The left separator shows if any page or insert control, including the navigation
            // panel, is visible.
            bool leftAny = IsUiShown(BtnInsertBlankPage) || IsUiShown(BtnImportPdf) || IsUiShown(BtnInsertImg) || IsUiShown(PanelNav);
            bool searchAny = IsUiShown(BtnSearchText) || IsUiShown(BtnCompare);
            if (SepPageView != null) SepPageView.Visibility = leftAny ? Visibility.Visible : Visibility.Collapsed;
            if (SepViewSearch != null) SepViewSearch.Visibility = searchAny ? Visibility.Visible : Visibility.Collapsed;
        }
        /// <summary>
        /// Treats Hidden as shown, because a hidden element still takes up layout space; only
        /// Collapsed counts as absent.
        /// </summary>
        private static bool IsUiShown(UIElement e) => e != null && e.Visibility != Visibility.Collapsed;
        // Scale that corresponds to 100% in the zoom label.
        private double ZoomBase
        {
            get
            {
                // A positive stored base wins; zero or negative means the fit scale is not known
                // yet.
                if (_zoomBase > 0) return _zoomBase;
                // Before the fit scale is known, derive it from the screen DPI (floored at 0.1).
                double dpi = 1;
                // Any exception from the DPI query leaves the scale at 1, and the 0.1 floor keeps
                // the later division from using a zero scale.
                try { dpi = System.Math.Max(0.1, VisualTreeHelper.GetDpi(this).DpiScaleX); } catch { }
                // At a DPI scale of 1.5 the base is RedactUnitsPerPoint divided by 1.5, so higher
                // DPI lowers the scale shown as 100%.
                return MainWindow.RedactUnitsPerPoint / dpi;
            }
        }
        /// <summary>
        /// Refreshes the zoom percentage, zoom buttons and page size label after a scale change.
        /// </summary>
        private void UpdateZoomLabel()
        {
            if (LblZoom == null || CanvasScale == null) return;
            // Refresh the seam overhang extent first; the zoom buttons below depend on it.
            UpdateSeamOverhangExtent();
            UpdateZoomButtons();
            RequestBaseLayerBRefresh(); // base layer B is re-rasterized on scale change
            // With no document or a hidden canvas, the label is collapsed, but the page size label
            // is still refreshed before returning.
            if (!HasOpenDocument || CanvasBorder.Visibility != Visibility.Visible)
            {
                LblZoom.Visibility = Visibility.Collapsed;
                UpdatePageSizeLabel();
                return;
            }
            // In the markdown flow the preview zoom is shown instead of the canvas scale.
            double zoomPct = MdFlowActive ? _mdFlowZoom * 100.0 : (CanvasScale.ScaleX / ZoomBase * 100.0);
            // With ScaleX 2.0 and ZoomBase 1.6 the label shows 125%; F0 rounds to whole percent.
            LblZoom.Text = $"{zoomPct:F0}%";
            UpdatePageSizeLabel();
        }
        // Valid page display size. When the canvas border has no valid size yet, falls back to the PDF page size,
        //   the background image size, or the page grid's actual size.
        private bool TryGetValidCanvasSize(out double w, out double h)
        {
            // The border's explicit Width and Height are used when both are set and positive; NaN
            // means unset.
            w = CanvasBorder.Width;
            h = CanvasBorder.Height;
            if (double.IsNaN(w) || double.IsNaN(h) || w <= 0 || h <= 0)
            {
                if (_pdfManager != null && _pdfManager.IsLoaded)
                {
                    // The PDF page size in points is multiplied by the page scale; a
                    // 612-point-wide page at scale 1.5 gives width 918.
                    var (cw, ch) = _pdfManager.GetPageSizePt(_currentPage);
                    var (sx, sy) = _pdfManager.GetPageScale(_currentPage);
                    w = cw * sx;
                    h = ch * sy;
                }
                else if (BgImage.Source is BitmapSource bs)
                {
                    // For an image background the pixel size is used as the display size.
                    w = bs.PixelWidth;
                    h = bs.PixelHeight;
                }
                else
                {
                    // ActualWidth and ActualHeight are 0 before layout, in which case the method
                    // returns false.
                    w = PageGrid.ActualWidth;
                    h = PageGrid.ActualHeight;
                }
            }
            // The result is true only when both sizes end up as positive numbers, whichever source
            // supplied them.
            return !double.IsNaN(w) && !double.IsNaN(h) && w > 0 && h > 0;
        }
    }
}
