/*
 * Holds small state objects whose methods serve as undo and redo callbacks, filter predicates,
 * menu event handlers and drawing callbacks for the main window. Each class captures the values an
 * edit needs, such as old and new widths, lock flags, byte snapshots, hole lists or canvas
 * visuals. Its paired methods write one side or the other back through the owning MainWindow.
 * Whole-document edits are reverted by reloading file bytes through ReinitFromBytes. Element edits
 * change native PDF objects, mark them and their page dirty, and then refresh the rendered PDF
 * background. Nested classes reach the window by following their Context links.
 */
#nullable disable
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Media.Imaging;
using System.Windows.Media.TextFormatting;
using PdfSharp.Pdf;
using PdfTools;
using Licensing;
using Microsoft.Win32;

namespace TelraNia
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Switches seam copying for one stamp on and off: the flag on the stamp is changed first,
        /// then the copies held by the owning seam context are removed or rebuilt to match.
        /// </summary>
        private sealed class SeamStampApplyContext
        {
            public StampVisual SeamVisual;
            public SeamOverhangContext SeamOwner;

            /// <summary>
            /// Clears the flag before removing the copies keyed by SeamId, then re-renders the
            /// stamp so it no longer draws as seamed.
            /// </summary>
            internal void DisableSeam()
            {
                SeamVisual.SeamEnabled = false;
                SeamOwner.owner.RemoveSeamCopies(SeamVisual.SeamId);
                SeamVisual.Render();
            }

            /// <summary>
            /// Restores the end page recorded on the seam context before rebuilding, so the rebuilt
            /// copies run to that page.
            /// </summary>
            internal void EnableSeam()
            {
                SeamVisual.SeamEnabled = true;
                SeamVisual.SeamEndPage = SeamOwner.endPage;
                SeamOwner.owner.RebuildSeamCopies(SeamVisual);
            }
        }

        /// <summary>
        /// Applies or reverts a change to the window's dimension scale factor, keeping the stored
        /// factor and the scale text box in step.
        /// </summary>
        private sealed class DimScaleStep
        {
            public MainWindow Owner;
            public double oldScaleCreate;
            public double newScale;

            internal void RevertDimScale()
            {
                Owner._dimScaleFactor = oldScaleCreate;
                Owner.SetDimScaleBoxText(oldScaleCreate);
            }

            internal void ApplyDimScale()
            {
                Owner._dimScaleFactor = newScale;
                Owner.SetDimScaleBoxText(newScale);
            }
        }

        /// <summary>
        /// Reverts or replays a drag that may have moved seam stamps; befores and afters hold one
        /// callback per change, and seamUndo lists the stamps whose copies must follow.
        /// </summary>
        private sealed class DragUndoContext
        {
            public MainWindow Owner;
            public List<Action> befores;
            public List<Action> afters;
            public List<StampVisual> seamUndo;

            /// <summary>
            /// All restore callbacks run before any copies are rebuilt, so RebuildSeamCopies sees
            /// the restored stamp state rather than the dragged one.
            /// </summary>
            internal void UndoSeamGroup()
            {
                foreach (Action action in befores)
                    action();
                foreach (StampVisual stamp in seamUndo)
                    Owner.RebuildSeamCopies(stamp);
            }

            /// <summary>
            /// Same order as the undo path: the after callbacks first, then the seam copies are
            /// rebuilt from the new positions.
            /// </summary>
            internal void RedoSeamGroup()
            {
                foreach (Action action in afters)
                    action();
                foreach (StampVisual stamp in seamUndo)
                    Owner.RebuildSeamCopies(stamp);
            }
        }

        /// <summary>
        /// Wraps a single callback so it can be passed as a bound method.
        /// </summary>
        private sealed class BeforeBendAction
        {
            public Action beforeBend;

            internal void RunBeforeBend()
            {
                beforeBend();
            }
        }

        /// <summary>
        /// Wraps a single callback so it can be passed as a bound method.
        /// </summary>
        private sealed class AfterBendAction
        {
            public Action afterBend;

            internal void RunAfterBend()
            {
                afterBend();
            }
        }

        /// <summary>
        /// Predicates that compare a value with CurrentZoom using a 0.1% band, so values within
        /// rounding of the current zoom count as neither above nor below it.
        /// </summary>
        private sealed class CurrentScaleFilter
        {
            public double CurrentZoom;

            /// <summary>
            /// With CurrentZoom 1.0 the value must exceed 1.001; 1.0005 returns false.
            /// </summary>
            internal bool IsAboveCurrentScale(double value)
            {
                return value > CurrentZoom * 1.001;
            }

            /// <summary>
            /// With CurrentZoom 1.0 the value must be under 0.999; 0.9995 returns false.
            /// </summary>
            internal bool IsBelowCurrentScale(double value)
            {
                return value < CurrentZoom * 0.999;
            }
        }

        /// <summary>
        /// The same 0.1% band comparison as CurrentScaleFilter, but measured against flowCur.
        /// </summary>
        private sealed class FlowScaleFilter
        {
            public double flowCur;

            internal bool IsAboveFlowScale(double value)
            {
                return value > flowCur * 1.001;
            }

            internal bool IsBelowFlowScale(double value)
            {
                return value < flowCur * 0.999;
            }
        }

        /// <summary>
        /// Reverts or replays a paste by reloading the whole document from byte snapshots and
        /// showing page fbPageIdx. The snapshots are read through Func delegates, so they are
        /// produced only when the step runs.
        /// </summary>
        private sealed class FallbackPasteContext
        {
            public MainWindow Owner;
            public Func<byte[]> fbGetPre;
            public int fbPageIdx;
            public Func<byte[]> fbGetPost;

            internal void RestoreFilePreBytes()
            {
                Owner.ReinitFromBytes(fbGetPre(), fbPageIdx, true);
            }

            internal void RestoreFilePostBytes()
            {
                Owner.ReinitFromBytes(fbGetPost(), fbPageIdx, true);
            }
        }

        /// <summary>
        /// Holds the byte snapshots and page index for a paste, and restores either the pre-paste
        /// or the post-paste document through ReinitFromBytes.
        /// </summary>
        private sealed class PasteBytesRestore
        {
            public int pastePageIdx;
            public Func<byte[]> pasteGetPre;
            public Func<byte[]> pasteGetPost;
            public MainWindow Owner;

            internal void RestorePastePreBytes()
            {
                Owner.ReinitFromBytes(pasteGetPre(), pastePageIdx, true);
            }

            internal void RestorePastePostBytes()
            {
                Owner.ReinitFromBytes(pasteGetPost(), pastePageIdx, true);
            }
        }

        /// <summary>
        /// Predicate that keeps the visuals whose MultiTypeLabel equals key, using ordinal string
        /// equality.
        /// </summary>
        private sealed class LabelMatchFilter
        {
            public string key;

            internal bool MatchesLabel(BaseVisual visual)
            {
                return MultiTypeLabel(visual) == key;
            }
        }

        /// <summary>
        /// Reverts or replays a scale of PDF elements about a fixed centre. fwdItems are scaled by
        /// ForwardScaleX and ForwardScaleY while the point (ForwardCenterX, ForwardCenterY) stays
        /// in place.
        /// </summary>
        private sealed class ForwardScaleUndo
        {
            public double ForwardScaleX;
            public double ForwardScaleY;
            public List<PdfElementVisual> fwdItems;
            public double ForwardCenterX;
            public double ForwardCenterY;
            public PdfElementManager ForwardManager;
            public int fwdPage;
            public MainWindow Owner;

            /// <summary>
            /// Uses the reciprocal factors with translation c·(1−1/s). Example: with a scale of 2
            /// about x = 100, the inverse is 0.5 with translation 50, so x maps to 0.5x + 50. The
            /// centre 100 stays at 100, and a point scaled to 300 returns to 200.
            /// </summary>
            internal void ApplyInverseForwardScale()
            {
                double invSx = 1.0 / ForwardScaleX;
                double invSy = 1.0 / ForwardScaleY;
                for (int i = 0; i < fwdItems.Count; i++)
                {
                    PdfElementVisual item = fwdItems[i];
                    // Items without a native handle have no PDF object to transform and are
                    // skipped.
                    if (item.PdfHandle == IntPtr.Zero) continue;
                    PdfElementVisual.TransformPreservingStroke(item, invSx, invSy, ForwardCenterX * (1.0 - invSx), ForwardCenterY * (1.0 - invSy));
                    PdfNativeApi.FPDFPageObj_MarkDirty(item.PdfHandle);
                }
                // The page is marked dirty only when a manager was captured. The background is
                // refreshed either way.
                ForwardManager?.MarkPageDirty(fwdPage);
                Owner.RefreshPdfBackground();
            }

            /// <summary>
            /// Forward transform: x maps to s·x + c·(1−s). With s = 2 and c = 100, x = 150 becomes
            /// 200 and the centre 100 stays put.
            /// </summary>
            internal void ApplyForwardScale()
            {
                for (int i = 0; i < fwdItems.Count; i++)
                {
                    PdfElementVisual item = fwdItems[i];
                    if (item.PdfHandle == IntPtr.Zero) continue;
                    PdfElementVisual.TransformPreservingStroke(item, ForwardScaleX, ForwardScaleY, ForwardCenterX * (1.0 - ForwardScaleX), ForwardCenterY * (1.0 - ForwardScaleY));
                    PdfNativeApi.FPDFPageObj_MarkDirty(item.PdfHandle);
                }
                ForwardManager?.MarkPageDirty(fwdPage);
                Owner.RefreshPdfBackground();
            }
        }

        /// <summary>
        /// Reverts or replays a rotation of rotItems on rotPage. Undo rotates by the negated angle,
        /// so a 90° step is undone with −90°.
        /// </summary>
        private sealed class RotationContext
        {
            public MainWindow Owner;
            public List<PdfElementVisual> rotItems;
            public double rotDeg;
            public int rotPage;

            internal void UndoRotation()
            {
                Owner.ApplyPdfRotationCore(rotItems, -rotDeg, rotPage);
                Owner.RefreshPdfBackground();
            }

            internal void RedoRotation()
            {
                Owner.ApplyPdfRotationCore(rotItems, rotDeg, rotPage);
                Owner.RefreshPdfBackground();
            }
        }

        /// <summary>
        /// Reverts or replays a stroke-width change on PDF elements. lwItems, oldWidths, oldModes,
        /// oldStrokes and newStored are parallel lists indexed by item position, skipped items
        /// included.
        /// </summary>
        private sealed class LineWidthContext
        {
            public float pdfLw;
            public List<PdfElementVisual> lwItems;
            public List<float> oldWidths;
            public List<int> oldModes;
            public List<(uint, uint, uint, uint)> oldStrokes;
            public PdfElementManager LineWidthManager;
            public int lwPage;
            public MainWindow Owner;
            public List<float> newStored;
            public float newLw;

            /// <summary>
            /// Matches items whose effective stroke width is within 0.001 pt of pdfLw. Items
            /// without a native handle never match.
            /// </summary>
            internal bool IsAtLineWidth(PdfElementVisual item)
            {
                return item.PdfHandle != IntPtr.Zero && Math.Abs(item.GetEffectiveStrokeWidthPt() - pdfLw) < 0.001f;
            }

            /// <summary>
            /// Divides the wanted width by the object's stroke matrix scale, so the stored width
            /// renders at pdfLw once the matrix applies: 2 / 4 = 0.5. Without a handle there is no
            /// matrix, and pdfLw is returned unchanged.
            /// </summary>
            internal float ScaledLineWidth(PdfElementVisual item)
            {
                if (item.PdfHandle == IntPtr.Zero)
                    return pdfLw;
                return pdfLw / item.StrokeMatrixScale();
            }

            /// <summary>
            /// Restores each object's old width. For text it also restores the render mode and the
            /// RGBA stroke colour captured before the edit, because the redo path may have changed
            /// both.
            /// </summary>
            internal void UndoLineWidth()
            {
                for (int i = 0; i < lwItems.Count; i++)
                {
                    PdfElementVisual item = lwItems[i];
                    if (item.PdfHandle == IntPtr.Zero) continue;
                    PdfNativeApi.FPDFPageObj_SetStrokeWidth(item.PdfHandle, oldWidths[i]);
                    if (item.ElemType == PdfElemType.Text)
                    {
                        PdfNativeApi.FPDFTextObj_SetTextRenderMode(item.PdfHandle, oldModes[i]);
                        var stroke = oldStrokes[i];
                        PdfNativeApi.FPDFPageObj_SetStrokeColor(item.PdfHandle, stroke.Item1, stroke.Item2, stroke.Item3, stroke.Item4);
                    }
                    PdfNativeApi.FPDFPageObj_MarkDirty(item.PdfHandle);
                }
                LineWidthManager?.MarkPageDirty(lwPage);
                Owner.RefreshPdfBackground();
            }

            /// <summary>
            /// Writes the stored new widths. For text, a positive width switches to PDF render mode
            /// 2 (fill then stroke) and a zero width switches to mode 0 (fill only).
            /// </summary>
            internal void RedoLineWidth()
            {
                for (int i = 0; i < lwItems.Count; i++)
                {
                    PdfElementVisual item = lwItems[i];
                    if (item.PdfHandle == IntPtr.Zero) continue;
                    PdfNativeApi.FPDFPageObj_SetStrokeWidth(item.PdfHandle, newStored[i]);
                    if (item.ElemType == PdfElemType.Text)
                    {
                        // When a fill-only text object gains a stroke, the stroke colour is first
                        // synced to its fill so the new outline matches the glyph colour.
                        if (newLw > 0f && oldModes[i] == 0)
                            SyncTextStrokeColorToFill(item.PdfHandle);
                        PdfNativeApi.FPDFTextObj_SetTextRenderMode(item.PdfHandle, newLw > 0f ? 2 : 0);
                    }
                    PdfNativeApi.FPDFPageObj_MarkDirty(item.PdfHandle);
                }
                LineWidthManager?.MarkPageDirty(lwPage);
                Owner.RefreshPdfBackground();
            }
        }

        /// <summary>
        /// Reverts or replays locking of PDF elements. beforeStates lines up by index with snap,
        /// and redo applies one shared newState to every item.
        /// </summary>
        private sealed class PdfLockContext
        {
            public List<PdfElementVisual> snap;
            public List<bool> beforeStates;
            public MainWindow Owner;
            public bool newState;

            internal void UndoPdfLock()
            {
                for (int i = 0; i < snap.Count; i++)
                {
                    snap[i].IsLocked = beforeStates[i];
                    snap[i].Render();
                }
                // The lock button shows locked only when every item was locked before; an empty
                // snapshot also yields true, because All is true on an empty list.
                Owner.SyncPdfLockButton(beforeStates.All(locked => locked));
            }

            internal void RedoPdfLock()
            {
                foreach (PdfElementVisual item in snap)
                {
                    item.IsLocked = newState;
                    item.Render();
                }
                Owner.SyncPdfLockButton(newState);
            }
        }

        /// <summary>
        /// Reverts or replays locking of image visuals with the same per-index restore used for PDF
        /// elements, then syncs the image lock button.
        /// </summary>
        private sealed class ImageLockContext
        {
            public List<BaseVisual> snap;
            public List<bool> beforeStates;
            public MainWindow Owner;
            public bool newState;

            /// <summary>
            /// The button state after undo is true only if all the restored flags are true.
            /// </summary>
            internal void UndoImageLock()
            {
                for (int i = 0; i < snap.Count; i++)
                {
                    snap[i].IsLocked = beforeStates[i];
                    snap[i].Render();
                }
                Owner.SyncImgLockButton(beforeStates.All(locked => locked));
            }

            internal void RedoImageLock()
            {
                foreach (BaseVisual item in snap)
                {
                    item.IsLocked = newState;
                    item.Render();
                }
                Owner.SyncImgLockButton(newState);
            }
        }

        /// <summary>
        /// Reverts or replays locking of annotation visuals and syncs the annotation lock buttons
        /// to the resulting state.
        /// </summary>
        private sealed class AnnotationLockContext
        {
            public List<BaseVisual> snap;
            public List<bool> beforeStates;
            public MainWindow Owner;
            public bool newState;

            internal void UndoAnnotationLock()
            {
                for (int i = 0; i < snap.Count; i++)
                {
                    snap[i].IsLocked = beforeStates[i];
                    snap[i].Render();
                }
                Owner.SyncAnnotationLockButtons(beforeStates.All(locked => locked));
            }

            internal void RedoAnnotationLock()
            {
                foreach (BaseVisual item in snap)
                {
                    item.IsLocked = newState;
                    item.Render();
                }
                Owner.SyncAnnotationLockButtons(newState);
            }
        }

        /// <summary>
        /// Runs a list of captured restore callbacks or apply callbacks in list order.
        /// </summary>
        private sealed class BeforeAfterActions
        {
            public List<Action> befores;
            public List<Action> afters;

            internal void RunBefores()
            {
                foreach (Action action in befores)
                    action();
            }

            internal void RunAfters()
            {
                foreach (Action action in afters)
                    action();
            }
        }

        /// <summary>
        /// The same list-order runner, kept as a separate pair of lists for a fuller set of before
        /// and after callbacks.
        /// </summary>
        private sealed class FullBeforeAfterActions
        {
            public List<Action> fullBefores;
            public List<Action> fullAfters;

            internal void RunFullBefores()
            {
                foreach (Action action in fullBefores)
                    action();
            }

            internal void RunFullAfters()
            {
                foreach (Action action in fullAfters)
                    action();
            }
        }

        /// <summary>
        /// Holds one in-memory byte snapshot. Both getters return the stored array itself.
        /// </summary>
        private sealed class BytesSnapshot
        {
            public byte[] bytes;

            internal byte[] GetBytes()
            {
                return bytes;
            }

            internal byte[] GetBytesCopy()
            {
                return bytes;
            }
        }

        /// <summary>
        /// Reads a snapshot held in a temporary file when an undo or redo step needs it.
        /// </summary>
        private sealed class SnapshotReader
        {
            public SnapshotFile snap;

            internal byte[] ReadSnapshot()
            {
                try
                {
                    // Any read failure is rethrown as InvalidOperationException with the original
                    // as inner exception, so callers see one exception type that carries the
                    // cause.
                    return snap.ReadAllBytes();
                }
                catch (Exception ex)
                {
                    throw new InvalidOperationException("撤销快照临时文件读取失败（可能已被外部程序清理）：" + ex.Message, ex);
                }
            }
        }

        /// <summary>
        /// Reverts or replays an erase on the canvas. victims are removed outright, cutSources are
        /// replaced by cutPieces, replaced are earlier erase visuals that this one supersedes, and
        /// the base bitmap may also have been rewritten.
        /// </summary>
        private sealed class EraseContext
        {
            public List<BaseVisual> victims;
            public List<BaseVisual> cutSources;
            public List<EraseVisual> replaced;
            public MainWindow Owner;
            public EraseVisual EraseVisual;
            public List<BaseVisual> cutPieces;
            public List<Visual> orderBefore;
            public bool imageRewritten;
            public BitmapSource imageBefore;
            public List<KeyValuePair<BaseVisual, List<BaseVisual>>> cutGroups;
            public BitmapSource imageAfter;
            public Action annUndo;
            public Action annRedo;

            /// <summary>
            /// True when the visual is one of those removed, cut or superseded by this erase.
            /// </summary>
            internal bool IsAffected(BaseVisual visual)
            {
                return victims.Contains(visual) || cutSources.Contains(visual) || replaced.Contains<BaseVisual>(visual);
            }

            /// <summary>
            /// Removes the erase visual and its cut pieces first, then puts every original back
            /// using the z-order captured in orderBefore, so the restored visuals take their former
            /// stacking.
            /// </summary>
            internal void UndoErase()
            {
                Owner.MainCanvas.RemoveVisual(EraseVisual);
                foreach (BaseVisual piece in cutPieces)
                    Owner.MainCanvas.RemoveVisual(piece);
                var restored = new List<BaseVisual>();
                restored.AddRange(victims);
                restored.AddRange(cutSources);
                restored.AddRange(replaced);
                Owner.MainCanvas.RestoreVisuals(orderBefore, restored);
                foreach (BaseVisual visual in restored)
                    visual.Render();
                // The base bitmap is swapped back only when the erase changed it.
                if (imageRewritten)
                    Owner.SwapBaseBitmap(imageBefore);
            }

            /// <summary>
            /// Replays in the opposite direction: each cut source is swapped for its pieces, then
            /// victims and superseded erase visuals are removed, and the erase visual is added and
            /// rendered.
            /// </summary>
            internal void RedoErase()
            {
                foreach (KeyValuePair<BaseVisual, List<BaseVisual>> group in cutGroups)
                    Owner.MainCanvas.ReplaceVisual(group.Key, group.Value);
                foreach (BaseVisual victim in victims)
                    Owner.MainCanvas.RemoveVisual(victim);
                foreach (EraseVisual old in replaced)
                    Owner.MainCanvas.RemoveVisual(old);
                foreach (BaseVisual piece in cutPieces)
                    piece.Render();
                Owner.MainCanvas.AddVisual(EraseVisual);
                EraseVisual.Render();
                if (imageRewritten)
                    Owner.SwapBaseBitmap(imageAfter);
            }
        }

        /// <summary>
        /// Combines an erase with a PDF-level edit: either whole-file byte snapshots or separate
        /// PDF and annotation callbacks. The window is reached through the EraseContext.
        /// </summary>
        private sealed class CompositeUndo
        {
            public Func<byte[]> getPre;
            public int snapPage;
            public Func<byte[]> getPost;
            public Action pdfUndo;
            public Action pdfRedo;
            public EraseContext EraseUndo;

            /// <summary>
            /// Reloads the pre-edit bytes and shows snapPage. getPre may read from memory or from a
            /// temporary file.
            /// </summary>
            internal void UndoFileBytes()
            {
                EraseUndo.Owner.ReinitFromBytes(getPre(), snapPage, true);
            }

            internal void RedoFileBytes()
            {
                EraseUndo.Owner.ReinitFromBytes(getPost(), snapPage, true);
            }

            /// <summary>
            /// Undo runs the PDF step before the annotation step, and redo runs them in reverse, so
            /// each direction unwinds the other in mirror order.
            /// </summary>
            internal void UndoCompositeAll()
            {
                pdfUndo();
                EraseUndo.annUndo();
            }

            internal void RedoCompositeAll()
            {
                EraseUndo.annRedo();
                pdfRedo();
            }
        }

        /// <summary>
        /// Changes an erase visual's style and carries the cover colour along only while it is
        /// still the old style's default.
        /// </summary>
        private sealed class EraseStyleSetter
        {
            public string style;

            internal void ApplyEraseStyle(EraseVisual erase)
            {
                string oldStyle = erase.EraseStyle;
                erase.EraseStyle = style;
                // A cover colour matching the old default by RGB is treated as unchosen and
                // switched to the new style's default; a colour the user picked is kept.
                if (SameRgb(erase.CoverColor, EraseVisual.DefaultCoverOf(oldStyle)))
                    erase.CoverColor = EraseVisual.DefaultCoverOf(style);
            }
        }

        /// <summary>
        /// Changes an erase visual's shape while keeping its area.
        /// </summary>
        private sealed class EraseShapeSetter
        {
            public EraseShapeKind shape;

            internal void ApplyEraseShape(EraseVisual erase)
            {
                // The bounding box is read before Shape changes so the polygon seed uses the
                // current extent.
                Rect box = erase.BoxRect();
                erase.Shape = shape;
                List<Point> poly;
                if (shape != EraseShapeKind.Polygon)
                {
                    poly = null;
                }
                else
                {
                    // A new polygon starts as the box's four corners, going top-left, top-right,
                    // bottom-right, bottom-left; any other shape drops the point list.
                    poly = new List<Point>
                    {
                        box.TopLeft,
                        new Point(box.Right, box.Top),
                        box.BottomRight,
                        new Point(box.Left, box.Bottom)
                    };
                }
                erase.Poly = poly;
            }
        }

        /// <summary>
        /// Applies one cover colour and opacity to an erase visual.
        /// </summary>
        private sealed class CoverChangeContext
        {
            public Color rgb;
            public double CoverOpacity;

            internal void ApplyEraseCover(EraseVisual erase)
            {
                erase.CoverColor = rgb;
                erase.CoverOpacity = CoverOpacity;
            }
        }

        /// <summary>
        /// Predicate for visuals whose scale differs from Scale as displayed. Locked visuals and
        /// visuals with no scale factor never count.
        /// </summary>
        private sealed class DimScaleContext
        {
            public double Scale;

            internal bool IsScaleMismatch(BaseVisual visual)
            {
                if (!visual.IsLocked)
                {
                    double? factor = ScaleFactorOf(visual);
                    if (factor.HasValue)
                        return !ScaleDisplaySame(factor.Value, Scale);
                }
                return false;
            }
        }

        /// <summary>
        /// Reverts or replays a bulk scale change. undoItems and redoItems pair each visual with
        /// the scale to apply and are passed whole to ApplyScaleBulk.
        /// </summary>
        private sealed class ApplyScaleContext
        {
            public double Scale;
            public MainWindow Owner;
            public List<(BaseVisual, double)> undoItems;
            public List<(BaseVisual, double)> redoItems;

            /// <summary>
            /// Pairs the visual with this context's Scale, discarding the incoming value.
            /// </summary>
            internal (BaseVisual, double) WithUndoScale((BaseVisual, double) t)
            {
                return (t.Item1, Scale);
            }

            /// <summary>
            /// Pairs the visual with this context's Scale, discarding the incoming value.
            /// </summary>
            internal (BaseVisual, double) WithRedoScale((BaseVisual, double) t)
            {
                return (t.Item1, Scale);
            }

            internal void UndoScaleBulk()
            {
                Owner.ApplyScaleBulk(undoItems);
            }

            internal void RedoScaleBulk()
            {
                Owner.ApplyScaleBulk(redoItems);
            }
        }

        /// <summary>
        /// Saves a cropped document and, when a security plan was captured, checks that the written
        /// file kept the source's encryption and permissions.
        /// </summary>
        private sealed class CropSaveState
        {
            public PdfSecurityPlan preserve;
            public PdfDocument dst;

            internal void SavePdf(string path)
            {
                dst.Save(path);
                string error;
                // Verification runs on the file already at path. A failed check throws with the
                // localized message followed by the verifier's error text.
                if (preserve != null && !PdfSecurityReader.VerifyOutputFile(path, preserve, out error))
                {
                    throw new InvalidOperationException(Localizer.T("保留源文件的加密与权限位失败，本次没有写出文件（原文件未被改动）。") + "\n" + error);
                }
            }
        }

        /// <summary>
        /// Reverts or replays a page crop by applying the old or the target crop rectangle to the
        /// same page.
        /// </summary>
        private sealed class CropContext
        {
            public MainWindow Owner;
            public int page;
            public Rect before;
            public Rect target;

            internal void UndoPageCrop()
            {
                Owner.ApplyPageCrop(page, before);
            }

            internal void RedoPageCrop()
            {
                Owner.ApplyPageCrop(page, target);
            }
        }

        /// <summary>
        /// Same scale-factor pair as DimScaleStep: each direction sets the factor and refreshes the
        /// scale box text together.
        /// </summary>
        private sealed class DimScaleUndo
        {
            public MainWindow Owner;
            public double oldScaleCreate;
            public double newScale;

            internal void UndoDimScale()
            {
                Owner._dimScaleFactor = oldScaleCreate;
                Owner.SetDimScaleBoxText(oldScaleCreate);
            }

            internal void RedoDimScale()
            {
                Owner._dimScaleFactor = newScale;
                Owner.SetDimScaleBoxText(newScale);
            }
        }

        /// <summary>
        /// Shared state for area-dimension edits: the window and the area whose outline is used as
        /// a hole.
        /// </summary>
        private sealed class AreaDimState
        {
            public MainWindow Owner;
            public AreaDimensionVisual SourceArea;
        }

        private sealed class AddHoleUndo
        {
            public AreaDimensionVisual target;
            public AreaDimState Context;

            /// <summary>
            /// Appends a copy of the source area's points as a new hole, creating the hole list
            /// when it is null. The copy keeps later edits to the source outline from moving the
            /// hole.
            /// </summary>
            internal void UndoAddHole()
            {
                if (target.Holes == null)
                    target.Holes = new List<List<Point>>();
                target.Holes.Add(Context.SourceArea.Pts.ToList());
                target.Render();
                Context.Owner.UpdateAreaInfoFromAv(target);
            }
        }

        private sealed class HoleEditState
        {
            public List<List<Point>> holesBefore;
            public AddHoleUndo Context;

            /// <summary>
            /// Restores a deep copy of the saved holes, or null when there were none, so the
            /// snapshot stays intact across repeated undo and redo.
            /// </summary>
            internal void RestoreHoles()
            {
                Context.target.Holes = holesBefore == null ? null : holesBefore.Select(hole => hole.ToList()).ToList();
                Context.target.Render();
                Context.Context.Owner.UpdateAreaInfoFromAv(Context.target);
            }
        }

        /// <summary>
        /// Re-applies the scale factor taken from an area measurement, reaching the window through
        /// the shared area state.
        /// </summary>
        private sealed class AreaScaleState
        {
            public double newScale;
            public AreaDimState Context;

            internal void RedoScaleFromArea()
            {
                Context.Owner._dimScaleFactor = newScale;
                Context.Owner.SetDimScaleBoxText(newScale);
            }
        }

        private sealed class AreaUndoState
        {
            public double oldScaleCreate;
            public AreaScaleState Context;

            /// <summary>
            /// Reverts the scale factor by following two context links back to the window.
            /// </summary>
            internal void RevertScaleFromArea()
            {
                Context.Context.Owner._dimScaleFactor = oldScaleCreate;
                Context.Context.Owner.SetDimScaleBoxText(oldScaleCreate);
            }
        }

        /// <summary>
        /// Clears or restores all holes of an area dimension, and refreshes its rendering, area
        /// info and the window's dirty flag each time.
        /// </summary>
        private sealed class ClearHolesState
        {
            public AreaDimensionVisual target;
            public MainWindow Owner;
            public List<List<Point>> before;

            internal void ClearHoles2()
            {
                // A null hole list is replaced by an empty one before clearing, so Clear has a
                // list to act on.
                target.Holes = target.Holes ?? new List<List<Point>>();
                target.Holes.Clear();
                target.Render();
                Owner.UpdateAreaInfoFromAv(target);
                Owner.MarkDirty();
            }

            internal void RestoreHolesFromBefore()
            {
                // Copies each saved hole so that editing the restored list cannot alter the
                // snapshot.
                target.Holes = before.Select(hole => hole.ToList()).ToList();
                target.Render();
                Owner.UpdateAreaInfoFromAv(target);
                Owner.MarkDirty();
            }
        }

        /// <summary>
        /// Click and close handlers for a context menu with finish and cancel entries.
        /// </summary>
        private sealed class ContextMenuHandlers
        {
            public ContextMenu menu;
            public Action finish;
            public Action cancel;
            public MainWindow Owner;

            /// <summary>
            /// The menu is closed before finish runs, so the action executes with the menu already
            /// dismissed.
            /// </summary>
            internal void OnFinishClicked(object sender, RoutedEventArgs e)
            {
                menu.IsOpen = false;
                finish();
            }

            internal void OnCancelClicked(object sender, RoutedEventArgs e)
            {
                menu.IsOpen = false;
                cancel();
            }

            /// <summary>
            /// Clears the window's menu references only when they still point to this menu, so a
            /// newer menu stored in those fields is not cleared.
            /// </summary>
            internal void OnMenuClosed(object sender, RoutedEventArgs e)
            {
                if (Owner._menuOpenedByClick == menu)
                    Owner._menuOpenedByClick = null;
                if (Owner._vertexMenu == menu)
                    Owner._vertexMenu = null;
            }
        }

        /// <summary>
        /// Handlers for a bend's context menu; idx is the bend index passed to DeleteBend for
        /// Target.
        /// </summary>
        private sealed class BendMenuHandlers
        {
            public ContextMenu menu;
            public MainWindow Owner;
            public BaseVisual Target;
            public int idx;

            internal void OnDeleteBendClicked(object sender, RoutedEventArgs e)
            {
                menu.IsOpen = false;
                Owner.DeleteBend(Target, idx);
            }

            internal void OnDismissBendMenu(object sender, RoutedEventArgs e)
            {
                menu.IsOpen = false;
            }

            /// <summary>
            /// Clears the window's references only if they still hold this menu.
            /// </summary>
            internal void OnBendMenuClosed(object sender, RoutedEventArgs e)
            {
                if (Owner._menuOpenedByClick == menu)
                    Owner._menuOpenedByClick = null;
                if (Owner._bendMenu == menu)
                    Owner._bendMenu = null;
            }
        }

        /// <summary>
        /// Wraps one before callback and one after callback so each can be passed as a bound
        /// method.
        /// </summary>
        private sealed class BeforeAfterAction
        {
            public Action before;
            public Action after;

            internal void RunBeforeAction()
            {
                before();
            }

            internal void RunAfterAction()
            {
                after();
            }
        }

        /// <summary>
        /// Switches the tool to Select after an edit group change, but only if the window is still
        /// in Group.
        /// </summary>
        private sealed class EditGroupSelector
        {
            public MainWindow Owner;
            public string Group;

            internal void SelectAfterGroupEdit()
            {
                // If the edit group changed in the meantime, nothing is done.
                if (Owner._editGroup != Group) return;
                Owner.UpdateSelectButtonState();
                if (Owner.RbSelect != null && Owner.RbSelect.IsEnabled)
                {
                    // A null IsChecked counts as unchecked. The property is set only when not
                    // already true.
                    if (!Owner.RbSelect.IsChecked.GetValueOrDefault())
                        Owner.RbSelect.IsChecked = true;
                }
            }
        }

        /// <summary>
        /// Leaves PdfEdit for the Target group and selects the Select tool, provided the window is
        /// still in PdfEdit.
        /// </summary>
        private sealed class ConvertedSwitchContext
        {
            public MainWindow Owner;
            public string Target;

            internal void SelectAfterPdfEdit()
            {
                if (Owner._editGroup != "PdfEdit") return;
                Owner.SetEditGroup(Target, false);
                if (Owner.RbSelect != null && Owner.RbSelect.IsEnabled)
                {
                    if (!Owner.RbSelect.IsChecked.GetValueOrDefault())
                        Owner.RbSelect.IsChecked = true;
                }
            }
        }

        /// <summary>
        /// Reverts or replays a page deletion by reloading the whole document from the pre or post
        /// byte snapshot and showing delPage.
        /// </summary>
        private sealed class DeletePageUndo
        {
            public MainWindow Owner;
            public Func<byte[]> getPre;
            public int delPage;
            public Func<byte[]> getPost;

            internal void UndoPageDelete()
            {
                Owner.ReinitFromBytes(getPre(), delPage, true);
            }

            internal void RedoPageDelete()
            {
                Owner.ReinitFromBytes(getPost(), delPage, true);
            }
        }

        /// <summary>
        /// Reverts or replays a text edit on one PDF text object. Without a manager the text is
        /// left alone but the background still refreshes.
        /// </summary>
        private sealed class PdfTextEditContext
        {
            public PdfElementManager txtMgr;
            public PdfElementVisual txtVis;
            public string oldText;
            public int txtPage;
            public MainWindow Owner;
            public string newText;
            public bool txtForced;

            internal void UndoPdfText()
            {
                // Undo always passes true as the last argument, while redo passes the txtForced
                // value recorded with the edit.
                txtMgr?.SetTextContent(txtVis, oldText, txtPage, true);
                Owner.RefreshPdfBackground();
            }

            internal void RedoPdfText()
            {
                txtMgr?.SetTextContent(txtVis, newText, txtPage, txtForced);
                Owner.RefreshPdfBackground();
            }
        }

        /// <summary>
        /// Crop rectangle and output scale shared by the crop drawing callbacks.
        /// </summary>
        private sealed class CropContext2
        {
            public Rect cropPt;
            public double Scale;
        }

        private sealed class CropImageDraw
        {
            public BitmapSource src;
            public double OriginX;
            public double OriginY;
            public double Scale;
            public CropContext2 Context;

            /// <summary>
            /// Places the image at its origin relative to the crop corner, and sizes it as pixels ×
            /// Scale × Context.Scale. Example: OriginX 100, crop X 40 and Context.Scale 2 give x =
            /// 120; 500 px × 0.5 × 2 gives width 500.
            /// </summary>
            internal void DrawCroppedImage(DrawingContext dc)
            {
                dc.DrawImage(src, new Rect(
                    (OriginX - Context.cropPt.X) * Context.Scale,
                    (OriginY - Context.cropPt.Y) * Context.Scale,
                    src.PixelWidth * Scale * Context.Scale,
                    src.PixelHeight * Scale * Context.Scale));
            }
        }

        private sealed class CropVisualsDraw
        {
            public List<BaseVisual> visuals;
            public CropContext2 Context;

            internal void DrawCroppedVisuals(DrawingContext dc)
            {
                // The matrix scales by Context.Scale and shifts by −crop·Scale, so the crop
                // rectangle's top-left corner lands at (0,0). The Pop keeps the push balanced.
                dc.PushTransform(new MatrixTransform(Context.Scale, 0, 0, Context.Scale, -Context.cropPt.X * Context.Scale, -Context.cropPt.Y * Context.Scale));
                DrawVisualsInto(dc, visuals);
                dc.Pop();
            }
        }

        /// <summary>
        /// Draws the second DXF comparison layer into a cropped output, shifted by the comparison
        /// offset.
        /// </summary>
        private sealed class CropBitmapRequest
        {
            public Rect cropPt;
            public double Scale;
            public CompareOptions opt;
            public MainWindow Owner;

            internal void DrawDxfOverlay(DrawingContext dc)
            {
                // The offset is applied before the crop shift: x maps to (x + OffsetX −
                // cropPt.X)·Scale. With OffsetX 10, crop X 30 and Scale 2, the point x = 20 lands
                // at 0.
                dc.PushTransform(new MatrixTransform(Scale, 0, 0, Scale, (opt.OffsetX - cropPt.X) * Scale, (opt.OffsetY - cropPt.Y) * Scale));
                DrawVisualsInto(dc, Owner._cmpDxfVisualsB);
                dc.Pop();
            }
        }

        private sealed partial class ImageCropPainter
        {
            /// <summary>
            /// Image and placement for a cropped bitmap render. BaseScale sizes the image, and
            /// Context supplies the crop rectangle and output scale.
            /// </summary>
            public BitmapSource src;
            public double OriginX;
            public double OriginY;
            public double BaseScale;
            public CropBitmapRequest Context;
        }
    }
}
