/*
 * Connects the main window's controls to their event handlers in one pass. It covers window keys
 * and closing, the page, save, open and tool menus, mode toggles, the per-kind property panels,
 * PDF and image element editing, erasing, DXF layers, the outline tree, comparison, alignment,
 * viewport mouse input, search, Markdown scrolling, the empty-state drop area and status-bar
 * paging. The method keeps no state and does no work of its own; all behaviour lives in the
 * subscribed handlers, and many controls share one handler. The named controls are fields that WPF
 * assigns during InitializeComponent, so this has to run after that call.
 */
using TelraNia.Ui;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Shapes;

namespace TelraNia
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Each += adds one more delegate, so calling this method a second time would make every
        /// handler run twice per event. It has to run once per window.
        /// </summary>
        private void ConnectLayoutEvents()
        {
            // PreviewKeyDown tunnels from the window down before the focused control sees the key.
            // KeyDown bubbles back up afterwards and is not delivered to these handlers once an
            // inner control marks it handled. Between them, the window sees keys both before and
            // after its children.
            KeyDown += Window_KeyDown;
            PreviewKeyDown += Window_PreviewKeyDown;
            KeyUp += Window_KeyUp;
            // Closing is raised before the window goes away, with a CancelEventArgs whose Cancel
            // flag can keep it open.
            Closing += Window_Closing;

            // An Opened handler runs each time its menu opens, before any item is picked. Item
            // state set there reflects the document at that moment rather than at startup.
            PageManageMenu.Opened += PageManageMenu_Opened;
            MiRotateCCW.Click += BtnRotateCCW_Click;
            MiRotateCW.Click += BtnRotateCW_Click;
            MiDeletePage.Click += BtnDeletePage_Click;
            MiMovePage.Click += BtnMovePage_Click;
            MiPageOrganizer.Click += BtnPageOrganizer_Click;
            SaveMenu.Opened += SaveMenu_Opened;
            MiSaveAsNew.Click += BtnSaveAsNew_Click;
            MiSaveAs.Click += BtnSaveAs_Click;
            MiFlatten.Click += BtnFlatten_Click;
            OpenMenu.Opened += OpenMenu_Opened;
            MiOpenReveal.Click += BtnOpenReveal_Click;
            ToolsMenu.Opened += ToolsMenu_Opened;
            MiSplitPdf.Click += BtnSplitPdf_Click;
            MiWatermark.Click += BtnWatermark_Click;
            MiWatermarkClean.Click += CleanWatermarksMenu_Click;
            MiTextExport.Click += BtnTextExport_Click;
            MiExportQuantity.Click += BtnExportQuantity_Click;
            MiPdfSecurity.Click += BtnPdfSecurity_Click;
            MiTemplateLibrary.Click += BtnTemplateLibrary_Click;
            MiExportConfig.Click += BtnExportConfig_Click;
            MiImportConfig.Click += BtnImportConfig_Click;
            MiImportTemplatePack.Click += BtnImportTemplatePack_Click;
            MiExportObjects.Click += BtnExportObjects_Click;
            MiImportObjects.Click += BtnImportObjects_Click;
            MiStampLibrary.Click += BtnStampLibrary_Click;
            MiSignatureLibrary.Click += BtnSignatureLibrary_Click;
            MiBatch.Click += BtnBatch_Click;
            MiSplitBatchPdf.Click += BtnSplitBatchPdf_Click;
            MiMarkdownBatch.Click += BtnMarkdownBatch_Click;
            MiRedactRules.Click += BtnRedactRules_Click;
            MiRedactBatch.Click += BtnRedactBatch_Click;
            MiKeywordHighlight.Click += BtnKeywordHighlight_Click;
            MiRedactRuleLib.Click += BtnRedactRuleLib_Click;
            MiRedactAudit.Click += BtnRedactAudit_Click;
            MiStdAnnotExport.Click += BtnStdAnnotExport_Click;
            MiStdAnnotBatch.Click += BtnStdAnnotBatch_Click;
            MiStdAnnotMerge.Click += BtnStdAnnotMerge_Click;
            MiComparePrevious.Click += BtnComparePrevious_Click;
            MiVersionStore.Click += BtnVersionStore_Click;
            MiOcrPage.Click += BtnOcrPage_Click;
            MiOcrPack.Click += BtnOcrPack_Click;

            // Only Checked is handled for these mode controls, so Mode_Changed runs for the
            // control that becomes active. Unchecking one on its own raises nothing here. For
            // radio buttons in a group, the old choice is unchecked as a side effect of the new
            // one's Checked.
            TglRead.Checked += Mode_Changed;
            // The paged toggle has a separate handler for each direction, so turning it off also
            // runs code.
            TglMdPaged.Checked += TglMdPaged_Checked;
            TglMdPaged.Unchecked += TglMdPaged_Unchecked;
            RbSmart.Checked += Mode_Changed;
            RbShape.Checked += Mode_Changed;
            TglPdfEdit.Checked += Mode_Changed;
            TglDxfEdit.Checked += Mode_Changed;
            TglImageEdit.Checked += Mode_Changed;
            RbErase.Checked += Mode_Changed;
            // Unlike the other mode controls, select mode handles Unchecked as well.
            // Select_Changed therefore also runs when the user leaves selection mode for another
            // mode.
            RbSelect.Checked += Select_Changed;
            RbSelect.Unchecked += Select_Changed;
            // Both states go to one handler, which has to read the current IsChecked value to know
            // which way it flipped.
            BtnSelContainOnly.Checked += SelContainOnly_Changed;
            BtnSelContainOnly.Unchecked += SelContainOnly_Changed;
            // ValueChanged fires on every value change of the slider, so a single drag can call
            // the handler many times.
            SldThinLineWidth.ValueChanged += SldThinLineWidth_ValueChanged;

            BtnCompareDockToggle.Click += BtnCompareDockToggle_Click;
            BtnCompareClose.Click += BtnCompareClose_Click;
            // MultiProp_Changed takes TextChanged and SelectionChanged. Its event-args parameter
            // must therefore be a type that both TextChangedEventArgs and
            // SelectionChangedEventArgs convert to, such as RoutedEventArgs.
            NumMultiLineW.TextChanged += MultiProp_Changed;
            CmbMultiStroke.SelectionChanged += MultiProp_Changed;
            BtnMultiTemplate.Click += BtnMultiTemplate_Click;
            BtnMultiDeleteAll.Click += BtnMultiDeleteAll_Click;

            // All ten annotation kinds route to AnnShape_Changed. Because only Checked is handled,
            // the call comes from the newly chosen kind.
            RbAnnDim.Checked += AnnShape_Changed;
            RbAnnAngle.Checked += AnnShape_Changed;
            RbAnnArea.Checked += AnnShape_Changed;
            RbAnnPolyMeasure.Checked += AnnShape_Changed;
            RbAnnCallout.Checked += AnnShape_Changed;
            RbAnnStamp.Checked += AnnShape_Changed;
            RbAnnSymbol.Checked += AnnShape_Changed;
            RbAnnText.Checked += AnnShape_Changed;
            RbAnnTally.Checked += AnnShape_Changed;
            RbAnnHighlight.Checked += AnnShape_Changed;

            // Prop_Changed serves TextChanged, SelectionChanged, Click, Checked and Unchecked
            // across every property panel. C# allows this because each of those event-args types
            // derives from RoutedEventArgs. TextChanged fires on every keystroke, so typing 12
            // calls it twice, first with "1" and then with "12". Partly typed values such as "1."
            // reach it too.
            NumPlmLW.TextChanged += Prop_Changed;
            NumPlmFS.TextChanged += Prop_Changed;
            CmbPlmFont.SelectionChanged += Prop_Changed;
            BtnPlmBold.Click += Prop_Changed;

            // Leader and box style each have their own handler rather than the shared
            // Prop_Changed.
            CmbCalloutLeader.SelectionChanged += CmbCalloutLeader_Changed;
            CmbCalloutBox.SelectionChanged += CmbCalloutBox_Changed;
            // Number and text content radios share one handler, called only for the choice being
            // checked.
            RbCalloutNumber.Checked += CalloutContent_Changed;
            RbCalloutText.Checked += CalloutContent_Changed;

            // The end-style combo has a dedicated handler, while the numeric and font fields below
            // all go to Prop_Changed.
            CmbAnnEnd.SelectionChanged += CmbAnnEnd_Changed;
            NumBW.TextChanged += Prop_Changed;
            NumFS.TextChanged += Prop_Changed;
            NumTW.TextChanged += Prop_Changed;
            NumTL.TextChanged += Prop_Changed;
            NumES.TextChanged += Prop_Changed;
            NumArrSize.TextChanged += Prop_Changed;
            NumAR.TextChanged += Prop_Changed;
            CmbAnnFont.SelectionChanged += Prop_Changed;
            BtnAnnBold.Click += Prop_Changed;

            NumWBW.TextChanged += Prop_Changed;
            NumWTL.TextChanged += Prop_Changed;
            NumWFS.TextChanged += Prop_Changed;
            CmbAnnFontWater.SelectionChanged += Prop_Changed;
            BtnAnnBoldWater.Click += Prop_Changed;

            NumDimLW.TextChanged += Prop_Changed;
            NumDimELW.TextChanged += Prop_Changed;
            NumDimAS.TextChanged += Prop_Changed;
            NumDimAR.TextChanged += Prop_Changed;
            // Start and end cap combos share CmbDimCap_Changed, so that handler has to use the
            // sender to tell which end changed.
            CmbDimStart.SelectionChanged += CmbDimCap_Changed;
            CmbDimEnd.SelectionChanged += CmbDimCap_Changed;
            NumDimTBW.TextChanged += Prop_Changed;
            NumDimTD.TextChanged += Prop_Changed;
            NumDimFS.TextChanged += Prop_Changed;
            CmbDimFont.SelectionChanged += Prop_Changed;
            BtnDimBold.Click += Prop_Changed;
            // The scale box is watched twice: TextChanged on every keystroke, and LostFocus once
            // when focus moves away. The value is seen while typed and again when the user leaves
            // the box.
            NumDimScale.TextChanged += DimScale_Changed;
            NumDimScale.LostFocus += NumDimScale_LostFocus;
            BtnDimScaleApplyAll.Click += BtnDimScaleApplyAll_Click;
            // Prefix and unit text each have their own handler, so every keystroke in either box
            // runs it.
            TxtDimPrefix.TextChanged += DimPrefix_Changed;
            TxtDimUnit.TextChanged += DimUnit_Changed;
            BtnSwitchAuto.Click += BtnSwitchAuto_Click;

            NumStampW.TextChanged += Prop_Changed;
            NumStampLW.TextChanged += Prop_Changed;
            NumStampFS.TextChanged += Prop_Changed;
            NumStampAngle.TextChanged += Prop_Changed;
            CmbStampFont.SelectionChanged += Prop_Changed;
            BtnStampBold.Click += Prop_Changed;

            // The four glyph radios share one handler, called for the glyph being checked.
            RbSymCheck.Checked += SymGlyph_Changed;
            RbSymCross.Checked += SymGlyph_Changed;
            RbSymQuestion.Checked += SymGlyph_Changed;
            RbSymExclaim.Checked += SymGlyph_Changed;
            NumSymSize.TextChanged += Prop_Changed;

            // The tally group combo is reached three ways: selection from its list, keys pressed
            // inside it, and losing focus. Text typed into it can arrive through the key or focus
            // handler without a selection change.
            CmbTallyGroup.SelectionChanged += TallyGroup_Changed;
            CmbTallyGroup.KeyDown += CmbTallyGroup_KeyDown;
            CmbTallyGroup.LostFocus += CmbTallyGroup_LostFocus;
            BtnTallyManageGroups.Click += BtnTallyManageGroups_Click;
            BtnTallyResetNumbers.Click += BtnTallyResetNumbers_Click;
            NumTallyLW.TextChanged += Prop_Changed;
            NumTallyFS.TextChanged += Prop_Changed;
            CmbTallyFont.SelectionChanged += Prop_Changed;
            BtnTallyBold.Click += Prop_Changed;
            // Both states of the flip box go to Prop_Changed, so ticking and unticking each
            // trigger a property update.
            ChkTallyFlip.Checked += Prop_Changed;
            ChkTallyFlip.Unchecked += Prop_Changed;

            NumTextFS.TextChanged += Prop_Changed;
            CmbTextShape.SelectionChanged += Prop_Changed;
            NumTextBW.TextChanged += Prop_Changed;
            CmbTextFont.SelectionChanged += Prop_Changed;
            BtnTextBold.Click += Prop_Changed;
            NumTextAngle.TextChanged += Prop_Changed;
            // PreviewTextInput runs before typed text is inserted, so marking it handled would
            // keep the character out of the box. PreviewKeyDown sees keys that produce no text
            // input, such as arrows or Delete.
            NumTextAngle.PreviewTextInput += NumAngle_PreviewTextInput;
            NumTextAngle.PreviewKeyDown += NumBox_PreviewKeyDown;
            BtnTextRotate90Btn.Click += BtnRotateText90_Click;

            // Lock and delete buttons on the annotation and shape panels share
            // BtnLockAnnotation_Click and BtnDeleteSelectedObjs_Click, which act on whatever is
            // selected.
            BtnLockAnn1.Click += BtnLockAnnotation_Click;
            BtnDelAnn.Click += BtnDeleteSelectedObjs_Click;
            // PropHint_Click is shared by every hint panel and hint button wired in this method.
            // The sender is the only thing that tells them apart.
            PanelTextHint.Click += PropHint_Click;
            PanelSnapHintLine.Click += PropHint_Click;
            PanelSnapHintHLine.Click += PropHint_Click;
            PanelSnapHintWater.Click += PropHint_Click;
            PanelDimScaleHint.Click += PropHint_Click;
            PanelAreaScaleHint.Click += PropHint_Click;
            PanelStampHint.Click += PropHint_Click;
            PanelSymbolHint.Click += PropHint_Click;
            PanelTallyHint.Click += PropHint_Click;
            PanelHighlightHint.Click += PropHint_Click;
            PanelPlmHint.Click += PropHint_Click;

            // Seven shape sub-mode radios feed one handler, each raising it only when checked.
            RbSubLine.Checked += ShapeSubMode_Changed;
            RbSubRect.Checked += ShapeSubMode_Changed;
            RbSubCircle.Checked += ShapeSubMode_Changed;
            RbSubEllipse.Checked += ShapeSubMode_Changed;
            RbSubFreehand.Checked += ShapeSubMode_Changed;
            RbSubPolyline.Checked += ShapeSubMode_Changed;
            RbSubPolygon.Checked += ShapeSubMode_Changed;
            // Both stroke combos share CmbShStroke_Changed, so it runs whichever of the two is
            // changed.
            CmbShStroke.SelectionChanged += CmbShStroke_Changed;
            NumShDrawW.TextChanged += Prop_Changed;
            NumFreehandDrawLW.TextChanged += Prop_Changed;
            ChkFreehandSmooth.Checked += Prop_Changed;
            ChkFreehandSmooth.Unchecked += Prop_Changed;
            NumPolylineDrawLW.TextChanged += Prop_Changed;
            PanelAltHintPolyline.Click += PropHint_Click;
            NumPolyDrawLW.TextChanged += Prop_Changed;
            NumPolyDrawSides.TextChanged += Prop_Changed;
            NumPolyDrawRotation.TextChanged += Prop_Changed;

            NumLW.TextChanged += Prop_Changed;
            // Line start and end combos share CmbLineEnd_Changed, even though the name mentions
            // only the end.
            CmbLineStart.SelectionChanged += CmbLineEnd_Changed;
            CmbLineEnd.SelectionChanged += CmbLineEnd_Changed;
            NumLineES.TextChanged += Prop_Changed;
            NumLineAR.TextChanged += Prop_Changed;
            BtnLockLine.Click += BtnLockAnnotation_Click;
            BtnDelLine.Click += BtnDeleteSelectedObjs_Click;
            PanelAltHintLine.Click += PropHint_Click;

            NumFreehandLW.TextChanged += Prop_Changed;
            BtnLockFreehand.Click += BtnLockAnnotation_Click;
            BtnDelFreehand.Click += BtnDeleteSelectedObjs_Click;
            BtnHintSnapFreehand.Click += PropHint_Click;

            NumPolylineLW.TextChanged += Prop_Changed;
            BtnLockPolyline.Click += BtnLockAnnotation_Click;
            BtnDelPolyline.Click += BtnDeleteSelectedObjs_Click;
            BtnHintSnapPolyline.Click += PropHint_Click;

            NumPolyLW.TextChanged += Prop_Changed;
            NumPolySides.TextChanged += Prop_Changed;
            NumPolyRotation.TextChanged += Prop_Changed;
            BtnLockPolygon.Click += BtnLockAnnotation_Click;
            BtnDelPolygon.Click += BtnDeleteSelectedObjs_Click;
            BtnHintSnapPolygon.Click += PropHint_Click;

            NumShW.TextChanged += Prop_Changed;
            CmbShStrokeSel.SelectionChanged += CmbShStroke_Changed;
            BtnLockShape.Click += BtnLockAnnotation_Click;
            BtnDelShape.Click += BtnDeleteSelectedObjs_Click;
            BtnHintSnapShape.Click += PropHint_Click;

            // Converting and toggling annotations are plain button clicks with no per-element
            // state passed in.
            BtnConvertAnnots.Click += BtnConvertAnnots_Click;
            BtnToggleAnnots.Click += BtnToggleAnnots_Click;
            // PreviewTextInput runs before a character enters the line-width box, and TextChanged
            // runs after the text has changed. The first can block input and the second sees the
            // result.
            NumPdfLineW.PreviewTextInput += NumPdfLineW_PreviewTextInput;
            NumPdfLineW.TextChanged += NumPdfLineW_TextChanged;
            // Uniform scaling is handled in both states so the handler runs when the link between
            // X and Y is turned on or off.
            ChkPdfUniformScale.Checked += ChkPdfUniformScale_Changed;
            ChkPdfUniformScale.Unchecked += ChkPdfUniformScale_Changed;
            // X and Y each have their own TextChanged handler but share one KeyDown handler. The
            // Apply button gives a route that does not depend on keys.
            NumPdfScaleX.TextChanged += NumPdfScaleX_TextChanged;
            NumPdfScaleX.KeyDown += NumPdfScale_KeyDown;
            NumPdfScaleY.TextChanged += NumPdfScaleY_TextChanged;
            NumPdfScaleY.KeyDown += NumPdfScale_KeyDown;
            BtnPdfApplyScaleBtn.Click += BtnPdfApplyScale_Click;
            NumPdfRotate.KeyDown += NumPdfRotate_KeyDown;
            NumPdfRotate.TextChanged += NumPdfRotate_TextChanged;
            BtnPdfApplyRotateBtn.Click += BtnPdfApplyRotate_Click;
            BtnPdfRotate90Btn.Click += BtnPdfRotate90_Click;
            // PDF elements have their own lock handler rather than the shared annotation one, but
            // reuse the shared delete handler.
            BtnLockPdfElem.Click += BtnLockPdfElem_Click;
            BtnDelPdfElem.Click += BtnDeleteSelectedObjs_Click;
            BtnHintPdfElem.Click += PropHint_Click;

            // Image editing repeats the PDF element pattern: uniform toggle, per-axis text
            // handlers, a shared key handler, apply buttons and a dedicated lock handler.
            ChkImgUniformScale.Checked += ChkImgUniformScale_Changed;
            ChkImgUniformScale.Unchecked += ChkImgUniformScale_Changed;
            NumImgScaleX.TextChanged += NumImgScaleX_TextChanged;
            NumImgScaleX.KeyDown += NumImgScale_KeyDown;
            NumImgScaleY.TextChanged += NumImgScaleY_TextChanged;
            NumImgScaleY.KeyDown += NumImgScale_KeyDown;
            BtnImgApplyScaleBtn.Click += BtnImgApplyScale_Click;
            NumImgRotate.TextChanged += NumImgRotate_TextChanged;
            NumImgRotate.KeyDown += NumImgRotate_KeyDown;
            BtnImgApplyRotateBtn.Click += BtnImgApplyRotate_Click;
            BtnImgRotate90Btn.Click += BtnImgRotate90_Click;
            BtnLockImg.Click += BtnLockImg_Click;
            BtnDelImg.Click += BtnDeleteSelectedObjs_Click;
            BtnHintImg.Click += PropHint_Click;

            // Outline shape choices go to EraseShape_Changed and fill style choices to
            // EraseStyle_Changed, so the two settings are tracked by separate handlers.
            RbEraseRect.Checked += EraseShape_Changed;
            RbEraseCircle.Checked += EraseShape_Changed;
            RbEraseEllipse.Checked += EraseShape_Changed;
            RbErasePolygon.Checked += EraseShape_Changed;
            RbEraseMosaic.Checked += EraseStyle_Changed;
            RbEraseBlank.Checked += EraseStyle_Changed;
            // The block size box fires on every keystroke, so partial numbers reach
            // EraseBlock_Changed.
            NumEraseBlock.TextChanged += EraseBlock_Changed;
            BtnHintImgDoc.Click += PropHint_Click;
            BtnHintErase.Click += PropHint_Click;

            BtnDxfLayerShowAll.Click += BtnDxfLayerShowAll_Click;
            BtnDxfLayerHideAll.Click += BtnDxfLayerHideAll_Click;
            BtnHpglStats.Click += BtnHpglStats_Click;
            BtnSvgSanitize.Click += BtnSvgSanitize_Click;

            BtnOutlineAdd.Click += BtnOutlineAdd_Click;
            BtnOutlineDel.Click += BtnOutlineDel_Click;
            BtnOutlineAuto.Click += BtnOutlineAuto_Click;
            // SelectedItemChanged fires for any change of the tree's selection, including changes
            // made from code, not only clicks.
            TreeOutline.SelectedItemChanged += TreeOutline_SelectedItemChanged;
            TreeOutline.KeyDown += TreeOutline_KeyDown;
            // The outline context menu's Opened handler runs before its items are shown.
            MenuOutline.Opened += MenuOutline_Opened;
            MiOutlineAddChild.Click += OutlineAddChild_Click;
            MiOutlineAddSibling.Click += OutlineAddSibling_Click;
            MiOutlineRename.Click += OutlineRename_Click;
            MiOutlineRetarget.Click += OutlineRetarget_Click;
            MiOutlineDelete.Click += OutlineDelete_Click;

            // Each of the four comparison boxes handles both states, so CmpChk_Changed runs on
            // every tick and untick.
            ChkCmpBaseA.Checked += CmpChk_Changed;
            ChkCmpBaseA.Unchecked += CmpChk_Changed;
            ChkCmpBaseB.Checked += CmpChk_Changed;
            ChkCmpBaseB.Unchecked += CmpChk_Changed;
            ChkCmpOnlyB.Checked += CmpChk_Changed;
            ChkCmpOnlyB.Unchecked += CmpChk_Changed;
            ChkCmpOnlyA.Checked += CmpChk_Changed;
            ChkCmpOnlyA.Unchecked += CmpChk_Changed;
            BtnComparePrev.Click += BtnComparePrev_Click;
            BtnCompareNext.Click += BtnCompareNext_Click;
            BtnCmpSide.Click += BtnCmpSide_Click;
            BtnCmpSwipe.Click += BtnCmpSwipe_Click;
            BtnCmpOnion.Click += BtnCmpOnion_Click;
            BtnCmpOverlay.Click += BtnCmpOverlay_Click;
            SldCmpView.ValueChanged += SldCmpView_ValueChanged;
            BtnCompareBrand.Click += BtnCompareBrand_Click;
            BtnCompareSetup.Click += BtnCompareSetup_Click;
            BtnCompareReport.Click += BtnCompareReport_Click;
            BtnCompareCloud.Click += BtnCompareCloud_Click;
            BtnCompareChangeList.Click += BtnCompareChangeList_Click;

            // Seven align buttons share BtnAlign_Click, which must use the sender to choose the
            // alignment.
            BtnAlign1.Click += BtnAlign_Click;
            BtnAlign2.Click += BtnAlign_Click;
            BtnAlign3.Click += BtnAlign_Click;
            BtnAlign4.Click += BtnAlign_Click;
            BtnAlign5.Click += BtnAlign_Click;
            BtnAlign6.Click += BtnAlign_Click;
            BtnAlign7.Click += BtnAlign_Click;

            // DragCompleted fires once when the drag ends, not on each move, so the handler sees
            // only the final splitter position.
            SplitLeft.DragCompleted += SplitLeft_DragCompleted;

            // A right-button release can reach both Viewport_MouseRightButtonUp and
            // Viewport_MouseUp unless one of them marks it handled.
            ViewportBorder.MouseDown += Viewport_MouseDown;
            ViewportBorder.MouseRightButtonUp += Viewport_MouseRightButtonUp;
            ViewportBorder.MouseMove += Viewport_MouseMove;
            ViewportBorder.MouseUp += Viewport_MouseUp;
            // MouseLeave fires when the pointer exits the viewport border, even in the middle of a
            // gesture.
            ViewportBorder.MouseLeave += Viewport_MouseLeave;
            // SizeChanged fires on each resize of the border, including its first layout from zero
            // size.
            ViewportBorder.SizeChanged += ViewportBorder_SizeChanged;

            // Search text triggers TextChanged per keystroke and KeyDown for keys pressed in the
            // box.
            TxtSearch.KeyDown += TxtSearch_KeyDown;
            TxtSearch.TextChanged += TxtSearch_TextChanged;
            BtnSearchRedact.Click += BtnSearchRedact_Click;
            BtnSearchNext.Click += BtnSearchNext_Click;
            BtnSearchClose.Click += BtnSearchClose_Click;

            // These preview events tunnel, so the handlers see wheel and left-button input before
            // the content inside the scroll viewer does. They also run before the ScrollViewer's
            // own wheel scrolling, which happens on the bubbling MouseWheel.
            MdFlowScroll.PreviewMouseWheel += MdFlowScroll_PreviewMouseWheel;
            MdFlowScroll.ScrollChanged += MdFlowScroll_ScrollChanged;
            MdFlowScroll.PreviewMouseLeftButtonDown += MdFlow_MouseDown;
            MdFlowScroll.PreviewMouseMove += MdFlow_MouseMove;
            MdFlowScroll.PreviewMouseLeftButtonUp += MdFlow_MouseUp;
            BtnMdFlowTop.Click += BtnMdFlowTop_Click;
            BtnMdCodeCopy.Click += BtnMdCodeCopy_Click;

            // The empty-state panel shares the viewport's Drop and DragOver handlers, so files
            // dropped on it take the same path. WPF raises these drag events only on elements
            // whose AllowDrop is true.
            EmptyStatePanel.Drop += Viewport_Drop;
            EmptyStatePanel.DragOver += Viewport_DragOver;
            EmptyStatePanel.DragEnter += EmptyState_DragEnter;
            EmptyStatePanel.DragLeave += EmptyState_DragLeave;
            // The empty-state Open and New buttons reuse BtnOpen_Click and BtnNew_Click rather
            // than having their own logic.
            BtnEmptyOpen.Click += BtnOpen_Click;
            BtnEmptyNew.Click += BtnNew_Click;
            BtnClearRecents.Click += BtnClearRecents_Click;

            MdPreviewScroll.ScrollChanged += MdPreviewScroll_ScrollChanged;

            // The status-bar arrows reuse the page navigation handlers BtnFirstPage_Click,
            // BtnPrev_Click, BtnNext_Click and BtnLastPage_Click.
            BtnStatusFirst.Click += BtnFirstPage_Click;
            BtnStatusPrev.Click += BtnPrev_Click;
            // The page box gets a page number three ways: PreviewTextInput before each character,
            // KeyDown for keys pressed, and LostFocus when the user leaves it.
            TxtStatusPage.PreviewTextInput += PageInput_PreviewTextInput;
            TxtStatusPage.LostFocus += PageInput_LostFocus;
            TxtStatusPage.KeyDown += PageInput_KeyDown;
            BtnStatusNext.Click += BtnNext_Click;
            BtnStatusLast.Click += BtnLastPage_Click;
            // The version label has its left-button release subscribed as its click action.
            LblStatusVersion.MouseLeftButtonUp += LblStatusVersion_Click;
        }
    }
}
