/*
 * Supplies MainWindow with helper objects. DelegateCache holds one-line tests and projections over
 * visuals, PDF elements, rects and values, each fit to pass as a delegate; each other class holds
 * the captured state of one operation. During a redaction scan, OcrPageJob recognizes a page and
 * posts an OcrPageCompletion2 to the owner's dispatcher, so notes, candidates and the in-flight
 * count change on the UI thread. ExecuteState and DecisionApplyContext replay undo and redo by
 * swapping document bytes, visuals and ids. PdfReportWriter keeps a page, graphics and cursor
 * between calls, so StartPage must precede WriteSection and FinishPage closes the last page.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;

namespace TelraNia
{
    public partial class MainWindow
    {
        private sealed partial class DelegateCache
        {
            /// <summary>
            /// The set keeps each visual once, even when it is both a smart descendant and a snap
            /// follower. The starting visual is always included.
            /// </summary>
            internal HashSet<BaseVisual> CollectGroupVisuals(BaseVisual visual)
            {
                // Seeding the set with the starting visual first means it is present whatever the
                // collectors find, and a later Add of the same object leaves the set unchanged.
                HashSet<BaseVisual> group = new HashSet<BaseVisual> { visual };
                SmartAnnotationVisual smart = visual as SmartAnnotationVisual;
                if (smart != null)
                {
                    // Only smart annotations add descendants; every visual adds snap followers.
                    CollectSmartDescendants(smart, group);
                }
                // Snap followers are gathered from the starting visual after any descendants, into
                // the same set, so a smart annotation with two descendants and one follower yields
                // at most four visuals, fewer when they overlap.
                CollectSnapFollowers(visual, group);
                return group;
            }

            /// <summary>
            /// Stays null until the first UnionBoundsOf call; from then on it holds a delegate
            /// bound to Instance, so later calls use Instance.GetVisualBounds whichever
            /// DelegateCache object they run on.
            /// </summary>
            internal static Func<BaseVisual, Rect> RectSelector;

            /// <summary>
            /// Each visual in the set is mapped to its GetBounds rect, and UnionOfBounds receives
            /// the rects in the set's enumeration order.
            /// </summary>
            internal Rect UnionBoundsOf(HashSet<BaseVisual> visuals)
            {
                // The selector delegate is created once and reused through RectSelector.
                return UnionOfBounds(visuals.Select(RectSelector ?? (RectSelector = new Func<BaseVisual, Rect>(Instance.GetVisualBounds))));
            }

            internal Rect GetVisualBounds(BaseVisual visual)
            {
                return visual.GetBounds();
            }

            /// <summary>
            /// The limit is strict and applies to absolute values, so (-0.02, 0) counts as
            /// significant while (0.01, -0.01) does not.
            /// </summary>
            internal bool HasSignificantOffset(Vector offset)
            {
                // Each axis is tested on its own: (0.005, 0.02) counts as significant, (0.005,
                // 0.005) does not.
                return Math.Abs(offset.X) > 0.01 || Math.Abs(offset.Y) > 0.01;
            }

            /// <summary>
            /// Passes only visuals that are neither PDF elements nor locked: an unlocked non-PDF
            /// visual passes, a locked one fails, and any PdfElementVisual fails whatever its lock
            /// state.
            /// </summary>
            internal bool IsUnlockedNonPdf2(BaseVisual visual)
            {
                return !(visual is PdfElementVisual) && !visual.IsLocked;
            }

            /// <summary>
            /// Gives the same result as IsUnlockedNonPdf2 and IsUnlockedNonPdfVisual for every
            /// visual.
            /// </summary>
            internal bool IsUnlockedNonPdfStrict(BaseVisual visual)
            {
                return !(visual is PdfElementVisual) && !visual.IsLocked;
            }

            internal bool IsUnlocked(BaseVisual visual)
            {
                return !visual.IsLocked;
            }

            /// <summary>
            /// Only the lock flag is read; hidden or selected state does not change the result.
            /// </summary>
            internal bool IsPdfElementUnlocked2(PdfElementVisual element)
            {
                return !element.IsLocked;
            }

            internal bool IsUnlockedNonPdfVisual(BaseVisual visual)
            {
                return !(visual is PdfElementVisual) && !visual.IsLocked;
            }

            internal bool IsSeamOriginal(StampVisual stamp)
            {
                // A stamp with SeamCopy set fails even when SeamEnabled is true, and a stamp
                // without SeamEnabled fails whatever its SeamCopy flag.
                return stamp.SeamEnabled && !stamp.SeamCopy;
            }

            internal bool IsSeamOriginalStamp(StampVisual stamp)
            {
                return stamp.SeamEnabled && !stamp.SeamCopy;
            }

            internal bool IsPdfElementUnlockedFlag(PdfElementVisual element)
            {
                return !element.IsLocked;
            }

            internal bool IsNotPdfElement(BaseVisual visual)
            {
                // The is test also matches subclasses, so every visual derived from
                // PdfElementVisual fails along with PdfElementVisual itself.
                return !(visual is PdfElementVisual);
            }

            internal Rect GetBoundsForHit(BaseVisual visual)
            {
                return visual.GetBounds();
            }

            internal bool IsNotPdfForHitTest(BaseVisual visual)
            {
                return !(visual is PdfElementVisual);
            }

            internal Rect GetBoundsForSnap(BaseVisual visual)
            {
                // Bounds are read fresh on each call, so a visual moved after a query was built
                // reports where it is now.
                return visual.GetBounds();
            }

            internal HitTestFilterBehavior HitTestSkipPdf(DependencyObject node)
            {
                // A PdfElementVisual and its whole subtree are skipped; every other node is
                // walked.
                if (node is PdfElementVisual)
                {
                    return HitTestFilterBehavior.ContinueSkipSelfAndChildren;
                }
                return HitTestFilterBehavior.Continue;
            }

            internal HitTestFilterBehavior HitTestPassPdf(DependencyObject node)
            {
                // Same filtering as HitTestSkipPdf: PDF elements and their children are skipped.
                if (!(node is PdfElementVisual))
                {
                    return HitTestFilterBehavior.Continue;
                }
                return HitTestFilterBehavior.ContinueSkipSelfAndChildren;
            }

            internal bool IsNotPdfForSnap(BaseVisual visual)
            {
                return !(visual is PdfElementVisual);
            }

            internal Rect GetBoundsForAlign(BaseVisual visual)
            {
                return visual.GetBounds();
            }

            internal bool IsPdfElementUnlockedOnly(PdfElementVisual element)
            {
                return !element.IsLocked;
            }

            internal bool IsSeamOriginalCopy(StampVisual stamp)
            {
                return stamp.SeamEnabled && !stamp.SeamCopy;
            }

            internal bool IsNotPdfForErase(BaseVisual visual)
            {
                return !(visual is PdfElementVisual);
            }

            internal bool IsSeamOriginalEx(StampVisual stamp)
            {
                return stamp.SeamEnabled && !stamp.SeamCopy;
            }

            /// <summary>
            /// Only IsHidden is read; a locked element that is not hidden still passes.
            /// </summary>
            internal bool IsPdfElementVisible(PdfElementVisual element)
            {
                return !element.IsHidden;
            }

            internal bool IsNotPdfForMove(BaseVisual visual)
            {
                return !(visual is PdfElementVisual);
            }

            internal bool IsTextWithHandle(PdfElementVisual element)
            {
                // Both conditions must hold: a Text element whose PdfHandle is IntPtr.Zero fails,
                // as does any non-text element that has a handle.
                return element.ElemType == PdfElemType.Text && element.PdfHandle != IntPtr.Zero;
            }

            internal bool IsImageElement(PdfElementVisual element)
            {
                return element.ElemType == PdfElemType.Image;
            }

            /// <summary>
            /// Gives the opposite of IsImageElement for every element, so the two split an element
            /// list into image and non-image parts with nothing left over.
            /// </summary>
            internal bool IsNotImageElement(PdfElementVisual element)
            {
                if (element.ElemType != PdfElemType.Image)
                {
                    return true;
                }
                return false;
            }

            internal BaseVisual CloneVisualA(BaseVisual visual)
            {
                // Forwards to the static MainWindow.CloneVisual and returns whatever it gives
                // back.
                return MainWindow.CloneVisual(visual);
            }

            internal bool IsNonNull(BaseVisual visual)
            {
                // Used as a filter, it drops null entries from a sequence of visuals.
                return visual != null;
            }

            internal BaseVisual CloneVisualB(BaseVisual visual)
            {
                return MainWindow.CloneVisual(visual);
            }

            internal bool IsNonNullB(BaseVisual visual)
            {
                return visual != null;
            }

            internal Rect GetBoundsForCenter(BaseVisual visual)
            {
                return visual.GetBounds();
            }

            /// <summary>
            /// Rect.IsEmpty is true only for Rect.Empty, not for zero-size rects, so Rect(5, 5, 0,
            /// 0) passes and its centre is (5, 5).
            /// </summary>
            internal bool IsRectNonEmpty(Rect rect)
            {
                return !rect.IsEmpty;
            }

            internal double GetCenterX(Rect rect)
            {
                // Rect.Empty has infinite X and negative infinite width, which gives NaN here, so
                // empty rects must be filtered out first, as IsRectNonEmpty does.
                return rect.X + rect.Width / 2.0;
            }

            internal double GetCenterY(Rect rect)
            {
                // For Rect(10, 20, 40, 60) this gives 20 + 60 / 2 = 50, and GetCenterX gives 10 +
                // 40 / 2 = 30.
                return rect.Y + rect.Height / 2.0;
            }

            internal Rect GetBoundsForSize(BaseVisual visual)
            {
                return visual.GetBounds();
            }

            internal bool IsRectNonEmptyB(Rect rect)
            {
                return !rect.IsEmpty;
            }

            internal double GetLeft(Rect rect)
            {
                // On Rect.Empty, Left and Top are positive infinity while Right and Bottom are
                // negative infinity, so these four projections expect rects already passed through
                // IsRectNonEmptyB.
                return rect.Left;
            }

            internal double GetTop(Rect rect)
            {
                return rect.Top;
            }

            internal double GetRight(Rect rect)
            {
                return rect.Right;
            }

            internal double GetBottom(Rect rect)
            {
                return rect.Bottom;
            }

            internal string GetTextOrEmpty(TextRunPayload run)
            {
                // A run whose Text is null gives an empty string; any other text is returned as it
                // is.
                return run.Text ?? "";
            }

            internal bool IsTextOrUntyped(PdfElementVisual element)
            {
                // Returns true for Path and Text elements, false for all other types.
                if (element.ElemType != PdfElemType.Path)
                {
                    return element.ElemType == PdfElemType.Text;
                }
                return true;
            }

            internal float GetStrokeWidth(PdfElementVisual element)
            {
                float width = 1f;
                if (element.PdfHandle != IntPtr.Zero)
                {
                    // The value written by the native call replaces the default before clamping,
                    // so a stroke width of 2.5 comes back as 2.5.
                    PdfNativeApi.FPDFPageObj_GetStrokeWidth(element.PdfHandle, out width);
                }
                // Defaults to 1 when there is no native handle; a negative width is clamped to 0.
                return Math.Max(0f, width);
            }

            internal int GetTextRenderMode(PdfElementVisual element)
            {
                // Non-text elements and elements without a handle report mode 0.
                if (element.ElemType != PdfElemType.Text || !(element.PdfHandle != IntPtr.Zero))
                {
                    return 0;
                }
                // The native call is reached only for Text elements with a handle, and its result
                // is returned without mapping.
                return PdfNativeApi.FPDFTextObj_GetTextRenderMode(element.PdfHandle);
            }

            internal ValueTuple<uint, uint, uint, uint> GetStrokeColorRgba(PdfElementVisual element)
            {
                uint r = 0u;
                uint g = 0u;
                uint b = 0u;
                uint a = 255u;
                // Text objects without a handle and all other types report opaque black
                // (0,0,0,255).
                if (element.ElemType == PdfElemType.Text && element.PdfHandle != IntPtr.Zero)
                {
                    PdfNativeApi.FPDFPageObj_GetStrokeColor(element.PdfHandle, out r, out g, out b, out a);
                }
                // Components stay in the order red, green, blue, alpha, as the native call writes
                // them into r, g, b and a.
                ValueTuple<uint, uint, uint, uint> result = new ValueTuple<uint, uint, uint, uint>(r, g, b, a);
                return result;
            }

            internal bool IsLockedElement(PdfElementVisual element)
            {
                // The inverse of IsElementUnlocked for every element.
                return element.IsLocked;
            }

            internal bool IdentityBoolA(bool value)
            {
                // Returns its argument unchanged; used as a predicate it keeps only true values,
                // so a sequence of flags can be filtered to its true entries.
                return value;
            }

            internal bool IdentityBoolB(bool value)
            {
                return value;
            }

            internal bool IsImageLike(BaseVisual visual)
            {
                // True for pasted images and for PDF elements of image type; all else is false.
                if (!(visual is PastedImageVisual))
                {
                    // The as cast gives null for every visual that is not a PdfElementVisual, and
                    // the next test treats that as not image-like.
                    PdfElementVisual element = visual as PdfElementVisual;
                    if (element == null || element.ElemType != PdfElemType.Image)
                    {
                        return false;
                    }
                }
                return true;
            }

            internal bool IsLockedVisual(BaseVisual visual)
            {
                return visual.IsLocked;
            }

            internal bool IdentityBoolC(bool value)
            {
                return value;
            }

            internal bool IdentityBoolD(bool value)
            {
                return value;
            }

            internal bool IsNotPdfNorPasted(BaseVisual visual)
            {
                // PDF elements fail at the outer test, pasted images fail at the inner one, and
                // every other visual passes whether locked or not.
                if (!(visual is PdfElementVisual))
                {
                    return !(visual is PastedImageVisual);
                }
                return false;
            }

            internal bool IsLockedVisualB(BaseVisual visual)
            {
                return visual.IsLocked;
            }

            internal bool IdentityBoolE(bool value)
            {
                return value;
            }

            internal bool IdentityBoolF(bool value)
            {
                return value;
            }

            internal bool IsAsciiDigit(char ch)
            {
                // Only ASCII '0' to '9' pass; other Unicode digits that char.IsDigit accepts do
                // not.
                return ch >= '0' && !(ch > '9');
            }

            internal bool IsAsciiDigitB(char ch)
            {
                // Same test as IsAsciiDigit: '7' passes, while a full-width digit or a letter
                // fails.
                return ch >= '0' && !(ch > '9');
            }

            internal bool IsPastedUnlocked(PastedImageVisual image)
            {
                // Only the lock flag decides; hidden or selected state is not read.
                return !image.IsLocked;
            }

            internal bool IsImageUnlocked(PdfElementVisual element)
            {
                // A non-image element fails even when unlocked; an image element passes only when
                // unlocked.
                if (element.ElemType == PdfElemType.Image)
                {
                    return !element.IsLocked;
                }
                return false;
            }

            internal double GetPastedCenterX(PastedImageVisual image)
            {
                // Centre of the two corner points, whatever their order.
                return (image.P1.X + image.P2.X) / 2.0;
            }

            internal double GetPastedCenterY(PastedImageVisual image)
            {
                // For P1 = (10, 80) and P2 = (50, 20) this gives (80 + 20) / 2 = 50, and
                // GetPastedCenterX gives (10 + 50) / 2 = 30.
                return (image.P1.Y + image.P2.Y) / 2.0;
            }

            internal Rect GetBoundsRect(PdfElementVisual element)
            {
                // Reads the stored BoundsRect property instead of calling GetBounds, as the other
                // bounds selectors here do.
                return element.BoundsRect;
            }

            internal bool IsPastedUnlockedB(PastedImageVisual image)
            {
                return !image.IsLocked;
            }

            internal bool IsImageUnlockedB(PdfElementVisual element)
            {
                if (element.ElemType == PdfElemType.Image)
                {
                    return !element.IsLocked;
                }
                return false;
            }

            internal bool IsRootVisual(BaseVisual visual)
            {
                // Any visual without a visual parent passes, including one not yet attached.
                return VisualTreeHelper.GetParent(visual) == null;
            }

            internal bool IsNotPdfForFilter(BaseVisual visual)
            {
                return !(visual is PdfElementVisual);
            }

            internal bool IsNotPdfForSelect(BaseVisual visual)
            {
                return !(visual is PdfElementVisual);
            }

            internal bool IsEraseUnlocked(EraseVisual erase)
            {
                return !erase.IsLocked;
            }

            internal bool IsEraseUnlockedB(EraseVisual erase)
            {
                return !erase.IsLocked;
            }

            internal ValueTuple<BaseVisual, double> CopyPdfElementStyle(ValueTuple<BaseVisual, double> t)
            {
                // Builds a new tuple from both items; the BaseVisual in Item1 is the same object,
                // not a copy, so changes made through either tuple reach one visual.
                return new ValueTuple<BaseVisual, double>(t.Item1, t.Item2);
            }

            internal bool IsNotPdfNorPastedB(BaseVisual visual)
            {
                if (!(visual is PdfElementVisual))
                {
                    return !(visual is PastedImageVisual);
                }
                return false;
            }

            internal List<Point> CopyPoints(List<Point> points)
            {
                // Null stays null instead of becoming an empty list; otherwise the new list is
                // separate from the source, and since Point is a struct, editing it leaves the
                // original alone.
                if (points == null)
                {
                    return null;
                }
                return points.ToList();
            }

            internal List<Point> CopyPointsB(List<Point> points)
            {
                // Same behaviour as CopyPoints: null gives null, and any other list gives a new
                // list holding the same points in the same order.
                if (points == null)
                {
                    return null;
                }
                return points.ToList();
            }

            internal List<Point> CopyPointsC(List<Point> points)
            {
                if (points == null)
                {
                    return null;
                }
                return points.ToList();
            }

            internal List<Point> CopyPointsD(List<Point> points)
            {
                if (points == null)
                {
                    return null;
                }
                return points.ToList();
            }

            internal bool IsPastedImage(BaseVisual visual)
            {
                // The is test also passes subclasses of PastedImageVisual.
                return visual is PastedImageVisual;
            }

            internal bool IsShapeOrErase(BaseVisual visual)
            {
                // IsShapeGroup is asked first and only visuals it rejects are tested for
                // EraseVisual, so an erase visual passes either way.
                if (!IsShapeGroup(visual))
                {
                    return visual is EraseVisual;
                }
                return true;
            }

            internal bool IsDocumentContent(BaseVisual visual)
            {
                // Reads the visual's own IsDocumentContent flag with no type test.
                return visual.IsDocumentContent;
            }

            internal bool IsAnnoGroup2(BaseVisual visual)
            {
                // Forwards to IsAnnoGroup with nothing added or changed.
                return IsAnnoGroup(visual);
            }

            internal bool IsShapeGroup2(BaseVisual visual)
            {
                return IsShapeGroup(visual);
            }

            internal bool IsDocumentContentB(BaseVisual visual)
            {
                return visual.IsDocumentContent;
            }

            internal bool IsTextGroup2(BaseVisual visual)
            {
                return IsTextGroup(visual);
            }

            internal bool IsShapeGroupB(BaseVisual visual)
            {
                return IsShapeGroup(visual);
            }

            internal bool IsNotPdfForPaste(BaseVisual visual)
            {
                return !(visual is PdfElementVisual);
            }

            internal bool IsNotPdfForPasteB(BaseVisual visual)
            {
                return !(visual is PdfElementVisual);
            }

            internal bool IsNotPdfForPasteC(BaseVisual visual)
            {
                return !(visual is PdfElementVisual);
            }

            internal bool IsNotPdfForPasteD(BaseVisual visual)
            {
                return !(visual is PdfElementVisual);
            }

            internal bool IsElementUnlocked(PdfElementVisual element)
            {
                return !element.IsLocked;
            }

            internal bool IsRedactableElement(PdfElementVisual element)
            {
                // Redaction needs an unlocked element with a native handle and a non-negative
                // ObjIndex.
                if (!element.IsLocked && element.PdfHandle != IntPtr.Zero)
                {
                    return element.ObjIndex >= 0;
                }
                return false;
            }

            internal PdfElementVisual PassThroughElement(PdfElementVisual element)
            {
                return element;
            }

            internal int GetObjIndex(PdfElementVisual element)
            {
                // ObjIndex is returned as stored, including the negative values that HasObjIndex
                // and IsRedactableElement treat as having no index.
                return element.ObjIndex;
            }

            internal bool IsHiddenPdf(BaseVisual visual)
            {
                // A non-PDF visual gives false, since the as cast yields null and the && stops
                // before IsHidden is read.
                PdfElementVisual element = visual as PdfElementVisual;
                return element != null && element.IsHidden;
            }

            internal bool HasObjIndex(PdfElementVisual element)
            {
                // Zero counts as a valid index; only negative values fail.
                return element.ObjIndex >= 0;
            }

            internal int GetObjIndexB(PdfElementVisual element)
            {
                return element.ObjIndex;
            }

            internal int IdentityInt(int value)
            {
                return value;
            }

            internal bool IsVisibleIndexed(PdfElementVisual element)
            {
                // A hidden element fails even with a valid index; a visible one passes only when
                // ObjIndex is zero or more.
                if (!element.IsHidden)
                {
                    return element.ObjIndex >= 0;
                }
                return false;
            }

            internal bool IsPdfElement2(BaseVisual visual)
            {
                return visual is PdfElementVisual;
            }

            internal bool IsPdfElementB(BaseVisual visual)
            {
                return visual is PdfElementVisual;
            }

            internal bool IsTextVisibleUntyped(PdfElementVisual element)
            {
                // True only for visible Path elements.
                if (element.ElemType == PdfElemType.Path)
                {
                    return !element.IsHidden;
                }
                return false;
            }

            internal bool IsVisibleText(PdfElementVisual element)
            {
                // Non-text elements fail whatever their hidden flag; a text element passes only
                // when it is not hidden.
                if (element.ElemType == PdfElemType.Text)
                {
                    return !element.IsHidden;
                }
                return false;
            }

            internal bool IsVisibleImage(PdfElementVisual element)
            {
                if (element.ElemType == PdfElemType.Image)
                {
                    return !element.IsHidden;
                }
                return false;
            }

            /// <summary>
            /// The tuple order is element, stroke colour, fill colour, opacity, HasFill, HasStroke,
            /// so the fill flag comes before the stroke flag although the colours run stroke first.
            /// </summary>
            internal ValueTuple<PdfElementVisual, Color, Color, double, bool, bool> GetStyleTuple(PdfElementVisual element)
            {
                // The new colours are used only when ColorChanged is set; otherwise the original
                // ones are reported.
                return new ValueTuple<PdfElementVisual, Color, Color, double, bool, bool>(element, element.ColorChanged ? element.NewStrokeColor : element.OrigStrokeColor, element.ColorChanged ? element.NewFillColor : element.OrigFillColor, element.ElemOpacity, element.HasFill, element.HasStroke);
            }

            internal bool IsPdfElementC(BaseVisual visual)
            {
                return visual is PdfElementVisual;
            }

            internal int IncrementInt(int value)
            {
                // Adds one, so a zero-based index of 4 becomes 5; in the default unchecked context
                // int.MaxValue wraps to int.MinValue.
                return value + 1;
            }

            internal bool IsPdfElementD(BaseVisual visual)
            {
                return visual is PdfElementVisual;
            }

            internal bool IsHiddenElement(PdfElementVisual element)
            {
                return element.IsHidden;
            }

            internal bool IsSelectedElement(PdfElementVisual element)
            {
                return element.IsSelected;
            }

            internal bool HasPdfHandle(PdfElementVisual element)
            {
                // IntPtr.Zero means no native object; any other handle value passes.
                return element.PdfHandle != IntPtr.Zero;
            }

            internal bool IsPdfElementE(BaseVisual visual)
            {
                return visual is PdfElementVisual;
            }
        }
        private sealed class VisualCountCache<T0> where T0 : BaseVisual
        {
            /// <summary>
            /// Static fields exist once per closed T0, so each visual type keeps its own cached
            /// delegates and Shared instance.
            /// </summary>
            public static Func<BaseVisual, bool> cachedTypeMatcher;

            public static Func<StdAnnotPage, int> cachedCounter;

            /// <summary>
            /// Created once per closed T0 when that type is initialized; readonly keeps it from
            /// being replaced.
            /// </summary>
            public static readonly VisualCountCache<T0> Shared = new VisualCountCache<T0>();

            /// <summary>
            /// Walks every visual on each call, so a page with five visuals of which two are T0
            /// gives 2, and an empty page gives 0.
            /// </summary>
            internal int CountVisualsOfType(StdAnnotPage page)
            {
                // The is test also counts subclasses of T0.
                return page.Visuals.Count((BaseVisual a) => a is T0);
            }

            internal bool IsOfType(BaseVisual visual)
            {
                // The same type test as the counter, for one visual; a null visual gives false.
                return visual is T0;
            }
        }
        /// <summary>
        /// Binds the owner and a step number, so the next scan step can later run as a
        /// parameterless call on this object.
        /// </summary>
        private sealed class RedactScanStepper
        {
            public MainWindow owner;

            /// <summary>
            /// The step just finished; a stepper holding 2 runs step 3 when invoked.
            /// </summary>
            public int step;

            internal void RunScanStep()
            {
                // Runs the scan for the page after the captured step.
                owner.ScanRedactPageStep(step + 1);
            }
        }
        /// <summary>
        /// Holds one page's OCR work: the manager and page it came from, the rendered page, the
        /// scan generation at creation, and any earlier scan error. RunOcr does the recognition and
        /// hands the outcome to the UI thread, where CompleteOcr checks myGen and pdfManager
        /// against the owner's current scan before using it.
        /// </summary>
        private sealed class OcrPageJob
        {
            public MainWindow owner;

            /// <summary>
            /// Compared by reference with the owner's active manager on completion, so a result for
            /// a manager that is no longer active is dropped.
            /// </summary>
            public PdfElementManager pdfManager;

            /// <summary>
            /// Zero-based; every message built from it shows the page number plus one.
            /// </summary>
            public int pageIndex2;

            /// <summary>
            /// Error text from scanning this page; on completion it becomes a note only when it is
            /// not null and noText is false.
            /// </summary>
            public string err;

            public bool noText;

            public OcrPageRender render;

            /// <summary>
            /// A completion whose myGen no longer equals the owner's _rrScanGen is discarded.
            /// </summary>
            public int myGen;

            internal void RunOcr()
            {
                // The completion starts as Failed, and any exception below is turned into a failed
                // result, so a completion is always posted and the in-flight count always gets its
                // decrement.
                MainWindow.OcrPageCompletion2 completion = new MainWindow.OcrPageCompletion2();
                completion.job = this;
                completion.shot = null;
                completion.recErr = null;
                completion.status2 = OcrPageRunner.OcrPageStatus.Failed;
                try
                {
                    // RecognizeRenderPage writes shot and recErr straight into the completion's
                    // fields through out arguments, and its status replaces the Failed default.
                    completion.status2 = OcrPageRunner.RecognizeRenderPage(render, out completion.shot, out completion.recErr);
                }
                catch (Exception ex)
                {
                    completion.status2 = OcrPageRunner.OcrPageStatus.Failed;
                    completion.shot = null;
                    completion.recErr = ex.Message;
                }
                // 拿到结果都进主线程：敏感词表是 MainWindow 的成员、候选集是各页共用的列表，两者
                // 都不是线程安全的。
                ((DispatcherObject)owner).Dispatcher.BeginInvoke((Delegate)new Action(completion.CompleteOcr));
            }
        }
        /// <summary>
        /// Carries one page's OCR outcome from RunOcr to the UI thread, with job pointing back to
        /// the owner, manager, page and generation the work started with.
        /// </summary>
        private sealed class OcrPageCompletion2
        {
            public OcrPageRunner.OcrPageStatus status2;

            public string recErr;

            public OcrPageShot shot;

            public MainWindow.OcrPageJob job;

            internal void CompleteOcr()
            {
                // The in-flight count drops before the stale check, so late or discarded results
                // still let MaybeFinishRedactScan see the scan draining.
                job.owner._rrOcrInFlight = job.owner._rrOcrInFlight - 1;
                // 晚回来的已经没人接了。
                if (job.myGen != job.owner._rrScanGen || !job.owner._rrRunning || (object)job.pdfManager != (object)(job.owner._rrIsBatch ? job.owner._batchManager : job.owner._pdfManager))
                {
                    // A result is dropped when the generation changed, the scan stopped, or the
                    // job's manager is not the active one, which is _batchManager in batch mode
                    // and _pdfManager otherwise; dropped results still call MaybeFinishRedactScan.
                    job.owner.MaybeFinishRedactScan();
                    return;
                }
                // Only the two handled statuses leave a trace: any other status, or Recognized
                // with a null shot, adds neither a note nor candidates.
                if (status2 == OcrPageRunner.OcrPageStatus.Failed)
                {
                    // Pages are reported 1-based, and a null recognizer message prints as empty.
                    job.owner._rrNotes.Add(Loc.Tf("第 {0} 页 OCR 没认成（{1}），这一页可能还有未发现的命中。", (object)(job.pageIndex2 + 1), (object)(recErr ?? "")));
                }
                else if (status2 == OcrPageRunner.OcrPageStatus.Recognized && shot != null)
                {
                    // Matches found from the page shot, _rrActive and this page's point-to-user
                    // mapping are appended to the shared _rrCands, and the finder also receives
                    // _rrNotes.
                    job.owner._rrCands.AddRange(global::App.Redaction.MatchFinder.FindOcrMatches(shot, job.owner._rrActive, MainWindow.RedactPtToUser(job.pdfManager, job.pageIndex2), job.owner._rrNotes));
                }
                // NoTextLayer 是「这只是个图片」——不是故障，不算入账。
                if (job.err != null && !job.noText)
                {
                    job.owner._rrNotes.Add(Loc.Tf("第 {0} 页扫描有问题：{1}", (object)(job.pageIndex2 + 1), (object)job.err));
                }
                // Called on every path after the decrement, so the scan can finish once the last
                // outstanding page returns.
                job.owner.MaybeFinishRedactScan();
            }
        }
        private sealed class PageRectMapper
        {
            public PdfElementManager pdfManager;

            public int pageIndex3;

            internal Rect MapCanvasRectToPdf(Rect canvasRect)
            {
                // Size, rotation and visible box origin are read fresh on each call, so the
                // mapping follows the page as it is at call time.
                var sz = pdfManager.GetPageSizePt(pageIndex3);
                int rot = pdfManager.GetPageRotation(pageIndex3);
                pdfManager.GetVisibleBoxOrigin(pageIndex3, out double ox, out double oy);
                // Both scale arguments are 1.0, so canvas coordinates go in unscaled.
                PdfElementManager.MapCanvasPointToPdfPoint(rot, canvasRect.Left, canvasRect.Top, sz.Item1, sz.Item2, 1.0, 1.0, ox, oy, out var px1, out var py1);
                PdfElementManager.MapCanvasPointToPdfPoint(rot, canvasRect.Right, canvasRect.Bottom, sz.Item1, sz.Item2, 1.0, 1.0, ox, oy, out var px2, out var py2);
                // Rotation can swap which canvas corner lands lower in PDF space, so the rect is
                // rebuilt from the minimum corner and absolute spans.
                double minX = Math.Min(px1, px2);
                double minY = Math.Min(py1, py2);
                // If the two corners map to (300, 700) and (100, 650), the result is Rect(100,
                // 650, 200, 50), the same as with the corners given the other way round.
                return new Rect(minX, minY, Math.Abs(px2 - px1), Math.Abs(py2 - py1));
            }
        }
        private sealed class PageBitmapRenderer
        {
            public PdfElementManager pdfManager;

            /// <summary>
            /// The page handle comes from GetPageHandle, and PdfW and PdfH hold the two items of
            /// GetPageSizePt for the same page.
            /// </summary>
            internal global::App.Redaction.PageImage RenderPageBitmap(int pageIndex)
            {
                try
                {
                    // Renders at 96 dpi without annotations; rotation and point size go with the
                    // bitmap so OCR hits can be mapped back to page coordinates.
                    BitmapSource bitmapSource = PdfNativeApi.RenderPageToBitmapWithHandle(pdfManager.GetPageHandle(pageIndex), 96f, emAnnots: false);
                    if (bitmapSource == null)
                    {
                        return null;
                    }
                    var sz = pdfManager.GetPageSizePt(pageIndex);
                    return new global::App.Redaction.PageImage
                    {
                        Bitmap = bitmapSource,
                        Rotation = pdfManager.GetPageRotation(pageIndex),
                        PdfW = sz.Item1,
                        PdfH = sz.Item2
                    };
                }
                catch
                {
                    // Any render failure gives null, the same as a null bitmap, so callers must
                    // handle null.
                    return null;
                }
            }
        }
        /// <summary>
        /// Undo and redo record for one redaction run: the file bytes before and after, the page to
        /// show, the redaction boxes by page, and the audit record with its base path and options.
        /// Undo restores the before-bytes and removes the boxes; Redo puts the boxes back, restores
        /// the after-bytes and writes the audit files again.
        /// </summary>
        private sealed class ExecuteState
        {
            public byte[] before;

            public MainWindow owner;

            /// <summary>
            /// The page handed to ReinitFromBytes on both undo and redo.
            /// </summary>
            public int snapPage;

            /// <summary>
            /// Each entry pairs a page index with a box; the index decides whether the box goes to
            /// MainCanvas, for the shown page, or to that page's list in _pages.
            /// </summary>
            public List<KeyValuePair<int, EraseVisual>> visuals;

            /// <summary>
            /// Base path under which audit files are deleted on undo and written again on redo.
            /// </summary>
            public string auditBase;

            // 处理后的整份文件字节，重做时用它重建文档。
            public byte[] after;

            public global::PdfTools.AuditRecord audit;

            public global::PdfTools.ReportOptions auditOpt;

            /// <summary>
            /// Only its Count is read here, as the total in BuildSummary.
            /// </summary>
            public List<global::App.Redaction.MatchResult> approved;

            public int removed;

            public int rewritten;

            public int skipped;

            /// <summary>
            /// Writes the untouched pre-redaction bytes, not the result.
            /// </summary>
            internal void SaveBeforeBytes(string path)
            {
                // File.WriteAllBytes replaces any file already at path.
                File.WriteAllBytes(path, before);
            }

            internal void Undo()
            {
                // Cloning hands ReinitFromBytes its own array, so the stored before-bytes stay
                // intact for the next undo.
                owner.ReinitFromBytes((byte[])before.Clone(), snapPage, markDirty: true);
                // Redaction boxes on the shown page live on the canvas; other pages keep theirs in
                // _pages, and pages missing from it are passed over.
                foreach (KeyValuePair<int, EraseVisual> item in visuals)
                {
                    // The shown page is judged by _currentPage as it stands after ReinitFromBytes
                    // has run.
                    if (item.Key == owner._currentPage)
                    {
                        owner.MainCanvas.RemoveVisual(item.Value);
                    }
                    else if (owner._pages.TryGetValue(item.Key, out var value))
                    {
                        value.Remove(item.Value);
                    }
                }
                // Undo also removes the audit files written for this run.
                global::PdfTools.AuditRecord.DeleteArtifacts(auditBase);
            }

            internal void Redo()
            {
                // The boxes go back before the document is rebuilt; only the shown page's boxes
                // are rendered at once.
                foreach (KeyValuePair<int, EraseVisual> item in visuals)
                {
                    if (item.Key == owner._currentPage)
                    {
                        owner.MainCanvas.AddVisual(item.Value);
                        // Render is called only for boxes placed on the canvas; boxes stored in
                        // _pages are not drawn here.
                        item.Value.Render();
                    }
                    else if (owner._pages.TryGetValue(item.Key, out var value))
                    {
                        value.Add(item.Value);
                    }
                }
                // 没重播的话，redo 后的文档还是处理前那份，编辑器和文件各说各话。
                owner.ReinitFromBytes((byte[])after.Clone(), snapPage, markDirty: true);
                try
                {
                    string[] auditPaths;
                    string auditError;
                    // The audit files are written again after the document is rebuilt; an
                    // exception here is dropped, so the redo itself still stands.
                    global::PdfTools.AuditRecord.WriteAuditFilesWith(new global::PdfTools.AuditRecord[1] { audit }, auditBase, auditOpt, writeSidecar: true, out auditPaths, out auditError);
                }
                catch
                {
                }
            }

            internal string BuildSummary()
            {
                StringBuilder stringBuilder = new StringBuilder();
                // Each count string is built before being passed to Loc.Key, so the number is part
                // of the key text; with 7 approved and 3 removed those parts read "共 7 处" and "PDF
                // 删 3 个", and the three fixed parts are joined by " · ".
                stringBuilder.Append(Loc.T("已按规则脱敏")).Append(" · ").Append(Loc.Key("共 " + approved.Count + " 处")).Append(" · ")
                    .Append(Loc.Key("PDF 删 " + removed + " 个"));
                if (rewritten > 0)
                {
                    // Rewritten and cover-only counts appear only when above zero.
                    stringBuilder.Append(" · ").Append(Loc.Key("改写 " + rewritten + " 张图像像素"));
                }
                if (skipped > 0)
                {
                    stringBuilder.Append(" · ").Append(Loc.Key("仅盖住未删 " + skipped + " 张图"));
                }
                return stringBuilder.ToString();
            }
        }
        /// <summary>
        /// Callbacks for a batch redaction loop: IsCancelRequested reads the owner's cancel flag,
        /// ReportProgress updates the status label and lets queued dispatcher work of higher
        /// priority run, and BuildCompletionMessage turns the finished rows, review failures and
        /// summary volumes into the closing text.
        /// </summary>
        private sealed class BatchRedactProgress
        {
            public MainWindow owner;

            /// <summary>
            /// Its Rows are read only in BuildCompletionMessage, where each row's Ok and Audit
            /// decide the counts.
            /// </summary>
            public global::Rendering.JobBatch res;

            public List<global::PdfTools.AuditRecord> entries;

            /// <summary>
            /// When false, sumErr is shown and volumes is not read.
            /// </summary>
            public bool sumOk;

            public string sumErr;

            public List<global::PdfTools.VolumeSummary> volumes;

            internal bool IsCancelRequested()
            {
                // The flag is read on each call, so a cancel set between jobs is seen at the next
                // check.
                return owner._rbCancel;
            }

            internal void ReportProgress(int index, global::Rendering.JobResult result)
            {
                // index is zero-based, so the first of five jobs shows 1/5; the total is
                // _rbJobs.Count, not the row count of res.
                owner.LblStatusSel.Text = Loc.Tf("正在批量脱敏…（{0}/{1} 件）", (object)(index + 1), (object)owner._rbJobs.Count);
                // 这个循环霸占着 UI 线程：每件跑完补一拍，否则界面不刷新。
                owner.Dispatcher.Invoke((Action)delegate { }, DispatcherPriority.Background);
            }

            internal string BuildCompletionMessage()
            {
                string text;
                // The "nothing to run" text appears only when there were no jobs and no review
                // failures.
                if (owner._rbJobs.Count == 0 && owner._rbReviewFails.Count == 0)
                {
                    text = Loc.T("没有可执行的文件（全部未复核或被跳过）。");
                }
                else
                {
                    int num = 0;
                    int num2 = 0;
                    // Only rows that succeeded count; those whose audit is marked partial are also
                    // counted apart. For 5 rows with 1 failed and 1 partial, this reads success
                    // 4 / 5, 1 of them with scan gaps.
                    foreach (global::Rendering.JobResult row in res.Rows)
                    {
                        if (!row.Ok) continue;
                        num++;
                        // The status match is exact and case-sensitive, and a row without an audit
                        // is never counted as partial.
                        if (row.Audit != null && row.Audit.Status == "partial")
                        {
                            num2++;
                        }
                    }
                    // With no partial rows the shorter text is chosen, so a zero gap count is
                    // never shown.
                    text = ((num2 <= 0) ? Loc.Tf("批量脱敏完成：成功 {0} / {1} 件。", (object)num, (object)res.Rows.Count) : Loc.Tf("批量脱敏完成：成功 {0} / {1} 件（其中 {2} 件完成但有扫描缺口，明细见账本）。", (object)num, (object)res.Rows.Count, (object)num2));
                    // Review failures come from _rbReviewFails, apart from res.Rows, so they add a
                    // line instead of lowering the success ratio.
                    if (owner._rbReviewFails.Count > 0)
                    {
                        text = text + "\n" + Loc.Tf("另有 {0} 件未执行（见下）。", (object)owner._rbReviewFails.Count);
                    }
                }
                // Summary lines appear only when there were audit entries; with none, neither the
                // error nor any volume path is added.
                if (entries.Count > 0)
                {
                    if (!sumOk)
                    {
                        // 单件产物都在、只数这一件的计数照样对：不装作整批失败。
                        text = text + "\n" + Loc.Tf("汇总册没写成：{0}（成功计数按逐件产物算，未受影响）", (object)sumErr);
                    }
                    else
                    {
                        // Only volumes that were written are listed; failed ones are left out
                        // without a line.
                        foreach (global::PdfTools.VolumeSummary volume in volumes)
                        {
                            if (volume.Ok)
                            {
                                text = text + "\n" + Loc.Tf("汇总册：{0}", (object)volume.PdfPath);
                            }
                        }
                    }
                }
                return text;
            }
        }
        /// <summary>
        /// Holds an export result and its owner: RenderResultPreview draws a page from the owner's
        /// loaded document, and SaveResultBytes writes result.Bytes to a chosen path.
        /// </summary>
        private sealed class RedactResultExporter
        {
            public MainWindow owner;

            public global::PdfTools.ExportResult result;

            internal ImageSource RenderResultPreview(int pageIndex)
            {
                try
                {
                    // Always renders from the editor's current manager; with no document loaded
                    // there is no preview.
                    if (owner._pdfManager == null || !owner._pdfManager.IsLoaded)
                    {
                        return null;
                    }
                    // The page is drawn from DocHandle at 96 dpi without annotations; result.Bytes
                    // plays no part in the preview.
                    return PdfNativeApi.RenderPageToBitmap(owner._pdfManager.DocHandle, pageIndex, 96f, emAnnots: false, 0);
                }
                catch
                {
                    // A render exception gives null, the same result as having no document loaded.
                    return null;
                }
            }

            internal void SaveResultBytes(string path)
            {
                // Writes the exported bytes exactly as held, replacing any file already at path.
                File.WriteAllBytes(path, result.Bytes);
            }
        }
        /// <summary>
        /// Writes a report into doc page by page: StartPage adds a page, opens graphics and sets
        /// cursorY, WriteSection draws a titled block and starts pages as needed, and FinishPage
        /// draws the footer and releases graphics. WriteSection needs graphics open, so StartPage
        /// comes first, and the last page needs its own FinishPage call.
        /// </summary>
        private sealed class PdfReportWriter
        {
            public PdfSharp.Pdf.PdfPage page;

            public PdfSharp.Pdf.PdfDocument doc;

            public PdfSharp.Drawing.XGraphics graphics;

            /// <summary>
            /// Vertical position, in points from the page top, where the next line is drawn.
            /// </summary>
            public double cursorY;

            public MainWindow owner;

            internal void StartPage()
            {
                page = doc.AddPage();
                // A4 in PDFsharp is 595 by 842 points.
                page.Size = PdfSharp.PageSize.A4;
                graphics = PdfSharp.Drawing.XGraphics.FromPdfPage(page);
                // Each page starts writing 56 points from the top.
                cursorY = 56.0;
            }

            internal void FinishPage()
            {
                // The null check makes a second FinishPage call harmless.
                if (graphics == null)
                {
                    return;
                }
                // The page number given is the zero-based index of the page just added.
                RptFooter(graphics, page, doc.PageCount - 1);
                graphics.Dispose();
                // Clearing graphics lets the check above stop a repeat call; the next StartPage
                // opens a fresh one.
                graphics = null;
            }

            internal void WriteSection(string title, List<string> lines, ref ReportLayout layout)
            {
                // A new title needs 26 points of room above the bottom margin of 50, so a heading
                // is never left alone at the foot of a page.
                if (cursorY + 26.0 > layout.bottom - 50.0)
                {
                    // With layout.bottom at 800, a title moves to a new page once cursorY exceeds
                    // 724, while body rows move once cursorY passes 748.
                    FinishPage();
                    StartPage();
                }
                graphics.DrawString(title, layout.ftTitle, (PdfSharp.Drawing.XBrush)RptHead, new PdfSharp.Drawing.XPoint(layout.left, cursorY));
                // Spacing: title 15, each wrapped row 13, 2 between source lines, 10 after the
                // section. One line wrapping to two rows advances 15+13+13+2+10 = 53 points.
                cursorY += 15.0;
                foreach (string line in lines)
                {
                    // Wrap width is 12 points narrower than the column, to match the body indent.
                    foreach (string wrapped in WrapText(graphics, line, layout.fBody, layout.right - layout.left - 12.0))
                    {
                        // Body rows break on a slightly tighter limit, and the new page opens with
                        // a fixed continuation header, whatever the section title was.
                        if (cursorY > layout.bottom - 52.0)
                        {
                            FinishPage();
                            StartPage();
                            graphics.DrawString(Loc.T("口径与边界 · 续"), RptFont(9.0, bold: true), (PdfSharp.Drawing.XBrush)RptDim, new PdfSharp.Drawing.XPoint(layout.left, cursorY));
                            // StartPage has just set cursorY to 56, so the first continued row
                            // lands at 72.
                            cursorY += 16.0;
                        }
                        graphics.DrawString(wrapped, layout.fBody, (PdfSharp.Drawing.XBrush)RptDim, new PdfSharp.Drawing.XPoint(layout.left + 12.0, cursorY));
                        cursorY += 13.0;
                    }
                    cursorY += 2.0;
                }
                cursorY += 10.0;
            }

            internal bool IsNotComparePage(int pageIndex)
            {
                // True for every page index the owner's BHasComparePage rejects.
                return !owner.BHasComparePage(pageIndex);
            }

            internal bool IsUnmappedPage(int pageIndex)
            {
                // Only negative results count as unmapped; a MapB result of 0 is a mapped page.
                return owner.MapB(pageIndex) < 0;
            }
        }
        /// <summary>
        /// Binds one byte array to a save call; each SaveFile writes the same array, replacing any
        /// file already at the path.
        /// </summary>
        private sealed class BytesFileWriter
        {
            public byte[] bytes;

            internal void SaveFile(string path)
            {
                File.WriteAllBytes(path, bytes);
            }
        }
        /// <summary>
        /// Holds what is needed after a standard annotation merge: GetLocalRevision works against
        /// the pages list held here, and WriteMergeLog records the merge decisions with the opened
        /// file path and outPath.
        /// </summary>
        private sealed class AnnotMergeLogWriter
        {
            public MainWindow owner;

            public List<StdAnnotPage> pages;

            public StdAnnotMergeResult mergeResult;

            public string outPath;

            internal string GetLocalRevision(StdAnnotBaseline baseline)
            {
                // The baseline is checked against this object's pages list, not a list read from
                // the owner at call time.
                return owner.CurrentLocalRev(baseline, pages);
            }

            /// <summary>
            /// BuildLog produces the whole text before anything is written, and any existing file
            /// at path is replaced.
            /// </summary>
            internal void WriteMergeLog(string path)
            {
                // The log is stamped with local time.
                File.WriteAllText(path, PdfStandardAnnotMerge.BuildLog(mergeResult.Decisions, owner._openedFilePath, outPath, DateTime.Now));
            }
        }
        private sealed class BaselineContext
        {
            public StdAnnotBaseline baseline;

            /// <summary>
            /// Matches on page index alone, so any page object with the baseline's index passes.
            /// </summary>
            internal bool IsBaselinePage(StdAnnotPage page)
            {
                return page.PageIndex == baseline.PageIndex;
            }
        }
        /// <summary>
        /// ownKeys must be set before IsForeignEntry runs, since every entry with an empty or null
        /// AnnotationId is looked up in it.
        /// </summary>
        private sealed class ExternalDuplicateFilter
        {
            public HashSet<string> ownKeys;

            internal bool IsForeignEntry(PdfAnnotEntry entry)
            {
                // An entry with an AnnotationId always counts as foreign; only entries without one
                // are compared against ownKeys.
                return !string.IsNullOrEmpty(entry.AnnotationId) || !ownKeys.Contains(AnnotKey(entry));
            }
        }
        private sealed class DecisionApplyContext
        {
            public MainWindow owner;

            /// <summary>
            /// Each entry is a page index, a visual and its stored id, which may be null; rem has
            /// the same shape.
            /// </summary>
            public List<ValueTuple<int, BaseVisual, string>> add;

            public List<ValueTuple<int, BaseVisual, string>> rem;

            internal void UndoChanges()
            {
                // Undo takes out what the merge added, then restores what it removed. Ids come
                // back only when one was stored, so a visual stored with a null id stays out of
                // the id map.
                foreach (ValueTuple<int, BaseVisual, string> item in add)
                {
                    owner.RemoveOwnedFromPage(item.Item1, item.Item2);
                    owner._stdAnnotIdsByVisual.Remove(item.Item2);
                }
                foreach (ValueTuple<int, BaseVisual, string> item2 in rem)
                {
                    owner.AddOwnedToPage(item2.Item1, item2.Item2);
                    if (item2.Item3 != null)
                    {
                        owner._stdAnnotIdsByVisual[item2.Item2] = item2.Item3;
                    }
                }
                // Saving comes once after both loops, so page data is never written with only part
                // of the changes applied.
                owner.SavePageData();
            }

            internal void RedoChanges()
            {
                // Redo runs the same steps in the opposite direction, then saves, as undo does.
                foreach (ValueTuple<int, BaseVisual, string> item in rem)
                {
                    owner.RemoveOwnedFromPage(item.Item1, item.Item2);
                    owner._stdAnnotIdsByVisual.Remove(item.Item2);
                }
                foreach (ValueTuple<int, BaseVisual, string> item2 in add)
                {
                    owner.AddOwnedToPage(item2.Item1, item2.Item2);
                    if (item2.Item3 != null)
                    {
                        owner._stdAnnotIdsByVisual[item2.Item2] = item2.Item3;
                    }
                }
                owner.SavePageData();
            }
        }
        private sealed class DecisionPageContext
        {
            public int pageIndex;

            /// <summary>
            /// Matches on page index alone, the same rule as BaselineContext.IsBaselinePage.
            /// </summary>
            internal bool IsTargetPage(StdAnnotPage page)
            {
                return page.PageIndex == pageIndex;
            }
        }
        private sealed class TallyGroupsPayload
        {
            /// <summary>
            /// Stored as given without parsing, so a null json puts null under the key.
            /// </summary>
            public string json;

            internal void WriteTallyGroups(Dictionary<string, string> settings)
            {
                // Replaces any tally groups already stored under this key.
                settings["tally_groups"] = json;
            }
        }
    }
}
